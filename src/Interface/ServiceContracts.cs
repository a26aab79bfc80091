using System.ServiceModel;

namespace PrilaNor.BISuit.Service.Interface
{
    /// <summary>
    /// The schedule center's own service (ServiceAdapter).
    /// </summary>
    [ServiceContract]
    public interface IScheduleCenterServiceContract
    {
        [OperationContract]
        void RegisterInTimeSchedule(string serviceCategory, string scheduleID);

        [OperationContract]
        void RegisterRecurringSchedule(string serviceCategory, string scheduleID, string cronString);

        [OperationContract]
        void RemoveScheduleIfExists(string scheduleID);

        [OperationContract]
        void Touch();

        [OperationContract]
        void RegisterNextStepTask(string execCaseID);

        [OperationContract]
        void RegisterActionTask(string serviceCategory, string taskCategory, string execTaskID, string execCaseID, string taskID);
    }

    /// <summary>
    /// The slave data-flow service that runs one action task.
    /// </summary>
    [ServiceContract]
    public interface IDataFlowTaskServiceContract
    {
        [OperationContract]
        void InvokeDataFlowTask(string taskCategory, string execCaseID, string execTaskID, string taskID);
    }

    /// <summary>
    /// The slave WeiXin service that runs one action task.
    /// </summary>
    [ServiceContract]
    public interface IWeiXinServiceContract
    {
        [OperationContract]
        void InvokeWxAppService(string taskCategory, string execCaseID, string execTaskID, string taskID);
    }
}
