<%@ Application Inherits="services.mvc.theme.WebApiApplication" Language="C#" %>
