/*
 * Charts the disk usage of one site collection over the last thirty days, and logs and schedules
 * the data behind the chart in SharePoint. UsageMonitorMain.Run appends a row (site URL, storage
 * bytes, timestamp) to a log list. The user control queries that list for one URL, fills days that
 * have no row, and renders the points through Chart.ToHTML. Feature activation must run first: it
 * registers the daily UsageMonitorJob, stores a SolutionConfig under Globals.SUM_JobTitle whose
 * SiteUrl names the web that holds the config and log lists, and creates those lists. The web part
 * keeps the chart settings as shared personalisation. Its user control reads them in Page_Load and
 * writes them back on save, and the Manage page runs the job or changes its schedule.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.ApplicationPages;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using WebPart = Microsoft.SharePoint.WebPartPages.WebPart;

namespace SharePoint.UsageMonitor
{
    /// <summary>
    /// A thin web part shell: its four shared, personalised properties hold the chart settings, and
    /// all rendering is done by the user control it loads, which reaches this part again by casting
    /// its Parent.
    /// </summary>
    [Guid("1d247e41-626b-4773-b924-edda268af56b")]
    public class SiteDiskUsageMonitor : WebPart
    {
        #region Properties

        /// <summary>
        /// URL of the site collection to chart; while it is empty the user control shows no chart.
        /// WebBrowsable(false) keeps it out of the tool pane, so it is only edited through the
        /// control's settings panel.
        /// </summary>
        [Category("SharePoint.UsageMonitor")]
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string SiteUrl
        {
            get { return siteUrl; }
            set { siteUrl = value; }
        }

        /// <summary>
        /// Hex colour string without a leading '#', default "FF0000"; the user control blanks it if
        /// any character is not a hex digit.
        /// </summary>
        [Category("SharePoint.UsageMonitor")]
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string LineColor
        {
            get { return lineColor; }
            set { lineColor = value; }
        }

        /// <summary>
        /// Passed straight to Chart.Height; default 300.
        /// </summary>
        [Category("SharePoint.UsageMonitor")]
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public int ChartHeight
        {
            get { return chartHeight; }
            set { chartHeight = value; }
        }

        /// <summary>
        /// Passed straight to Chart.Width; default 600.
        /// </summary>
        [Category("SharePoint.UsageMonitor")]
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public int ChartWidth
        {
            get { return chartWidth; }
            set { chartWidth = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Sets the defaults for a new instance; saved personalisation values replace them after
        /// construction. ExportMode All lets every property be included when the part is exported.
        /// </summary>
        public SiteDiskUsageMonitor()
        {
            this.ExportMode = WebPartExportMode.All;

            siteUrl         = string.Empty;
            lineColor       = "FF0000";
            chartHeight     = 300;
            chartWidth      = 600;
        }

        #endregion

        #region Methods

        #region Event Handling Methods

        /// <summary>
        /// Create the control and controls container objects. Add the objects to the page.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Once HandleException has run, later lifecycle calls skip this work so the error text
            // stays the only child.
            if (_error == false)
            {
                try
                {
                    base.CreateChildControls();

                    string ctrlUrl = "/_controltemplates/SharePoint.UsageMonitor/SiteDiskUsageMonitorUserControl.ascx";

                    // Clearing first keeps the loaded control as the sole child even if child
                    // creation runs again.
                    this.Controls.Clear();
                    // The cast throws if the .ascx does not inherit
                    // SiteDiskUsageMonitorUserControl; the catch shows that message instead.
                    SiteDiskUsageMonitorUserControl ctrl = (SiteDiskUsageMonitorUserControl)Page.LoadControl(ctrlUrl);
                    this.Controls.Add(ctrl);
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            if (_error == false)
            {
                try
                {
                    base.OnLoad(e);
                    // Forces the user control into the tree during load, so its own Page_Load and
                    // the postback events run in this request.
                    EnsureChildControls();
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Latches _error and replaces every child with the exception text, so one failure yields a
        /// plain message rather than a broken page.
        /// </summary>
        private void HandleException(Exception ex)
        {
            _error = true;
            this.Controls.Clear();
            this.Controls.Add(new LiteralControl(ex.Message));
        }

        /// <summary>
        /// Setting SaveProperties asks the web part manager to persist the personalised properties
        /// at the end of the request; the caller must assign the properties before calling this.
        /// </summary>
        public void Save()
        {
            SaveProperties = true;
        }

        #endregion

        #endregion

        #region Fields

        private bool _error = false;
        private string siteUrl;
        private string lineColor;
        private int chartHeight;
        private int chartWidth;

        #endregion
    }

    /// <summary>
    /// Shows the usage chart, and in edit mode a settings panel whose values apply to the chart
    /// immediately and are persisted on save.
    /// </summary>
    public class SiteDiskUsageMonitorUserControl : UserControl
    {
        #region Web Control References

        protected Label lblCurrentSiteUsage;
        protected Label lblMinSiteUsage;
        protected Label lblMaxSiteUsage;
        protected Label lblDifSiteUsage;
        protected Label lblDifSiteUsagePercent;
        protected Literal litSiteUsageOverviewChart;
        protected DropDownList ddlSiteCollections;
        protected TextBox txtHeight;
        protected TextBox txtWidth;
        protected TextBox txtLineColor;
        protected Button btnSave;
        protected Panel pnlSettings;
        protected Panel pnlContent;
        protected HyperLink urlSite;

        #endregion

        #region Fields

        /// <summary>
        /// Looked up by Globals.SUM_JobTitle; its SiteUrl is the web whose lists hold the site
        /// choices and the usage log.
        /// </summary>
        protected SolutionConfig config;
        protected SiteDiskUsageMonitor webpart;
        protected WebPartManager wpmanager;

        /// <summary>
        /// Working values for this request: taken from the settings inputs in edit mode and from
        /// the web part otherwise.
        /// </summary>
        protected string siteUrl;
        protected int chartHeight;
        protected int chartWidth;
        protected string lineColor;

        #endregion

        #region Methods

        #region Event Handling Methods

        /// <summary>
        /// Create the control and controls container objects. Add the objects to the page.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // The SolutionConfig is created by feature activation, so that must already have
            // happened.
            config = SPAdministrationWebApplication.Local.GetChild<SolutionConfig>(Globals.SUM_JobTitle);
            wpmanager = WebPartManager.GetCurrentWebPartManager(Page);
            // Valid only while this control is the child that
            // SiteDiskUsageMonitor.CreateChildControls adds.
            webpart = (SiteDiskUsageMonitor)Parent;

            // Stays hidden unless InitialiseSiteUsageChart runs and shows it.
            pnlContent.Visible = false;

            if (wpmanager.DisplayMode == WebPartManager.EditDisplayMode)
            {
                pnlSettings.Visible = true;

                // The list is empty only on the first edit-mode load; on postbacks its items come
                // back from view state, so the user's unsaved input is not overwritten with the
                // stored values.
                if(ddlSiteCollections.Items.Count == 0)
                {
                    InitialiseSiteCollectionList();
                    txtLineColor.Text = webpart.LineColor;
                    txtWidth.Text = webpart.ChartWidth.ToString();
                    txtHeight.Text = webpart.ChartHeight.ToString();
                }

                // Read on every load, so btnSave_Click, which runs after Page_Load, sees the
                // posted values.
                siteUrl = ddlSiteCollections.SelectedValue;
                lineColor = GetChartColor(txtLineColor.Text);

                // Non-numeric input falls back to the stored size, e.g. "abc" gives the default
                // 600; any integer, including negatives, passes through.
                if (!int.TryParse(txtWidth.Text, out chartWidth))
                {
                    chartWidth = webpart.ChartWidth;
                }

                if (!int.TryParse(txtHeight.Text, out chartHeight))
                {
                    chartHeight = webpart.ChartHeight;
                }
            }
            else
            {
                pnlSettings.Visible = false;

                // Outside edit mode only the saved properties are used.
                siteUrl         = webpart.SiteUrl;
                lineColor       = GetChartColor(webpart.LineColor);
                chartWidth      = webpart.ChartWidth;
                chartHeight     = webpart.ChartHeight;
            }
            
            // The chart is drawn only once a URL is known; an empty dropdown or an unset property
            // leaves the panel hidden.
            if (!string.IsNullOrEmpty(siteUrl))
            {
                InitialiseSiteUsageChart();
            }
        }

        /// <summary>
        /// Copies the already-parsed working values onto the web part, persists them, then draws
        /// the chart again with those values.
        /// </summary>
        protected void btnSave_Click(object sender, EventArgs e)
        {
            webpart.SiteUrl     = siteUrl;
            webpart.ChartWidth  = chartWidth;
            webpart.ChartHeight = chartHeight;
            webpart.LineColor   = lineColor;
            webpart.Save();

            if (!string.IsNullOrEmpty(siteUrl))
            {
                InitialiseSiteUsageChart();
            }
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Returns null or empty input unchanged, returns the value itself when every character is
        /// a hex digit, and otherwise returns empty. For example, "00FF00" is kept, while "#00FF00"
        /// becomes "" because '#' is not hex. Length is not checked, so "ABC" also passes.
        /// </summary>
        private static string GetChartColor(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            foreach (char c in value)
            {
                if (!Uri.IsHexDigit(c))
                {
                    return string.Empty;
                }
            }

            return value;
        }

        // Unused
        protected void InitialiseInputFieldValues()
        {
            // Copies the working fields back into the settings inputs; assigning SelectedValue
            // requires a matching item in the dropdown.
            ddlSiteCollections.SelectedValue = siteUrl;
            txtHeight.Text = chartHeight.ToString();
            txtWidth.Text = chartWidth.ToString();
            txtLineColor.Text = lineColor;
        }

        /// <summary>
        /// Fills the dropdown from the SiteUrl column of every item in the config list, using the
        /// URL as both text and value. It preselects the saved URL only when it is present,
        /// otherwise leaving the default selection. Duplicate rows give duplicate entries.
        /// </summary>
        protected void InitialiseSiteCollectionList()
        {
            ddlSiteCollections.Items.Clear();

            // The SPSite is created inside the elevated delegate so that the reads run under the
            // application pool account rather than the current user.
            SPSecurity.RunWithElevatedPrivileges(delegate(){
                using (SPSite site = new SPSite(config.SiteUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPList list = web.Lists[Globals.SUM_SPListConfigName];

                        foreach(SPListItem item in list.Items)
                        {
                            string configSiteUrl = SPHelper.GetStringValue(item, Constants.FIELD_SITE_URL);
                            ddlSiteCollections.Items.Add(new ListItem(configSiteUrl, configSiteUrl));
                        }

                        if (ddlSiteCollections.Items.FindByValue(webpart.SiteUrl) != null)
                            ddlSiteCollections.SelectedValue = webpart.SiteUrl;
                    }
                }
                });
        }

        /// <summary>
        /// Builds thirty points, from today back to today minus 29 days. Past days come from log
        /// rows dated between minDate and maxDate (yesterday); today's value is read live from the
        /// site. It then sets the summary labels and a rounded Y-axis range before rendering the
        /// HTML into the literal.
        /// </summary>
        protected void InitialiseSiteUsageChart()
        {
            pnlContent.Visible = true;

            SPSecurity.RunWithElevatedPrivileges(delegate(){
                using (SPSite site = new SPSite(config.SiteUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        DateTime currentDate        = DateTime.Today;
                        DateTime minDate            = currentDate.Subtract(new TimeSpan(29, 0, 0, 0));
                        DateTime maxDate            = currentDate.Subtract(new TimeSpan(1, 0, 0, 0));
                        SPList listLog              = web.Lists[Globals.SUM_SPListLogName];

                        Chart chart                         = new Chart();
                        chart.Caption                       = string.Empty;
                        chart.SubCaption                    = string.Empty;
                        chart.XAxisName                     = string.Empty;
                        chart.YAxisName                     = string.Empty;
                        chart.YAxisMinValue                 = 0;
                        chart.DecimalPrecision              = 0;
                        chart.FormatNumberScale             = 0;
                        chart.NumberPrefix                  = "";
                        chart.ShowNames                     = true;
                        chart.ShowValues                    = false;
                        chart.ShowAlternateHGridColor       = true;
                        chart.AlternateHGridColor           = "eeeeee";
                        chart.DivLineColor                  = "cccccc";
                        chart.DivLineAlpha                  = 100;
                        chart.AlternateHGridAlpha           = 5;
                        chart.Width                         = chartWidth;
                        chart.Height                        = chartHeight;
                        chart.AnchorBorderColor             = lineColor;

                        SPQuery spQuery = new SPQuery();
                        spQuery.ViewFields = SPHelper.SetFieldRefs(listLog, 
                            Constants.FIELD_SITE_URL, 
                            Constants.FIELD_SITE_USAGE,
                            Constants.FIELD_DATE_LOGGED);

                        // CAML filter: (DateLogged >= minDate AND DateLogged <= maxDate) AND
                        // SiteUrl = siteUrl. The URL is XML-escaped so characters such as & or <
                        // do not break the query.
                        spQuery.Query = string.Concat("<Where><And><And><Geq>", SPHelper.SetFieldRefs(listLog, Constants.FIELD_DATE_LOGGED), "<Value Type=\"DateTime\">", SPHelper.ConvertToSPDateTime(minDate), "</Value></Geq><Leq>", SPHelper.SetFieldRefs(listLog, Constants.FIELD_DATE_LOGGED), "<Value Type=\"DateTime\">", SPHelper.ConvertToSPDateTime(maxDate), "</Value></Leq></And><Eq>", SPHelper.SetFieldRefs(listLog, Constants.FIELD_SITE_URL), "<Value Type=\"Text\">", SecurityElement.Escape(siteUrl), "</Value></Eq></And></Where>");
                        SPListItemCollection spListItems = listLog.GetItems(spQuery);

                        // Keyed by calendar day: the first row returned for a day is kept and
                        // later rows for the same day are ignored; no ordering is requested in the
                        // query.
                        Dictionary<DateTime, double> usageProcessed = new Dictionary<DateTime, double>();

                        foreach (SPListItem item in spListItems)
                        {
                            DateTime dateLogged     = SPHelper.GetDateTimeValue(item, Constants.FIELD_DATE_LOGGED);
                            double siteUsage        = SPHelper.GetDoubleValue(item, Constants.FIELD_SITE_USAGE);

                            if (!usageProcessed.ContainsKey(dateLogged.Date))
                            {
                                usageProcessed.Add(dateLogged.Date, siteUsage);
                            }
                        }

                        DateTime currentChartDate   = currentDate;
                        double minUsageMBs          = 0;
                        double maxUsageMBs          = 0;

                        double previousSiteUsage    = 0;

                        // Walks backwards from today while the date is at least minDate: today,
                        // today-1, down to today-29, which is thirty iterations.
                        do
                        {
                            ChartData data  = new ChartData();

                            double siteUsage = 0;
                            double siteMBs = 0;

                            // Site usage will not be logged yet if the date is today
                            if (currentChartDate.Date == DateTime.Now.Date)
                            {
                                // Opened inside the elevated delegate, so the live storage figure
                                // is read with the pool account.
                                using (SPSite currentSite = new SPSite(siteUrl))
                                {
                                    siteUsage = currentSite.Usage.Storage;
                                }
                            }
                            else if (usageProcessed.ContainsKey(currentChartDate.Date))
                            {
                                siteUsage = usageProcessed[currentChartDate.Date];
                            }
                            else
                            {
                                // Because the loop runs backwards, "previous" is the next calendar
                                // day, e.g. if today is 500 MB and yesterday has no row, yesterday
                                // is plotted at 500 with an invisible point.
                                siteUsage = previousSiteUsage;
                                // Set alpha to 0
                                data.Alpha = 0;
                            }

                            previousSiteUsage = siteUsage;

                            // Example: 52428800 bytes gives 50 MB.
                            siteMBs = AppHelper.ConvertBytesToMegabytes((long)siteUsage);

                            // Zero doubles as "not set yet", so a zero reading does not stay as
                            // the minimum: readings 0, 40, 50 leave min at 40.
                            if (minUsageMBs == 0 || siteMBs < minUsageMBs)
                            {
                                minUsageMBs = siteMBs;
                            }

                            if (siteMBs > maxUsageMBs)
                            {
                                maxUsageMBs = siteMBs;
                            }

                            if (currentChartDate.Date == DateTime.Now.Date)
                            {
                                // Only the first iteration is today, so this label is set once.
                                lblCurrentSiteUsage.Text = Math.Round(siteMBs, 2).ToString();
                            }

                            // The label is the day of the month, and the hover text is day/month,
                            // e.g. "5/3" for 5 March.
                            data.Name       = currentChartDate.Day.ToString();
                            data.HoverText  = currentChartDate.Day + "/" + currentChartDate.Month;
                            data.Value      = siteMBs;
                            data.Colour     = lineColor;

                            // Inserting at the front undoes the backwards walk, so the Data list
                            // ends up oldest first.
                            chart.Data.Insert(0, data);

                            currentChartDate = currentChartDate.Subtract(new TimeSpan(1, 0, 0, 0));

                        } while (currentChartDate >= minDate);

                        urlSite.Text                    = siteUrl;
                        urlSite.NavigateUrl             = siteUrl;
                        lblMinSiteUsage.Text            = Math.Round(minUsageMBs, 2).ToString();
                        lblMaxSiteUsage.Text            = Math.Round(maxUsageMBs, 2).ToString();

                        double difUsageMBs              = maxUsageMBs - minUsageMBs;
                        // Growth relative to the minimum: min 40 and max 50 give a difference of
                        // 10 and 25 percent.
                        double percentDifUsageMBs       = (difUsageMBs / minUsageMBs) * 100;

                        lblDifSiteUsage.Text            = Math.Round(difUsageMBs, 2).ToString();
                        lblDifSiteUsagePercent.Text     = Math.Round(percentDifUsageMBs, 2).ToString();

                        int roundBase               = 10;
                        // Pads the axis by 5 percent and snaps to multiples of 10. Min 40 → 38 →
                        // floor 3.8 → 30; max 50 → 52.5 → ceil 5.25 → 60. Values under 10 snap to
                        // 0 and 10 instead.
                        int roundedMin              = minUsageMBs < roundBase ? 0 : Convert.ToInt32(Math.Floor(minUsageMBs * 0.95 / roundBase) * roundBase);
                        int roundedMax              = maxUsageMBs < roundBase ? roundBase : Convert.ToInt32(Math.Ceiling(maxUsageMBs * 1.05 / roundBase) * roundBase);

                        chart.YAxisMinValue         = roundedMin;
                        chart.YAxisMaxValue         = roundedMax;

                        litSiteUsageOverviewChart.Text = chart.ToHTML();
                    }
                }
            });
        }

        /// <summary>
        /// Linear scan that returns the first item whose DateLogged falls on the same calendar day
        /// as the given day, or null when none does.
        /// </summary>
        protected static SPListItem GetLogItem(DateTime day, SPListItemCollection results)
        {
            foreach (SPListItem listItem in results)
            {
                DateTime listDate = SPHelper.GetDateTimeValue(listItem, Constants.FIELD_DATE_LOGGED);

                if (listDate.Date == day.Date)
                {
                    return listItem;
                }
            }

            return null;
        }

        #endregion

        #endregion
    }

    /// <summary>
    /// Feature receiver: activation replaces the job and the config each time, but creates the
    /// config and log lists only when no list with that title exists.
    /// </summary>
    class UsageMonitorInstaller : SPFeatureReceiver
    {
        #region Methods

        #region Event Handling Methods

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            Debug.WriteLine("FeatureActivated", Globals.SUM_DebugCategory);

            // Needs a request context; this web hosts both lists and becomes config.SiteUrl.
            SPWeb web = SPContext.Current.Web;

            if (web == null)
            {
                throw new Exception("Could not detect context web. Please deploy this solution through Central Administration.");
            }

            // The job and the config are both attached to this web application.
            SPWebApplication webApp = web.Site.WebApplication;

            // Delete old usage 
            RemoveJob(webApp, Globals.SUM_JobTitle);

            // On a first activation there is no config to delete; the resulting exception is
            // caught and only written to debug output.
            try
            {
                // Delete configurations
                SolutionConfig existing = webApp.GetChild<SolutionConfig>(Globals.SUM_JobTitle);
                existing.Delete();
            }
            catch (Exception ex)
            {
                // Should exist
                Debug.WriteLine("Warning:" + ex.Message, Globals.SUM_DebugCategory);
            }

            // Register job
            UsageMonitorJob job = new UsageMonitorJob(webApp);

            // Begin and end are both 00:00:00, so the job is pinned to midnight each day.
            SPDailySchedule dailySchedule = new SPDailySchedule();
            dailySchedule.BeginHour = 0;
            dailySchedule.BeginMinute = 0;
            dailySchedule.BeginSecond = 0;
            dailySchedule.EndHour = 0;
            dailySchedule.EndMinute = 0;
            dailySchedule.EndSecond = 0;

            job.Schedule = dailySchedule;
            // Persists the job so the timer service picks it up.
            job.Update();

            // Save configurations
            SolutionConfig config = new SolutionConfig(Globals.SUM_JobTitle, webApp, Guid.NewGuid());

            // The user control opens this URL to reach both lists.
            config.SiteUrl = web.Url;
            config.Update();

            bool configListExists = false;

            // Lists are matched by title, so on reactivation an existing list and its data are
            // reused as they are, whatever their columns.
            foreach (SPList list in web.Lists)
            {
                if (list.Title == Globals.SUM_SPListConfigName)
                {
                    configListExists = true;
                    break;
                }
            }

            if (!configListExists)
            {
                Guid configListId = web.Lists.Add(Globals.SUM_SPListConfigName, string.Empty, SPListTemplateType.GenericList);

                // The new list is fetched by the ID returned from Add.
                web.Update();

                SPList configList   = web.Lists[configListId];
                
                // The false argument adds each column as optional.
                configList.Fields.Add(Constants.FIELD_LAST_RUN, SPFieldType.DateTime, false);
                configList.Fields.Add(Constants.FIELD_LOG, SPFieldType.Note, false);
                configList.Fields.Add(Constants.FIELD_SITE_URL, SPFieldType.Text, false);
                configList.Update();

                SPViewCollection views      = configList.Views;
                StringCollection viewFields = new StringCollection();
                viewFields.Add(Constants.FIELD_SITE_URL);
                viewFields.Add(Constants.FIELD_LAST_RUN);
                viewFields.Add(Constants.FIELD_LOG);

                // ID > 0 matches every item. The view is added with a 100-row limit, paging on,
                // and set as the default view.
                string viewQuery            = "<Where><Gt><FieldRef Name='ID' /><Value Type='Counter'>0</Value></Gt></Where>";

                views.Add("Default", viewFields, viewQuery, 100, true, true);
            }

            bool logListExists = false;

            foreach (SPList list in web.Lists)
            {
                if (list.Title == Globals.SUM_SPListLogName)
                {
                    logListExists = true;
                    break;
                }
            }

            if (!logListExists)
            {
                Guid logListId = web.Lists.Add(Globals.SUM_SPListLogName, string.Empty, SPListTemplateType.GenericList);

                web.Update();

                SPList logList              = web.Lists[logListId];

                // These columns are the ones UsageMonitorMain.Run writes and the chart query
                // reads.
                logList.Fields.Add(Constants.FIELD_SITE_USAGE, SPFieldType.Number, false);
                logList.Fields.Add(Constants.FIELD_SITE_URL, SPFieldType.Text, false);
                logList.Fields.Add(Constants.FIELD_DATE_LOGGED, SPFieldType.DateTime, false);
                logList.Update();

                SPViewCollection views      = logList.Views;
                StringCollection viewFields = new StringCollection();
                viewFields.Add(Constants.FIELD_SITE_URL);
                viewFields.Add(Constants.FIELD_SITE_USAGE);
                viewFields.Add(Constants.FIELD_DATE_LOGGED);

                string viewQuery            = "<Where><Gt><FieldRef Name='ID' /><Value Type='Counter'>0</Value></Gt></Where>";

                views.Add("Default", viewFields, viewQuery, 100, true, true);
            }
        }

        /// <summary>
        /// Only the job is removed; the config object and both lists remain for the next
        /// activation.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            Debug.WriteLine("FeatureDeactivating", Globals.SUM_DebugCategory);

            SPWebApplication webApp = SPContext.Current.Web.Site.WebApplication;

            RemoveJob(webApp, Globals.SUM_JobTitle);
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            Debug.WriteLine("FeatureInstalled", Globals.SUM_DebugCategory);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            Debug.WriteLine("FeatureUninstalling", Globals.SUM_DebugCategory);
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Deletes the first job with a matching title, then breaks, so the collection is not
        /// enumerated after it changes; any further jobs with the same title are left.
        /// </summary>
        protected static void RemoveJob(SPWebApplication webApp, string jobName)
        {
            foreach (SPJobDefinition job in webApp.JobDefinitions)
            {
                if (job.Title == jobName)
                {
                    job.Delete();
                    break;
                }
            }
        }

        #endregion

        #endregion
    }

    /// <summary>
    /// Central administration page that shows when the job runs next, runs it on demand, and
    /// changes its schedule.
    /// </summary>
    public class Manage : GlobalAdminPageBase
    {
        #region Web Control References

        protected Button btnExecute;
        protected Literal litErrorMessage;
        protected RadioButton rbtDay;
        protected RadioButton rbtHour;
        protected RadioButton rbtMinutes;
        protected DropDownList ddlDailyHour;
        protected TextBox txtMinutes;

        #endregion

        #region Fields

        protected SPJobDefinition usageMonitorJob;

        #endregion

        #region Methods

        #region Event Handling Methods

        protected override void OnLoad(EventArgs e)
        {
            // Set before the click handlers, which update the job during this request.
            SPContext.Current.Web.AllowUnsafeUpdates = true;

            // Runs on every load, before the click handlers, so usageMonitorJob is already set
            // when they run; their message replaces the one set here.
            GetJobInfo();
        }

        protected void btnExecute_OnClick(object sender, EventArgs e)
        {
            if (usageMonitorJob != null)
            {
                // Guid.Empty is passed as the target instance, and the job runs synchronously
                // inside this page request.
                usageMonitorJob.Execute(Guid.Empty);
                litErrorMessage.Text = "Timer job has been executed.";
            }
        }

        protected void btnUpdateSchedule_OnClick(object sender, EventArgs e)
        {
            if (usageMonitorJob != null)
            {
                if (rbtDay.Checked)
                {
                    SPDailySchedule newSchedule = new SPDailySchedule();
                    // Begin and end are the same hour, so the job runs once a day at the selected
                    // hour.
                    newSchedule.BeginHour = Convert.ToInt32(ddlDailyHour.SelectedValue);
                    newSchedule.BeginMinute = 0;
                    newSchedule.BeginSecond = 0;
                    newSchedule.EndHour = Convert.ToInt32(ddlDailyHour.SelectedValue);
                    newSchedule.EndMinute = 0;
                    newSchedule.EndSecond = 0;
                    usageMonitorJob.Schedule = newSchedule;
                }
                else if (rbtHour.Checked)
                {
                    // Runs each hour at minute 0.
                    SPHourlySchedule newSchedule = new SPHourlySchedule();
                    newSchedule.BeginMinute = 0;
                    newSchedule.EndMinute = 0;
                    
                    usageMonitorJob.Schedule = newSchedule;
                }
                else if (rbtMinutes.Checked)
                {
                    // Runs every N minutes, N taken from the text box, anywhere within seconds
                    // 0–59.
                    SPMinuteSchedule newSchedule = new SPMinuteSchedule();
                    newSchedule.BeginSecond = 0;
                    newSchedule.EndSecond = 59;
                    newSchedule.Interval = Convert.ToInt32(txtMinutes.Text);
                    
                    usageMonitorJob.Schedule = newSchedule;
                }

                // If no radio button is checked, the existing schedule is saved unchanged.
                usageMonitorJob.Update();

                litErrorMessage.Text = "Timer job schedule updated.";
            }
        }

        #endregion

        #region Utility methods

        /// <summary>
        /// Uses the first job whose title matches and shows its next run time from now, in the
        /// format dd/MM/yyyy hh:mm tt (12-hour clock with AM/PM).
        /// </summary>
        protected void GetJobInfo()
        {
            SPWebApplication webApp = SPContext.Current.Site.WebApplication;

            foreach (SPJobDefinition job in webApp.JobDefinitions)
            {
                if (job.Title == Globals.SUM_JobTitle)
                {
                    usageMonitorJob = job;
                    litErrorMessage.Text = "Timer job will next run at " + usageMonitorJob.Schedule.NextOccurrence(DateTime.Now).ToString(Constants.DEFAULT_DATETIME_FORMAT) + ".";
                    return;
                }
            }
            
            litErrorMessage.Text = "Timer job is not setup.";
        }

        #endregion

        #endregion
    }

    /// <summary>
    /// One logging pass for one site: the caller sets the three public fields before calling Run.
    /// </summary>
    public class UsageMonitorMain
    {
        #region Fields

        public string SiteUrl;

        public string LogSiteUrl;

        public string LogSiteListName;

        #endregion

        #region Methods

        /// <summary>
        /// First reads the storage in bytes of the site at SiteUrl, then appends one row to the
        /// named list in the web at LogSiteUrl.
        /// </summary>
        public void Run()
        {
            string siteTitle    = string.Empty;
            long siteUsage      = 0;

            using (SPSite site = new SPSite(SiteUrl))
            {
                using (SPWeb web = site.RootWeb)
                {
                    siteTitle   = web.Title;
                    siteUsage   = site.Usage.Storage;
                }
            }

            using (SPSite site = new SPSite(LogSiteUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPList list             = web.Lists[LogSiteListName];
                    SPListItem listItem     = list.Items.Add();

                    listItem[Constants.FIELD_SITE_URL]      = SiteUrl;
                    listItem[Constants.FIELD_SITE_USAGE]    = siteUsage;
                    // The chart keys rows by day, so if this runs more than once a day only one of
                    // that day's rows is plotted.
                    listItem[Constants.FIELD_DATE_LOGGED]   = SPHelper.ConvertToSPDateTime(DateTime.Now);
                    
                    listItem.Update();
                }
            }
        }

        #endregion
    }

    /// <summary>
    /// Column names shared by the installer, the logger and the chart; changing one breaks the
    /// match with lists that already exist.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// hh with tt is a 12-hour clock with an AM/PM marker.
        /// </summary>
        public const string DEFAULT_DATETIME_FORMAT = "dd/MM/yyyy hh:mm tt";
        public const string DEFAULT_DATE_FORMAT = "dd/MM/yyyy";
        public static string FIELD_SITE_USAGE = "SiteUsage";
        public static string FIELD_SITE_URL = "SiteUrl";
        public static string FIELD_LAST_RUN = "LastRun";
        public static string FIELD_DATE_LOGGED = "DateLogged";
        public static string FIELD_LOG = "Log";
    }

    public static class AppHelper
    {
        /// <summary>
        /// Divides in single precision twice: 1572864 bytes → 1536 → 1.5 MB, widened to double on
        /// return.
        /// </summary>
        public static double ConvertBytesToMegabytes(long bytes)
        {
            return (bytes / 1024f) / 1024f;
        }

        /// <summary>
        /// Example: 2048 KB gives 2 MB.
        /// </summary>
        public static double ConvertKilobytesToMegabytes(long kilobytes)
        {
            return (kilobytes / 1024f);
        }
    }
}
