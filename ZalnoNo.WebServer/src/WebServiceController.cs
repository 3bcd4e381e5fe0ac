/*
 * Runs before the console server starts. A non-interactive process runs as the Windows service. A
 * single argument starting with a slash installs, uninstalls, queries, starts or stops the
 * installed service and then exits. Any other arguments return to Main untouched.
 */
using System;
using System.ServiceProcess;
using System.Threading;
using System.Configuration.Install;

namespace ZalnoNo.WebServer
{
	class WebServiceController
	{
		private static void Start(ServiceController sc)
		{
			// An already running service is left alone, so /start can be repeated.
			if (sc.Status != ServiceControllerStatus.Running)
			{
				sc.Start();
				// The loop below waits with a 250 ms poll, so a start that never finishes leaves
				// this call hanging.
				// The service may pass StartPending before the wait polls, so the wait is bounded.
				try
				{
					sc.WaitForStatus(ServiceControllerStatus.StartPending, TimeSpan.FromSeconds(1));
				}
				catch (System.ServiceProcess.TimeoutException)
				{
				}
				while (sc.Status == ServiceControllerStatus.StartPending)
				{
					Thread.Sleep(250);
					sc.Refresh();
				}
				// Catches a start that ended in Stopped rather than Running, such as when OnStart
				// throws.
				if (sc.Status != ServiceControllerStatus.Running)
				{
					throw new Exception("The service failed to start.");
				}
			}
		}

		private static void Stop(ServiceController sc)
		{
			if (sc.Status != ServiceControllerStatus.Stopped)
			{
				sc.Stop();
				// This wait has no timeout, so a service that never stops blocks /stop and
				// /uninstall.
				sc.WaitForStatus(ServiceControllerStatus.Stopped);
			}
		}

		public static void ProcessCmdLine(string[] args)
		{
 			try
			{
				if (!Environment.UserInteractive)
				{
					ServiceBase.Run(new WebService());
					// ServiceBase.Run returns only after the service stops, and exiting here keeps
					// Main from then starting a console server.
					Environment.Exit(0);
				}

				if (args.Length == 1 && args[0].StartsWith("/"))
				{
					ServiceController sc = new ServiceController(WebService.ServiceInternalName);
					switch (args[0])
					{
						case "/install":
							ManagedInstallerClass.InstallHelper(new string[] 
								{
									"/install", 
									"/logtoconsole=false",
									"/logfile=",
									System.Reflection.Assembly.GetExecutingAssembly().Location
								});
							Start(sc);
							break;
						case "/uninstall":
							Stop(sc);
							ManagedInstallerClass.InstallHelper(new string[] 
								{
									"/uninstall", 
									"/logtoconsole=false",
									"/logfile=",
									System.Reflection.Assembly.GetExecutingAssembly().Location
								});
							break;
						case "/status":
							Console.WriteLine("STATUS: {0}", sc.Status);
							break;
						case "/start":
							Start(sc);
							break;
						case "/stop":
							Stop(sc);
							break;
						default:
							// Unknown slash words fall through to Main, which treats them as a
							// configuration path.
							return;
					}
					Environment.Exit(0);
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("{0}", e.Message);
				if (e.InnerException != null)
					Console.WriteLine("{0}", e.InnerException.Message);
				Environment.Exit(1);
			}
		}
	}
}
