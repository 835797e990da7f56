/*
 * Renders the host's pages as HTML strings built from SPContext.Current. ExamplePage writes the
 * shared heading, navigation links and any Message, then calls the subclass's Write for the body.
 * Each subclass handles its POST in OnLoad before rendering and stores the outcome or the
 * exception text in Message, so the render that follows shows the state after the change.
 * ManageFeaturesPage maps a definition's scope to the feature collection of the current web, site
 * or web application, both to act on the feature and to show whether it is active.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace SharePoint.Example
{
    /// <summary>The host's pages: plain HTML written from the current site's state.</summary>
    public abstract class ExamplePage : Page
    {
        /// <summary>
        /// Null means there is no outcome to show; a subclass's OnLoad sets it from a POST before
        /// Render runs.
        /// </summary>
        protected string Message;

        /// <summary>
        /// Every value taken from site data passes through this. Convert.ToString turns null into
        /// an empty string, so a missing value renders as nothing.
        /// </summary>
        protected static string E(object value) { return HttpUtility.HtmlEncode(Convert.ToString(value)); }

        protected abstract void Write(SPContext context, StringBuilder html);

        protected override void Render(HtmlTextWriter writer)
        {
            SPContext context = SPContext.Current;
            StringBuilder html = new StringBuilder();
            // Title is the page title that each subclass sets in OnLoad, which runs before Render.
            html.AppendFormat("<!DOCTYPE html><html><head><title>{0}</title></head><body><h1>{0}: {1}</h1>", E(Title), E(context.Web.Title));
            // The links start from the web's URL, so on /sites/news they keep that prefix, which
            // Global rewrites back onto these same pages.
            html.AppendFormat("<p>{0} &middot; <a href='{0}/_layouts/ManageFeatures.aspx'>Features</a> &middot; <a href='{0}/_layouts/State.aspx'>State</a> &middot; <a href='{0}/WebParts.aspx'>Web parts</a></p>", E(context.Web.Url));
            if (Message != null) html.AppendFormat("<p id='message'>{0}</p>", E(Message));
            Write(context, html);
            // Only this string is written. The base Render is never called, so any markup or
            // controls of the page itself are not output.
            writer.Write(html.Append("</body></html>").ToString());
        }
    }

    /// <summary>Activates and deactivates each installed feature on the site, web or web application its scope names, and uninstalls it from the farm.</summary>
    public class ManageFeaturesPage : ExamplePage
    {
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Title = "Features";
            if (Request.HttpMethod != "POST") return;
            SPFeatureDefinition definition = SPFarm.Local.FeatureDefinitions[new Guid(Request.Form["feature"])];
            try
            {
                // Any action other than Uninstall or Activate, which here means the Deactivate
                // button, removes the feature from its scope. Uninstall only drops the definition
                // from the farm and leaves its activations in place.
                if (Request.Form["action"] == "Uninstall") SPFarm.Local.FeatureDefinitions.Remove(definition.Id);
                else if (Request.Form["action"] == "Activate") FeaturesOf(definition.Scope, SPContext.Current).Add(definition.Id);
                else FeaturesOf(definition.Scope, SPContext.Current).Remove(definition.Id);
                // On success the message reads, for example, "X: Deactivate done."; when an
                // exception is thrown, such as for a feature that is already active, its message
                // is shown instead.
                Message = definition.DisplayName + ": " + Request.Form["action"] + " done.";
            }
            catch (Exception ex)
            {
                Message = definition.DisplayName + ": " + ex.Message;
            }
        }

        private static SPFeatureCollection FeaturesOf(SPFeatureScope scope, SPContext context)
        {
            switch (scope)
            {
                case SPFeatureScope.Web: return context.Web.Features;
                case SPFeatureScope.Site: return context.Site.Features;
                case SPFeatureScope.WebApplication: return context.Site.WebApplication.Features;
            }
            // Farm scope lands here. In OnLoad the exception becomes the Message, but Write calls
            // this method for every installed definition outside any try.
            throw new NotSupportedException("No page activates features of scope " + scope + ".");
        }

        protected override void Write(SPContext context, StringBuilder html)
        {
            html.Append("<table border='1'><tr><th>Feature</th><th>Scope</th><th>Status</th><th></th></tr>");
            foreach (SPFeatureDefinition definition in SPFarm.Local.FeatureDefinitions)
            {
                // A feature counts as active when the scope's collection holds it under this id;
                // the row's button then offers Deactivate instead of Activate.
                bool active = FeaturesOf(definition.Scope, context)[definition.Id] != null;
                // Each row is its own form: the clicked submit button posts its value as "action",
                // and the hidden field posts the feature id that OnLoad reads.
                html.AppendFormat("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td><form method='post'><input type='hidden' name='feature' value='{3}'/>"
                    + "<input type='submit' name='action' value='{4}'/> <input type='submit' name='action' value='Uninstall'/></form></td></tr>",
                    E(definition.DisplayName), definition.Scope, active ? "Active" : "", definition.Id, active ? "Deactivate" : "Activate");
            }
            html.Append("</table>");
        }
    }

    /// <summary>Shows the current site's security, lists, items and files; its form adds an item to a list.</summary>
    public class StatePage : ExamplePage
    {
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Title = "Site state";
            if (Request.HttpMethod != "POST") return;
            try
            {
                // Lists[title] throws when no list has the chosen title, and the catch turns that
                // into the Message.
                SPListItem item = SPContext.Current.Web.Lists[Request.Form["list"]].Items.Add();
                // Both CR and LF split the text and empty entries are dropped, so Windows line
                // ends leave no blank lines. Each line splits at its first '=': "CommentText =
                // a=b" sets CommentText to "a=b". A line without '=' makes Substring throw, and an
                // unknown field name throws in the indexer; both happen before Update, so no item
                // is added.
                foreach (string line in Request.Form["values"].Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int equals = line.IndexOf('=');
                    item[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
                item.Update();
                Message = "Item " + item.ID + " added to " + Request.Form["list"] + ".";
            }
            catch (Exception ex)
            {
                Message = ex.Message;
            }
        }

        protected override void Write(SPContext context, StringBuilder html)
        {
            SPWeb web = context.Web;
            html.AppendFormat("<p>Current user: {0}</p><h2>Groups</h2><ul>", E(web.CurrentUser.LoginName));
            foreach (SPGroup group in web.SiteGroups)
                html.AppendFormat("<li>{0}{1} (owner {2}): {3} &mdash; members: {4}</li>", E(group.Name), E(Associations(web, group)),
                    E(group.Owner == null ? "" : group.Owner.Name), E(group.Description), E(Join(group.Users, u => ((SPUser)u).LoginName)));
            html.Append("</ul><h2>Users</h2><ul>");
            foreach (SPUser user in web.SiteUsers)
                html.AppendFormat("<li>{0}: {1} {2} {3}</li>", E(user.LoginName), E(user.Name), E(user.Email), E(user.Notes));
            html.AppendFormat("</ul><h2>Role definitions{0}</h2><ul>", web.HasUniqueRoleDefinitions ? "" : " (inherited)");
            foreach (SPRoleDefinition definition in web.RoleDefinitions)
                html.AppendFormat("<li>{0} ({1}, order {2}): {3}</li>", E(definition.Name), definition.Id, definition.Order, E(definition.BasePermissions));
            html.Append("</ul><h2>Role assignments</h2>");
            // The web is always listed; lists and items only where they break inheritance.
            Assignments(html, "Web " + web.Title, web);
            foreach (SPList list in web.Lists)
            {
                if (list.HasUniqueRoleAssignments) Assignments(html, "List " + list.Title, list);
                foreach (SPListItem item in list.Items)
                    if (item.HasUniqueRoleAssignments) Assignments(html, "Item " + list.Title + "/" + item.ID, item);
            }
            html.Append("<h2>Lists</h2>");
            foreach (SPList list in web.Lists)
            {
                html.AppendFormat("<h3>{0} ({2})</h3><p>Fields: {1}</p><ul>", E(list.Title), E(Join(list.Fields, f => ((SPField)f).InternalName + ":" + ((SPField)f).Type)), list.ID);
                foreach (SPListItem item in list.Items)
                    html.AppendFormat("<li>{0}</li>", E(Join(list.Fields, f => ((SPField)f).InternalName + "=" + item[((SPField)f).InternalName])));
                html.Append("</ul>");
            }
            html.Append("<h2>Files</h2><ul>");
            // Only items with a file are listed. Level shows whether the file is published, a
            // draft or checked out, and a check-out also names the user who holds it.
            foreach (SPList list in web.Lists)
                foreach (SPListItem item in list.Items)
                    if (item.File != null)
                        html.AppendFormat("<li>{0}: {1}{2}</li>", E(item.File.Url), item.File.Level,
                            item.File.CheckedOutByUser == null ? "" : E(" by " + item.File.CheckedOutByUser.LoginName));
            html.Append("</ul><h2>Add an item</h2><form method='post'><select name='list'>");
            foreach (SPList list in web.Lists) html.AppendFormat("<option>{0}</option>", E(list.Title));
            html.Append("</select><br/><textarea name='values' rows='4' cols='60' placeholder='Field=Value, one a line'></textarea><br/><input type='submit' value='Add'/></form>");
        }

        private static string Associations(SPWeb web, SPGroup group)
        {
            // An Owners group that is also in AssociatedGroups gets both marks, giving "
            // [associated: Owner General]".
            string kinds = (web.AssociatedOwnerGroup == group ? " Owner" : "") + (web.AssociatedMemberGroup == group ? " Member" : "")
                + (web.AssociatedVisitorGroup == group ? " Visitor" : "") + (web.AssociatedGroups.Contains(group) ? " General" : "");
            return kinds.Length == 0 ? "" : " [associated:" + kinds + "]";
        }

        private static void Assignments(StringBuilder html, string title, ISecurableObject securable)
        {
            html.AppendFormat("<h3>{0}{1}</h3><ul>", E(title), securable.HasUniqueRoleAssignments ? "" : " (inherited)");
            foreach (SPRoleAssignment assignment in securable.RoleAssignments)
                html.AppendFormat("<li>{0}: {1}</li>", E(assignment.Member.Name), E(Join(assignment.RoleDefinitionBindings, d => ((SPRoleDefinition)d).Name)));
            html.Append("</ul>");
        }

        private static string Join(IEnumerable items, Func<object, string> text)
        {
            // Casts the non-generic collection to objects; an empty collection gives an empty
            // string.
            return string.Join(", ", items.Cast<object>().Select(text));
        }
    }
}
