/*
 * Lets a request into the Hangfire dashboard only when the OWIN user identity is authenticated;
 * anonymous requests are refused.
 */
using Hangfire.Dashboard;
using Microsoft.Owin;

namespace PrilaNor.BISuit.Service.ScheduleCenter.data
{
    public class clsScheduleDashboardAuthorizationFilter : IDashboardAuthorizationFilter
    {

        public bool Authorize(DashboardContext context)
        {
            var owinContext = new OwinContext(context.GetOwinEnvironment());
            return owinContext.Authentication.User.Identity.IsAuthenticated;
        }
    }
}
