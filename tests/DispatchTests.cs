using System;
using PrilaNor.BISuit.Service.ScheduleCenter.data;
using Xunit;

namespace PrilaNor.BISuit.Tests
{
    // Action tasks dispatched to the slave services.
    public class DispatchTests
    {
        [Theory]
        [InlineData("DataFlow", "数据转换", "InvokeDataFlowTask")]
        [InlineData("WeiXin", "模板消息", "InvokeWxAppService")]
        public void ActionTaskReachesItsSlaveService(string strServiceCategory, string strTaskCategory, string strMethod)
        {
            string strCaseID = Helpers.NewID(), strExecTaskID = Helpers.NewID();
            Helpers.Service().RegisterActionTask(strServiceCategory, strTaskCategory, strExecTaskID, strCaseID, "T9");
            Assert.Equal(strMethod + " taskCategory=" + strTaskCategory + " execCaseID=" + strCaseID + " execTaskID=" + strExecTaskID + " taskID=T9"
                , Helpers.SlaveLine(strExecTaskID).Trim());
            // The log row is read through WaitFor rather than at once.
            object[] arrLog = Helpers.WaitFor(() => Helpers.Row("SELECT success, exec_task_id, invoke_url FROM svc_ops_log WHERE ref_id = $1 AND action_name = 'Invoke'", strCaseID));
            // success, exec_task_id and invoke_url must match, and the URL is compared with the
            // service_invoking row, so the two records have to agree.
            Assert.Equal(new object[] { true, strExecTaskID, Helpers.Row("SELECT invoke_url FROM service_invoking WHERE exec_case_id = $1 AND exec_task_id = $2", strCaseID, strExecTaskID)[0] }, arrLog);
        }

        //Each failure: the task's status after it, and the logged message
        static void CheckFailure(string strTask, Action<string, string> actInvoke, string strStatus, string strMessage)
        {
            string strCaseID = ScheduleTests.NewCase(strTask);
            actInvoke(ScheduleTests.TaskID(strCaseID, "T1"), strCaseID);
            Assert.Equal(strStatus, Helpers.Row("SELECT status FROM exec_task WHERE exec_case_id = $1", strCaseID)[0]);
            Assert.Contains(strMessage, (string)Helpers.LastLog(strCaseID)[1]);
        }

        [Fact]
        public void ActionTaskFailuresAreLoggedAndDataFlowTasksMarkedError()
        {
            // "Nope" is in neither category enum, so both dispatchers are expected to log it as an
            // undefined category.
            CheckFailure("DataFlow:数据抽取:1", (t, c) => new clsServiceInvokeForDataTask().InvokeDataFlowActionTask("Nope", t, c, "T1"), "错误", "Not defined Task Category - Nope");
            CheckFailure("WeiXin:消息推送:1", (t, c) => new clsServiceInvokeForWeiXinTask().InvokeWxAppActionTask("Nope", t, c, "T1"), "挂起", "Not defined Task Category - Nope");
            //No slave registered in this environment (EnvType TEST)
            CheckFailure("DataFlow:数据抽取:1", (t, c) => new clsServiceInvokeForDataTask().InvokeDataFlowActionTask("数据抽取", t, c, "T1"), "错误", "No service found - 数据抽取");
            // No slave is registered for these categories under the TEST environment, so the
            // lookup finds no host and "No service found" is logged.
            CheckFailure("WeiXin:消息推送:1", (t, c) => new clsServiceInvokeForWeiXinTask().InvokeWxAppActionTask("消息推送", t, c, "T1"), "挂起", "No service found - 消息推送");
            //Undefined service category, through the service
            CheckFailure("DataFlow:数据抽取:1", (t, c) => Helpers.Service().RegisterActionTask("Nope", "数据抽取", t, c, "T1"), "错误", "Nope");
        }
    }
}
