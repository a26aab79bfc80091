// Stand-in for Microsoft.Owin.Host.SystemWeb (not served here): an IHttpModule that runs the OWIN
// startup class named by appSettings "owin:appStartup" once, then passes each request through the
// pipeline that it built. Requests that no middleware takes go on to the pages and the service.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using Owin;

namespace Owin.Host.SystemWeb
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public class AppBuilder : IAppBuilder
    {
        private readonly List<Func<AppFunc, AppFunc>> _CurMiddlewares = new List<Func<AppFunc, AppFunc>>();

        public IAppBuilder Use(object middleware, params object[] args)
        {
            _CurMiddlewares.Add((Func<AppFunc, AppFunc>)middleware);
            return this;
        }

        //The end of the pipeline marks the request as not taken
        public object Build(Type returnType)
        {
            AppFunc objApp = env => { env["host.PassThrough"] = true; return Task.FromResult(0); };
            for (int i = _CurMiddlewares.Count - 1; i >= 0; i--)
                objApp = _CurMiddlewares[i](objApp);
            return objApp;
        }
    }

    public class OwinHttpModule : IHttpModule
    {
        private static readonly Lazy<AppFunc> _CurApp = new Lazy<AppFunc>(() =>
        {
            AppBuilder objBuilder = new AppBuilder();
            Type typStartup = Type.GetType(ConfigurationManager.AppSettings["owin:appStartup"], true);
            typStartup.GetMethod("Configuration").Invoke(Activator.CreateInstance(typStartup), new object[] { objBuilder });
            return (AppFunc)objBuilder.Build(typeof(AppFunc));
        });

        public void Init(HttpApplication application)
        {
            // Runs the pipeline at PostAuthenticateRequest, whereas Microsoft.Owin.Host.SystemWeb
            // runs middleware at PreHandlerExecute unless stage markers say otherwise.
            application.PostAuthenticateRequest += (sender, e) => Invoke(((HttpApplication)sender).Context);
        }

        public void Dispose()
        {
        }

        private static void Invoke(HttpContext context)
        {
            HttpRequest objRequest = context.Request;
            string strPathBase = objRequest.ApplicationPath.TrimEnd('/');
            //The user that the web server signed in (nginx auth_basic passes REMOTE_USER)
            string strUser = objRequest.ServerVariables["REMOTE_USER"] ?? string.Empty;
            MemoryStream objBody = new MemoryStream();
            Dictionary<string, string[]> dicResponseHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            // "server.User" is built from the REMOTE_USER server variable, not taken from
            // HttpContext.User as in Microsoft.Owin.Host.SystemWeb.
            Dictionary<string, object> env = new Dictionary<string, object>
            {
                ["owin.RequestMethod"] = objRequest.HttpMethod,
                ["owin.RequestPathBase"] = strPathBase,
                ["owin.RequestPath"] = objRequest.Path.Substring(strPathBase.Length),
                ["owin.RequestQueryString"] = objRequest.Url.Query.TrimStart('?'),
                ["owin.RequestHeaders"] = objRequest.Headers.AllKeys.ToDictionary(k => k, k => objRequest.Headers.GetValues(k), StringComparer.OrdinalIgnoreCase),
                ["owin.RequestBody"] = objRequest.InputStream,
                ["owin.ResponseHeaders"] = dicResponseHeaders,
                ["owin.ResponseBody"] = objBody,
                ["owin.ResponseStatusCode"] = 200,
                ["server.RemoteIpAddress"] = objRequest.UserHostAddress,
                ["server.LocalIpAddress"] = objRequest.ServerVariables["LOCAL_ADDR"],
                ["server.User"] = new GenericPrincipal(new GenericIdentity(strUser, strUser.Length > 0 ? "Basic" : string.Empty), new string[0]),
            };
            _CurApp.Value(env).GetAwaiter().GetResult();
            if (env.ContainsKey("host.PassThrough")) return;

            HttpResponse objResponse = context.Response;
            objResponse.StatusCode = (int)env["owin.ResponseStatusCode"];
            foreach (KeyValuePair<string, string[]> objHeader in dicResponseHeaders)
                foreach (string strValue in objHeader.Value)
                    objResponse.AppendHeader(objHeader.Key, strValue);
            if (objBody.Length > 0) objBody.WriteTo(objResponse.OutputStream);
            context.ApplicationInstance.CompleteRequest();
        }
    }
}
