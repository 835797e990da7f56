// Stand-in for SharePoint: a web with its users, groups, role definitions, lists and files.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Microsoft.SharePoint
{
    public class SPWeb : SPSecurableObject, IDisposable
    {
        private SPRoleDefinitionCollection roleDefinitions;

        public Guid ID { get; private set; }
        public string Title { get; set; }
        public uint Language { get; set; }
        public SPSite Site { get; private set; }
        public SPWeb ParentWeb { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public SPListCollection Lists { get; private set; }
        public SPWebCollection Webs { get; private set; }
        public SPFeatureCollection Features { get; private set; }
        public bool AllowUnsafeUpdates { get; set; }
        public SPGroup AssociatedOwnerGroup { get; set; }
        public SPGroup AssociatedMemberGroup { get; set; }
        public SPGroup AssociatedVisitorGroup { get; set; }
        public IList<SPGroup> AssociatedGroups { get; private set; }

        public string Url { get { return Site.WebApplication.Url + (ServerRelativeUrl == "/" ? "" : ServerRelativeUrl); } }

        internal SPWeb(SPSite site, SPWeb parentWeb, string serverRelativeUrl)
        {
            ID = Guid.NewGuid();
            Site = site;
            ParentWeb = parentWeb;
            ServerRelativeUrl = serverRelativeUrl;
            Language = 1033;
            Lists = new SPListCollection(this);
            Webs = new SPWebCollection(this);
            Features = new SPFeatureCollection(this, SPFeatureScope.Web);
            AssociatedGroups = new List<SPGroup>();
            site.AllWebs.Add(this);
            if (parentWeb == null)
            {
                roleDefinitions = SPRoleDefinitionCollection.BuiltIn(this);
                BreakRoleInheritance(false);
            }
        }

        internal override SPSecurableObject ParentSecurable { get { return ParentWeb; } }
        internal override SPWeb Web { get { return this; } }

        /// <summary>The user that the host's setting names, ensured on the site collection.</summary>
        public SPUser CurrentUser { get { return EnsureUser(Administration.SPFarm.Local.CurrentUserLoginName); } }

        /// <summary>The site collection's users: the web and the site collection share them.</summary>
        public SPUserCollection Users { get { return Site.Users; } }
        public SPUserCollection SiteUsers { get { return Site.Users; } }
        public SPGroupCollection SiteGroups { get { return Site.Groups; } }

        /// <summary>The site groups that hold a role assignment on this web.</summary>
        public SPGroupCollection Groups
        {
            get
            {
                return new SPGroupCollection(Site, Site.Groups.Items
                    .Where(g => RoleAssignments.Items.Any(a => a.Member.ID == g.ID)).ToList());
            }
        }

        /// <summary>
        /// Adds any non-empty login without resolving it, whereas SharePoint throws when the name
        /// cannot be resolved to a user or group.
        /// </summary>
        public SPUser EnsureUser(string logonName)
        {
            if (string.IsNullOrEmpty(logonName)) throw new ArgumentException("The user name is empty.", "logonName");
            SPUser user = Site.Users.Find(logonName);
            if (user == null)
            {
                user = new SPUser(logonName);
                Site.Users.Items.Add(user);
            }
            return user;
        }

        public bool HasUniqueRoleDefinitions { get { return roleDefinitions != null; } }

        public SPRoleDefinitionCollection RoleDefinitions
        {
            get { return roleDefinitions ?? new SPRoleDefinitionCollection(this, ParentWeb.RoleDefinitions.Items); }
        }

        /// <summary>Gives the web its own role definitions, copied or empty, and its own role assignments.</summary>
        internal void BreakRoleDefinitionInheritance(bool copyRoleDefinitions, bool copyRoleAssignments)
        {
            if (HasUniqueRoleDefinitions) return;
            SPRoleDefinitionCollection own = new SPRoleDefinitionCollection(this, new List<SPRoleDefinition>());
            if (copyRoleDefinitions)
                foreach (SPRoleDefinition definition in ParentWeb.RoleDefinitions)
                    own.Items.Add(definition.CopyTo(definition.Id));
            BreakRoleInheritance(copyRoleAssignments);
            roleDefinitions = own;
            foreach (SPRoleAssignment assignment in RoleAssignments.Items)
                assignment.RoleDefinitionBindings.Rebind(own);
        }

        /// <summary>Inherits role assignments again, and role definitions with them.</summary>
        public override void ResetRoleInheritance()
        {
            base.ResetRoleInheritance();
            roleDefinitions = null;
        }

        /// <summary>The list whose root folder the absolute or server-relative URL names, or null.</summary>
        public SPList GetList(string strUrl)
        {
            SPFolder folder = GetFolder(strUrl);
            return folder != null && folder.IsRootFolder ? folder.ParentList : null;
        }

        public SPList GetCatalog(SPListTemplateType typeCatalog)
        {
            SPList catalog = Site.RootWeb.Lists.Cast<SPList>().FirstOrDefault(l => l.BaseTemplate == typeCatalog);
            if (catalog == null) throw new SPException("The catalog " + typeCatalog + " does not exist.");
            return catalog;
        }

        /// <summary>The file at the URL (absolute, server-relative or web-relative), or null.</summary>
        public SPFile GetFile(string strUrl)
        {
            string path = WebRelativePath(strUrl);
            int slash = path.LastIndexOf('/');
            if (slash < 0) return null;
            SPFolder folder = GetFolder(path.Substring(0, slash));
            return folder == null ? null : folder.Files[path.Substring(slash + 1)];
        }

        /// <summary>The folder at the URL (absolute, server-relative or web-relative), or null.</summary>
        public SPFolder GetFolder(string strUrl)
        {
            string path = WebRelativePath(strUrl);
            foreach (SPList list in Lists)
            {
                string root = list.RootFolder.Url;
                if (!SPSite.IsUnder("/" + path, "/" + root)) continue;
                SPFolder folder = list.RootFolder;
                foreach (string name in path.Substring(root.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    folder = folder.SubFolders[name];
                    if (folder == null) return null;
                }
                return folder;
            }
            return null;
        }

        private string WebRelativePath(string url)
        {
            string path = url;
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                path = new Uri(url).AbsolutePath;
            path = HttpUtility.UrlDecode(path);
            if (path.StartsWith("/") && ServerRelativeUrl != "/" && SPSite.IsUnder(path, ServerRelativeUrl))
                path = path.Substring(ServerRelativeUrl.Length);
            return path.Trim('/');
        }

        /// <summary>
        /// Does nothing in this stub, whereas SharePoint writes the web's changed properties such
        /// as Title to the content database.
        /// </summary>
        public void Update() { }

        /// <summary>
        /// Does nothing in this stub, whereas SharePoint's SPWeb.Dispose releases the web's
        /// resources.
        /// </summary>
        public void Dispose() { }
    }
}
