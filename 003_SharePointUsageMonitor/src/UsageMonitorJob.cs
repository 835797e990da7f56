/*
 * Runs as a SharePoint timer job that drives usage monitoring for each site listed in a
 * configuration list. Execute finds a SolutionConfig stored under the job title beneath the job's
 * parent and opens its site. For each configuration item it runs a UsageMonitorMain against that
 * item's site URL, logging to the log list on the configuration site. Success stamps the item's
 * last-run field, failure appends the exception message to its log field, and the item is saved in
 * either case.
 */
using System;
using System.Linq;
using System.Diagnostics;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace SharePoint.UsageMonitor
{
    public class UsageMonitorJob : SPJobDefinition
    {
        /// <summary>
        /// Parameterless constructor used when SharePoint rebuilds the job from its stored form.
        /// </summary>
        public UsageMonitorJob()
        {

        }

        /// <summary>
        /// SPJobLockType.Job lets only one server run this job at a time; the job title also serves
        /// as its name.
        /// </summary>
        public UsageMonitorJob(SPWebApplication webApp)
            : base(Globals.SUM_JobTitle, webApp, null, SPJobLockType.Job)
        {
            this.Title = Globals.SUM_JobTitle;
        }

        public override void Execute(Guid targetInstanceId)
        {
            Debug.WriteLine(Globals.SUM_JobTitle + " executing...", Globals.SUM_DebugCategory);

            //Retrieve configuration            
            SolutionConfig solutionConfig = base.Parent.GetChild<SolutionConfig>(Globals.SUM_JobTitle);
            // Without a stored SolutionConfig the job only writes its two debug lines.
            if (solutionConfig != null)
            {
                using (SPSite site = new SPSite(solutionConfig.SiteUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        web.AllowUnsafeUpdates = true;

                        SPList configList = web.Lists[Globals.SUM_SPListConfigName];

                        foreach (SPListItem item in configList.Items)
                        {
                            var usageMonitor = new UsageMonitorMain();

                            //get the variables from the sharepoint list
                            usageMonitor.SiteUrl = SPHelper.GetStringValue(item, Constants.FIELD_SITE_URL);
                            //get the variables for the log file
                            //get the URL of the site assuming the log list is on this site collection
                            usageMonitor.LogSiteUrl = solutionConfig.SiteUrl;
                            //this will be a staic name on all of the site collections where this
                            //solution is deployed
                            usageMonitor.LogSiteListName = Globals.SUM_SPListLogName;
                            
                            // Catching per item lets a failing site be recorded in its own log
                            // field without stopping the remaining items. When the log value is
                            // null, the concatenation starts from an empty string.
                            try
                            {
                                //run monitor
                                usageMonitor.Run();

                                //update last run field
                                item[Constants.FIELD_LAST_RUN] = SPHelper.ConvertToSPDateTime(DateTime.Now);
                            }
                            catch (Exception exception)
                            {
                                item[Constants.FIELD_LOG] = item[Constants.FIELD_LOG] + "*** " + DateTime.Now.ToString(Constants.DEFAULT_DATETIME_FORMAT) + " ***" + "\n" +
                                        exception.Message + "\n\n";
                            }

                            //save
                            item.Update();

                        }
                    }
                }
            }
            
            Debug.WriteLine(Globals.SUM_JobTitle + " execution is complete.", Globals.SUM_DebugCategory);
        }

    }

    /// <summary>
    /// Settings stored beneath the web application; fields marked Persisted, here SiteUrl, are
    /// saved with the object.
    /// </summary>
    public class SolutionConfig : SPPersistedObject
    {
        [Persisted]
        public string SiteUrl;

        public SolutionConfig() { }
        public SolutionConfig(string name, SPPersistedObject parent, Guid id)
            : base(name, parent, id)
        { }
    }

    internal static class Globals
    {
        internal static string SUM_DebugCategory
        {
            get { return "SharePoint.UsageMonitor"; }
        }

        internal static string SUM_SPListConfigName
        {
            get { return "SUM_Configuration"; }
        }

        internal static string SUM_SPListLogName
        {
            get { return "SUM_Log"; }
        }

        /// <summary>
        /// Same text as the debug category; it is used both as the job title and as the
        /// SolutionConfig name looked up in Execute.
        /// </summary>
        internal static string SUM_JobTitle
        {
            get { return "SharePoint.UsageMonitor"; }
        }
    }
}
