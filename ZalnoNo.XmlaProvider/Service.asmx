<%@ WebService Language="C#" Class="ZalnoNo.XmlaProvider.Service" %>
