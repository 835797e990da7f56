// Stand-in for what Mono's System.Web lacks (WebPartManager, WebPartDisplayMode, EditorZone) and for
// SharePoint's web part and page base classes.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Permissions;

namespace System.Web.UI.WebControls.WebParts
{
    public class WebPartDisplayMode
    {
        public string Name { get; private set; }

        internal WebPartDisplayMode(string name) { Name = name; }
    }

    /// <summary>
    /// The page's web part manager: its display mode comes from ?DisplayMode=Design, and it keeps each web part's
    /// Personalizable properties between requests, by page and web part id.
    /// </summary>
    public class WebPartManager : Control
    {
        public static readonly WebPartDisplayMode BrowseDisplayMode = new WebPartDisplayMode("Browse");
        public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode("Edit");

        private static readonly Dictionary<string, Dictionary<string, object>> Personalization = new Dictionary<string, Dictionary<string, object>>();

        public WebPartDisplayMode DisplayMode { get; private set; }

        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            return page.Items[typeof(WebPartManager)] as WebPartManager;
        }

        /// <summary>Runs before the web parts' own OnInit where the manager stands before them on the page.</summary>
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            Page.Items[typeof(WebPartManager)] = this;
            DisplayMode = Page.Request.QueryString["DisplayMode"] == "Design" ? EditDisplayMode : BrowseDisplayMode;
            lock (Personalization)
                foreach (WebPart part in WebParts)
                {
                    Dictionary<string, object> values;
                    if (!Personalization.TryGetValue(Key(part), out values)) continue;
                    foreach (PropertyInfo property in PersonalizableProperties(part))
                        if (values.ContainsKey(property.Name)) property.SetValue(part, values[property.Name], null);
                }
        }

        public IEnumerable<WebPart> WebParts { get { return Find(Page); } }

        /// <summary>Stores the web part's Personalizable properties for the next requests.</summary>
        public void SavePersonalization(WebPart part)
        {
            lock (Personalization)
                Personalization[Key(part)] = PersonalizableProperties(part).ToDictionary(p => p.Name, p => p.GetValue(part, null));
        }

        private string Key(WebPart part) { return Page.Request.Path + "|" + part.ID; }

        private static IEnumerable<PropertyInfo> PersonalizableProperties(WebPart part)
        {
            return part.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite && p.GetCustomAttributes(typeof(PersonalizableAttribute), true).Length > 0);
        }

        private static IEnumerable<WebPart> Find(Control control)
        {
            foreach (Control child in control.Controls)
            {
                if (child is WebPart) yield return (WebPart)child;
                else foreach (WebPart part in Find(child)) yield return part;
            }
        }
    }

    /// <summary>
    /// In edit mode, shows each web part's editor parts (IWebEditable.CreateEditorParts); SyncChanges runs before they
    /// render, and the OK button applies their changes and keeps them.
    /// </summary>
    public class EditorZone : Control, INamingContainer
    {
        private static readonly FieldInfo WebPartToEdit = typeof(EditorPart).GetField("webPartToEdit", BindingFlags.NonPublic | BindingFlags.Instance);
        private readonly Dictionary<EditorPart, WebPart> editorParts = new Dictionary<EditorPart, WebPart>();

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            WebPartManager manager = WebPartManager.GetCurrentWebPartManager(Page);
            if (manager.DisplayMode != WebPartManager.EditDisplayMode) return;
            foreach (WebPart part in manager.WebParts.ToList())
            {
                IWebEditable editable = part as IWebEditable;
                if (editable == null) continue;
                Controls.Add(new LiteralControl("<fieldset><legend>" + HttpUtility.HtmlEncode(part.Title) + "</legend>"));
                foreach (EditorPart editorPart in editable.CreateEditorParts())
                {
                    WebPartToEdit.SetValue(editorPart, part);
                    editorParts.Add(editorPart, part);
                    Controls.Add(new LiteralControl("<h4>" + HttpUtility.HtmlEncode(editorPart.Title) + "</h4>"));
                    Controls.Add(editorPart);
                }
                Controls.Add(new LiteralControl("</fieldset>"));
            }
            Button ok = new Button { ID = "OK", Text = "OK" };
            ok.Click += delegate
            {
                foreach (KeyValuePair<EditorPart, WebPart> edited in editorParts)
                    if (edited.Key.ApplyChanges()) manager.SavePersonalization(edited.Value);
            };
            Controls.Add(ok);
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            foreach (EditorPart editorPart in editorParts.Keys) editorPart.SyncChanges();
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    using System.Web.UI.WebControls.WebParts;

    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        private bool saveProperties;

        /// <summary>Setting it keeps the part's Personalizable properties through the page's WebPartManager.</summary>
        public bool SaveProperties
        {
            get { return saveProperties; }
            set
            {
                saveProperties = value;
                if (value) WebPartManager.GetCurrentWebPartManager(Page).SavePersonalization(this);
            }
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class LayoutsPageBase : System.Web.UI.Page { }
}

namespace Microsoft.SharePoint.ApplicationPages
{
    /// <summary>The base of Central Administration's pages.</summary>
    public class GlobalAdminPageBase : Microsoft.SharePoint.WebControls.LayoutsPageBase { }
}

namespace Microsoft.SharePoint.Security
{
    /// <summary>SharePoint's code access permission attribute, in the namespace that the parts import; it demands nothing here.</summary>
    public sealed class SharePointPermissionAttribute : CodeAccessSecurityAttribute
    {
        public SharePointPermissionAttribute(SecurityAction action) : base(action) { }

        public bool ObjectModel { get; set; }

        public override IPermission CreatePermission() { return null; }
    }
}
