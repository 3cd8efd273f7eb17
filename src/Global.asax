<%@ Application Codebehind="Global.asax.cs" Inherits="FastPACSAdmin.MvcApplication" Language="C#" %>
