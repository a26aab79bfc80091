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
            object[] arrLog = Helpers.WaitFor(() => Helpers.Row("SELECT success, exec_task_id, invoke_url FROM svc_ops_log WHERE ref_id = $1 AND action_name = 'Invoke'", strCaseID));
            Assert.Equal(new object[] { true, strExecTaskID, Helpers.Row("SELECT invoke_url FROM service_invoking WHERE exec_case_id = $1 AND exec_task_id = $2", strCaseID, strExecTaskID)[0] }, arrLog);
        }

        static string Status(string strCaseID)
        {
            return (string)Helpers.Row("SELECT status FROM exec_task WHERE exec_case_id = $1", strCaseID)[0];
        }

        [Fact]
        public void ActionTaskFailuresAreLoggedAndDataFlowTasksMarkedError()
        {
            //Undefined task category
            string strCaseID = ScheduleTests.NewCase("DataFlow:数据抽取:1");
            new clsServiceInvokeForDataTask().InvokeDataFlowActionTask("Nope", ScheduleTests.TaskID(strCaseID, "T1"), strCaseID, "T1");
            Assert.Equal("错误", Status(strCaseID));
            Assert.Equal("Not defined Task Category - Nope", Helpers.LastLog(strCaseID)[1]);
            strCaseID = ScheduleTests.NewCase("WeiXin:消息推送:1");
            new clsServiceInvokeForWeiXinTask().InvokeWxAppActionTask("Nope", ScheduleTests.TaskID(strCaseID, "T1"), strCaseID, "T1");
            Assert.Equal("挂起", Status(strCaseID));
            Assert.Equal("Not defined Task Category - Nope", Helpers.LastLog(strCaseID)[1]);

            //No slave registered in this environment (EnvType TEST)
            strCaseID = ScheduleTests.NewCase("DataFlow:数据抽取:1");
            new clsServiceInvokeForDataTask().InvokeDataFlowActionTask("数据抽取", ScheduleTests.TaskID(strCaseID, "T1"), strCaseID, "T1");
            Assert.Equal("错误", Status(strCaseID));
            Assert.Equal("No service found - 数据抽取", Helpers.LastLog(strCaseID)[1]);
            strCaseID = ScheduleTests.NewCase("WeiXin:消息推送:1");
            new clsServiceInvokeForWeiXinTask().InvokeWxAppActionTask("消息推送", ScheduleTests.TaskID(strCaseID, "T1"), strCaseID, "T1");
            Assert.Equal("挂起", Status(strCaseID));
            Assert.Equal("No service found - 消息推送", Helpers.LastLog(strCaseID)[1]);

            //Undefined service category, through the service
            strCaseID = ScheduleTests.NewCase("DataFlow:数据抽取:1");
            Helpers.Service().RegisterActionTask("Nope", "数据抽取", ScheduleTests.TaskID(strCaseID, "T1"), strCaseID, "T1");
            Assert.Equal("错误", Status(strCaseID));
            Assert.Equal(new object[] { false, "Register Action" }, new[] { Helpers.LastLog(strCaseID)[0], Helpers.LastLog(strCaseID)[2] });
        }
    }
}
