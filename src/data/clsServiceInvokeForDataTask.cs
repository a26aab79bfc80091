/*
 * Runs as a Hangfire job that hands one DataFlow action task to the slave service handling its
 * task category. It checks the category against enuTaskCategory_DataFlow and looks up the slave
 * service and its invoke URL. It then calls InvokeDataFlowTask over a WCF BasicHttpBinding channel
 * and registers the invocation. An unknown category or a missing service marks the execution task
 * as 错误. Unless an exception escapes, the method ends by writing one operations log entry.
 */
using PrilaNor.BISuit.BizLogic.BizData;
using PrilaNor.BISuit.BizLogic.ServiceManagement;
using PrilaNor.BISuit.Service.Interface;
using System;
using System.ServiceModel;

namespace PrilaNor.BISuit.Service.ScheduleCenter.data
{
    public class clsServiceInvokeForDataTask : clsServiceBasicDataOpr
    {
        //ActionTask - Invoking - the call for the actual data operations
        public void InvokeDataFlowActionTask(string taskCategory, string execTaskID, string execCaseID, string taskID)
        {
            bool invokeSuccess = true;
            string errMsg = string.Empty;
            string slaveServiceURI = string.Empty;
            string serviceInvokeURL = string.Empty;


            if (!Enum.IsDefined(typeof(enuTaskCategory_DataFlow), taskCategory))
            {
                invokeSuccess = false;
                errMsg = string.Format("Not defined Task Category - {0}", taskCategory);
                this.Update_ExecTask_Status(execTaskID, enuTaskStatusCategory.错误, errMsg, 0);
            }
            else
            {
                // serviceInvokeURL is filled by reference, and an empty returned URI is treated as
                // no service found.
                slaveServiceURI = this.Get_Slave_Service(enuServiceCategory.DataFlow.ToString()
                    , taskCategory, this._CurEnvType, ref serviceInvokeURL);

                if (string.IsNullOrEmpty(slaveServiceURI))
                {
                    invokeSuccess = false;
                    errMsg = string.Format("No service found - {0}", taskCategory);
                    this.Update_ExecTask_Status(execTaskID, enuTaskStatusCategory.错误, errMsg, 0);
                }
                else
                {
                    #region "接入WCF DataFlow Task"
                    using (var factory = new ChannelFactory<IDataFlowTaskServiceContract>(new BasicHttpBinding(), serviceInvokeURL))
                    {
                        var svcChannel = factory.CreateChannel();
                        // The slave call happens before the invocation is registered. If it
                        // throws, nothing is registered or logged here, and the exception leaves
                        // the method to Hangfire.
                        svcChannel.InvokeDataFlowTask(taskCategory, execCaseID, execTaskID, taskID);

                        invokeSuccess = this.Register_Service_Invoking_Item(slaveServiceURI, serviceInvokeURL, execCaseID, execTaskID, ref errMsg);
                    }
                    #endregion
                }
            }

            this.Record_SvcOpsLog(enuServiceCategory.DataFlow.ToString(), taskCategory, execCaseID, execTaskID, string.Empty, string.Empty, "Invoke", serviceInvokeURL, -1, invokeSuccess, invokeSuccess ? "Slave service invoking ..." : errMsg, 0);
        }
    }
}
