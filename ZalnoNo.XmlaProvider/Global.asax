<%@ Application Language="C#" Inherits="ZalnoNo.XmlaProvider.Global" %>
