<%@ Page Language="C#" Inherits="SharePoint.UsageMonitor.Manage" %>
<%@ Assembly Name="SharePoint.UsageMonitor" %>
<!DOCTYPE html>
<html>
<head><title>Usage monitor</title></head>
<body>
<form id="form" runat="server">
    <h1>Usage monitor</h1>
    <p><asp:Literal ID="litErrorMessage" runat="server" /></p>
    <asp:Button ID="btnExecute" runat="server" Text="Run now" OnClick="btnExecute_OnClick" />
    <h2>Schedule</h2>
    <div><asp:RadioButton ID="rbtDay" runat="server" GroupName="schedule" Text="Daily at hour" />
        <asp:DropDownList ID="ddlDailyHour" runat="server">
            <asp:ListItem Value="0">0</asp:ListItem>
            <asp:ListItem Value="1">1</asp:ListItem>
            <asp:ListItem Value="2">2</asp:ListItem>
            <asp:ListItem Value="3">3</asp:ListItem>
            <asp:ListItem Value="4">4</asp:ListItem>
            <asp:ListItem Value="5">5</asp:ListItem>
            <asp:ListItem Value="6">6</asp:ListItem>
            <asp:ListItem Value="7">7</asp:ListItem>
            <asp:ListItem Value="8">8</asp:ListItem>
            <asp:ListItem Value="9">9</asp:ListItem>
            <asp:ListItem Value="10">10</asp:ListItem>
            <asp:ListItem Value="11">11</asp:ListItem>
            <asp:ListItem Value="12">12</asp:ListItem>
            <asp:ListItem Value="13">13</asp:ListItem>
            <asp:ListItem Value="14">14</asp:ListItem>
            <asp:ListItem Value="15">15</asp:ListItem>
            <asp:ListItem Value="16">16</asp:ListItem>
            <asp:ListItem Value="17">17</asp:ListItem>
            <asp:ListItem Value="18">18</asp:ListItem>
            <asp:ListItem Value="19">19</asp:ListItem>
            <asp:ListItem Value="20">20</asp:ListItem>
            <asp:ListItem Value="21">21</asp:ListItem>
            <asp:ListItem Value="22">22</asp:ListItem>
            <asp:ListItem Value="23">23</asp:ListItem>
        </asp:DropDownList></div>
    <div><asp:RadioButton ID="rbtHour" runat="server" GroupName="schedule" Text="Hourly" /></div>
    <div><asp:RadioButton ID="rbtMinutes" runat="server" GroupName="schedule" Text="Every" />
        <asp:TextBox ID="txtMinutes" runat="server" /> minutes</div>
    <asp:Button ID="btnUpdateSchedule" runat="server" Text="Update schedule" OnClick="btnUpdateSchedule_OnClick" />
</form>
</body>
</html>
