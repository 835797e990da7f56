<%@ Page Language="C#" Inherits="SharePoint.Example.ManageFeaturesPage" %>
