/*
 * Hosts the example farm in ASP.NET: the farm is built once per application start from the
 * CentralAdministrationPort, ContentPort and CurrentUser settings, and request paths under a site
 * collection are rewritten onto the host's pages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Configuration;

namespace SharePoint.Example
{
    public class Global : HttpApplication
    {
        /// <summary>Sends trace entries to App_Data/diagnostics.log, then makes the farm from web.config's settings.</summary>
        protected void Application_Start(object sender, EventArgs e)
        {
            string app = HttpRuntime.AppDomainAppPath;
            Directory.CreateDirectory(Path.Combine(app, "App_Data"));
            Trace.Listeners.Add(new TextWriterTraceListener(Path.Combine(app, "App_Data", "diagnostics.log")));
            // With AutoFlush on, each entry reaches the file without a Flush call.
            Trace.AutoFlush = true;
            ExampleFarm.Create(Path.GetDirectoryName(app.TrimEnd('/')),
                int.Parse(WebConfigurationManager.AppSettings["CentralAdministrationPort"]),
                int.Parse(WebConfigurationManager.AppSettings["ContentPort"]),
                WebConfigurationManager.AppSettings["CurrentUser"]);
        }

        /// <summary>A site collection's pages (/sites/name/...) are served by the host's same pages.</summary>
        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            // "/sites/news/_layouts/State.aspx" becomes "/_layouts/State.aspx" with its query
            // string kept. "/sites/news" alone, with nothing after the name, is left as it is.
            Match match = Regex.Match(Request.Path, "^/sites/[^/]+(/.*)$");
            if (match.Success) Context.RewritePath(match.Groups[1].Value, "", Request.QueryString.ToString());
        }
    }
}
