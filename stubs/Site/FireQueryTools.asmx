<%@ WebService Language="C#" Class="Talbenor.Web.UI.FireServiceQueryTool.FireQueryTools, Talbenor.Web.UI.FireServiceQueryTool" %>
