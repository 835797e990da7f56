// Stand-in for SharePoint: site collections, webs, the request's context and elevated runs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPSiteCollection
    {
        private readonly SPWebApplication webApplication;
        internal readonly List<SPSite> Items = new List<SPSite>();

        internal SPSiteCollection(SPWebApplication webApplication) { this.webApplication = webApplication; }

        /// <summary>Creates a site collection at a server-relative URL, with its root web and owner.</summary>
        public SPSite Add(string siteUrl, string ownerLogin, string ownerEmail)
        {
            SPSite site = new SPSite(webApplication, siteUrl);
            Items.Add(site);
            site.Owner = site.RootWeb.EnsureUser(ownerLogin);
            site.Owner.Email = ownerEmail;
            return site;
        }
    }

    public struct UsageInfo
    {
        public long Storage;
    }

    public class SPSite : IDisposable
    {
        private string requestedPath;

        public Guid ID { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public SPWebApplication WebApplication { get; private set; }
        public SPWeb RootWeb { get; private set; }
        public SPUser Owner { get; internal set; }
        public SPFeatureCollection Features { get; private set; }
        internal List<SPWeb> AllWebs { get; private set; }
        internal SPGroupCollection Groups { get; private set; }
        internal SPUserCollection Users { get; private set; }

        internal SPSite(SPWebApplication webApplication, string serverRelativeUrl)
        {
            ID = Guid.NewGuid();
            WebApplication = webApplication;
            ServerRelativeUrl = "/" + serverRelativeUrl.Trim('/');
            AllWebs = new List<SPWeb>();
            Groups = new SPGroupCollection(this, null);
            Users = new SPUserCollection(this);
            Features = new SPFeatureCollection(this, SPFeatureScope.Site);
            RootWeb = new SPWeb(this, null, ServerRelativeUrl);
            requestedPath = ServerRelativeUrl;
        }

        /// <summary>Opens the site collection with that id, anywhere in the farm.</summary>
        public SPSite(Guid id) : this(Find(s => s.ID == id, id.ToString()), null) { }

        /// <summary>Opens the site collection that holds the absolute URL; OpenWeb() then opens the web at it.</summary>
        public SPSite(string requestUrl) : this(FindByUrl(requestUrl), new Uri(requestUrl).AbsolutePath) { }

        private SPSite(SPSite site, string path)
        {
            ID = site.ID;
            WebApplication = site.WebApplication;
            ServerRelativeUrl = site.ServerRelativeUrl;
            RootWeb = site.RootWeb;
            Owner = site.Owner;
            Features = site.Features;
            AllWebs = site.AllWebs;
            Groups = site.Groups;
            Users = site.Users;
            requestedPath = path ?? site.ServerRelativeUrl;
        }

        private static SPSite Find(Func<SPSite, bool> match, string name)
        {
            SPSite site = SPFarm.Local.WebApplications.SelectMany(w => w.Sites.Items).FirstOrDefault(match);
            if (site == null) throw new FileNotFoundException("The site " + name + " could not be found.");
            return site;
        }

        internal static SPSite FindByUrl(string url)
        {
            Uri uri = new Uri(url);
            SPWebApplication webApplication = SPFarm.Local.GetWebApplication(uri.Port);
            string path = HttpUtility.UrlDecode(uri.AbsolutePath);
            SPSite site = webApplication == null ? null : webApplication.Sites.Items
                .Where(s => IsUnder(path, s.ServerRelativeUrl))
                .OrderByDescending(s => s.ServerRelativeUrl.Length).FirstOrDefault();
            if (site == null)
                throw new FileNotFoundException(string.Format("The site {0} could not be found in the Web application.", url));
            return site;
        }

        internal static bool IsUnder(string path, string baseUrl)
        {
            if (baseUrl == "/") return true;
            return path.Equals(baseUrl, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(baseUrl + "/", StringComparison.OrdinalIgnoreCase);
        }

        public SPWeb OpenWeb()
        {
            string path = HttpUtility.UrlDecode(requestedPath);
            return AllWebs.Where(w => IsUnder(path, w.ServerRelativeUrl))
                .OrderByDescending(w => w.ServerRelativeUrl.Length).First();
        }

        public SPWeb OpenWeb(Guid id)
        {
            SPWeb web = AllWebs.FirstOrDefault(w => w.ID == id);
            if (web == null) throw new FileNotFoundException("The web " + id + " could not be found.");
            return web;
        }

        /// <summary>Storage is counted from the content: the bytes of every file and of every item's values.</summary>
        public UsageInfo Usage
        {
            get
            {
                long storage = 0;
                foreach (SPWeb web in AllWebs)
                    foreach (SPList list in web.Lists)
                        foreach (SPListItem item in list.AllItems)
                            storage += item.Size;
                return new UsageInfo { Storage = storage };
            }
        }

        /// <summary>Every object of the site collection that holds role assignments of its own.</summary>
        internal IEnumerable<SPSecurableObject> Securables()
        {
            foreach (SPWeb web in AllWebs)
            {
                if (web.HasUniqueRoleAssignments) yield return web;
                foreach (SPList list in web.Lists)
                {
                    if (list.HasUniqueRoleAssignments) yield return list;
                    foreach (SPListItem item in list.AllItems)
                        if (item.HasUniqueRoleAssignments) yield return item;
                }
            }
        }

        public void Dispose() { }
    }

    public class SPWebCollection
    {
        private readonly SPWeb parent;
        internal readonly List<SPWeb> Items = new List<SPWeb>();

        internal SPWebCollection(SPWeb parent) { this.parent = parent; }

        /// <summary>Creates a sub-web that inherits its parent's permissions.</summary>
        public SPWeb Add(string name)
        {
            string url = (parent.ServerRelativeUrl == "/" ? "" : parent.ServerRelativeUrl) + "/" + name;
            SPWeb web = new SPWeb(parent.Site, parent, url);
            Items.Add(web);
            return web;
        }
    }

    public delegate void CodeToRunElevated();

    public static class SPSecurity
    {
        /// <summary>
        /// Runs the delegate directly under the caller's own identity in this stub, whereas
        /// SharePoint runs it under the application pool account with full control.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }

    /// <summary>The web that the current HTTP request's URL (as requested) points at: web application by port, site collection and web by path.</summary>
    public class SPContext
    {
        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }

        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null || SPFarm.Local == null) return null;
                SPContext context = http.Items[typeof(SPContext)] as SPContext;
                if (context == null)
                {
                    string url = new Uri(http.Request.Url, http.Request.RawUrl).ToString();
                    try
                    {
                        SPSite site = new SPSite(url);
                        context = new SPContext { Site = site, Web = site.OpenWeb() };
                    }
                    catch (FileNotFoundException)
                    {
                        return null;
                    }
                    http.Items[typeof(SPContext)] = context;
                }
                return context;
            }
        }
    }
}
