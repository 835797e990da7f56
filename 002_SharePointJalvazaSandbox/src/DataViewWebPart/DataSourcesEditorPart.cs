/*
 * Edits a DataViewWebPart's DataSourcesData string through a client-side editor. The server side
 * only carries the value in a hidden field. SyncChanges copies the web part's value into the
 * field. CreateChildControls emits stylesheets and scripts from the root web's Style Library and
 * then starts the client editor, passing it the field's client ID. ApplyChanges copies the field's
 * value back unchanged. Shared libraries are written into the page only when their global object
 * is not already defined.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using SharePoint.Jalvaza.Sandbox.Resources;

namespace SharePoint.Jalvaza.Sandbox.DataViewWebPart
{
    public class DataSourcesEditorPart : EditorPart
    {
        public DataSourcesEditorPart()
        {
            // The fixed ID keeps the field's client ID the same across requests, which the client
            // script and the posted value both rely on.
            _hiddenSourceValue = new System.Web.UI.WebControls.HiddenField() { ID = "datasourcedata" };
        }

        #region Web Control References

        private readonly System.Web.UI.WebControls.HiddenField _hiddenSourceValue;

        #endregion

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            // The root web of the site collection is used, so the assets come from the same Style
            // Library whichever subsite hosts the page.
            var url = SPContext.Current.Site.RootWeb.Url;
            Controls.Add(_hiddenSourceValue);
            Controls.Add(new LiteralControl(string.Format("<link rel='stylesheet' type='text/css' href='{0}/Style%20Library/JalvaZa/JalvazaDataView/css/editorpart.css' />",
                    url)));
            Controls.Add(new LiteralControl(string.Format("<link rel='stylesheet' type='text/css' href='{0}/Style%20Library/JalvaZa/Scripts/fancybox/jquery.fancybox.css' />", 
                    url)));
            Controls.Add(new LiteralControl(string.Format("<link rel='stylesheet' type='text/css' href='{0}/Style%20Library/JalvaZa/JalvazaDataView/css/codemirror.css' />",
                    url)));
            // Order matters here: document.write inserts each script where it stands, and the
            // scripts run in order. JSON, jQuery, fancybox, CodeMirror and the language pack
            // therefore load before the editor script, and the inline start-up call at the end
            // uses $.
            ReferencePrevalidatedScript("JSON",
                string.Format("{0}/Style%20Library/Jalvaza/JalvazaDataView/Scripts/json2.js", url));
            ReferencePrevalidatedScript("jQuery", string.Format("{0}/Style%20Library/Jalvaza/Scripts/jquery.js", url));
            ReferencePrevalidatedScript("$.fancybox",
                string.Format("{0}/Style%20Library/JalvaZa/Scripts/fancybox/jquery.fancybox.pack.js", url));
            ReferencePrevalidatedScript("CodeMirror",
                string.Format("{0}/Style%20Library/JalvaZa/JalvazaDataView/Scripts/codemirror.js",url));
            ReferenceLanguagePack(Properties.Language, url);
            Controls.Add(new LiteralControl(
                string.Format(
                    "<script type='text/javascript' src='{0}/Style%20Library/JalvaZa/JalvazaDataView/Scripts/jalvaza.dataview.dseditorpart.js'></script>",
                    url)));
            // A fresh GUID on each render gives the placeholder div an id that cannot collide with
            // another editor on the same page.
            var controlId = Guid.NewGuid().ToString();
            Controls.Add(new LiteralControl(string.Format("<div id='{0}'></div>", controlId)));
            // Doubled braces in the format string produce literal braces in the JavaScript object.
            // The plugin's result is kept in a page-wide variable.
            Controls.Add(
                new LiteralControl(string.Format("<script>var __xsldatasourceseditorpart" +
                                                 " = $('#{0}').datasourceeditorpart({{controlid:'{1}', lang:'{2}'}});</script>",
                    controlId, _hiddenSourceValue.ClientID, Properties.Language)));
        }

        public override bool ApplyChanges()
        {
            try
            {
                var webPart = WebPartToEdit as DataViewWebPart;
                // Editing any other web part type reports failure.
                if (webPart == null) return false;
                // The JSON text is stored exactly as posted; this class does no parsing or
                // checking of it.
                webPart.DataSourcesData = _hiddenSourceValue.Value;
            }
            catch (Exception)
            {
                return true;
            }

            return true;
        }

        public override void SyncChanges()
        {
            var webPart = WebPartToEdit as DataViewWebPart;
            if (webPart == null) return;
            _hiddenSourceValue.Value = webPart.DataSourcesData;
        }

        /// <summary>
        /// Emits an inline script that tests the given JavaScript expression and writes a script
        /// tag only when it is undefined. The "&lt;script" and "/script&gt;" pieces are split so
        /// the browser does not end the outer script block at the inner tag.
        /// </summary>
        private void ReferencePrevalidatedScript(string objectToValidate, string scriptPath)
        {
            Controls.Add(new LiteralControl(
                    string.Format(@"<script>if (typeof ({0}) == ""undefined"") {{
                                                                document.write(""<script"" + "" src='{1}'><"" + ""/script>"");
                                                                }}
                                                            </script>", objectToValidate, scriptPath)));
        }

        /// <summary>
        /// Loads the language file only when JalvazaDataView.lang, or its entry for this language,
        /// is undefined. With language "en", for example, the file would be Scripts/lang/en.js.
        /// </summary>
        private void ReferenceLanguagePack(string language, string webUrl)
        {
            Controls.Add(new LiteralControl(
                    string.Format(@"<script>if (typeof (JalvazaDataView.lang) == ""undefined"" || typeof(JalvazaDataView.lang.{0}) == ""undefined"") {{
                                                                document.write(""<script"" + "" src='{1}/Style%20Library/JalvaZa/JalvazaDataView/Scripts/lang/{0}.js'><"" + ""/script>"");
                                                                }}
                                                            </script>", language, webUrl)));
        }
    }
}
