/*
 * Tests the usage monitor feature on the central administration site. Activation registers a daily
 * timer job, stores the admin site's URL in a configuration object and creates the configuration
 * and log lists. Each job run reads the SiteUrl rows in the configuration list and writes one log
 * row with the storage of each site it can open. It stamps LastRun on those rows and appends
 * failures to the Log field of rows it cannot reach. Job() locates the job by its title.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using SharePoint.UsageMonitor;
using Xunit;

namespace SharePoint.Tests
{
    public class UsageMonitorTests
    {
        private static readonly Guid FeatureId = new Guid("4f3c1b2e-8d6a-4e57-9a0b-6c2d7e8f9a10");
        private readonly SPWeb admin;

        public UsageMonitorTests()
        {
            Host.Start();
            // Each test works on the root web of the central administration site.
            admin = new SPSite(SPAdministrationWebApplication.Local.Url).RootWeb;
            Host.Request(admin.Url + "/_layouts/ManageFeatures.aspx");
        }

        private static SPJobDefinition Job()
        {
            // Returns null when no job exists and throws if two share the title, so a duplicate
            // registration would fail this lookup.
            return SPAdministrationWebApplication.Local.JobDefinitions.Cast<SPJobDefinition>().SingleOrDefault(j => j.Title == "SharePoint.UsageMonitor");
        }

        [Fact]
        public void InstallerRegistersTheDailyJobStoresTheConfigurationAndCreatesTheLists()
        {
            admin.Features.Add(FeatureId);

            SPDailySchedule schedule = Assert.IsType<SPDailySchedule>(Job().Schedule);
            // The next occurrence after now is tomorrow at midnight, so the job runs at the start
            // of each day.
            Assert.Equal(DateTime.Today.AddDays(1), schedule.NextOccurrence(DateTime.Now));
            Assert.Equal(admin.Url, SPAdministrationWebApplication.Local.GetChild<SolutionConfig>("SharePoint.UsageMonitor").SiteUrl);
            SPList configuration = admin.Lists["SUM_Configuration"];
            Assert.Equal(SPFieldType.DateTime, configuration.Fields["LastRun"].Type);
            Assert.Equal(SPFieldType.Note, configuration.Fields["Log"].Type);
            Assert.Equal(SPFieldType.Number, admin.Lists["SUM_Log"].Fields["SiteUsage"].Type);
            // A row added before deactivation is used to show that reactivation keeps the existing
            // list data.
            SPListItem kept = configuration.Items.Add();
            kept["SiteUrl"] = "http://127.0.0.1:1/";
            kept.Update();

            // Deactivation deletes the job; reactivation must register exactly one job and leave
            // the row in place instead of recreating the list.
            admin.Features.Remove(FeatureId);
            Assert.Null(Job());
            admin.Features.Add(FeatureId);

            Assert.Single(SPAdministrationWebApplication.Local.JobDefinitions.Cast<SPJobDefinition>());
            Assert.Single(admin.Lists["SUM_Configuration"].Items.Cast<SPListItem>());
        }

        [Fact]
        public void JobLogsEachSitesStorageAndAppendsFailuresToTheLog()
        {
            admin.Features.Add(FeatureId);
            SPList configuration = admin.Lists["SUM_Configuration"];
            // Two reachable sites and one that cannot be found.
            foreach (string url in new[] { "http://127.0.0.1:18080", "http://127.0.0.1:18080/sites/news/", "http://127.0.0.1:1/none" })
            {
                SPListItem item = configuration.Items.Add();
                item["SiteUrl"] = url;
                item.Update();
            }

            // Two runs produce one log row per reachable site each time, 2 × 2 = 4 rows, and
            // append the missing site's failure twice.
            Job().Execute(Guid.Empty);
            Job().Execute(Guid.Empty);

            SPListItem[] log = admin.Lists["SUM_Log"].Items.Cast<SPListItem>().ToArray();
            Assert.Equal(4, log.Length);
            // Rows follow execution order, so row 1 is the second site from the first run.
            Assert.Equal(new SPSite("http://127.0.0.1:18080/sites/news").Usage.Storage, (double)log[1]["SiteUsage"]);
            Assert.InRange((DateTime)log[0]["DateLogged"], DateTime.Now.AddMinutes(-2), DateTime.Now);
            // LastRun is set only on rows that succeeded; row 3 failed both runs and stays null.
            Assert.IsType<DateTime>(configuration.GetItemById(1)["LastRun"]);
            Assert.Null(configuration.GetItemById(3)["LastRun"]);
            // Entries are split on *** with empty pieces dropped. Two runs give four pieces, so
            // each failure adds two, and the second piece carries the not-found message.
            string[] failures = ((string)configuration.GetItemById(3)["Log"]).Split(new[] { "***" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(4, failures.Length);
            Assert.Contains("The site http://127.0.0.1:1/none could not be found", failures[1]);
        }
    }
}
