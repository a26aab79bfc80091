using PrilaNor.BISuit.DataAccess;

namespace PrilaNor.BISuit.BizLogic.BizData
{
    /// <summary>
    /// Creates an execution case, with its tasks, for mScheduleID; mExecCaseID is empty when the
    /// schedule has no tasks.
    /// </summary>
    public class procEXECInitiateExecCase
    {
        private readonly clsDataProvider _CurDataProvider;
        public string mScheduleID;
        public string mExecCaseID;

        public procEXECInitiateExecCase(clsDataProvider dataProvider)
        {
            _CurDataProvider = dataProvider;
        }

        public void ProcExecute()
        {
            mExecCaseID = (string)_CurDataProvider.ExecuteRow("SELECT exec_initiate_exec_case($1)", mScheduleID)[0];
        }
    }

    /// <summary>
    /// Hands out the tasks of mExecCaseID that may start now, as "execTaskID:taskCategory:serviceCategory:stepNo:taskID,..."
    /// and updates the case status (enuTaskStatusCategory names).
    /// </summary>
    public class procEXECGetNextStepTaskList
    {
        private readonly clsDataProvider _CurDataProvider;
        public string mExecCaseID;
        public string mPreExecCaseStatus;
        public string mExecCaseStatus;
        public string mReadyExecTaskIDs;

        public procEXECGetNextStepTaskList(clsDataProvider dataProvider)
        {
            _CurDataProvider = dataProvider;
        }

        public void ProcExecute()
        {
            object[] arrRow = _CurDataProvider.ExecuteRow("SELECT pre_status, case_status, ready_tasks FROM exec_get_next_step_task_list($1)", mExecCaseID);
            mPreExecCaseStatus = arrRow[0] as string ?? string.Empty;
            mExecCaseStatus = arrRow[1] as string ?? string.Empty;
            mReadyExecTaskIDs = arrRow[2] as string ?? string.Empty;
        }
    }
}
