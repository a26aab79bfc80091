/*
 * Drives execution cases for the schedule center, both in request threads and as Hangfire jobs.
 * InvokeScheduleCall is the job entry point: for DataFlow it creates an execution case for the
 * schedule in a transaction, then calls the private InvokeNextStepActions, which asks the database
 * for the case status and its ready tasks. When the case is 就绪, each ready task goes to
 * RegisterActionTask, which enqueues a DataFlow or WeiXin job by service category. Finished or
 * failed cases are logged as complete. Most failures become false results and log entries instead
 * of exceptions.
 */
using PrilaNor.BISuit.BizLogic.BizData;
using PrilaNor.BISuit.BizLogic.ServiceManagement;
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.Service.Interface;
using Hangfire;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace PrilaNor.BISuit.Service.ScheduleCenter.data
{
    public class clsServiceInvokeForScheduleTask : clsServiceBasicDataOpr
    {
        /// <summary>
        /// Static, so the next-step query is serialized across all instances and job threads in
        /// this process, though not across processes.
        /// </summary>
        private static object objLock = new object();

        //Get and Drive NextStep
        public void InvokeNextStepActions(string execCaseID)
        {
            bool invokeSuccess = true;
            string errMsg = string.Empty;

            // An empty or null case ID is rejected and logged without calling the private
            // overload.
            if (!string.IsNullOrEmpty(execCaseID))
            {
                // Exceptions from the next-step work are caught, so the Hangfire job completes and
                // the failure goes to the log instead.
                try
                {
                    invokeSuccess = InvokeNextStepActions(execCaseID, out errMsg);
                }
                catch (Exception ex)
                {
                    invokeSuccess = false;
                    errMsg = ex.Message;
                }
            }
            else
            {
                invokeSuccess = false;
                errMsg = "Invalid Execution Case ID";
            }

            if (!invokeSuccess)
            {
                Record_SvcOpsLog(enuServiceCategory.调度中心.ToString(), enuTaskCategory_Schedule.注册请求.ToString(), execCaseID
                    , string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, -1, invokeSuccess, invokeSuccess ? "Invoked Next Step" : errMsg, 0);
            }

            return;
        }

        //Entrance
        public void InvokeScheduleCall(string serviceCategory,string scheduleID)
        {
            bool invokeSuccess = true;
            string errMsg = string.Empty;

            try
            {
                // Enum.IsDefined is case-sensitive while Enum.Parse below ignores case, so only
                // exact-case names reach the parse.
                if (!Enum.IsDefined(typeof(enuServiceCategory), serviceCategory))
                {
                    invokeSuccess = false;
                    errMsg = string.Format("Undefined task category - {0}", serviceCategory);
                }
                else
                {
                    //Generate the execution case and Get the child tasks which can be invoked now
                    enuServiceCategory typServiceCategory = (enuServiceCategory)Enum.Parse(typeof(enuServiceCategory), serviceCategory, true);
                    // Only DataFlow creates a case; any other defined category, such as WeiXin,
                    // leaves invokeSuccess true and does nothing.
                    if (typServiceCategory == enuServiceCategory.DataFlow)
                        invokeSuccess = this.InitiateExecutionCase(scheduleID, out errMsg);
                }

            }
            catch (Exception ex)
            {
                invokeSuccess = false;
                errMsg = ex.Message;
            }

            // Success is not logged here; the case and task steps write their own entries.
            if (!invokeSuccess)
                Record_SvcOpsLog(serviceCategory, string.Empty, scheduleID, invokeSuccess, errMsg);

            return;
        }

        public bool RegisterActionTask(string serviceCategory, string taskCategory, string execTaskID, string execCaseID, string taskID, out string errMsg)
        {
            bool invokeSuccess = true;
            errMsg = string.Empty;

            try
            {
                // Parse is case-sensitive here, and an unknown name throws, which the catch turns
                // into a false result and an error status on the task. Defined categories other
                // than DataFlow and WeiXin match no case and still return true.
                switch ((enuServiceCategory)Enum.Parse(typeof(enuServiceCategory), serviceCategory))
                {
                    case enuServiceCategory.DataFlow:
                        var objDataTask = new clsServiceInvokeForDataTask();
                        // A new dispatcher object is captured per job, and Hangfire stores the
                        // call with its four arguments to run later, so true here means queued,
                        // not executed.
                        BackgroundJob.Enqueue(() => objDataTask.InvokeDataFlowActionTask(taskCategory, execTaskID, execCaseID, taskID));
                        break;
                    case enuServiceCategory.WeiXin:
                        var objWxTask = new clsServiceInvokeForWeiXinTask();
                        BackgroundJob.Enqueue(() => objWxTask.InvokeWxAppActionTask(taskCategory, execTaskID, execCaseID, taskID));
                        break;
                }
            }
            catch (Exception ex)
            {
                invokeSuccess = false;
                errMsg = ex.Message;
            }

            if (!invokeSuccess)
            {
                // Only a failed enqueue changes the task status here; after a successful one,
                // status is left to the dispatched job.
                this.Update_ExecTask_Status(execTaskID, enuTaskStatusCategory.错误, errMsg, 0);
            }

            this.Record_SvcOpsLog(serviceCategory, taskCategory, execCaseID, execTaskID, string.Empty, string.Empty, "Register Action", string.Empty, -1, invokeSuccess, invokeSuccess ? "Submit request" : errMsg, 0);

            return invokeSuccess;
        }

        /// <summary>
        /// Writes one log entry marking the case complete and changes no case or task state itself.
        /// </summary>
        public void ExecutionComplete(string execCaseID)
        {
            Record_SvcOpsLog(enuServiceCategory.调度中心.ToString(), enuTaskCategory_Schedule.注册请求.ToString()
                , execCaseID, string.Empty, string.Empty, string.Empty, "GetNextAction", string.Empty, -1, true, "ExecCaseCompleted", 0);
            return;
        }

        #region ***Private Methods

        private bool InitiateExecutionCase(string scheduleID, out string errMsg)
        {
            bool invokeSuccess = true;
            errMsg = string.Empty;
            string execCaseID = string.Empty;

            if (string.IsNullOrEmpty(scheduleID))
            {
                invokeSuccess = false;
                errMsg = "The schedule ID is empty";
            }
            else
            {
                try
                {
                    // The transaction is committed before the next-step query and before any task
                    // jobs are enqueued, so those steps run after the new case is committed.
                    this._CurDataProvider.TransactionBegin();

                    procEXECInitiateExecCase objProcInitiate = new procEXECInitiateExecCase(this._CurDataProvider)
                    {
                        mScheduleID = scheduleID
                    };
                    objProcInitiate.ProcExecute();
                    // The stored procedure returns the new case ID as an output; an empty ID is
                    // treated as a failure to create the case.
                    execCaseID = objProcInitiate.mExecCaseID;

                    this._CurDataProvider.TransactionCommit();

                    if (!string.IsNullOrEmpty(execCaseID))
                    {
                        invokeSuccess = InvokeNextStepActions(execCaseID, out errMsg);
                    }
                    else
                    {
                        invokeSuccess = false;
                        errMsg = string.Concat("Initate the Execution Case failed - ", scheduleID);
                    }
                }
                catch (Exception ex)
                {
                    invokeSuccess = false;
                    errMsg = ex.Message;
                    this._CurDataProvider.TransactionRollBack();
                }
            }

            if (!invokeSuccess)
            {
                // Logged under the schedule ID, since a case ID may not exist on this path.
                Record_SvcOpsLog(enuServiceCategory.调度中心.ToString(), string.Empty, scheduleID, invokeSuccess, errMsg);
            }

            return invokeSuccess;
        }

        private bool InvokeNextStepActions(string execCaseID, out string errMsg)
        {
            bool invokeSuccess = true;
            errMsg = string.Empty;
            string execCaseStatus = string.Empty;
            string preExecCaseStatus = string.Empty;
            string execTaskIDs = string.Empty;

            //Get the ActionItems invoked 
            execTaskIDs = string.Empty;
            //State out from Case
            if (!string.IsNullOrEmpty(execCaseID))
            {
                try
                {
                    // The lock covers only the stored procedure call and the reading of its
                    // outputs; dispatching below runs outside it.
                    lock (objLock)
                    {
                        procEXECGetNextStepTaskList objGetNextStepTaskList = new procEXECGetNextStepTaskList(this._CurDataProvider)
                        {
                            mExecCaseID = execCaseID
                        };
                        objGetNextStepTaskList.ProcExecute();
                        execTaskIDs = objGetNextStepTaskList.mReadyExecTaskIDs;
                        preExecCaseStatus = objGetNextStepTaskList.mPreExecCaseStatus;
                        execCaseStatus = objGetNextStepTaskList.mExecCaseStatus;
                    }

                    // An empty or unknown status string fails the whole call without dispatching
                    // anything.
                    if (!Enum.IsDefined(typeof(enuTaskStatusCategory), execCaseStatus))
                    {
                        invokeSuccess = false;
                        errMsg = string.Concat("Undefined Case Status - ", execCaseStatus);
                    }
                    else
                    {
                        enuTaskStatusCategory typCaseStatusCategory = (enuTaskStatusCategory)Enum.Parse(typeof(enuTaskStatusCategory), execCaseStatus);
                        switch (typCaseStatusCategory)
                        {
                            // A 挂起 case returns true with nothing dispatched.
                            case enuTaskStatusCategory.挂起:
                                //Do nothing.
                                break;
                            case enuTaskStatusCategory.就绪:
                                //invoke the action tasks
                                foreach (var execTaskItem in execTaskIDs.Split(','))
                                {
                                    if (!string.IsNullOrWhiteSpace(execTaskItem))
                                    {
                                        string[] arrTaskParameter = execTaskItem.Split(':');
                                        // Each item needs at least five fields, and field index 3
                                        // is never read. An item with fewer fields fails the call
                                        // but does not stop later items from being dispatched.
                                        if (arrTaskParameter != null && arrTaskParameter.Length > 4)
                                        {
                                            //check whether the execution ID exists
                                            string execTaskID = arrTaskParameter[0];
                                            string taskCategory = arrTaskParameter[1];
                                            string serviceCategory = arrTaskParameter[2];
                                            string taskID = arrTaskParameter[4];

                                            // A failed dispatch keeps the result and message, so a
                                            // later success does not hide an earlier failure.
                                            if (!RegisterActionTask(serviceCategory, taskCategory, execTaskID, execCaseID, taskID, out string strTaskErrMsg))
                                            {
                                                invokeSuccess = false;
                                                errMsg = strTaskErrMsg;
                                            }

                                        }
                                        else
                                        {
                                            invokeSuccess = false;
                                            errMsg = string.Concat("Invalid Available ExecTaskID List Format - ", execTaskItem);
                                        }
                                    }
                                }
                                break;
                            // Each of these three statuses ends progress for the case with a
                            // completion log entry and a true result.
                            case enuTaskStatusCategory.完全完成:
                            case enuTaskStatusCategory.部分完成:
                            case enuTaskStatusCategory.错误:
                                //Stop progressing. When all related tasks are finished.
                                ExecutionComplete(execCaseID);
                                break;
                        }
                    }

                }
                catch (Exception ex)
                {
                    invokeSuccess = false;
                    errMsg = ex.Message;
                }
            }
            else
            {
                invokeSuccess = false;
                errMsg = "Invalid Execution Case ID";
            }

            // When several items fail, one entry is logged carrying the last failure's message,
            // even if other tasks were dispatched.
            if (!invokeSuccess)
            {
                Record_SvcOpsLog(enuServiceCategory.调度中心.ToString(), enuTaskCategory_Schedule.注册请求.ToString(), execCaseID
                    , string.Empty, string.Empty, string.Empty, "Register Action", string.Empty, -1, invokeSuccess, invokeSuccess ? "Register action request" : errMsg, 0);
            }

            // InitiateExecutionCase and the public overload pass this result on, and a false
            // result there triggers their own logging.
            return invokeSuccess;
        }

        #endregion
    }
}
