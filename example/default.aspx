<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head><title>Example host</title></head>
<body>
<h1><%= HttpUtility.HtmlEncode(Microsoft.SharePoint.SPContext.Current.Web.Title) %></h1>
<ul>
    <li><a href="_layouts/ManageFeatures.aspx">Features</a></li>
    <li><a href="_layouts/State.aspx">Site state</a></li>
    <li><a href="WebParts.aspx">Web part page</a> (<a href="WebParts.aspx?DisplayMode=Design">edit</a>)</li>
    <li><a href="_admin/SharePoint.UsageMonitor/Manage.aspx">Usage monitor (Central Administration)</a></li>
</ul>
</body>
</html>
