<%@ Application Inherits="SharePoint.Example.Global" Language="C#" %>
