<%@ Page Language="C#" Inherits="SharePoint.Example.StatePage" %>
