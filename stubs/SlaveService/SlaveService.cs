// Stand-in for the suite's slave data-flow and WeiXin services, which are other programs: hosts both
// contracts over basicHttpBinding on 127.0.0.1, registers itself through RegisterHostService for each
// of their task categories in the configured environment, and prints each call that it receives.
using System;
using System.ServiceModel;
using System.Threading;
using PrilaNor.BISuit.BizLogic.ServiceManagement;
using PrilaNor.BISuit.Service.Interface;

namespace PrilaNor.BISuit.Stubs
{
    public class SlaveService : IDataFlowTaskServiceContract, IWeiXinServiceContract
    {
        public void InvokeDataFlowTask(string taskCategory, string execCaseID, string execTaskID, string taskID)
        {
            Console.WriteLine("InvokeDataFlowTask taskCategory={0} execCaseID={1} execTaskID={2} taskID={3}", taskCategory, execCaseID, execTaskID, taskID);
        }

        public void InvokeWxAppService(string taskCategory, string execCaseID, string execTaskID, string taskID)
        {
            Console.WriteLine("InvokeWxAppService taskCategory={0} execCaseID={1} execTaskID={2} taskID={3}", taskCategory, execCaseID, execTaskID, taskID);
        }

        //args: the port (default 8091)
        public static void Main(string[] args)
        {
            string strHostName = string.Format("http://127.0.0.1:{0}/SlaveService", args.Length > 0 ? args[0] : "8091");
            ServiceHost objHost = new ServiceHost(typeof(SlaveService), new Uri(strHostName));
            objHost.AddServiceEndpoint(typeof(IDataFlowTaskServiceContract), new BasicHttpBinding(), "DataFlow");
            objHost.AddServiceEndpoint(typeof(IWeiXinServiceContract), new BasicHttpBinding(), "WeiXin");
            objHost.Open();

            clsServiceBasicDataOpr objBiz = new clsServiceBasicDataOpr();
            foreach (string strTaskCategory in Enum.GetNames(typeof(enuTaskCategory_DataFlow)))
                objBiz.RegisterHostService(enuServiceCategory.DataFlow.ToString(), strTaskCategory, strHostName, strHostName + "/DataFlow", "InvokeDataFlowTask");
            foreach (string strTaskCategory in Enum.GetNames(typeof(enuTaskCategory_WX)))
                objBiz.RegisterHostService(enuServiceCategory.WeiXin.ToString(), strTaskCategory, strHostName, strHostName + "/WeiXin", "InvokeWxAppService");
            Console.WriteLine("Slave service stand-in at {0}", strHostName);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
