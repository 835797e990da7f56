using System.IO;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using SharePoint.Example;

namespace SharePoint.Tests
{
    /// <summary>The example host's farm, and requests on it as the host serves them.</summary>
    internal static class Host
    {
        public const int CentralAdministrationPort = 18081;
        public const int ContentPort = 18080;
        public const string CurrentUser = "EXAMPLE\\administrator";

        public static SPFarm Start()
        {
            return ExampleFarm.Create(Paths.Root, CentralAdministrationPort, ContentPort, CurrentUser);
        }

        public static SPWeb TeamSite { get { return new SPSite(SPFarm.Local.GetWebApplication(ContentPort).Url).RootWeb; } }

        /// <summary>Makes the URL the current HTTP request's, so that SPContext.Current points at it.</summary>
        public static void Request(string url)
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", url, new System.Uri(url).Query.TrimStart('?')), new HttpResponse(new StringWriter()));
        }
    }
}
