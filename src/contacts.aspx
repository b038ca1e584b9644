<%@ Page Language="C#" AutoEventWireup="false" CodeBehind="contacts.aspx.cs" Inherits="contacts" %>
<!DOCTYPE html>
<html xmlns="http://www.w3.org/1999/xhtml">
<body>
	<form id="form1" runat="server"></form>
</body>
</html>
