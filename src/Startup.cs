/*
 * Serves the Hangfire dashboard through OWIN at /myHangfire and admits only requests that
 * clsScheduleDashboardAuthorizationFilter authorizes.
 */
using Hangfire;
using Owin;
using PrilaNor.BISuit.Service.ScheduleCenter.data;

namespace PrilaNor.BISuit.Service.ScheduleCenter
{
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            app.UseHangfireDashboard("/myHangfire", new DashboardOptions
            {
                DashboardTitle = "PrilaNor Background Job",
                Authorization = new[] { new clsScheduleDashboardAuthorizationFilter() },
            });
        }
    }
}
