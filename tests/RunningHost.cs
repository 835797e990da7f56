/*
 * Drives the example host over HTTP the way a browser would. The constructor runs start.sh and
 * then polls the content address until the team site answers, failing after about two minutes. Get
 * and Post each use a new WebClient. Submit scrapes a page's current form values with regular
 * expressions, overlays the caller's fields and the clicked button, and posts the form back. Read
 * turns HTTP error responses into their body text so tests can check error pages. Dispose stops
 * the servers through their pid files.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace SharePoint.Tests
{
    /// <summary>The example host as the README starts it, used over HTTP as a browser would.</summary>
    public sealed class RunningHost : IDisposable
    {
        /// <summary>
        /// Two addresses are served; the constructor's readiness check uses Content only.
        /// </summary>
        public const string Admin = "http://127.0.0.1:8081";
        public const string Content = "http://127.0.0.1:8080";
        public static readonly string Log = Path.Combine(Paths.Root, "example", "App_Data", "diagnostics.log");

        public RunningHost()
        {
            // start.sh runs to completion first, but the servers it launches may not answer yet,
            // hence the polling loop below.
            Process start = Process.Start(new ProcessStartInfo("bash", Path.Combine(Paths.Root, "example", "start.sh")) { UseShellExecute = false });
            start.WaitForExit();
            // Up to 120 attempts one second apart. A refused connection has no response, so Read
            // rethrows it and the catch below swallows it. An error page comes back as text
            // without the marker, so the loop also retries in that case.
            for (int i = 0; i < 120; i++)
            {
                try { if (Get(Content + "/").Contains("Team Site")) return; }
                catch (WebException) { }
                Thread.Sleep(1000);
            }
            throw new TimeoutException("The example host did not start.");
        }

        public string Get(string url)
        {
            // A new client per call means no state is shared between requests. UTF-8 is set so the
            // page text decodes as the tests expect.
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
                return Read(() => client.DownloadString(url));
        }

        public string Post(string url, NameValueCollection fields)
        {
            // UploadValues returns raw bytes, so the body is decoded as UTF-8 here.
            using (WebClient client = new WebClient())
                return Read(() => Encoding.UTF8.GetString(client.UploadValues(url, fields)));
        }

        /// <summary>Posts the page's form back with its current values, the given ones and the clicked button.</summary>
        public string Submit(string url, string button, params string[] fields)
        {
            // The page is fetched fresh so that hidden fields are posted with the values the
            // server just produced.
            string page = Get(url);
            NameValueCollection form = new NameValueCollection();
            // Attributes are read only in the form name="value" with double quotes; single-quoted
            // or bare attributes are ignored.
            foreach (Match input in Regex.Matches(page, "<input([^>]*)>"))
            {
                Dictionary<string, string> a = new Dictionary<string, string>();
                foreach (Match attribute in Regex.Matches(input.Groups[1].Value, "(\\w+)=\"([^\"]*)\""))
                    a[attribute.Groups[1].Value] = HttpUtility.HtmlDecode(attribute.Groups[2].Value);
                // An input with no type attribute counts as text, as HTML defines.
                string type = a.ContainsKey("type") ? a["type"] : "text";
                // Skips nameless inputs, every submit button (only the clicked one is added
                // later), and unchecked checkboxes and radios, matching what a browser sends.
                if (!a.ContainsKey("name") || type == "submit" || ((type == "checkbox" || type == "radio") && !a.ContainsKey("checked"))) continue;
                form[a["name"]] = a.ContainsKey("value") ? a["value"] : "";
            }
            // The name must be the select's first attribute. Singleline lets the lazy body span
            // lines, and the match stops at the first closing tag.
            foreach (Match select in Regex.Matches(page, "<select name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                // An option counts as selected only when selected precedes value in its markup.
                // Otherwise the first option's value is used, and a select with no options yields
                // an empty string from the failed match.
                Match selected = Regex.Match(select.Groups[2].Value, "selected=\"selected\" value=\"([^\"]*)\"");
                if (!selected.Success) selected = Regex.Match(select.Groups[2].Value, "value=\"([^\"]*)\"");
                form[select.Groups[1].Value] = HttpUtility.HtmlDecode(selected.Groups[1].Value);
            }
            // Caller fields are name=value strings split at the first '=', and they override
            // scraped values. A field without '=' makes IndexOf return -1, and Substring then
            // throws.
            foreach (string field in fields) form[field.Substring(0, field.IndexOf('='))] = field.Substring(field.IndexOf('=') + 1);
            // Only the clicked button's name is posted, with a placeholder value.
            form[button] = "x";
            return Post(url, form);
        }

        /// <summary>
        /// A WebException that carries a response (any HTTP error status) returns that response's
        /// body as if the call had succeeded. An exception with no response, such as a refused
        /// connection, propagates to the caller.
        /// </summary>
        private static string Read(Func<string> request)
        {
            try { return request(); }
            catch (WebException ex) when (ex.Response != null)
            {
                using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream())) return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
            // A missing pid file is skipped, so disposing after a failed start does not throw.
            // Each kill is awaited before the next one runs.
            foreach (string pid in new[] { "nginx.pid", "fastcgi.pid" })
            {
                string file = Path.Combine(Paths.Root, "example", "run", pid);
                if (File.Exists(file)) Process.Start("kill", File.ReadAllText(file).Trim()).WaitForExit();
            }
        }
    }
}
