/*
 * Runs as a Hangfire job that passes one WeiXin action task to the slave service for its task
 * category, following the same steps as the DataFlow dispatcher. The category is checked against
 * enuTaskCategory_WX and the service and invoke URL are looked up. InvokeWxAppService is then
 * called over WCF, and the invocation is registered before the result is logged.
 */
using PrilaNor.BISuit.BizLogic.ServiceManagement;
using PrilaNor.BISuit.Service.Interface;
using System;
using System.ServiceModel;

namespace PrilaNor.BISuit.Service.ScheduleCenter.data
{
    public class clsServiceInvokeForWeiXinTask : clsServiceBasicDataOpr
    {
        //ActionTask - Invoking - the call for the actual data operations
        public void InvokeWxAppActionTask(string taskCategory, string execTaskID, string execCaseID, string taskID)
        {
            bool invokeSuccess = true;
            string errMsg = string.Empty;
            string slaveServiceURI = string.Empty;
            string serviceInvokeURL = string.Empty;

            // Unlike the DataFlow path, a rejected category or a missing service here only logs
            // the error and leaves the execution task status unchanged.
            if (!Enum.IsDefined(typeof(enuTaskCategory_WX), taskCategory))
            {
                invokeSuccess = false;
                errMsg = string.Format("Not defined Task Category - {0}", taskCategory);
            }
            else
            {
                slaveServiceURI = this.Get_Slave_Service(enuServiceCategory.WeiXin.ToString()
                    , taskCategory, this._CurEnvType, ref serviceInvokeURL);

                if (string.IsNullOrEmpty(slaveServiceURI))
                {
                    invokeSuccess = false;
                    errMsg = string.Format("No service found - {0}", taskCategory);
                }
                else
                {
                    #region "接入WCF WeiXin Task"
                    using (var factory = new ChannelFactory<IWeiXinServiceContract>(new BasicHttpBinding(), serviceInvokeURL))
                    {
                        // The channel comes from the factory inside the using block, so disposing
                        // the factory after the call also closes the channel.
                        var svcChannel = factory.CreateChannel();
                        svcChannel.InvokeWxAppService(taskCategory, execCaseID, execTaskID, taskID);

                        invokeSuccess = this.Register_Service_Invoking_Item(slaveServiceURI, serviceInvokeURL, execCaseID, execTaskID, ref errMsg);
                    }
                    #endregion
                }
            }

            this.Record_SvcOpsLog(enuServiceCategory.WeiXin.ToString(), taskCategory, execCaseID, execTaskID, string.Empty, string.Empty, "Invoke", serviceInvokeURL, -1, invokeSuccess, invokeSuccess ? "Slave service invoking ..." : errMsg, 0);
        }
    }
}
