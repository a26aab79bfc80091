/*
 * On a first, non-postback load, this page registers every service item from the
 * BISuitServiceDefineSection configuration against the current host through
 * clsServiceBasicDataOpr. It then writes an HTML table that reports each registration. Each item's
 * invoke address is the host name, a slash and its ServiceInvokeURL, and that same string is both
 * registered and shown. A failing registration is caught for that item alone, so the loop
 * continues and the row shows the exception message in place of the success text.
 */
using System;
using PrilaNor.BISuit.BizLogic.ServiceManagement;

namespace PrilaNor.BISuit.Service.ScheduleCenter
{
    public partial class Default : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // Registration runs only when the page is not posting back.
            if (!Page.IsPostBack)
            {
                //Register service
                clsServiceBasicDataOpr objBiz = new clsServiceBasicDataOpr();
                string serviceHostName = objBiz.GetCurrentHostName();
                // Row number for the first column; it starts at 1 and rises once per configuration
                // item, whether or not that item registered.
                int idx = 1;
                System.Text.StringBuilder strbldHtml = new System.Text.StringBuilder();
                strbldHtml.AppendLine("<table style='width:100%;'>");
                strbldHtml.AppendLine(string.Format("<tr><td colspan=6>{0}</td></tr>", serviceHostName));
                strbldHtml.AppendLine("<tr style='background-color:gray;color:white;'><td>No</td><td>Service Category</td><td>Task Category</td><td>Service URL</td><td>Invoke Method</td><td>Status</td></tr>");
                foreach (TaskCategoryItem item in BISuitServiceDefineSection.GetConfig().ServiceProviderConfig)
                {
                    bool registerSuccess = true;
                    string registerError = string.Empty;
                    try
                    {
                        // Example: host 'svc01' and ServiceInvokeURL 'Flow.svc' give the invoke
                        // address 'svc01/Flow.svc'.
                        objBiz.RegisterHostService(item.ServiceCategory, item.TaskCategory
                            , serviceHostName
                            , string.Format("{0}/{1}", serviceHostName, item.ServiceInvokeURL), item.InvokeMethod);
                    }
                    catch (Exception ex)
                    {
                        registerSuccess = false;
                        registerError = ex.Message;
                    }

                    strbldHtml.AppendLine(string.Format(@"<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td></tr>"
                        , idx.ToString(), item.ServiceCategory, item.TaskCategory, string.Format("{0}/{1}", serviceHostName, item.ServiceInvokeURL), item.InvokeMethod, registerSuccess ? "Registerred" : registerError));
                    idx++;
                }
                strbldHtml.AppendLine("</table>");
                // The table is written during Page_Load, so its text is emitted ahead of the
                // page's rendered markup.
                Response.Write(strbldHtml.ToString());
            }
        }
    }
}
