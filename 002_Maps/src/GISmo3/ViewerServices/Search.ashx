<%@ WebHandler Language="C#" Class="Maps.GISmo3.ViewerServices.Search" %>
