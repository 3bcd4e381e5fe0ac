/*
 * Supplies the server identification string and the shared HTML header and footer used to frame
 * pages the server generates itself.
 */
using System;
using System.Reflection;
using System.Text;

namespace ZalnoNo.WebServer.Core
{
	//
	//  Helper class for generating some HTML
	//
	
	internal static class UI
	{
		private static readonly string _version;
		private static readonly string _serverID;
		private static readonly string _serverName;
		
		static UI()
		{
			_version = Assembly.GetCallingAssembly().GetName().Version.ToString();
			_serverID = Properties.Settings.Default.serverName;
			_serverName = string.Format("{0}/{1}", _serverID, _version);
		}
		
		public static string ServerID {get {return _serverID;}}
		public static string ServerName {get {return _serverName;}}
		public static string Version {get {return _version;}}
		
		
		public static void BuildPageHeader(StringBuilder sb, string title)
		{
			// The title fills {0}, and the doubled braces in the CSS come out as single braces.
			// The page is left open after the body tag, for the caller to add content and then
			// call BuildPageFooter.
			sb.AppendFormat ("" +
"<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01 Transitional//EN\" \"http://www.w3.org/TR/html4/loose.dtd\">\r\n" +
"<html>\r\n"	+
"  <head>\r\n" +
"    <meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />\r\n"	+
"    <title>{0}</title>\r\n"	+
"    <style type=\"text/css\">\r\n" +
"<!--\r\n" +
".info {{ color: #333333; margin-top: 0px; margin-bottom: 0px; }}\r\n" +
".footer {{ font-size: small; font-style: italic; }}\r\n" +
"-->\r\n" +
"    </style>\r\n" +
"  </head>\r\n" +
"  <body bgColor=\"white\">\r\n", title);		
		}
		
		public static void BuildPageFooter(StringBuilder sb)
		{
			// Closes the page that BuildPageHeader opened, signing it with ServerID and Version.
			sb.AppendFormat(
"    <hr size=1/>\r\n" +
"    <span class=\"footer\">{0} {1}</span>\r\n" +
"  </body>\r\n" +
"</html>\r\n", ServerID, Version);
		}
	}
}
