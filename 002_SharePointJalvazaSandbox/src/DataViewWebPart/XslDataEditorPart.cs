/*
 * Lets the user edit the XSL template a DataViewWebPart uses, keeping the template as a file in a
 * fixed Style Library folder of the root web. SyncChanges loads the file named by XslSourceTitle
 * and puts its title, without the ".xsl" ending, and its text as JSON into a hidden field for the
 * client editor. ApplyChanges parses that JSON, adds ".xsl" when missing, and writes the file
 * through SaveXsl. It then records the title on the web part. Problems are shown in a red label
 * and make ApplyChanges return false.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using SharePoint.Jalvaza.Sandbox.Core;
using SharePoint.Jalvaza.Sandbox.Resources;
using Label = System.Web.UI.WebControls.Label;

namespace SharePoint.Jalvaza.Sandbox.DataViewWebPart
{
    public class XslDataEditorPart : EditorPart
    {
        public XslDataEditorPart()
        {
            _xslData = new HiddenField();
            // Shows the validation and save messages from ApplyChanges; only a successful apply
            // clears it.
            _lblError = new Label { ForeColor = Color.Red };
        }

        #region Constants

        /// <summary>
        /// Relative to the root web; GetFile, GetFolder and GetFilesInFolder all resolve it there.
        /// </summary>
        private const string FolderPath = "Style Library/Jalvaza/JalvazaDataView/XSL";

        #endregion

        #region Web Control References

        private readonly Label _lblError;
        private readonly HiddenField _xslData;

        #endregion

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            var url = SPContext.Current.Site.RootWeb.Url;
            Controls.Add(_xslData);
            Controls.Add(new LiteralControl(string.Format("<link rel='stylesheet' type='text/css' href='{0}/Style%20Library/JalvaZa/Scripts/fancybox/jquery.fancybox.css' />", 
                    url)));
            // jQuery is not referenced in this editor, so $ must already be defined on the page
            // for the start-up call below to run.
            ReferencePrevalidatedScript("JSON",
                string.Format("{0}/Style%20Library/Jalvaza/JalvazaDataView/Scripts/json2.js", url));
            ReferencePrevalidatedScript("$.fancybox",
                string.Format("{0}/Style%20Library/JalvaZa/Scripts/fancybox/jquery.fancybox.pack.js", url));
            ReferenceLanguagePack(Properties.Language, url);
            Controls.Add(new LiteralControl(
                string.Format(
                    "<script type='text/javascript' src='{0}/Style%20Library/JalvaZa/JalvazaDataView/Scripts/jalvaza.dataview.xsleditorpart.js'></script>",
                    url)));
            Controls.Add(_lblError);
            var controlId = Guid.NewGuid().ToString();
            Controls.Add(new LiteralControl(string.Format("<div id='{0}'></div>", controlId)));
            Controls.Add(
                new LiteralControl(string.Format("<script>$('#{0}').xslsourceeditorpart({{controlid:'{1}', lang: '{2}'}});</script>",
                    controlId, _xslData.ClientID, Properties.Language)));
        }

        private void ReferencePrevalidatedScript(string objectToValidate, string scriptPath)
        {
            Controls.Add(new LiteralControl(
                string.Format(@"<script>if (typeof ({0}) == ""undefined"") {{
                                                                document.write(""<script"" + "" src='{1}'><"" + ""/script>"");
                                                                }}
                                                            </script>", objectToValidate, scriptPath)));
        }

        private void ReferenceLanguagePack(string language, string webUrl)
        {
            Controls.Add(new LiteralControl(
                string.Format(@"<script>if (typeof (JalvazaDataView.lang) == ""undefined"" || typeof(JalvazaDataView.lang.{0}) == ""undefined"") {{
                                                                document.write(""<script"" + "" src='{1}/Style%20Library/JalvaZa/JalvazaDataView/Scripts/lang/{0}.js'><"" + ""/script>"");
                                                                }}
                                                            </script>", language, webUrl)));
        }

        public override bool ApplyChanges()
        {
            try
            {
                var webPart = WebPartToEdit as DataViewWebPart;
                if (webPart == null) return false;
                // An empty hidden field means the client editor supplied no template.
                if (_xslData.Value.Length <= 0)
                {
                    _lblError.Text = Properties.DataViewWebPartSpecifyXslTemplateText;
                    return false;
                }
                // Malformed JSON throws here and ends up in the catch below, which shows the
                // message in the label.
                var pairTemplate = Helpers.DeserializeObject<XslSourceTemplate>(_xslData.Value);
                if (pairTemplate == null || string.IsNullOrEmpty(pairTemplate.Title))
                {
                    _lblError.Text = Properties.DataViewWebPartSpecifyXslTemplateText;
                    return false;
                }
                // "news" becomes "news.xsl", while "news.xsl" stays as it is. The check is
                // case-sensitive, so "NEWS.XSL" becomes "NEWS.XSL.xsl".
                if (!(pairTemplate.Title.EndsWith(".xsl"))) pairTemplate.Title += ".xsl";
                SaveXsl(pairTemplate.Title,pairTemplate.Xsl);
                webPart.XslSourceTitle = pairTemplate.Title;
                webPart.XslSourceLastModified = string.Empty;

            }
            catch (Exception ex)
            {
                _lblError.Text = string.Format("Error while saveing XSL template to style library: {0}", ex.Message);
                return false;
            }

            _lblError.Text = "";
            return true;
        }

        private void SaveXsl(string title, string xsl)
        {
            // Names are matched exactly against the folder listing. The listing is lazy, so the
            // folder is read when FirstOrDefault enumerates it, and reading stops at the first
            // match.
            var availablexsls = GetFilesInFolder(FolderPath);
            var fileExisting = availablexsls.FirstOrDefault(f => f == title);
            // UTF-8 without a byte order mark; GetXsl decodes with the same encoding, so the text
            // round-trips.
            var utf8 = new UTF8Encoding(false);
            var byteArray = utf8.GetBytes(xsl);
            if (fileExisting != null)
            {
                var file = SPContext.Current.Web.Site.RootWeb.GetFile(FolderPath +"/"+fileExisting);
                var checkedOutUser = file.CheckedOutByUser;
                // Any existing check-out, including one by the current user, stops the save with
                // an exception naming that user; ApplyChanges shows the message in the label.
                if (checkedOutUser == null) file.CheckOut();
                else throw new Exception(string.Format("File '{0}' ejected by user '{1}'",fileExisting, checkedOutUser.Name));
                file.SaveBinary(byteArray);
                // A major check-in publishes the new content as a major version.
                file.CheckIn(string.Empty,SPCheckinType.MajorCheckIn);
                file.Update();
            }
            else
            {
                var file = GetFolder(FolderPath).Files.Add(title, byteArray);
                // A new file is checked in only when the library left it checked out after the
                // add.
                if (file.CheckOutType != SPFile.SPCheckOutType.None) file.CheckIn(string.Empty, SPCheckinType.MajorCheckIn);
                file.Update();
            }
        }

        public override void SyncChanges()
        {
            var webPart = WebPartToEdit as DataViewWebPart;
            if (webPart == null) return;
            
            if (!string.IsNullOrEmpty(webPart.XslSourceTitle))
            {
                // GetXsl returns an empty string on any failure, so a missing file yields a
                // template with a title but no XSL.
                string xsl = GetXsl(webPart.XslSourceTitle);
                var title = webPart.XslSourceTitle;
                // Strips the ending, so "news.xsl" is shown as "news"; ApplyChanges adds it back
                // on save.
                if (title.EndsWith(".xsl")) title = title.Substring(0, title.Length - 4);
                _xslData.Value = Helpers.SerializeObject(new XslSourceTemplate {Title = title, Xsl = xsl});
            }
        }

        /// <summary>
        /// Returns the names of the files in the given folder
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        private IEnumerable<string> GetFilesInFolder(string folderPath)
        {
            // Only getting the file collection is guarded. A failure there ends the sequence
            // empty, and SaveXsl then treats the title as a new file.
            SPFileCollection files;
            try
            {
                files = GetFolder(folderPath).Files;
            }
            catch (Exception)
            {
                // No folder was found
                yield break;
            }
            foreach (SPFile file in files)
            {
                yield return file.Name;
            }
        }

        private string GetXsl(string title)
        {
            if (string.IsNullOrEmpty(title)) return string.Empty;
            try
            {
                // The path is relative to the root web, matching where SaveXsl writes.
                var file = SPContext.Current.Web.Site.RootWeb.GetFile(FolderPath +"/"+ title);
                var utf8 = new UTF8Encoding(false);
                byte[] fileBinary = file.OpenBinary();
                return utf8.GetString(fileBinary);
            }
            catch
            {
                return string.Empty;
            }
        }

        private SPFolder GetFolder(string folderPath)
        {
            // Always resolves against the site collection's root web, not the current web.
            return SPContext.Current.Web.Site.RootWeb.GetFolder(folderPath);
        }
        
    }
}
