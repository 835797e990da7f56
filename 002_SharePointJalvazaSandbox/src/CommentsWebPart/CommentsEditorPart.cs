/*
 * Lets the user choose which list a CommentsWebPart reads its comments from. The constructor fills
 * a drop-down with a placeholder valued "0", followed by the visible lists of the current web that
 * carry a content type whose direct parent is one fixed content type. CreateChildControls wraps
 * the drop-down in section markup. SyncChanges preselects the web part's stored list ID.
 * ApplyChanges writes the chosen list ID and three fixed field names back to the web part, and
 * leaves the web part untouched while the placeholder is chosen.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using SharePoint.Jalvaza.Sandbox.Resources;

namespace SharePoint.Jalvaza.Sandbox.CommentsWebPart
{
    public class CommentsEditorPart : EditorPart
    {
        #region Web control

        private readonly System.Web.UI.WebControls.DropDownList _ddlLists;

        public CommentsEditorPart()
        {
            _ddlLists = new System.Web.UI.WebControls.DropDownList();
            // The "0" value marks "nothing chosen"; ApplyChanges checks for it, and list IDs are
            // GUID strings, so they can never equal it.
            _ddlLists.Items.Add(new System.Web.UI.WebControls.ListItem(Properties.CommentWebPartNotSelectedText, "0"));
            // This runs in the constructor, so SPContext.Current must already exist when the
            // editor part is built.
            _ddlLists.Items.AddRange(GetCommentsList().ToArray());
        }

        protected override void CreateChildControls()
        {
            Controls.Add(new LiteralControl(
                    string.Format("<div class='UserSectionHead'>{0}:</div><div class='UserControlGroup'>",
                        Properties.CommentsWebPartListPropertyTitle)));
            Controls.Add(_ddlLists);
            Controls.Add(new LiteralControl("</div>"));
        }

        #endregion

        public override bool ApplyChanges()
        {
            if (!(WebPartToEdit is CommentsWebPart)) return false;
            var webPart = (CommentsWebPart)WebPartToEdit;
            // Choosing the placeholder returns success without touching the web part, so an
            // earlier list choice is kept rather than cleared.
            if (_ddlLists.SelectedValue == "0") return true;

            webPart.CommentsListName = _ddlLists.SelectedValue;

            // Predefined fields. Not configurable.
            webPart.CommentsTextFieldName = "CommentText";
            webPart.CommentsArticleIdFieldName = "ParentId";
            webPart.CommentsParentIdFieldName = "ParentCommentId";

            return true;
        }

        public override void SyncChanges()
        {
            if (!(WebPartToEdit is CommentsWebPart)) return;
            var webPart = (CommentsWebPart)WebPartToEdit;

            // The value ApplyChanges stores is a list ID string, which matches an item value in the
            // drop-down; a list title set through the tool pane matches none and is not selected.
            if (_ddlLists.Items.FindByValue(webPart.CommentsListName) != null)
                _ddlLists.SelectedValue = webPart.CommentsListName;
        }

        /// <summary>
        /// Builds one item per matching list, showing its title and using its ID GUID string as the
        /// value. Only direct children match, because the test compares Id.Parent, so a content
        /// type two levels below the fixed one is not counted.
        /// </summary>
        private IEnumerable<System.Web.UI.WebControls.ListItem> GetCommentsList()
        {
            var commentedContentTypeId = new SPContentTypeId("0x010049ED740159334F0A9B3F191C2E8152DE");
            var web = SPContext.Current.Web;
            return web.Lists.Cast<SPList>().Where(list => ! list.Hidden)
                              .Select(list => new
                                                  {
                                                      list,
                                                      isCommentedList = list.ContentTypes.Cast<SPContentType>().Count(c => c.Id.Parent == commentedContentTypeId) > 0
                                                  })
                              .Where(c => c.isCommentedList)
                              .Select(c => new System.Web.UI.WebControls.ListItem(c.list.Title, c.list.ID.ToString()));
        }
    }
}
