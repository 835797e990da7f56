/*
 * Builds the in-memory farm that the example host runs on. Create points SPUtility at the
 * resources of 001_SharePointSecurity and makes the farm. It then gives Central Administration and
 * the content web application their team sites through TeamSite, and only after that installs
 * every feature it finds under the parts' FEATURES folders. TeamSite gives each site three groups
 * with their role assignments and associations, a Style Library of placeholder browser files, a
 * Web Part Gallery holding the sandbox part's .webpart files, and an Articles list that a Comments
 * list looks up. partsRoot is the one shared state: Create sets it before any TeamSite call reads
 * .webpart files through it.
 */
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace SharePoint.Example
{
    /// <summary>
    /// The farm that the example host starts: Central Administration and a content web application with a team
    /// site at / and a second site collection at /sites/news, and the four parts' features installed.
    /// </summary>
    public static class ExampleFarm
    {
        public const string CommentedContentTypeId = "0x010049ED740159334F0A9B3F191C2E8152DE";

        private static string partsRoot;

        /// <summary>Makes the farm; root is the folder that holds the four parts.</summary>
        public static SPFarm Create(string root, int centralAdministrationPort, int contentPort, string currentUser)
        {
            partsRoot = root;
            SPUtility.ResourcesDirectory = Path.Combine(root, "001_SharePointSecurity", "Resources");
            SPFarm farm = SPFarm.Create();
            farm.CurrentUserLoginName = currentUser;
            TeamSite(new SPAdministrationWebApplication(farm, centralAdministrationPort).Sites.Add("/", currentUser, ""), "Central Administration");
            SPWebApplication content = new SPWebApplication(farm, "SharePoint - " + contentPort, contentPort);
            TeamSite(content.Sites.Add("/", currentUser, ""), "Team Site");
            TeamSite(content.Sites.Add("/sites/news", currentUser, ""), "News");
            // Part folders are those whose names start with 00, taken in path order so that
            // 001_... installs before 002_.... A part without a FEATURES folder is skipped. A
            // feature folder without Feature.xml, or a feature id installed twice, throws and
            // stops Create.
            foreach (string part in Directory.GetDirectories(root, "00*").OrderBy(p => p))
                if (Directory.Exists(Path.Combine(part, "FEATURES")))
                    foreach (string feature in Directory.GetDirectories(Path.Combine(part, "FEATURES")).OrderBy(p => p))
                        farm.FeatureDefinitions.Add(Path.Combine(feature, "Feature.xml"));
            return farm;
        }

        /// <summary>What a new team site has, and what the parts' own deployment provisions on it.</summary>
        private static void TeamSite(SPSite site, string title)
        {
            SPWeb web = site.RootWeb;
            web.Title = title;
            // The two arrays are paired by index: Owners get Full Control, Members Contribute and
            // Visitors Read. For the title "News" the loop makes "News Members" bound to
            // Contribute. Each role name must be one of the web's role definitions.
            string[] kinds = { "Owners", "Members", "Visitors" };
            string[] roles = { "Full Control", "Contribute", "Read" };
            for (int i = 0; i < kinds.Length; i++)
            {
                string name = title + " " + kinds[i];
                // The site owner owns all three groups, but only the Owners group (i == 0) gets
                // the owner as its first member; Members and Visitors start empty.
                web.SiteGroups.Add(name, site.Owner, i == 0 ? site.Owner : null, "Use this group to grant people " + roles[i] + " permissions to the SharePoint site: " + title);
                SPGroup group = web.SiteGroups[name];
                SPRoleAssignment assignment = new SPRoleAssignment(group);
                assignment.RoleDefinitionBindings.Add(web.RoleDefinitions[roles[i]]);
                web.RoleAssignments.Add(assignment);
                web.AssociatedGroups.Add(group);
            }
            web.AssociatedOwnerGroup = web.SiteGroups[title + " Owners"];
            web.AssociatedMemberGroup = web.SiteGroups[title + " Members"];
            web.AssociatedVisitorGroup = web.SiteGroups[title + " Visitors"];

            // ForceCheckout is turned on before any file is added, so every AddFile call leaves
            // its file checked out to the current user unless checkIn is true. jquery.js therefore
            // ends up published, while sharepoint.orm.js stays checked out.
            SPList styleLibrary = web.Lists[web.Lists.Add("Style Library", "", SPListTemplateType.DocumentLibrary)];
            styleLibrary.ForceCheckout = true;
            SPFolder jalvaza = styleLibrary.RootFolder.SubFolders.Add("Jalvaza");
            AddFile(jalvaza, "Scripts", "jquery.js", true);
            AddFile(jalvaza, "Scripts", "sharepoint.orm.js", false);
            AddFile(jalvaza, "Comments", "comments.css", false);
            AddFile(jalvaza, "JalvazaDataView", "jalvaza.dataview.js", true);
            jalvaza.SubFolders["JalvazaDataView"].SubFolders.Add("XSL");
            AddFile(jalvaza, null, "readme.txt", false);

            SPList gallery = web.Lists[web.Lists.Add("Web Part Gallery", "", SPListTemplateType.WebPartCatalog)];
            gallery.Fields.Add("WebPartDescription", SPFieldType.Note, false);
            // Each web part is read from src/<name>/<name>.webpart; a missing file makes
            // ReadAllBytes throw, which stops Create.
            string sandbox = Path.Combine(partsRoot, "002_SharePointJalvazaSandbox", "src");
            foreach (string webPart in new[] { "CommentsWebPart", "DataViewWebPart" })
                gallery.RootFolder.Files.Add(webPart + ".webpart", File.ReadAllBytes(Path.Combine(sandbox, webPart, webPart + ".webpart")));

            SPList articles = web.Lists[web.Lists.Add("Articles", "", SPListTemplateType.GenericList)];
            // Each article is stored by its Update; the ParentId lookup of the Comments list
            // refers to this list by its id.
            foreach (string article in new[] { "First article", "Second article" })
            {
                SPListItem item = articles.Items.Add();
                item["Title"] = article;
                item.Update();
            }
            SPList comments = web.Lists[web.Lists.Add("Comments", "", SPListTemplateType.GenericList)];
            // The Comment content type's id is CommentedContentTypeId with "01" appended, two more
            // hex digits, which makes it a child of that id.
            comments.ContentTypes.Add(new SPContentType(new SPContentTypeId(CommentedContentTypeId + "01"), comments.ContentTypes, "Comment"));
            comments.Fields.Add("CommentText", SPFieldType.Note, false);
            comments.Fields.AddLookup("ParentId", articles.ID, false);
            comments.Fields.Add("ParentCommentId", SPFieldType.Number, false);
        }

        /// <summary>Adds a placeholder for one of the browser files that the library holds, left checked out or checked in.</summary>
        private static void AddFile(SPFolder jalvaza, string folderName, string name, bool checkIn)
        {
            // A null folderName puts the file straight into Jalvaza. Otherwise an existing
            // sub-folder is reused and a missing one is created, so the second "Scripts" call adds
            // sharepoint.orm.js beside jquery.js.
            SPFolder folder = folderName == null ? jalvaza : jalvaza.SubFolders[folderName] ?? jalvaza.SubFolders.Add(folderName);
            SPFile file = folder.Files.Add(name, Encoding.UTF8.GetBytes("/* " + name + " */"));
            // CheckIn needs a checked-out file, so it depends on Files.Add having checked the file
            // out because the Style Library forces check-out.
            if (checkIn) file.CheckIn("", SPCheckinType.MajorCheckIn);
        }
    }
}
