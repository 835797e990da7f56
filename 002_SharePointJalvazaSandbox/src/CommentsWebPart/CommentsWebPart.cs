/*
 * Renders a comments widget. At render time it checks its shared web part settings against the
 * current SharePoint web, turns them into a JavaScript options object, and writes the stylesheets,
 * script includes, a placeholder div and a call that starts the commentslist plugin on that div.
 * LoadSettings is the only code that fills OptionsObject, and Render must call it first. Any
 * exception it throws is shown as encoded text instead of the widget. Lists may be given by title
 * or by GUID, and configured fields are checked by internal name before they are passed to the
 * script.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text.RegularExpressions;
using System.Web.UI.WebControls.WebParts;
using System.Web;
using System.Globalization;
using SharePoint.Jalvaza.Sandbox.Resources;
using SharePoint.Jalvaza.Sandbox.Core;

            
namespace SharePoint.Jalvaza.Sandbox.CommentsWebPart
{
    /// <summary>
    /// The settings can be edited in the standard property grid and in CommentsEditorPart.
    /// WebBrowsableObject returns the part itself, so both edit these same properties.
    /// </summary>
    [ToolboxItem(false)]
    public class CommentsWebPart : WebPart, IWebEditable
    {
        #region Properties
        // Comments settings
        public string OptionsObject { get; set; }

        /// <summary>
        /// Required. This is a list title or a bare 8-4-4-4-12 hex GUID, resolved against the
        /// current web. The script receives the value exactly as entered, not the resolved list's
        /// title.
        /// </summary>
        [LocalizedWebDescription("CommentsWebPartListPropertyDescription")]
        [LocalizedWebDisplayName("CommentsWebPartListPropertyTitle")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public string CommentsListName
        { get; set; }

        /// <summary>
        /// Optional internal name of the comment text field. When it is set, the field must exist
        /// on the comments list or LoadSettings throws.
        /// </summary>
        [LocalizedWebDescription("CommentsWebPartCommentTextFieldPropertyDescription")]
        [LocalizedWebDisplayName("CommentsWebPartCommentTextFieldPropertyTitle")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public string CommentsTextFieldName
        { get; set; }

        /// <summary>
        /// Optional internal name of the field that links a comment to its article. A lookup field
        /// sends commentsArticleIdFieldType Lookup and a text field sends Text. Any other field
        /// type sends no type option at all.
        /// </summary>
        [LocalizedWebDescription("CommentsWebPartPartentListItemFieldPropertyDescription")]
        [LocalizedWebDisplayName("CommentsWebPartPartentListItemFieldPropertyTitle")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public string CommentsArticleIdFieldName
        { get; set; }

        /// <summary>
        /// Optional internal name of the parent-comment field. It is validated like the other
        /// fields and sent as commentsParentFieldName.
        /// </summary>
        [LocalizedWebDescription("CommentsWebPartPartentCommentFieldPropertyDescription")]
        [LocalizedWebDisplayName("CommentsWebPartPartentCommentFieldPropertyTitle")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public string CommentsParentIdFieldName
        { get; set; }

        /// <summary>
        /// Optional article list, given by title or GUID. The list is only checked for existence,
        /// and the setting as entered is what reaches the script.
        /// </summary>
        [LocalizedWebDescription("CommentsWebPartTargetListPropertyDescription")]
        [LocalizedWebDisplayName("CommentsWebPartTargetListPropertyTitle")]
        [WebBrowsable(true)]
        [DefaultValue("")]
        [Personalizable(PersonalizationScope.Shared)]
        public string ArticleListName
        { get; set; }

        /// <summary>
        /// Only values above zero reach the script. Zero or a negative value leaves the option out.
        /// </summary>
        [LocalizedWebDescription("CommentWebPartMinCommentsPropertyDescription")]
        [LocalizedWebDisplayName("CommentWebPartMinCommentsPropertyTitle")]
        [WebBrowsable(true)]
        [DefaultValue(0)]
        [Personalizable(PersonalizationScope.Shared)]
        public int MinCommentsToShowBottomForm
        { get; set; }

        /// <summary>
        /// LoadSettings requires this value. Render also outputs nothing when the request's query
        /// string has no non-empty value under this name.
        /// </summary>
        [LocalizedWebDescription("CommentWebPartQueryParameterPropertyDescription")]
        [LocalizedWebDisplayName("CommentWebPartQueryParameterPropertyTitle")]
        [WebBrowsable(true)]
        [Personalizable(PersonalizationScope.Shared)]
        public string QueryParameterName
        { get; set; }

        /// <summary>
        /// When set, a second stylesheet link is written after the default one, so its rules follow
        /// the default rules.
        /// </summary>
        [LocalizedWebDescription("CommentsWebPartAlterCssPropertyTitle")]
        [LocalizedWebDisplayName("CommentsWebPartAlterCssPropertyTitle")]
        [WebBrowsable(true)]
        [DefaultValue("")]
        [Personalizable(PersonalizationScope.Shared)]
        public string AlternateCssFilePath
        { get; set; }
        #endregion

        /// <summary>
        /// Supplies the single custom editor part. Its ID is derived from the part's own ID, so
        /// several instances on one page get distinct editor IDs.
        /// </summary>
        EditorPartCollection IWebEditable.CreateEditorParts()
        {
            List<EditorPart> editorParts = new List<EditorPart>();
            CommentsEditorPart commentsPart = new CommentsEditorPart() 
            { 
                    ID = this.ID + "_settingseditorPart", 
                    Title = Properties.CommentsWebPartEmptyListMessage 
            };
            editorParts.Add(commentsPart);
            return new EditorPartCollection(editorParts);
        }

        object IWebEditable.WebBrowsableObject
        {
            get { return this; }
        }

        // Rendering reads Direction, which Mono's WebPart does not implement (it throws).
        public override ContentDirection Direction { get { return ContentDirection.NotSet; } set { } }

        /// <summary>
        /// The order of output matters: settings are validated first, then styles and script
        /// includes are written, and the inline plugin call comes last because it needs the earlier
        /// script tags.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
            try
            {
                // This call also fills OptionsObject. The final inline script writes that value,
                // so skipping the call would leave OptionsObject unset.
                LoadSettings();
            }
            catch (Exception ex)
            {
                // Any validation failure replaces the whole widget with the HTML-encoded exception
                // message.
                writer.Write(HttpUtility.HtmlEncode(ex.Message));
                return;
            }
            string queryParamValue = this.Page.Request.QueryString[QueryParameterName];
            // By this point QueryParameterName is non-empty, because LoadSettings throws
            // otherwise. A page opened without that query value renders only the base output.
            if(!string.IsNullOrEmpty(QueryParameterName) && string.IsNullOrEmpty(queryParamValue))
            {
                // When does not exist the query parameter needs to be filled it is an invalid value
                return;
            }
            // Assets are addressed under the site collection's root web, not under the current
            // web.
            string siteUrl = SPContext.Current.Site.RootWeb.Url;
            writer.Write(string.Format("<link rel=\"stylesheet\" type=\"text/css\" href=\"{0}/Style%20Library/Jalvaza/Comments/comments.css\" />", siteUrl));
            if (!string.IsNullOrEmpty(AlternateCssFilePath))
            {
                writer.Write(string.Format("<link rel=\"stylesheet\" type=\"text/css\" href=\"{0}\" />", HttpUtility.HtmlAttributeEncode(AlternateCssFilePath)));
            }
            // jQuery and sharepoint.orm.js are written only when their globals are undefined, so
            // several instances on a page do not load them twice. The closing tag is split into
            // "</" + "script>" so the browser does not end the outer script block early. The
            // language file is picked by Properties.Language.
            writer.Write(string.Format(@"<script type=""text/javascript"">
                                        if (typeof(jQuery) == ""undefined"") document.write(""<script src='{0}/Style Library/Jalvaza/Scripts/jquery.js'></"" + ""script>""); 
                                        if (typeof(SharePointOrmIncluded) == ""undefined"") document.write(""<script src='{0}/Style Library/Jalvaza/Scripts/sharepoint.orm.js'></"" + ""script>"");
                                        </script>
                                        <script type=""text/javascript"" src=""{0}/Style Library/Jalvaza/Scripts/ckeditor/ckeditor.js""></script>
                                        <script type=""text/javascript"" src=""{0}/Style Library/Jalvaza/Comments/Scripts/jalvaza.comments.js""></script>
                                        <script type=""text/javascript"" src=""{0}/Style Library/Jalvaza/Comments/Scripts/lang/{1}.js""></script>", siteUrl, Properties.Language));
            // A fresh GUID on every render keeps the div id unique when several comment parts
            // share a page.
            string innerDivId = "comments-outer-" + Guid.NewGuid().ToString();
            writer.Write(string.Format("<div class=\"jalvaza-comments-outer\" id=\"{0}\"></div>", innerDivId));
            // OptionsObject declares a variable named options, e.g. var options =
            // {commentsListName:"Comments",queryParameterName:"id",lang:"..."};, which the plugin
            // call after it reads.
            writer.Write(string.Format("<script type=\"text/javascript\">{0};$(\"#{1}\").commentslist(options);</script>", OptionsObject, innerDivId));

        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure throws a localized message, so later
        /// settings are never inspected. Parameters keep the order in which they are added, and
        /// lang is always the last one.
        /// </summary>
        private void LoadSettings()
        {
            List<JsParameter> parameters = new List<JsParameter>();
            if (SPContext.Current == null)
            {
                // Error, invalid context for executing the web part, needs to run within SharePoint
                throw new Exception("Missing SharePoint context");                
            }
            if (string.IsNullOrEmpty(CommentsListName))
            {
                throw new Exception(Properties.CommentsWebPartEmptyListMessage);
            }
            parameters.Add(new JsParameter { ParameterName = "commentsListName", ParameterValue = CommentsListName, IsString = true });
            var web = SPContext.Current.Web;
            SPList commentsList;
            // A GUID-shaped name is matched against list IDs by scanning every list in the web.
            // Any other value is looked up by title with TryGetList, which returns null instead of
            // throwing.
            if (IsGuid(CommentsListName))
            {
                commentsList = web.Lists.Cast<SPList>().FirstOrDefault(list => list.ID == new Guid(CommentsListName));
                if (commentsList == null)
                {
                    throw new Exception(string.Format(Properties.CommentsWebPartListIdNotFoundMessage, CommentsListName));
                }
            }
            else
            {
                commentsList = web.Lists.TryGetList(CommentsListName);
                if (commentsList == null)
                {
                    throw new Exception(string.Format(Properties.CommentsWebPartListNotFoundMessage, CommentsListName));
                }
            }
            // enableDelete is sent only for users who may delete items in the comments list. For
            // other users the option is left out, not sent as false.
            if (commentsList.DoesUserHavePermissions(SPBasePermissions.DeleteListItems))
            {
                parameters.Add(new JsParameter { ParameterName = "enableDelete", ParameterValue = "true", IsString = false });
            }
            // This check runs after the list lookup, so a missing list is reported before a
            // missing query parameter name.
            if (string.IsNullOrEmpty(QueryParameterName))
            {
                throw new Exception(Properties.CommentsWebPartEmptyQueryParameterMessage);
            }
            if (!string.IsNullOrEmpty(CommentsTextFieldName))
            {
                ValidateField(commentsList, CommentsTextFieldName);
                parameters.Add(new JsParameter { ParameterName = "commentsTextFieldName", ParameterValue = CommentsTextFieldName, IsString = true });
            }
            if (!string.IsNullOrEmpty(CommentsArticleIdFieldName))
            {
                var field = ValidateField(commentsList, CommentsArticleIdFieldName);
                parameters.Add(new JsParameter { ParameterName = "commentsArticleIdFieldName", ParameterValue = CommentsArticleIdFieldName, IsString = true });
                // The type check uses the field object returned by ValidateField, not the
                // configured name.
                if (field is SPFieldLookup)
                {
                    parameters.Add(new JsParameter { ParameterName = "commentsArticleIdFieldType", ParameterValue = "Lookup", IsString = true });
                }
                else if (field is SPFieldText)
                {
                    parameters.Add(new JsParameter { ParameterName = "commentsArticleIdFieldType", ParameterValue = "Text", IsString = true });
                }
            }
            if (!string.IsNullOrEmpty(CommentsParentIdFieldName))
            {
                ValidateField(commentsList, CommentsParentIdFieldName);
                parameters.Add(new JsParameter { ParameterName = "commentsParentFieldName", ParameterValue = CommentsParentIdFieldName, IsString = true });
            }
            if (!string.IsNullOrEmpty(ArticleListName))
            {
                SPList articleList;
                if (IsGuid(ArticleListName))
                {
                    // This lookup works like the comments-list lookup, but it reports failures
                    // with the parent-list messages.
                    articleList = web.Lists.Cast<SPList>().FirstOrDefault(list => list.ID == new Guid(ArticleListName));
                    if (articleList == null)
                    {
                        throw new Exception(string.Format(Properties.CommentsWebPartParentListIdNotFoundMessage, ArticleListName));
                    }
                }
                else
                {
                    articleList = web.Lists.TryGetList(ArticleListName);
                    if (articleList == null)
                    {
                        throw new Exception(string.Format(Properties.CommentsWebPartParentListNotFoundMessage, ArticleListName));
                    }
                }
                parameters.Add(new JsParameter { ParameterName = "articleListName", ParameterValue = ArticleListName, IsString = true });
            }
            // The earlier throw makes this condition always true here, so queryParameterName is
            // always included.
            if (!string.IsNullOrEmpty(QueryParameterName))
            {
                parameters.Add(new JsParameter { ParameterName = "queryParameterName", ParameterValue = QueryParameterName, IsString = true });
            }
            if (MinCommentsToShowBottomForm > 0)
            {
                // Formatting with the invariant culture keeps the number culture-independent for
                // the script.
                parameters.Add(new JsParameter { ParameterName = "minCommentsToShowBottomForm", ParameterValue = MinCommentsToShowBottomForm.ToString(CultureInfo.InvariantCulture), IsString = false });
            }
            parameters.Add(new JsParameter { IsString = true, ParameterName = "lang", ParameterValue = Properties.Language });
            OptionsObject = BuildJsOptionsObject(parameters);
        }

        /// <summary>
        /// The field's existence is checked by static name, but the field is fetched by internal
        /// name, so the configured name is expected to work as both. A missing field throws a
        /// message containing the field name and the list title.
        /// </summary>
        private SPField ValidateField(SPList list, string fieldName)
        {
            var hasSuchField = list.Fields.ContainsFieldWithStaticName(fieldName);
            if (!hasSuchField)
            {
                throw new Exception(string.Format(Properties.CommentsWebPartFieldNotFoundMessage, fieldName, list.Title));
            }
            return list.Fields.GetFieldByInternalName(fieldName);
        }

        /// <summary>
        /// Writes name:value pairs separated by commas and removes the comma after the last pair.
        /// String values are quoted and escaped with EcmaScriptStringLiteralEncode, and other
        /// values are written raw. For example, commentsListName "Comments" (string) plus
        /// enableDelete "true" (raw) gives var options =
        /// {commentsListName:"Comments",enableDelete:true};. An empty list gives var options = {};.
        /// </summary>
        private static string BuildJsOptionsObject(List<JsParameter> parameters)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < parameters.Count; i++)
            {
                sb.Append(string.Format("{0}:{1},", parameters[i].ParameterName, parameters[i].IsString ? "\"" + SPHttpUtility.EcmaScriptStringLiteralEncode(parameters[i].ParameterValue) + "\"":parameters[i].ParameterValue));
                if (i == parameters.Count-1)
                {
                    sb.Remove(sb.Length - 1, 1);
                }
            }
            // The doubled braces in the format string produce literal braces around the pairs.
            return string.Format("var options = {{{0}}};", sb);
        }

        /// <summary>
        /// Only the bare hyphenated 8-4-4-4-12 hex form matches. Braced GUIDs or 32-digit GUIDs
        /// without hyphens fall back to title lookup, and null or empty input returns false.
        /// </summary>
        private static bool IsGuid(string stringValue)
        {
            if (string.IsNullOrEmpty(stringValue))
            {
                return false;
            }
            Regex regex = new Regex("^[a-fA-F0-9]{8}(-[a-fA-F0-9]{4}){3}-[a-fA-F0-9]{12}$");
            return regex.IsMatch(stringValue);
        }

        /// <summary>
        /// IsString decides whether ParameterValue is quoted and escaped, or inserted as a raw
        /// JavaScript literal.
        /// </summary>
        private class JsParameter
        {
            public string ParameterName { get; set; }
            public string ParameterValue { get; set; }
            public bool IsString { get; set; }
        }
    }
}
