<%@ WebHandler Language="C#" Class="Maps.Internet.ViewerWebServices.Search" %>
