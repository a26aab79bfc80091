<%@ Application Inherits="PrilaNor.BISuit.Service.ScheduleCenter.Global" Language="C#" %>
