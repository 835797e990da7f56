/*
 * When the feature is activated on a site collection, this publishes pending files and relabels
 * web parts in its root web. It first walks each listed Style Library folder and all its
 * subfolders, checking in every checked-out file as a major version. It then sets the title and
 * description of two web part gallery entries from localized resource strings. A failure while
 * relabelling is discarded, but a failure during check-in propagates out of activation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;

namespace SharePoint.Jalvaza.Sandbox.Features.MainFeature
{
    /// <summary>
    /// This class handles events raised during feature activation.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class must match the GUID of the feature. 
    /// </remarks>
    [Guid("55cfad53-ccf2-4428-a3bb-04226b586baf")]
    public class MainFeatureEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The cast yields null for any other parent scope, such as a single web, and
            // activation then does nothing.
            var site = properties.Feature.Parent as SPSite;

            if (site != null)
            {
                var rootWeb = site.RootWeb;
                CheckInFiles(rootWeb);
                LocalizeWebPartsProperties(rootWeb);
            }
        }

        /// <summary>
        /// Paths are matched case-insensitively against folder item URLs, so "style
        /// library/jalvaza" would find the same folder.
        /// </summary>
        private readonly string[] _folderUrls = new []
        {
            "Style Library/Jalvaza"
        };

        private void CheckInFiles(SPWeb rootWeb)
        {
            var styleLibrary = rootWeb.GetList(rootWeb.Url + "/Style Library");

            if (styleLibrary != null)
            {
                SPListItemCollection folders = styleLibrary.Folders;

                foreach (string folderUrl in _folderUrls)
                {
                    SPFolder folder = GetFolderByUrl(folders, folderUrl);
                    if (folder != null)
                    {
                        PublishFiles(folder);
                    }
                }
            }
        }

        private static SPFolder GetFolderByUrl(SPListItemCollection folders, string folderUrl)
        {
            if (folders == null)
            {
                throw new ArgumentNullException("folders");
            }

            if (String.IsNullOrEmpty(folderUrl))
            {
                throw new ArgumentNullException("folderUrl");
            }

            SPFolder result = null;

            // Scans every folder item in the library and takes the first whose URL matches; a
            // missing folder yields null and is skipped by the caller.
            SPListItem item = folders.Cast<SPListItem>().Where(i => i.Url.Equals(folderUrl, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();

            if (item != null)
            {
                result = item.Folder;
            }

            return result;
        }

        private static void PublishFiles(SPFolder folder)
        {
            if (folder == null)
            {
                throw new ArgumentNullException("folder");
            }

            SPFileCollection files = folder.Files;
            IEnumerable<SPFile> checkedOutFiles = files.Cast<SPFile>().Where(f => f.Level == SPFileLevel.Checkout);

            foreach (SPFile checkedOutFile in checkedOutFiles)
            {
                // Checks in with an empty comment as a major version rather than leaving the file
                // as a draft.
                checkedOutFile.CheckIn(String.Empty, SPCheckinType.MajorCheckIn);
            }

            // Recursion reaches nested folders to any depth.
            if (folder.SubFolders.Count > 0)
            {
                foreach (SPFolder subFolder in folder.SubFolders)
                {
                    PublishFiles(subFolder);
                }
            }
        }

        private void LocalizeWebPartsProperties(SPWeb web)
        {
            // Any exception from either call is swallowed, so activation still succeeds; if the
            // first call throws, the second is never attempted.
            try
            {
                LocalizeWebPart(web, "DataViewWebPart.webpart", Resources.Properties.DataViewWebPartTitle, Resources.Properties.DataViewWebPartDescription);
                LocalizeWebPart(web, "CommentsWebPart.webpart", Resources.Properties.CommentsWebPartTitle, Resources.Properties.CommentsWebPartDesciption);
            }
            catch { }
        }

        private void LocalizeWebPart(SPWeb web, string webPartFileName, string webPartTitle, string webPartDescription)
        {
            var list = web.GetCatalog(SPListTemplateType.WebPartCatalog);

            // CAML filter selecting the gallery item whose file name equals the given name, for
            // example DataViewWebPart.webpart.
            var query = new SPQuery
            {
                Query = string.Format(@"<Where><Eq><FieldRef Name='LinkFilename'/><Value Type='Computed'>{0}</Value></Eq></Where>", webPartFileName)
            };

            SPListItem[] items = list.GetItems(query).Cast<SPListItem>().ToArray();
            // Only the first match is updated; when no item matches, the gallery is left
            // unchanged.
            SPListItem item = items.FirstOrDefault();

            if (item != null)
            {
                item[SPBuiltInFieldId.Title] = webPartTitle;
                item["WebPartDescription"] = webPartDescription;
                item.Update();
            }
        }
    }
}
