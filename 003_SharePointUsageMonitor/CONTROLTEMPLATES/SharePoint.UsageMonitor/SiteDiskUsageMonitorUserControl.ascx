<%@ Control Language="C#" AutoEventWireup="true" Inherits="SharePoint.UsageMonitor.SiteDiskUsageMonitorUserControl" %>
<%@ Assembly Name="SharePoint.UsageMonitor" %>
<asp:Panel ID="pnlSettings" runat="server">
    <div>Site collection: <asp:DropDownList ID="ddlSiteCollections" runat="server" /></div>
    <div>Line colour (hex): <asp:TextBox ID="txtLineColor" runat="server" /></div>
    <div>Width: <asp:TextBox ID="txtWidth" runat="server" /> Height: <asp:TextBox ID="txtHeight" runat="server" /></div>
    <asp:Button ID="btnSave" runat="server" Text="Save" OnClick="btnSave_Click" />
</asp:Panel>
<asp:Panel ID="pnlContent" runat="server">
    <h3><asp:HyperLink ID="urlSite" runat="server" /></h3>
    <asp:Literal ID="litSiteUsageOverviewChart" runat="server" />
    <table>
        <tr><td>Current usage (MB)</td><td><asp:Label ID="lblCurrentSiteUsage" runat="server" /></td></tr>
        <tr><td>Minimum (MB)</td><td><asp:Label ID="lblMinSiteUsage" runat="server" /></td></tr>
        <tr><td>Maximum (MB)</td><td><asp:Label ID="lblMaxSiteUsage" runat="server" /></td></tr>
        <tr><td>Growth (MB)</td><td><asp:Label ID="lblDifSiteUsage" runat="server" /></td></tr>
        <tr><td>Growth (%)</td><td><asp:Label ID="lblDifSiteUsagePercent" runat="server" /></td></tr>
    </table>
</asp:Panel>
