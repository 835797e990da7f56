/*
 * Drives a running example host over HTTP, shared through the RunningHost class fixture, and
 * checks its pages by matching the returned HTML and the host's log file. The covered areas are
 * the features page, the comments and data-view web parts' editor settings, the usage monitor's
 * manage page and timer job, and the usage chart web part. Small helpers post to layout pages: one
 * switches a feature, one adds a list item, and one reads a list's id from the state page. Each
 * test that needs the usage monitor activates it itself on the admin site, so no test depends on
 * another having run first.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SharePoint.Tests
{
    /// <summary>The jobs as a user does them on the example host.</summary>
    public class HostTests : IClassFixture<RunningHost>
    {
        /// <summary>
        /// Feature id of the usage monitor; several tests activate it on the admin site before they
        /// begin.
        /// </summary>
        private const string UsageMonitorId = "4f3c1b2e-8d6a-4e57-9a0b-6c2d7e8f9a10";
        private readonly RunningHost host;

        public HostTests(RunningHost host)
        {
            this.host = host;
        }

        /// <summary>
        /// Posts the feature id and action to the site's features page and returns the text of the
        /// p element with id message. A missing element gives an empty string, because a failed
        /// Regex match yields empty group values.
        /// </summary>
        private string Feature(string site, string id, string action)
        {
            return Regex.Match(host.Post(site + "/_layouts/ManageFeatures.aspx", new System.Collections.Specialized.NameValueCollection { { "feature", id }, { "action", action } }),
                "<p id='message'>([^<]*)").Groups[1].Value;
        }

        /// <summary>
        /// Adds an item to the named list through the state page. values is passed as one
        /// "Field=value" string, e.g. "SiteUrl=" plus a site URL.
        /// </summary>
        private string AddItem(string site, string list, string values)
        {
            return host.Post(site + "/_layouts/State.aspx", new System.Collections.Specialized.NameValueCollection { { "list", list }, { "values", values } });
        }

        /// <summary>
        /// Reads the id from the state page heading "&lt;h3&gt;Name (id)". For example,
        /// "&lt;h3&gt;Comments (abc)" gives "abc", and no heading gives an empty string.
        /// </summary>
        private string ListId(string site, string list)
        {
            return Regex.Match(host.Get(site + "/_layouts/State.aspx"), "<h3>" + list + " \\(([^)]*)\\)").Groups[1].Value;
        }

        [Fact]
        public void FeaturesPageRunsTheDiagnosticsDemoReceiverIntoTheLog()
        {
            string news = RunningHost.Content + "/sites/news";
            const string demo = "b55432aa-d1fd-4ac0-bcfd-1a8d84d7281c";
            // Log lines written before the test acts. They are skipped when counting new entries,
            // and they are searched for the install entry.
            string[] started = File.ReadAllLines(RunningHost.Log);

            Assert.Equal("SharePoint Diagnostics Demo: Activate done.", Feature(news, demo, "Activate"));
            Assert.Equal("SharePoint Diagnostics Demo: Deactivate done.", Feature(news, demo, "Deactivate"));
            Assert.Equal("SharePoint Diagnostics Demo: Uninstall done.", Feature(news, demo, "Uninstall"));
            // After Uninstall the feature no longer appears on the features page at all.
            Assert.DoesNotContain("SharePoint Diagnostics Demo", host.Get(news + "/_layouts/ManageFeatures.aspx"));

            string[] entries = File.ReadAllLines(RunningHost.Log).Skip(started.Length).ToArray();
            // The install entry was written before this test started, so it is looked for among
            // the earlier lines and not among the four new ones.
            Assert.Contains(started, e => Regex.IsMatch(e, @"^SharePointDiagnosticsDemo: \d{4}-\d\d-\d\d \d\d:\d\d:\d\d Information SharePointDiagnosticsDemoFeature installed$"));
            // One new entry per action, in order: activation, then the error the receiver logs,
            // then deactivation and uninstall.
            Assert.Equal(4, entries.Length);
            Assert.EndsWith("Information SharePointDiagnosticsDemoFeature activated", entries[0]);
            Assert.EndsWith("Error System.Exception: exception", entries[1]);
            Assert.EndsWith("Information SharePointDiagnosticsDemoFeature deactivated", entries[2]);
            Assert.EndsWith("Information SharePointDiagnosticsDemoFeature uninstalled", entries[3]);
        }

        [Fact]
        public void CommentsWebPartTakesItsListInEditModeAndRendersItsOptionsOrErrors()
        {
            Feature(RunningHost.Admin, UsageMonitorId, "Activate");
            string edit = RunningHost.Content + "/WebParts.aspx?DisplayMode=Design";
            string view = RunningHost.Content + "/WebParts.aspx?ArticleId=1";
            string comments = ListId(RunningHost.Content, "Comments");
            // Form field of the list dropdown in the comments settings editor. The value "0" means
            // Not selected; a list id selects that list.
            string list = "EditorZone$Comments_settingseditorPart$ctl00=";
            const string missingId = "0f8fad5b-d9cb-469d-a8c4-6c6f4f0c8e6a";

            // The dropdown offers exactly two options: Not selected with value 0, and the Comments
            // list with its id. Either one may carry selected.
            Assert.Equal(new[] { "0", comments }, Regex.Matches(host.Get(edit), "<option (?:selected=\"selected\" )?value=\"([^\"]*)\">(?:Not selected|Comments)<")
                .Cast<Match>().Select(m => m.Groups[1].Value));
            // Each pair holds a configured list that does not exist and the HTML-encoded wording
            // the view shows for it. A bare GUID is reported as an id, while a name that merely
            // contains one is reported as a name, and & and quotes come back encoded.
            foreach (string[] missing in new[] { new[] { "Q&A", "name &#39;Q&amp;A&#39;" }, new[] { missingId, "id &#39;" + missingId + "&#39;" },
                new[] { "Archive " + missingId, "name &#39;Archive " + missingId + "&#39;" } })
            {
                // With the dropdown left at 0, the typed list name or id decides which list the
                // part looks for.
                host.Submit(edit, "EditorZone$OK", list + "0", "EditorZone$Comments_CommentsListName=" + missing[0], "EditorZone$Comments_QueryParameterName=ArticleId");
                Assert.Contains("List with " + missing[1] + " not found.", host.Get(view));
            }
            // Articles exists but has no CommentText field, so the error moves from the list to
            // the field.
            host.Submit(edit, "EditorZone$OK", list + "0", "EditorZone$Comments_CommentsListName=Articles", "EditorZone$Comments_CommentsTextFieldName=CommentText");
            Assert.Contains("No CommentText field found.", host.Get(view));
            // Selecting the Comments list by id with an empty query parameter name yields the
            // missing-parameter message.
            host.Submit(edit, "EditorZone$OK", list + comments, "EditorZone$Comments_QueryParameterName=");
            Assert.Contains("No parameter was transferred.", host.Get(view));
            // Restores a working configuration, so the view with ArticleId=1 renders the options
            // script below.
            host.Submit(edit, "EditorZone$OK", list + comments, "EditorZone$Comments_QueryParameterName=ArticleId");

            Assert.Contains("var options = {commentsListName:\"" + comments + "\",enableDelete:true,commentsTextFieldName:\"CommentText\","
                + "commentsArticleIdFieldName:\"ParentId\",commentsArticleIdFieldType:\"Lookup\",commentsParentFieldName:\"ParentCommentId\","
                + "queryParameterName:\"ArticleId\",lang:\"de-DE\"};", host.Get(view));
            // Without ArticleId in the query string, the page renders no options script.
            Assert.DoesNotContain("var options", host.Get(RunningHost.Content + "/WebParts.aspx"));
        }

        [Fact]
        public void DataViewEditorPartsStoreTheSourcesAndSaveTheXslTemplate()
        {
            Feature(RunningHost.Admin, UsageMonitorId, "Activate");
            string news = RunningHost.Content + "/sites/news";
            string edit = news + "/WebParts.aspx?DisplayMode=Design";
            string articles = ListId(news, "Articles");
            // Form field of the XSL source editor. Its value is JSON with a Title and the Xsl
            // text.
            const string xsl = "EditorZone$DataView_xslsourceeditorPart$ctl00=";

            // A data source is the chosen list's id with an empty WebUrl.
            host.Submit(edit, "EditorZone$OK", "EditorZone$DataView_datasourceeditorPart$datasourcedata=[{\"ListId\":\"" + articles + "\",\"WebUrl\":\"\"}]", xsl + "{\"Title\":\"news\",\"Xsl\":\"<a/>\"}");
            foreach (string page in new[] { news + "/WebParts.aspx", edit })
            {
                // The stored data source gains a Modified time and CacheOnClient true, and both
                // the normal and the design page render it.
                Assert.Matches("datasources:\\[\\{\"ListId\":\"" + articles + "\",\"WebUrl\":\"\",\"Modified\":\"[^\"]+\",\"CacheOnClient\":true\\}\\]", host.Get(page));
                // Rendering appends ".xsl" to the title and HTML-encodes the Xsl text.
                Assert.Contains("xsltemplate: {\"Title\":\"news.xsl\",\"Xsl\":\"&lt;a/&gt;\"}", host.Get(page));
            }
            Assert.Contains("{&quot;Title&quot;:&quot;news&quot;,&quot;Xsl&quot;:&quot;\\u003ca/\\u003e&quot;}", host.Get(edit));

            // Saving again under the same title replaces the template; the view then shows <b/>.
            host.Submit(edit, "EditorZone$OK", xsl + "{\"Title\":\"news\",\"Xsl\":\"<b/>\"}");
            Assert.Contains("xsltemplate: {\"Title\":\"news.xsl\",\"Xsl\":\"&lt;b/&gt;\"}", host.Get(news + "/WebParts.aspx"));
            // The template is stored as a file under the Style Library and shows as Published on
            // the state page.
            Assert.Contains("Style Library/Jalvaza/JalvazaDataView/XSL/news.xsl: Published<", host.Get(news + "/_layouts/State.aspx"));
            // An empty XSL field is rejected with a validation message.
            Assert.Contains("<span style=\"color:Red;\">Please specify XSL data (name is required)</span>", host.Submit(edit, "EditorZone$OK", xsl));
            // A title that differs only in case from the saved news.xsl is refused because the
            // file already exists.
            Assert.Contains("Error while saveing XSL template to style library: A file with the name Style Library/Jalvaza/JalvazaDataView/XSL/News.xsl already exists.",
                host.Submit(edit, "EditorZone$OK", xsl + "{\"Title\":\"News\",\"Xsl\":\"<c/>\"}"));
        }

        [Fact]
        public void ManagePageShowsTheNextRunRunsTheJobAndChangesTheSchedule()
        {
            string manage = RunningHost.Admin + "/_admin/SharePoint.UsageMonitor/Manage.aspx";
            Feature(RunningHost.Admin, UsageMonitorId, "Activate");
            // Two configuration rows: an existing site, and a URL on port 1 that no web
            // application serves.
            AddItem(RunningHost.Admin, "SUM_Configuration", "SiteUrl=" + RunningHost.Content + "/sites/news");
            AddItem(RunningHost.Admin, "SUM_Configuration", "SiteUrl=http://127.0.0.1:1/none");

            // Before any schedule change, the next run is shown at 12:00 AM.
            Assert.Matches("Timer job will next run at \\d\\d/\\d\\d/\\d{4} 12:00 AM\\.", host.Get(manage));
            // btnExecute runs the job at once rather than waiting for the schedule.
            Assert.Contains("Timer job has been executed.", host.Submit(manage, "btnExecute"));
            string state = host.Get(RunningHost.Admin + "/_layouts/State.aspx");
            Assert.Matches("SiteUsage=\\d+, SiteUrl=" + RunningHost.Content + "/sites/news, DateLogged=", state);
            // For the unserved URL, SPSite.FindByUrl's not-found message reaches the state page
            // instead of a usage row.
            Assert.Contains("The site http://127.0.0.1:1/none could not be found in the Web application.", state);

            // With the hourly schedule, the next run falls on a full hour (minutes 00).
            Assert.Contains("Timer job schedule updated.", host.Submit(manage, "btnUpdateSchedule", "schedule=rbtHour"));
            Assert.Matches("Timer job will next run at \\d\\d/\\d\\d/\\d{4} \\d\\d:00 [AP]M\\.", host.Get(manage));
            // A seven-minute schedule can put the next run at any minute, so the pattern accepts
            // any.
            host.Submit(manage, "btnUpdateSchedule", "schedule=rbtMinutes", "txtMinutes=7");
            Assert.Matches("Timer job will next run at \\d\\d/\\d\\d/\\d{4} \\d\\d:\\d\\d [AP]M\\.", host.Get(manage));
        }

        [Fact]
        public void UsageWebPartSavesTheChosenSiteAndShowsTheChart()
        {
            Feature(RunningHost.Admin, UsageMonitorId, "Activate");
            string site = RunningHost.Content;
            AddItem(RunningHost.Admin, "SUM_Configuration", "SiteUrl=" + site + "/sites/news");
            AddItem(RunningHost.Admin, "SUM_Configuration", "SiteUrl=" + site);
            string edit = RunningHost.Content + "/WebParts.aspx?DisplayMode=Design";

            // The site dropdown lists the URLs from the SUM_Configuration rows added above.
            Assert.Contains("<option value=\"" + site + "\">", host.Get(edit));
            // Saves the chosen site together with a line color; the chart uses that color below.
            host.Submit(edit, "SiteDiskUsage$ctl00$btnSave", "SiteDiskUsage$ctl00$ddlSiteCollections=" + site, "SiteDiskUsage$ctl00$txtLineColor=00FF00");
            Assert.Contains("<option selected=\"selected\" value=\"" + site + "\">", host.Get(edit));

            string view = host.Get(RunningHost.Content + "/WebParts.aspx");
            Assert.Contains("href=\"" + site + "\">" + site + "</a>", view);
            // The chart data holds 30 HTML-encoded set elements, each colored 00FF00 from the
            // saved line color.
            Assert.Equal(30, Regex.Matches(view, "&lt;set name=&#39;\\d+&#39; value=&#39;[0-9.E-]+&#39; hoverText=&#39;\\d+/\\d+&#39; alpha=&#39;\\d+&#39; color=&#39;00FF00&#39; showName=&#39;1&#39; />").Count);
            // The current usage and the percentage change are rendered as plain numbers.
            Assert.Matches("lblCurrentSiteUsage\">[0-9.]+<", view);
            Assert.Matches("lblDifSiteUsagePercent\">[0-9.]+<", view);
        }
    }
}
