<%@ Page Language="C#" AutoEventWireup="true" Inherits="PrilaNor.BISuit.Service.ScheduleCenter.Default" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Schedule Center</title></head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
