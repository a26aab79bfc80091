/*
 * Exercises the started program over HTTP and WCF. Send issues a request with Basic credentials
 * and returns "status body", or only the status code when the server answers with an error. One
 * test checks the registration page, the service's WSDL and that no extra Hangfire server appears.
 * Another walks dashboard pages and their assets. The third calls the dashboard authorization
 * filter directly against the Hangfire PostgreSQL storage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Hangfire;
using Hangfire.Dashboard;
using Hangfire.PostgreSql;
using PrilaNor.BISuit.Service.ScheduleCenter.data;
using Xunit;

namespace PrilaNor.BISuit.Tests
{
    // The started program: registration page, WCF service, Hangfire server and dashboard.
    public class HostTests
    {
        //"status body" of a request to the started program, signed in as strUser ("name:password")
        public static string Send(string strPath, string strForm = null, string strUser = "admin:admin")
        {
            // The path is appended to the base URL as is, so it must start with "/".
            HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(Helpers.Url + strPath);
            // The header carries base64 of "name:password". A null user sends no header, which the
            // dashboard test uses to get a 401.
            if (strUser != null) objRequest.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(strUser));
            if (strForm != null)
            {
                objRequest.Method = "POST";
                objRequest.ContentType = "application/x-www-form-urlencoded";
                // The body is written and the request stream closed before GetResponse sends the
                // request.
                using (StreamWriter objWriter = new StreamWriter(objRequest.GetRequestStream())) objWriter.Write(strForm);
            }
            try
            {
                // A success gives e.g. "200 <html>...".
                using (HttpWebResponse objResponse = (HttpWebResponse)objRequest.GetResponse())
                    return (int)objResponse.StatusCode + " " + new StreamReader(objResponse.GetResponseStream()).ReadToEnd();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // Error statuses yield only the code, e.g. "401", with no body. A WebException
                // without a response, such as a refused connection, is not caught and fails the
                // test.
                return ((int)((HttpWebResponse)ex.Response).StatusCode).ToString();
            }
        }

        [Fact]
        public void RegistrationPageRegistersEachEntryAndTheirURLsAnswer()
        {
            // Counted before the first request so the final comparison shows that no further
            // Hangfire server was registered.
            Func<object> funcServers = () => Helpers.Row("SELECT count(*) FROM hangfire.server")[0];
            object objServers = funcServers();
            string strPage = Send("/Default.aspx");
            // Expects three table rows, each with the service URL, a word-character name and
            // "Registerred" spelled as the page writes it.
            Assert.Equal(3, Regex.Matches(strPage, "<td>" + Regex.Escape(Helpers.Url + "/ServiceAdapter.svc") + "</td><td>\\w+</td><td>Registerred</td>").Count);
            // count(*) comes back as a long, hence 3L.
            Assert.Equal(3L, Helpers.Row("SELECT count(*) FROM service_registry WHERE host_name = $1 AND env_type = 'DEV'", Helpers.Url)[0]);
            Assert.Contains("RegisterActionTask", Send("/ServiceAdapter.svc?wsdl"));
            // A call through the channel checks that the service answers, not just its WSDL.
            Helpers.Service().Touch();
            //The Hangfire server started by the first request is not started again
            Assert.Equal(objServers, funcServers());
        }

        [Fact]
        public void DashboardServesItsPagesToSignedInUsersOnly()
        {
            string strHome = Send("/myHangfire");
            Assert.StartsWith("200", strHome);
            Assert.Contains("PrilaNor Background Job", strHome);
            // Each css or js link under /myHangfire on the home page must load with status 200.
            foreach (Match objLink in Regex.Matches(strHome, "(?:href|src)=\"(/myHangfire/(?:css|js)[^\"]*)\""))
                Assert.StartsWith("200", Send(objLink.Groups[1].Value));
            foreach (string strPage in new[] { "/recurring", "/servers", "/jobs/enqueued" })
                Assert.Contains("PrilaNor Background Job", Send("/myHangfire" + strPage));
            // Without credentials the dashboard answers 401, which Send returns as the bare code.
            Assert.Equal("401", Send("/myHangfire", null, null));
        }

        [Fact]
        public void DashboardFilterRefusesUsersNotSignedIn()
        {
            // With PrepareSchemaIfNecessary off, the storage uses the existing hangfire schema and
            // does not create it.
            JobStorage objStorage = new PostgreSqlStorage(Helpers.ConnectionString, new PostgreSqlStorageOptions { PrepareSchemaIfNecessary = false });
            // The principal is placed in the OWIN environment under "server.User". An empty name
            // gives a GenericIdentity that reports itself unauthenticated, and "admin" gives an
            // authenticated one.
            Func<string, bool> funcAuthorize = strUser => new clsScheduleDashboardAuthorizationFilter().Authorize(new OwinDashboardContext(objStorage, new DashboardOptions()
                , new Dictionary<string, object> { ["server.User"] = new GenericPrincipal(new GenericIdentity(strUser, strUser.Length > 0 ? "Basic" : ""), new string[0]) }));
            Assert.False(funcAuthorize(""));
            Assert.True(funcAuthorize("admin"));
        }
    }
}
