/*
 * Console entry point that first lets WebServiceController handle service runs and slash commands,
 * both of which exit the process. Otherwise it loads a schema-validated configuration from the
 * first argument or from config.xml beside the executable, runs it until ENTER, then stops it.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Xml;
using System.Reflection;

using ZalnoNo.WebServer.Core;

namespace ZalnoNo.WebServer
{
	class Program
	{
		[LoaderOptimization(LoaderOptimization.MultiDomainHost)]
		static void Main(string[] args)
		{
			try
			{
				WebServiceController.ProcessCmdLine(args);
				string configPath;
				if (args.Length == 0)
				{
					Assembly a = Assembly.GetExecutingAssembly();
					string s = Path.GetDirectoryName(a.Location);
					configPath = Path.Combine(s, "config.xml");
				}
				else
				{
					configPath = Path.GetFullPath(args[0]);
				}
				// Later relative paths resolve against the configuration file's folder.
				Environment.CurrentDirectory = Path.GetDirectoryName(configPath);
				Configuration config = new Configuration();
				config.ValidationType = ValidationType.Schema;
				config.Configure(configPath);
				config.Start();
				Console.WriteLine("Hit ENTER to stop...");
				Console.ReadLine();
				config.Stop();
				Environment.Exit(0);
			}
			catch (Exception e)
			{
				// Any failure prints the full exception and exits with code 1.
				Console.WriteLine("{0}", e.ToString());
				Environment.Exit(1);
			}
		}
	}
}
