using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using PrilaNor.BISuit.DataAccess;
using PrilaNor.BISuit.Service.Interface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrilaNor.BISuit.Tests
{
    // The started program (run.sh test): its URL, its service, the slave stand-in's output, the database.
    static class Helpers
    {
        public static readonly string Url = Environment.GetEnvironmentVariable("BISUIT_URL") ?? "http://127.0.0.1:8080";

        /// <summary>
        /// The named connection string must be in the test assembly's configuration, or reading its
        /// ConnectionString fails when the class is first used.
        /// </summary>
        public static readonly string ConnectionString = System.Configuration.ConfigurationManager.ConnectionStrings["FE_BISuit_DataConnectionSet"].ConnectionString;

        public static IScheduleCenterServiceContract Service()
        {
            // Builds a new factory and channel on each call, over BasicHttpBinding at
            // /ServiceAdapter.svc under the base URL.
            return new ChannelFactory<IScheduleCenterServiceContract>(new BasicHttpBinding(), Url + "/ServiceAdapter.svc").CreateChannel();
        }

        public static object[] Row(string strSQL, params object[] arrValues)
        {
            // Parameters fill $1, $2, ... in order. The tests treat a null result as "no row".
            return new clsDataProvider().ExecuteRow(strSQL, arrValues);
        }

        public static string NewID()
        {
            // Format "N" gives 32 hex digits without hyphens.
            return Guid.NewGuid().ToString("N");
        }

        //A schedule with tasks "serviceCategory:taskCategory:stepNo"; task IDs are T1, T2, ...
        public static string NewSchedule(params string[] arrTasks)
        {
            string strID = NewID();
            Row("INSERT INTO schedule VALUES ($1, 'test')", strID);
            for (int i = 0; i < arrTasks.Length; i++)
            {
                string[] arrTask = arrTasks[i].Split(':');
                // Example: "DataFlow:数据抽取:1" at index 0 becomes task T1 with service category
                // DataFlow, task category 数据抽取 and step 1. A spec without three colon-separated
                // parts throws IndexOutOfRangeException, and a non-numeric step throws
                // FormatException.
                Row("INSERT INTO schedule_task VALUES ($1, $2, $3, $4, $5)", strID, "T" + (i + 1), arrTask[0], arrTask[1], int.Parse(arrTask[2]));
            }
            return strID;
        }

        //The latest operation-log row for the ID: success, message, action
        public static object[] LastLog(string strRefID)
        {
            return Row("SELECT success, message, action_name FROM svc_ops_log WHERE ref_id = $1 ORDER BY log_id DESC LIMIT 1", strRefID);
        }

        public static T WaitFor<T>(Func<T> funcGet, int intSeconds = 30) where T : class
        {
            // Polls every 500 ms and checks before each sleep, so the getter runs at least once
            // even with zero seconds. After the deadline the last value, possibly null, is
            // returned.
            for (DateTime dtEnd = DateTime.Now.AddSeconds(intSeconds); ; Thread.Sleep(500))
            {
                T objValue = funcGet();
                if (objValue != null || DateTime.Now > dtEnd) return objValue;
            }
        }

        //The slave stand-in's line that names the execution task, once it arrives
        public static string SlaveLine(string strExecTaskID)
        {
            // A relative default path, resolved against the test run's working directory.
            string strLog = Environment.GetEnvironmentVariable("BISUIT_SLAVE_LOG") ?? "../.run/slave.log";
            return WaitFor(() =>
            {
                using (StreamReader objReader = new StreamReader(new FileStream(strLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return objReader.ReadToEnd().Split('\n').FirstOrDefault(l => l.Contains("execTaskID=" + strExecTaskID + " "));
            });
        }
    }
}
