/*
 * Renders a client-side data view. During init it refreshes cached XSL text from a file in the
 * root web's style library and updates the last-modified stamps of its data sources. Render then
 * writes script includes and an options object that starts a JalvazaDataView on a fresh div. The
 * state lives in shared personalizable strings: DataSourcesData holds the serialized data-source
 * list, written straight into the page script, and XslSourceData holds the cached stylesheet.
 * Changes found in OnInit are written back to those properties, and SetPersonalizationDirty saves
 * them through the page's WebPartManager.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using SharePoint.Jalvaza.Sandbox.Resources;
using System.Globalization;
using SharePoint.Jalvaza.Sandbox.Core;

namespace SharePoint.Jalvaza.Sandbox.DataViewWebPart
{
    /// <summary>
    /// Editing uses two custom editor parts, one for data sources and one for the XSL, plus the
    /// property grid for the browsable properties.
    /// </summary>
    [ToolboxItem(false)]
    public class DataViewWebPart : WebPart, IWebEditable
    {
        #region Properties
        // Webpart related

        private const string FolderPath = "Style Library/Jalvaza/JalvazaDataView/XSL";

        // Active data sources and xsl 
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(false)]
        public string DataSourcesData
        { get; set; }
        /// <summary>
        /// File name of the XSL under FolderPath in the root web. An empty value turns file loading
        /// off.
        /// </summary>
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string XslSourceTitle
        { get; set; }
        /// <summary>
        /// Cached XSL text with all line breaks removed. Render HTML-encodes it before sending it
        /// to the page.
        /// </summary>
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string XslSourceData
        { get; set; }
        /// <summary>
        /// The file's TimeLastModified from the last load, as invariant-culture text. It is
        /// compared as a string to decide whether the file must be read again.
        /// </summary>
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string XslSourceLastModified
        { get; set; }

        // Html rendered elements from browse mode
        [LocalizedWebDescription("DataViewWebPartJsObjectPropertyDescription")]
        [LocalizedWebDisplayName("DataViewWebPartJsObjectPropertyTitle")]
        [WebBrowsable(true)]
        [DefaultValue("")]
        [Personalizable(PersonalizationScope.Shared)]
        public string JsObjectName
        { get; set; }

        /// <summary>
        /// Written into the script unquoted, so it must be a JavaScript expression such as a
        /// function name. An empty value becomes null.
        /// </summary>
        [LocalizedWebDescription("DataViewWebPartInitFunctionPropertyDescription")]
        [LocalizedWebDisplayName("DataViewWebPartInitFunctionPropertyTitle")]
        [WebBrowsable(true)]
        [DefaultValue("")]
        [Personalizable(PersonalizationScope.Shared)]
        public string InitFunctionName
        {get; set;}

        /// <summary>
        /// Sets the showloader option, which is sent together with a fixed loader image path.
        /// </summary>
        [LocalizedWebDisplayName("DataViewWebPartShowLoaderImagePropertyTitle")]
        [WebBrowsable(true)]
        [DefaultValue(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public bool ShowLoader
        { get; set; }

        /// <summary>
        /// A per-user setting. It switches to the unpacked script file and sets the debug option to
        /// true.
        /// </summary>
        [LocalizedWebDisplayName("DataViewWebPartDebugModePropertyTitle")]
        [WebBrowsable(true)]
        [DefaultValue(false)]
        [Personalizable(PersonalizationScope.User)]
        public bool DebugMode
        {
            get;
            set;
        }
        #endregion

        // Initialize settings and use personalization parameters
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // Both refreshes run before rendering, so Render sees the updated XslSourceData and
            // DataSourcesData in the same request.
            LoadXsl();
            ProcessDataSources();
        }

        /// <summary>
        /// Editor part IDs are derived from this part's ID, so they stay distinct across instances.
        /// </summary>
        EditorPartCollection IWebEditable.CreateEditorParts()
        {
            List<EditorPart> editorParts = new List<EditorPart>();
            DataSourcesEditorPart dataSourcesEditorPart = new DataSourcesEditorPart() { ID = this.ID + "_datasourceeditorPart", Title = Properties.DataSourcesEditorPartTitle };
            editorParts.Add(dataSourcesEditorPart);
            XslDataEditorPart xslDataEditorPart = new XslDataEditorPart() { ID = this.ID + "_xslsourceeditorPart", Title = Properties.XslEditorPartTitle };
            editorParts.Add(xslDataEditorPart);
            return new EditorPartCollection(editorParts);
        }

        object IWebEditable.WebBrowsableObject
        {
            get { return this; }
        }

        // Rendering reads Direction, which Mono's WebPart does not implement (it throws).
        public override ContentDirection Direction { get { return ContentDirection.NotSet; } set { } }

        // Mono's WebPart does not implement SetPersonalizationDirty (it throws): keeps the Personalizable properties through the page's WebPartManager.
        protected new void SetPersonalizationDirty() { WebPartManager.GetCurrentWebPartManager(Page).SavePersonalization(this); }

        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
            string siteUrl = SPContext.Current.Site.RootWeb.Url;
            string innerDivIdFormat = "sunboxdataview-outer-{0}";
            // A new GUID on every render keeps the container id unique on the page.
            string innerDivId = string.Format(innerDivIdFormat, Guid.NewGuid().ToString());
            // The XSL is HTML-encoded and wrapped together with its title in an XslSourceTemplate.
            // The serialized result becomes the xsltemplate option.
            string xslSerialized = Helpers.SerializeObject(new XslSourceTemplate() { Title = XslSourceTitle, Xsl = SPEncode.HtmlEncode(XslSourceData) });
            writer.Write(string.Format("<div id=\"{0}\"></div>", innerDivId));
            writer.Write("<script>");
            // Each include is written only when its global flag is missing. The tag text is split
            // so the HTML parser never sees a closing script tag inside this block.
            writer.Write(string.Format("if (!window.SharePointOrmIncluded) document.write(\"<script\" + \" src='{0}/Style Library/Jalvaza/Scripts/sharepoint.orm.js'><\" + \"/script>\"); ", siteUrl));
            var jalvazaScriptFilename = DebugMode ? "jalvaza.dataview.js" : "jalvaza.dataview.pack.js";
            writer.Write(string.Format("if (!window.jalvazaDataViewScriptIncluded) document.write(\"<script\" + \" src='{0}/Style Library/Jalvaza/JalvazaDataView/Scripts/{1}'><\" + \"/script>\"); ", siteUrl, jalvazaScriptFilename));
            // The language file is written unconditionally, even when the other includes are
            // skipped.
            writer.Write(string.Format("document.write(\"<script\" + \" src='{0}/Style Library/Jalvaza/JalvazaDataView/Scripts/lang/{1}.js'><\" + \"/script>\"); ", siteUrl, Properties.Language));
            writer.Write("</script>");
            writer.Write("<script>");
            // Booleans are lowered to true or false for JavaScript. DataSourcesData and
            // InitFunctionName are inserted as written, with [] and null used when they are empty,
            // so an unconfigured part still emits valid options.
            writer.Write(string.Format("var __sunboxoptions = {{debug: {0}, datasources:{1}, initFunction:{2}, showloader: {3}, loaderimage: \"{4}\", xsltemplate: {5}, lang:\"{6}\" }};", DebugMode.ToString(CultureInfo.InvariantCulture).ToLower(), string.IsNullOrEmpty(DataSourcesData) ? "[]" : DataSourcesData, string.IsNullOrEmpty(InitFunctionName) ? "null":InitFunctionName, ShowLoader.ToString(CultureInfo.InvariantCulture).ToLower(), "/_layouts/images/gears_anv4.gif", xslSerialized,Properties.Language));
            // JsObjectName names the global variable that holds the view, defaulting to
            // jalvazaDataView. This code sits in a separate script block, so the scripts added by
            // document.write above load before it runs.
            writer.Write(string.Format("var {0} = new JalvazaDataView(document.getElementById(\"{1}\"), __sunboxoptions);", string.IsNullOrEmpty(JsObjectName) ? "jalvazaDataView":JsObjectName, innerDivId));
            writer.Write("</script>");
        }


        /// <summary>
        /// For each data source, reads the list's LastItemModifiedDate from the current web or from
        /// WebUrl and stores it in Modified. A failure for one source turns off its client caching
        /// instead of stopping the loop.
        /// </summary>
        private void ProcessDataSources()
        {
            // Runs Lazy refresh load process
            if (!string.IsNullOrEmpty(DataSourcesData))
            {
                List<JalvazaDataViewDataSource> items = Helpers.DeserializeObject<List<JalvazaDataViewDataSource>>(DataSourcesData);
                bool webPartDirty = false;
                bool personalizationDirty = false;
                foreach (var item in items)
                {
                    // The ListId is parsed before the try block, so a value that is not a GUID
                    // string ends the whole refresh with an exception.
                    var listId = new Guid(item.ListId);
                    try
                    {
                        string modifiedString;
                        if (string.IsNullOrEmpty(item.WebUrl))
                        {
                            var modified = GetListModifiedDate(SPContext.Current.Web, listId);
                            modifiedString = modified.ToString(CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            // WebUrl is taken as relative to the current web: "sub" and "/sub"
                            // both become <current web URL>/sub.
                            var webUrl = item.WebUrl;
                            if (!item.WebUrl.StartsWith("/"))
                            {
                                webUrl = "/" + webUrl;
                            }
                            // The SPSite and SPWeb opened here are disposed by the using blocks.
                            // The context web used in the other branch is not opened here and is
                            // not disposed.
                            using (SPSite site = new SPSite(SPContext.Current.Web.Url + webUrl))
                            {
                                using (SPWeb web = site.OpenWeb())
                                {
                                    var modified = GetListModifiedDate(web, listId);
                                    modifiedString = modified.ToString(CultureInfo.InvariantCulture);
                                }
                            }
                        }
                        // An empty or different stamp is overwritten. The comparison uses the
                        // invariant-culture string.
                        if (string.IsNullOrEmpty(item.Modified) || modifiedString != item.Modified)
                        {
                            item.Modified = modifiedString;
                            webPartDirty = true;
                        }
                        // A source saved without CacheOnClient gets true, and this also asks for a
                        // personalization save.
                        if (!item.CacheOnClient.HasValue)
                        {
                            item.CacheOnClient = true; // Force true
                            webPartDirty = true;
                            personalizationDirty = true;
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure, such as a missing web or list, turns off client caching for
                        // that source and asks for a save.
                        item.CacheOnClient = false;
                        webPartDirty = true;
                        personalizationDirty = true;
                    }
                }
                // A changed Modified stamp alone updates DataSourcesData for this request only.
                // The property is saved only when a CacheOnClient value also changed.
                if (webPartDirty)
                {
                    DataSourcesData = Helpers.SerializeObject(items);
                    if (personalizationDirty)
                    {
                        SetPersonalizationDirty();
                    }
                }
            }
        }

        private DateTime GetListModifiedDate(SPWeb web, Guid listId)
        {
            // The list indexer by ID throws for an unknown list, and the caller's catch handles
            // that.
            return web.Lists[listId].LastItemModifiedDate;
        }

        /// <summary>
        /// Reads the XSL file again only when its TimeLastModified string differs from the stored
        /// one, then saves the new text and stamp.
        /// </summary>
        private void LoadXsl()
        {
            // Xsl changes read from file
            if (!string.IsNullOrEmpty(XslSourceTitle))
            {
                try
                {
                    // The path is relative to the root web. For example, XslSourceTitle "list.xsl"
                    // reads Style Library/Jalvaza/JalvazaDataView/XSL/list.xsl.
                    var file = SPContext.Current.Web.Site.RootWeb.GetFile(FolderPath + "/" + XslSourceTitle);
                    if (file != null)
                    {
                        string modifiedString = file.TimeLastModified.ToString(CultureInfo.InvariantCulture);
                        if (XslSourceLastModified != modifiedString)
                        {
                            // Environment.NewLine is removed first and then any remaining \n, so
                            // files with CRLF or LF line endings both end up on a single line.
                            XslSourceData = GetFileData(file).Replace(Environment.NewLine, "").Replace("\n", "");
                            XslSourceLastModified = modifiedString;
                            SetPersonalizationDirty();
                        }
                    }
                }
                catch (Exception)
                {
                    // On failure the cached XSL is cleared for this request only; nothing is
                    // saved.
                    XslSourceData = string.Empty;
                }
            }
        }

        /// <summary>
        /// Decodes the whole file's bytes as UTF-8. A null file yields an empty string.
        /// </summary>
        private string GetFileData(SPFile spFile)
        {
            if (spFile == null)
                return string.Empty;

            var encoding = new UTF8Encoding(false);
            var data = spFile.OpenBinary();
            return encoding.GetString(data);
        }
    }
}
