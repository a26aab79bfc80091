namespace PrilaNor.BISuit.BizLogic.ServiceManagement
{
    public enum enuServiceCategory
    {
        调度中心,
        DataFlow,
        WeiXin
    }

    public enum enuTaskCategory_Schedule
    {
        调度中心提交,
        删除Recurring,
        注册请求
    }

    /// <summary>
    /// Status of an execution case or task; the names are stored as they are.
    /// </summary>
    public enum enuTaskStatusCategory
    {
        挂起,
        就绪,
        完全完成,
        部分完成,
        错误
    }

    //Task categories that the slave data-flow service takes
    public enum enuTaskCategory_DataFlow
    {
        数据抽取,
        数据转换,
        数据加载
    }

    //Task categories that the slave WeiXin service takes
    public enum enuTaskCategory_WX
    {
        消息推送,
        模板消息
    }
}
