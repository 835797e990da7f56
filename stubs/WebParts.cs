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

        internal WebPartDisplayMode() { }
    }

    /// <summary>
    /// The page's web part manager: its display mode comes from ?DisplayMode=Design, and it keeps each web part's
    /// Personalizable properties between requests, by page and web part id.
    /// </summary>
    public class WebPartManager : Control
    {
        public static readonly WebPartDisplayMode BrowseDisplayMode = new WebPartDisplayMode();
        public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode();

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

        private static readonly FieldInfo PartControls = typeof(Part).GetField("controls", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Mono's Part hides Control.Controls behind a collection of its own that is neither rendered nor run:
        /// moves what a part added there into its real child controls.
        /// </summary>
        internal static void Adopt(Part part)
        {
            ControlCollection own = (ControlCollection)PartControls.GetValue(part);
            if (own == null) return;
            Control[] children = own.Cast<Control>().ToArray();
            own.Clear();
            foreach (Control child in children) ((Control)part).Controls.Add(child);
        }

        private string Key(WebPart part) { return Page.Request.RawUrl.Split('?')[0] + "|" + part.ID; }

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
    /// In edit mode, shows each web part's editor parts (IWebEditable.CreateEditorParts) and, as a property grid, the
    /// WebBrowsable properties of its WebBrowsableObject under their display names. SyncChanges runs before they
    /// render; the OK button sets the grid's values, then calls ApplyChanges, keeps the parts' properties and, where
    /// every editor part applied, closes edit mode (back to the page's view).
    /// </summary>
    public class EditorZone : Control, INamingContainer
    {
        // Mono's EditorPart keeps these in private fields and has no setters for them.
        private static readonly FieldInfo WebPartToEdit = typeof(EditorPart).GetField("webPartToEdit", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo Zone = typeof(EditorPart).GetField("zone", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly MethodInfo EnsureChildControlsMethod = typeof(Control).GetMethod("EnsureChildControls", BindingFlags.NonPublic | BindingFlags.Instance);
        private readonly Dictionary<EditorPart, WebPart> editorParts = new Dictionary<EditorPart, WebPart>();
        private readonly List<Tuple<PropertyInfo, Control, object>> grid = new List<Tuple<PropertyInfo, Control, object>>();

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            WebPartManager manager = WebPartManager.GetCurrentWebPartManager(Page);
            if (manager.DisplayMode != WebPartManager.EditDisplayMode) return;
            List<WebPart> parts = manager.WebParts.ToList();
            foreach (WebPart part in parts)
            {
                IWebEditable editable = part as IWebEditable;
                if (editable == null) continue;
                Controls.Add(new LiteralControl("<fieldset><legend>" + HttpUtility.HtmlEncode(part.Title) + "</legend>"));
                foreach (EditorPart editorPart in editable.CreateEditorParts())
                {
                    WebPartToEdit.SetValue(editorPart, part);
                    Zone.SetValue(editorPart, this);
                    editorParts.Add(editorPart, part);
                    Controls.Add(new LiteralControl("<h4>" + HttpUtility.HtmlEncode(editorPart.Title) + "</h4>"));
                    Controls.Add(editorPart);
                    EnsureChildControlsMethod.Invoke(editorPart, null);
                    WebPartManager.Adopt(editorPart);
                }
                AddGrid(part.ID, editable.WebBrowsableObject);
                Controls.Add(new LiteralControl("</fieldset>"));
            }
            Button ok = new Button { ID = "OK", Text = "OK" };
            ok.Click += delegate
            {
                foreach (Tuple<PropertyInfo, Control, object> input in grid)
                {
                    TextBox text = input.Item2 as TextBox;
                    object value = text == null ? ((CheckBox)input.Item2).Checked
                        : text.Text.Length == 0 && input.Item1.PropertyType != typeof(string) ? null
                        : ComponentModel.TypeDescriptor.GetConverter(input.Item1.PropertyType).ConvertFromInvariantString(text.Text);
                    if (value != null) input.Item1.SetValue(input.Item3, value, null);
                }
                bool applied = true;
                foreach (EditorPart editorPart in editorParts.Keys) applied &= editorPart.ApplyChanges();
                foreach (WebPart part in parts) manager.SavePersonalization(part);
                if (applied) Page.Response.Redirect(Page.Request.RawUrl.Split('?')[0]);
            };
            Controls.Add(ok);
        }

        private void AddGrid(string id, object browsable)
        {
            foreach (PropertyInfo property in browsable.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                WebBrowsableAttribute shown = (WebBrowsableAttribute)Attribute.GetCustomAttribute(property, typeof(WebBrowsableAttribute));
                if (shown == null || !shown.Browsable || !property.CanWrite) continue;
                WebDisplayNameAttribute name = (WebDisplayNameAttribute)Attribute.GetCustomAttribute(property, typeof(WebDisplayNameAttribute));
                WebDescriptionAttribute description = (WebDescriptionAttribute)Attribute.GetCustomAttribute(property, typeof(WebDescriptionAttribute));
                Control input = property.PropertyType == typeof(bool) ? (Control)new CheckBox() : new TextBox();
                input.ID = id + "_" + property.Name;
                Controls.Add(new LiteralControl(string.Format("<div><label title='{0}'>{1}</label> ",
                    HttpUtility.HtmlAttributeEncode(description == null ? "" : description.Description),
                    HttpUtility.HtmlEncode(name == null ? property.Name : name.DisplayName))));
                Controls.Add(input);
                Controls.Add(new LiteralControl("</div>"));
                grid.Add(Tuple.Create(property, input, browsable));
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            foreach (EditorPart editorPart in editorParts.Keys) editorPart.SyncChanges();
            foreach (Tuple<PropertyInfo, Control, object> input in grid)
            {
                object value = input.Item1.GetValue(input.Item3, null);
                if (input.Item2 is CheckBox) ((CheckBox)input.Item2).Checked = (bool)value;
                else ((TextBox)input.Item2).Text = Convert.ToString(value, Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    using System.Web.UI;
    using System.Web.UI.WebControls.WebParts;

    public class WebPart : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>The part's real child controls: Mono's Part hides them behind a collection that is neither rendered nor run.</summary>
        public override ControlCollection Controls { get { return ((Control)this).Controls; } }

        /// <summary>Rendering reads Direction, which Mono's WebPart does not implement (it throws).</summary>
        public override System.Web.UI.WebControls.ContentDirection Direction { get { return System.Web.UI.WebControls.ContentDirection.NotSet; } set { } }

        /// <summary>Setting it keeps the part's Personalizable properties through the page's WebPartManager.</summary>
        public bool SaveProperties
        {
            set
            {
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

        public override IPermission CreatePermission() { return null; }
    }
}
