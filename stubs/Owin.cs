// Stand-in for the packages Owin (IAppBuilder) and Microsoft.Owin (OwinContext), which aren't served
// here: only the members that the schedule center and the stand-ins beside this file call.
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace Owin
{
    public interface IAppBuilder
    {
        //middleware: Func<AppFunc, AppFunc>, AppFunc being Func<IDictionary<string, object>, Task>
        IAppBuilder Use(object middleware, params object[] args);

        object Build(Type returnType);
    }
}

namespace Microsoft.Owin
{
    public class OwinContext
    {
        public OwinContext(IDictionary<string, object> environment)
        {
            Authentication = new AuthenticationManager(environment);
        }

        public AuthenticationManager Authentication { get; }
    }

    public class AuthenticationManager
    {
        private readonly IDictionary<string, object> _CurEnvironment;

        public AuthenticationManager(IDictionary<string, object> environment)
        {
            _CurEnvironment = environment;
        }

        //The request's signed-in user, set by the host as "server.User"
        public IPrincipal User
        {
            get { return (IPrincipal)_CurEnvironment["server.User"]; }
        }
    }
}
