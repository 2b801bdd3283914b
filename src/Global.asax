<%@ Application Codebehind="Global.asax.cs" Inherits="zenridex.MvcApplication" Language="C#" %>
