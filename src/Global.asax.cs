/*
 * Ties the Hangfire job server to the ASP.NET application's lifetime: the shared bootstrapper
 * starts when the application starts and stops when it ends. The other handlers are empty.
 */
using System;
using System.Web;
using System.Web.SessionState;

namespace PrilaNor.BISuit.Service.ScheduleCenter
{
    public class Global : System.Web.HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            // Start is guarded by the bootstrapper's own flag, so a second call from the preload
            // client does nothing.
            HangfireBootstrapper.Instance.Start();
        }

        protected void Session_Start(object sender, EventArgs e)
        {

        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {

        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        protected void Application_Error(object sender, EventArgs e)
        {

        }

        protected void Session_End(object sender, EventArgs e)
        {

        }

        protected void Application_End(object sender, EventArgs e)
        {
            HangfireBootstrapper.Instance.Stop();
        }
    }
}
