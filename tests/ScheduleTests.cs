using System;
using PrilaNor.BISuit.BizLogic.BizData;
using PrilaNor.BISuit.BizLogic.ServiceManagement;
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.Service.ScheduleCenter.data;
using Xunit;

namespace PrilaNor.BISuit.Tests
{
    // Schedule runs, recurring runs and next steps of execution cases.
    public class ScheduleTests
    {
        /// <summary>
        /// The case ID is read after ProcExecute. A schedule with no tasks yields string.Empty.
        /// </summary>
        public static string NewCase(params string[] arrTasks)
        {
            procEXECInitiateExecCase objProc = new procEXECInitiateExecCase(new clsDataProvider()) { mScheduleID = Helpers.NewSchedule(arrTasks) };
            objProc.ProcExecute();
            return objProc.mExecCaseID;
        }

        public static string TaskID(string strExecCaseID, string strTaskID)
        {
            // Row returns null when nothing matches, so an unknown pair fails here on indexing.
            return (string)Helpers.Row("SELECT exec_task_id FROM exec_task WHERE exec_case_id = $1 AND task_id = $2", strExecCaseID, strTaskID)[0];
        }

        static void SetStatus(string strExecCaseID, string strTaskID, enuTaskStatusCategory typStatus)
        {
            new clsServiceBasicDataOpr().Update_ExecTask_Status(TaskID(strExecCaseID, strTaskID), typStatus, string.Empty, 0);
        }

        [Fact]
        public void InTimeScheduleStartsACaseAndDispatchesItsFirstStep()
        {
            string strScheduleID = Helpers.NewSchedule("DataFlow:数据抽取:1", "DataFlow:数据加载:1", "DataFlow:数据转换:2");
            Helpers.Service().RegisterInTimeSchedule("DataFlow", strScheduleID);
            // Index 1 of LastLog is the message column.
            Assert.Equal("Registerred", Helpers.LastLog(strScheduleID)[1]);

            // Waits up to 30 s for the service to create the case. If none appears, Row stays null
            // and indexing fails.
            string strCaseID = (string)Helpers.WaitFor(() => Helpers.Row("SELECT exec_case_id FROM exec_case WHERE schedule_id = $1", strScheduleID))[0];
            Assert.Equal("InvokeDataFlowTask taskCategory=数据抽取 execCaseID=" + strCaseID + " execTaskID=" + TaskID(strCaseID, "T1") + " taskID=T1"
                , Helpers.SlaveLine(TaskID(strCaseID, "T1")).Trim());
            Assert.Contains("taskCategory=数据加载", Helpers.SlaveLine(TaskID(strCaseID, "T2")));
            Assert.Equal("挂起", Helpers.Row("SELECT status FROM exec_task WHERE exec_task_id = $1", TaskID(strCaseID, "T3"))[0]);
        }

        [Fact]
        public void RecurringScheduleRunsEachMinuteAndFromTheDashboardUntilRemoved()
        {
            string strScheduleID = Helpers.NewSchedule("DataFlow:数据抽取:1");
            Func<long> funcCases = () => (long)Helpers.Row("SELECT count(*) FROM exec_case WHERE schedule_id = $1", strScheduleID)[0];
            // The cron expression "* * * * *" fires every minute.
            Helpers.Service().RegisterRecurringSchedule("DataFlow", strScheduleID, "* * * * *");
            // Index 0 of LastLog is the success column.
            Assert.Equal(true, Helpers.LastLog(strScheduleID)[0]);
            Assert.Contains(strScheduleID, HostTests.Send("/myHangfire/recurring"));

            // Triggers the recurring job, whose ID is the schedule ID, from the dashboard. A 204
            // status means the trigger was accepted.
            Assert.StartsWith("204", HostTests.Send("/myHangfire/recurring/trigger", "jobs[]=" + strScheduleID));
            // The manual trigger must create a case within 15 s. A second case within 90 s can
            // only come from the minute schedule. The empty string is just a non-null marker for
            // WaitFor.
            Assert.NotNull(Helpers.WaitFor(() => funcCases() >= 1 ? "" : null, 15));
            Assert.NotNull(Helpers.WaitFor(() => funcCases() >= 2 ? "" : null, 90));

            Helpers.Service().RemoveScheduleIfExists(strScheduleID);
            Assert.Equal("Removed Schedule", Helpers.LastLog(strScheduleID)[1]);
            Assert.DoesNotContain(strScheduleID, HostTests.Send("/myHangfire/recurring"));

            // An invalid cron expression does not throw here; it leaves a log row with success
            // false.
            Helpers.Service().RegisterRecurringSchedule("DataFlow", strScheduleID, "not a cron");
            Assert.Equal(false, Helpers.LastLog(strScheduleID)[0]);
        }

        [Fact]
        public void NextStepDispatchesTheNextStepAndCompletesTheCase()
        {
            string strCaseID = NewCase("DataFlow:数据抽取:1", "WeiXin:消息推送:2");
            Helpers.Service().RegisterNextStepTask(strCaseID);
            Assert.NotNull(Helpers.SlaveLine(TaskID(strCaseID, "T1")));

            //Step 1 still runs: the case waits
            Helpers.Service().RegisterNextStepTask(strCaseID);
            // Marking T1 complete ends step 1, so the next call dispatches T2.
            SetStatus(strCaseID, "T1", enuTaskStatusCategory.完全完成);
            Helpers.Service().RegisterNextStepTask(strCaseID);
            Assert.Equal("InvokeWxAppService taskCategory=消息推送 execCaseID=" + strCaseID + " execTaskID=" + TaskID(strCaseID, "T2") + " taskID=T2"
                , Helpers.SlaveLine(TaskID(strCaseID, "T2")).Trim());
            // Exactly one service_invoking row shows T2 was dispatched once.
            Assert.Equal(1L, Helpers.Row("SELECT count(*) FROM service_invoking WHERE exec_case_id = $1 AND exec_task_id = $2", strCaseID, TaskID(strCaseID, "T2"))[0]);

            SetStatus(strCaseID, "T2", enuTaskStatusCategory.完全完成);
            Helpers.Service().RegisterNextStepTask(strCaseID);
            // With every task complete, the next call logs ExecCaseCompleted against the case ID.
            // One invoking row per task gives 2 in total.
            Assert.NotNull(Helpers.WaitFor(() => Helpers.Row("SELECT 1 FROM svc_ops_log WHERE ref_id = $1 AND message = 'ExecCaseCompleted'", strCaseID)));
            Assert.Equal(2L, Helpers.Row("SELECT count(*) FROM service_invoking WHERE exec_case_id = $1", strCaseID)[0]);
        }

        [Fact]
        public void ScheduleCallAndNextStepLogTheirFailures()
        {
            clsServiceInvokeForScheduleTask objBiz = new clsServiceInvokeForScheduleTask();
            string strScheduleID = Helpers.NewSchedule("WeiXin:消息推送:1");
            // Checks in turn an undefined category, an empty schedule ID, an unknown schedule ID
            // and an empty case ID. Each failure is logged with the ID passed in as ref_id.
            objBiz.InvokeScheduleCall("Nope", strScheduleID);
            Assert.Equal("Undefined task category - Nope", Helpers.LastLog(strScheduleID)[1]);
            objBiz.InvokeScheduleCall("DataFlow", string.Empty);
            Assert.Equal("The schedule ID is empty", Helpers.LastLog(string.Empty)[1]);
            string strUnknownID = Helpers.NewID();
            objBiz.InvokeScheduleCall("DataFlow", strUnknownID);
            Assert.Equal("Initate the Execution Case failed - " + strUnknownID, Helpers.LastLog(strUnknownID)[1]);
            objBiz.InvokeNextStepActions(string.Empty);
            Assert.Equal("Invalid Execution Case ID", Helpers.LastLog(string.Empty)[1]);

            //A defined category other than DataFlow does nothing
            string strOtherID = Helpers.NewSchedule("WeiXin:消息推送:1");
            objBiz.InvokeScheduleCall("WeiXin", strOtherID);
            Assert.Null(Helpers.Row("SELECT 1 FROM exec_case WHERE schedule_id = $1", strOtherID));
            Assert.Null(Helpers.LastLog(strOtherID));

            //A failed dispatch is reported though a later one of the step succeeds
            string strCaseID = NewCase("Nope:数据抽取:1", "DataFlow:数据加载:1");
            Helpers.Service().RegisterNextStepTask(strCaseID);
            Assert.NotNull(Helpers.WaitFor(() => Helpers.Row("SELECT 1 FROM svc_ops_log WHERE ref_id = $1 AND action_name = 'Register Action' AND exec_task_id = '' AND NOT success", strCaseID)));
        }

        //Status, before status and ready list of the case after one call
        static string[] Next(string strCaseID)
        {
            procEXECGetNextStepTaskList objProc = new procEXECGetNextStepTaskList(new clsDataProvider()) { mExecCaseID = strCaseID };
            objProc.ProcExecute();
            // Returns status, previous status and the ready list. Each ready entry is
            // "execTaskID:taskCategory:serviceCategory:step:taskID", and entries are joined by
            // commas.
            return new[] { objProc.mExecCaseStatus, objProc.mPreExecCaseStatus, objProc.mReadyExecTaskIDs };
        }

        [Fact]
        public void CaseStatusFollowsTheStepsOfItsTasks()
        {
            Assert.Equal(string.Empty, NewCase());
            string strCaseID = NewCase("DataFlow:数据抽取:1", "WeiXin:消息推送:1", "DataFlow:数据加载:2");
            // The first call lists both step-1 tasks and moves the case from 挂起 to 就绪.
            Assert.Equal(new[] { "就绪", "挂起", TaskID(strCaseID, "T1") + ":数据抽取:DataFlow:1:T1," + TaskID(strCaseID, "T2") + ":消息推送:WeiXin:1:T2" }
                , Next(strCaseID));
            // A second call with nothing finished lists nothing, because tasks already handed out
            // are not listed again, and the case returns to 挂起.
            Assert.Equal(new[] { "挂起", "就绪", "" }, Next(strCaseID));
            SetStatus(strCaseID, "T1", enuTaskStatusCategory.完全完成);
            // Only one of the two step-1 tasks is done, so the case still waits.
            Assert.Equal("挂起", Next(strCaseID)[0]);
            SetStatus(strCaseID, "T2", enuTaskStatusCategory.完全完成);
            // Once all of step 1 is done, step 2 becomes ready.
            Assert.Equal(new[] { "就绪", "挂起", TaskID(strCaseID, "T3") + ":数据加载:DataFlow:2:T3" }, Next(strCaseID));
            SetStatus(strCaseID, "T3", enuTaskStatusCategory.完全完成);
            Assert.Equal("完全完成", Next(strCaseID)[0]);

            //An error waits for the running tasks, then ends the case
            strCaseID = NewCase("DataFlow:数据抽取:1", "DataFlow:数据加载:1", "DataFlow:数据转换:2");
            Next(strCaseID);
            SetStatus(strCaseID, "T1", enuTaskStatusCategory.错误);
            // T1 failed but T2 is still running, so the case waits.
            Assert.Equal("挂起", Next(strCaseID)[0]);
            SetStatus(strCaseID, "T2", enuTaskStatusCategory.完全完成);
            // When T2 completes, the case ends as 部分完成 with nothing ready, and T3 of step 2 is
            // never listed.
            Assert.Equal(new[] { "部分完成", "挂起", "" }, Next(strCaseID));
            strCaseID = NewCase("DataFlow:数据抽取:1");
            Next(strCaseID);
            SetStatus(strCaseID, "T1", enuTaskStatusCategory.错误);
            // With its only task in error, the case ends as 错误.
            Assert.Equal("错误", Next(strCaseID)[0]);
        }
    }
}
