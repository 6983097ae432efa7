<%@ Application Codebehind="Global.asax.cs" Inherits="PasswordReset.MvcApplication" Language="C#" %>
