<%@ Application Codebehind="Global.asax.cs" Inherits="SOLDANO.AuthorityCentral.MvcApplication" Language="C#" %>
