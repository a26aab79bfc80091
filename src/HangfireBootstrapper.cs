/*
 * Holds the single process-wide Hangfire background job server for the web application. Start,
 * under a lock, configures SQL Server job storage that polls queues every 10 seconds and creates
 * the server once. Stop disposes the server and unregisters from the hosting environment, which
 * also calls Stop when it shuts the application down.
 */
using System;
using System.Web.Hosting;
using Hangfire;
using Hangfire.SqlServer;

namespace PrilaNor.BISuit.Service.ScheduleCenter
{
    public class HangfireBootstrapper : IRegisteredObject
    {
        public static readonly HangfireBootstrapper Instance = new HangfireBootstrapper();

        private bool _started;

        private BackgroundJobServer _backgroundJobServer;
        private readonly object _lockObject = new object();

        private HangfireBootstrapper()
        {
        }

        public void Start()
        {
            lock (_lockObject)
            {
                // The flag is never reset, so after Stop a later Start returns without creating a
                // new server.
                if (_started) return;
                _started = true;

                // Registering lets the hosting environment call IRegisteredObject.Stop on
                // shutdown.
                HostingEnvironment.RegisterObject(this);


                var extendedOptions = new SqlServerStorageOptions()
                    {
                        QueuePollInterval = TimeSpan.FromSeconds(10),
                    };
                GlobalConfiguration.Configuration
                    .UseSqlServerStorage("FE_BISuit_HangFireConnectionSet", extendedOptions);

                _backgroundJobServer = new BackgroundJobServer();

            }
        }

        public void Stop()
        {
            lock (_lockObject)
            {
                if (_backgroundJobServer != null)
                {
                    _backgroundJobServer.Dispose();
                }

                HostingEnvironment.UnregisterObject(this);
            }
        }

        void IRegisteredObject.Stop(bool immediate)
        {
            Stop();
        }
    }
}
