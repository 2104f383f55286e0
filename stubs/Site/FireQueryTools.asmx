<%-- The example host's endpoint for the plug-in's web methods. --%>
<%@ WebService Language="C#" Class="Talbenor.Web.UI.FireServiceQueryTool.FireQueryTools, Talbenor.Web.UI.FireServiceQueryTool" %>
