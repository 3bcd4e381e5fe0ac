/*
 * Windows service wrapper around the same Configuration object that Main uses. On service start it
 * loads config.xml from the executable's own folder and starts the configuration; on service stop
 * it stops it. Start arguments are ignored, and ValidationType is left at its default here.
 */
using System;
using System.ServiceProcess;
using System.IO;

using ZalnoNo.WebServer.Core;

namespace ZalnoNo.WebServer
{
	class WebService : ServiceBase
	{
		#region Service Information
		public const string ServiceInternalName = "oplws";
		public const string ServiceDisplayName = "ZalnoNo Web Server";
		public const string ServiceDescription = "Web Server for .NET Hosting";
		#endregion
		Configuration	_configuration;
		#region Construction
		public WebService()
		{
			CanPauseAndContinue = false;
			CanHandlePowerEvent = false;
			CanHandleSessionChangeEvent = false;
			CanShutdown = true;
			AutoLog = false;
			ServiceName = ServiceInternalName;
			_configuration = new Configuration();
		}
		#endregion

		#region Control Handlers
		protected override void OnStart(string[] args)
		{
			System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
			string s = Path.GetDirectoryName(a.Location);
			// A service does not start in the executable's folder, so this keeps relative paths in
			// the configuration pointing beside it.
			Environment.CurrentDirectory = s;
			_configuration.Configure(Path.Combine(s, "config.xml"));
			_configuration.Start();
		}
		
		protected override void OnStop()
		{
			_configuration.Stop();
			ExitCode = 0;
		}
		#endregion
	}
}
