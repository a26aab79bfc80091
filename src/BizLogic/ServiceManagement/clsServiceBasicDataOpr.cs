/*
 * Keeps the service registry, task status and operation log in PostgreSQL through the instance's
 * own clsDataProvider. Slave hosts record themselves with RegisterHostService under the
 * environment taken from appSettings "EnvType". Get_Slave_Service then picks, for a category and
 * an environment, the host that registered or renewed last. Calls to a slave are noted with
 * Register_Service_Invoking_Item, task progress goes through Update_ExecTask_Status, and
 * Record_SvcOpsLog appends log rows. No method here opens a transaction, so each statement runs on
 * its own connection unless one is open on the provider.
 */
using System;
using System.Configuration;
using System.Web;
using PrilaNor.BISuit.DataAccess;

namespace PrilaNor.BISuit.BizLogic.ServiceManagement
{
    /// <summary>
    /// Service registry, execution task status and operation log, shared by the registration page,
    /// the WCF service and the background jobs.
    /// </summary>
    public class clsServiceBasicDataOpr
    {
        /// <summary>
        /// Each instance builds its own provider, which reads the connection string when it is
        /// constructed, so instances share no connection or transaction.
        /// </summary>
        protected clsDataProvider _CurDataProvider = new clsDataProvider();

        //The environment that this host serves (appSettings "EnvType")
        protected string _CurEnvType = ConfigurationManager.AppSettings["EnvType"];

        //Scheme, host, port and application path of the current request
        public string GetCurrentHostName()
        {
            // Needs a current web request: HttpContext.Current is null elsewhere, for example on a
            // background job or in a console host.
            HttpRequest objRequest = HttpContext.Current.Request;
            return objRequest.Url.GetLeftPart(UriPartial.Authority) + objRequest.ApplicationPath.TrimEnd('/');
        }

        //Records, or renews, that hostName serves the category in this environment
        public void RegisterHostService(string serviceCategory, string taskCategory, string hostName, string invokeURL, string invokeMethod)
        {
            // The conflict target is all four key columns, so the same host registering the same
            // categories in the same environment again updates its URL, method and register_time
            // instead of adding a row. clock_timestamp() is the wall-clock time of the statement
            // itself, and that renewed time is what makes the host the latest one for
            // Get_Slave_Service.
            _CurDataProvider.ExecuteNonQuery(@"INSERT INTO service_registry (service_category, task_category, env_type, host_name, invoke_url, invoke_method)
                VALUES ($1, $2, $3, $4, $5, $6) ON CONFLICT (service_category, task_category, env_type, host_name)
                DO UPDATE SET invoke_url = $5, invoke_method = $6, register_time = clock_timestamp()"
                , serviceCategory, taskCategory, _CurEnvType, hostName, invokeURL, invokeMethod);
        }

        //The latest registered host for the category (empty when none); its URL goes to serviceInvokeURL
        public string Get_Slave_Service(string serviceCategory, string taskCategory, string envType, ref string serviceInvokeURL)
        {
            // Only the row with the newest register_time counts: after host a, then host b, then
            // host a again register, a is returned with the URL of its second registration.
            object[] arrRow = _CurDataProvider.ExecuteRow(@"SELECT host_name, invoke_url FROM service_registry
                WHERE service_category = $1 AND task_category = $2 AND env_type = $3 ORDER BY register_time DESC LIMIT 1"
                , serviceCategory, taskCategory, envType);
            // With no row, serviceInvokeURL is left as the caller passed it, and the empty return
            // is the only sign that nothing was found.
            if (arrRow == null) return string.Empty;
            serviceInvokeURL = (string)arrRow[1];
            return (string)arrRow[0];
        }

        /// <summary>
        /// Unlike the other writers here, this one reports a failure through its result and errMsg
        /// instead of throwing; errMsg is only written when the insert fails.
        /// </summary>
        public bool Register_Service_Invoking_Item(string slaveServiceURI, string serviceInvokeURL, string execCaseID, string execTaskID, ref string errMsg)
        {
            try
            {
                _CurDataProvider.ExecuteNonQuery(@"INSERT INTO service_invoking (slave_service_uri, invoke_url, exec_case_id, exec_task_id)
                    VALUES ($1, $2, $3, $4)", slaveServiceURI, serviceInvokeURL, execCaseID, execTaskID);
                return true;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return false;
            }
        }

        public void Update_ExecTask_Status(string execTaskID, enuTaskStatusCategory status, string message, int progress)
        {
            // An unknown execTaskID updates no row and raises no error. now() in PostgreSQL is the
            // start time of the current transaction, not the time of this statement.
            _CurDataProvider.ExecuteNonQuery(@"UPDATE exec_task SET status = $2, message = $3, progress = $4, update_time = now()
                WHERE exec_task_id = $1", execTaskID, status.ToString(), message, progress);
        }

        #region Operation Log

        public void Record_SvcOpsLog(string serviceCategory, string taskCategory, string refID, bool success, string message)
        {
            // The short form logs with empty task fields, stepNo -1 and retryTimes 0, for events
            // that belong to no task.
            Record_SvcOpsLog(serviceCategory, taskCategory, refID, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, -1, success, message, 0);
        }

        public void Record_SvcOpsLog(string serviceCategory, string taskCategory, string refID, string execTaskID, string taskID, string slaveServiceURI
            , string actionName, string serviceInvokeURL, int stepNo, bool success, string message, int retryTimes)
        {
            // The values bind by position to $1 to $12, so a new column needs the same place in
            // the column list and in the argument list.
            _CurDataProvider.ExecuteNonQuery(@"INSERT INTO svc_ops_log (service_category, task_category, ref_id, exec_task_id, task_id, slave_service_uri
                , action_name, invoke_url, step_no, success, message, retry_times) VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12)"
                , serviceCategory, taskCategory, refID, execTaskID, taskID, slaveServiceURI, actionName, serviceInvokeURL, stepNo, success, message, retryTimes);
        }

        #endregion
    }
}
