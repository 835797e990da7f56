<%@ Page Language="C#" %>
<%@ Register TagPrefix="host" Namespace="System.Web.UI.WebControls.WebParts" Assembly="Microsoft.SharePoint" %>
<%@ Register TagPrefix="comments" Namespace="SharePoint.Jalvaza.Sandbox.CommentsWebPart" Assembly="SharePoint.Jalvaza.Sandbox" %>
<%@ Register TagPrefix="dataview" Namespace="SharePoint.Jalvaza.Sandbox.DataViewWebPart" Assembly="SharePoint.Jalvaza.Sandbox" %>
<%@ Register TagPrefix="usage" Namespace="SharePoint.UsageMonitor" Assembly="SharePoint.UsageMonitor" %>
<!DOCTYPE html>
<html>
<head><title>Web parts</title></head>
<body>
<p><a href="?">View</a> &middot; <a href="?DisplayMode=Design">Edit</a></p>
<form id="form" runat="server">
    <host:WebPartManager ID="WebPartManager" runat="server" />
    <h2>Comments</h2>
    <comments:CommentsWebPart ID="Comments" runat="server" Title="Comments" />
    <h2>Data view</h2>
    <dataview:DataViewWebPart ID="DataView" runat="server" Title="Data view" />
    <h2>Site disk usage</h2>
    <usage:SiteDiskUsageMonitor ID="SiteDiskUsage" runat="server" Title="Site disk usage" />
    <host:EditorZone ID="EditorZone" runat="server" />
</form>
</body>
</html>
