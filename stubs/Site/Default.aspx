<%@ Page Language="C#" Inherits="ExampleHost.DefaultPage" %>
<%-- The example host's one page: menu, map stand-in and the plug-in's dialogs. --%>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>Fire Query Tool example host</title></head>
<body>
<form id="form" runat="server">
<ul id="menu"><asp:PlaceHolder ID="MenuPlaceHolder" runat="server" /></ul>
<asp:PlaceHolder ID="MapPlaceHolder" runat="server" />
<asp:PlaceHolder ID="DialogPlaceHolder" runat="server" />
</form>
</body>
</html>
