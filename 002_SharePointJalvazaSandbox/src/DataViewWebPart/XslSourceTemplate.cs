/*
 * Holds a titled XSL stylesheet as two plain settable strings; both stay null until assigned, and
 * nothing here checks that the XSL text is well formed.
 */
using System.IO;
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Utilities;
using SharePoint.Jalvaza.Sandbox.Resources;
using File = System.IO.File;
using Control = System.Web.UI.Control;
using Label = System.Web.UI.WebControls.Label;
using Page = System.Web.UI.Page;

namespace SharePoint.Jalvaza.Sandbox.DataViewWebPart
{
    public class XslSourceTemplate
    {
        public string Title
        {
            get;
            set;
        }

        public string Xsl
        {
            get;
            set;
        }
    }
}
