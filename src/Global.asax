<%@ Application Inherits="Foolog.MvcApplication" Language="C#" %>
