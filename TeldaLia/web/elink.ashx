<%@ WebHandler Language="C#" Class="TeldaLia.elink" %>
