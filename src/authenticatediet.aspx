<%@ Page Language="C#" AutoEventWireup="true" Inherits="AuthenticateDiet" %>
<html>
<head id="Head2" runat="server"><title>AuthenticateDiet</title></head>
<body>
    <input type="hidden" id="UserId" runat="server" />
    <input type="hidden" id="Password" runat="server" />
</body>
</html>
