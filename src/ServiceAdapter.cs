/*
 * Implements the schedule center service contract by turning incoming calls into Hangfire jobs and
 * logging each outcome. One-off schedules and next-step requests are enqueued as background jobs,
 * and recurring schedules are added or replaced by schedule ID with a cron string. Action tasks go
 * to clsServiceInvokeForScheduleTask.RegisterActionTask, which dispatches them by service
 * category. Each method catches exceptions from the Hangfire or business calls and records the
 * result through Record_SvcOpsLog instead of rethrowing, so callers get no error back.
 */
using System;
using PrilaNor.BISuit.BizLogic.ServiceManagement;
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.BizLogic.BizData;
using PrilaNor.BISuit.Service.Interface;
using PrilaNor.BISuit.Service.ScheduleCenter.data;
using Hangfire;

namespace PrilaNor.BISuit.Service.ScheduleCenter
{
    public class ServiceAdapter : IScheduleCenterServiceContract
    {
        /// <summary>
        /// Used for logging and for RegisterActionTask; the jobs enqueued below capture their own
        /// separate instances.
        /// </summary>
        clsServiceInvokeForScheduleTask _objBiz = new clsServiceInvokeForScheduleTask();

        #region IScheduleCenterServiceContract Members

        //接收来自WCF的调用请求
        public void RegisterInTimeSchedule(string serviceCategory,string scheduleID)
        {
            bool registerSuccess = true;
            string registerErrMsg = string.Empty;

            try
            {
                clsServiceInvokeForScheduleTask objSchedule = new clsServiceInvokeForScheduleTask();
                // Hangfire stores the method call with its two string arguments and runs it later
                // on a job server, so this returns as soon as the job is stored.
                BackgroundJob.Enqueue(() => objSchedule.InvokeScheduleCall(serviceCategory, scheduleID));
            }
            catch (Exception ex)
            {
                registerSuccess = false;
                registerErrMsg = ex.Message;
            }

            _objBiz.Record_SvcOpsLog(enuServiceCategory.调度中心.ToString(), enuTaskCategory_Schedule.调度中心提交.ToString()
                , scheduleID, registerSuccess, registerSuccess ? "Registerred" : registerErrMsg);
        }

        public void RegisterRecurringSchedule(string serviceCategory, string scheduleID, string cronString)
        {
            bool registerSuccess = true;
            string registerErrMsg = string.Empty;

            try
            {
                // The schedule ID doubles as the recurring job ID, so registering the same ID
                // again replaces the earlier cron and arguments instead of adding a second job.
                RecurringJob.AddOrUpdate<clsServiceInvokeForScheduleTask>(scheduleID, x => x.InvokeScheduleCall(serviceCategory, scheduleID), cronString);
            }
            catch (Exception ex)
            {
                registerSuccess = false;
                registerErrMsg = ex.Message;
            }

            _objBiz.Record_SvcOpsLog(enuServiceCategory.调度中心.ToString(), enuTaskCategory_Schedule.调度中心提交.ToString(), scheduleID, registerSuccess, registerErrMsg);
        }

        public void RemoveScheduleIfExists(string scheduleID)
        {
            bool registerSuccess = true;
            string registerErrMsg = string.Empty;

            try
            {
                // Removes by the same ID used in RegisterRecurringSchedule; an ID with no job is
                // not treated as an error.
                RecurringJob.RemoveIfExists(scheduleID);
            }
            catch (Exception ex)
            {
                registerSuccess = false;
                registerErrMsg = ex.Message;
            }

            _objBiz.Record_SvcOpsLog(enuServiceCategory.调度中心.ToString(), enuTaskCategory_Schedule.删除Recurring.ToString()
                , scheduleID, registerSuccess, registerSuccess ? "Removed Schedule" : registerErrMsg);
        }
        
        /// <summary>
        /// Empty body: a call succeeds with no side effect here.
        /// </summary>
        public void Touch()
        {
        }

        #endregion

        #region IScheduleCenterServiceContract Members


        public void RegisterNextStepTask(string execCaseID)
        {
            bool registerSuccess = true;
            string registerErrMsg = string.Empty;
            try
            {
                clsServiceInvokeForScheduleTask objSchedule = new clsServiceInvokeForScheduleTask();
                // Runs InvokeNextStepActions in the background, which reads the case's ready tasks
                // and dispatches them.
                BackgroundJob.Enqueue(() => objSchedule.InvokeNextStepActions(execCaseID));
            }
            catch (Exception ex)
            {
                registerSuccess = false;
                registerErrMsg = ex.Message;
            }

            _objBiz.Record_SvcOpsLog(enuServiceCategory.调度中心.ToString(), enuTaskCategory_Schedule.注册请求.ToString(), execCaseID
                , string.Empty, string.Empty, string.Empty, "RegisterNextStep", string.Empty, -1, registerSuccess, registerSuccess ? "Register next step" : registerErrMsg, 0);
        }
        #endregion
        #region IScheduleCenterServiceContract Members


        public void RegisterActionTask(string serviceCategory,string taskCategory,string execTaskID, string execCaseID, string taskID)
        {
            bool registerSuccess = true;
            string registerErrMsg = string.Empty;

            try
            {
                // The business method reports failure through its return value and out message;
                // the catch covers only exceptions that still escape it.
                registerSuccess = _objBiz.RegisterActionTask(serviceCategory,taskCategory,execTaskID, execCaseID, taskID,out registerErrMsg);
            }
            catch (Exception ex)
            {
                registerSuccess = false;
                registerErrMsg = ex.Message;
            }

            _objBiz.Record_SvcOpsLog(serviceCategory, taskCategory, execCaseID, execTaskID, string.Empty, string.Empty
                , "Register Action", string.Empty, -1, registerSuccess, registerSuccess ? "Register new action" : registerErrMsg, 0);
        }
        #endregion
    }
}
