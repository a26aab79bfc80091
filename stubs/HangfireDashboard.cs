// Stand-in for Hangfire's OWIN dashboard surface (UseHangfireDashboard on IAppBuilder and
// GetOwinEnvironment), which the netstandard2.0 Hangfire.Core lacks: it serves Hangfire.Core's own
// dashboard routes, with the options' authorization filters, over an OWIN environment.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Hangfire.Dashboard;
using Owin;

namespace Hangfire
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class AppBuilderExtensions
    {
        public static IAppBuilder UseHangfireDashboard(this IAppBuilder app, string pathMatch, DashboardOptions options)
        {
            return app.Use(new Func<AppFunc, AppFunc>(next => env =>
            {
                string strPath = (string)env["owin.RequestPath"];
                if (!strPath.StartsWith(pathMatch, StringComparison.OrdinalIgnoreCase)
                    || strPath.Length > pathMatch.Length && strPath[pathMatch.Length] != '/')
                    return next(env);

                env["owin.RequestPathBase"] = (string)env["owin.RequestPathBase"] + pathMatch;
                env["owin.RequestPath"] = strPath.Substring(pathMatch.Length);
                OwinDashboardContext objContext = new OwinDashboardContext(JobStorage.Current, options, env);
                Tuple<IDashboardDispatcher, System.Text.RegularExpressions.Match> objRoute = DashboardRoutes.Routes.FindDispatcher(objContext.Request.Path);
                // A path under the prefix that matches no dashboard route gets a 404 here, whereas
                // Hangfire's own OWIN dashboard middleware hands such a request on to the next
                // middleware.
                if (objRoute == null || options.Authorization.Any(objFilter => !objFilter.Authorize(objContext)))
                {
                    objContext.Response.StatusCode = objRoute == null ? 404 : 401;
                    return Task.FromResult(0);
                }
                objContext.UriMatch = objRoute.Item2;
                return objRoute.Item1.Dispatch(objContext);
            }));
        }
    }
}

namespace Hangfire.Dashboard
{
    public static class OwinDashboardContextExtensions
    {
        public static IDictionary<string, object> GetOwinEnvironment(this DashboardContext context)
        {
            return ((OwinDashboardContext)context).Environment;
        }
    }

    public class OwinDashboardContext : DashboardContext
    {
        public OwinDashboardContext(JobStorage storage, DashboardOptions options, IDictionary<string, object> environment)
            : base(storage, options)
        {
            Environment = environment;
            Request = new OwinDashboardRequest(environment);
            Response = new OwinDashboardResponse(environment);
        }

        public IDictionary<string, object> Environment { get; }
    }

    internal class OwinDashboardRequest : DashboardRequest
    {
        private readonly IDictionary<string, object> _CurEnvironment;

        public OwinDashboardRequest(IDictionary<string, object> environment)
        {
            _CurEnvironment = environment;
        }

        public override string Method => (string)_CurEnvironment["owin.RequestMethod"];
        public override string Path => (string)_CurEnvironment["owin.RequestPath"];
        public override string PathBase => (string)_CurEnvironment["owin.RequestPathBase"];
        public override string LocalIpAddress => (string)_CurEnvironment["server.LocalIpAddress"];
        public override string RemoteIpAddress => (string)_CurEnvironment["server.RemoteIpAddress"];

        public override string GetQuery(string key)
        {
            return HttpUtility.ParseQueryString((string)_CurEnvironment["owin.RequestQueryString"])[key];
        }

        //The form body is read once and kept in the environment
        public override Task<IList<string>> GetFormValuesAsync(string key)
        {
            if (!_CurEnvironment.TryGetValue("host.Form", out object objForm))
                _CurEnvironment["host.Form"] = objForm = HttpUtility.ParseQueryString(new StreamReader((Stream)_CurEnvironment["owin.RequestBody"]).ReadToEnd());
            return Task.FromResult<IList<string>>(((NameValueCollection)objForm).GetValues(key) ?? new string[0]);
        }
    }

    internal class OwinDashboardResponse : DashboardResponse
    {
        private readonly IDictionary<string, object> _CurEnvironment;

        public OwinDashboardResponse(IDictionary<string, object> environment)
        {
            _CurEnvironment = environment;
        }

        private IDictionary<string, string[]> Headers => (IDictionary<string, string[]>)_CurEnvironment["owin.ResponseHeaders"];

        public override string ContentType
        {
            get { return Headers.TryGetValue("Content-Type", out string[] arrValue) ? arrValue[0] : null; }
            set { Headers["Content-Type"] = new[] { value }; }
        }

        public override int StatusCode
        {
            get { return (int)_CurEnvironment["owin.ResponseStatusCode"]; }
            set { _CurEnvironment["owin.ResponseStatusCode"] = value; }
        }

        public override Stream Body => (Stream)_CurEnvironment["owin.ResponseBody"];

        public override void SetExpire(DateTimeOffset? value)
        {
            Headers["Expires"] = new[] { value?.ToString("r") ?? "-1" };
        }

        public override Task WriteAsync(string text)
        {
            byte[] arrBytes = Encoding.UTF8.GetBytes(text);
            return Body.WriteAsync(arrBytes, 0, arrBytes.Length);
        }
    }
}
