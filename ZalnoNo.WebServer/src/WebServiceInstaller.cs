/*
 * InstallHelper finds this class through the RunInstaller attribute. It registers the service
 * under the names declared in WebService as an automatic-start service that depends on RPCSS.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ZalnoNo.WebServer
{
	[System.ComponentModel.RunInstaller(true)]
	public class WebServiceInstaller : Installer
	{
		#region Construction
		public WebServiceInstaller()
		{
			// establish service configuration
			ServiceInstaller serviceInstaller = new ServiceInstaller();
			serviceInstaller.ServiceName = WebService.ServiceInternalName;
			serviceInstaller.DisplayName = WebService.ServiceDisplayName;
			serviceInstaller.Description = WebService.ServiceDescription;
			serviceInstaller.ServicesDependedOn = new string[] {"RPCSS"};
			serviceInstaller.StartType = ServiceStartMode.Automatic;

			// service process configuration
			ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
			processInstaller.Account = ServiceAccount.User;
			processInstaller.Username = Environment.MachineName + "\\" + Environment.UserName;

			Installers.Add(serviceInstaller);
			Installers.Add(processInstaller);
		}
		#endregion
	}
}
