using System;
using System.Collections.Generic;
using System.Configuration;
using System.Xml;

namespace ZalnoNo.XmlaProvider
{
	/// <summary>
	/// One DataSource element of the application's DataSources section: its attributes, and the
	/// provider class (Provider, a type name) that serves it.
	/// </summary>
	public class DataSource
	{
		private XmlNode _node;

		public DataSource(XmlNode node)
		{
			_node = node;
		}

		private string Get(string name, string defaultValue)
		{
			XmlAttribute a = _node.Attributes[name];
			return a == null ? defaultValue : a.Value;
		}

		public string DataSourceInfo { get { return Get("DataSourceInfo", ""); } }
		public string Description { get { return Get("Description", ""); } }
		public string Provider { get { return Get("Provider", typeof(Odbc32XmlaSinkProvider).FullName); } }
		public string ConnectString { get { return Get("ConnectString", ""); } }
		public string ValidUsers { get { return Get("ValidUsers", ""); } }
		public string Password { get { return Get("Password", ""); } }
		/// <summary>Seconds a sink is kept for reuse.</summary>
		public int CacheTimeout { get { return int.Parse(Get("CacheTimeout", "0")); } }
		public int MaxRows { get { return int.Parse(Get("MaxRows", "0")); } }
		public bool ClientAuthRequired { get { return bool.Parse(Get("ClientAuthRequired", "false")); } }
		public bool StuffUID { get { return bool.Parse(Get("StuffUID", "false")); } }
		public bool StuffPWD { get { return bool.Parse(Get("StuffPWD", "false")); } }
	}

	/// <summary>
	/// Reads the DataSources section of web.config into its DataSource list.
	/// </summary>
	public class DataSourcesSectionHandler : IConfigurationSectionHandler
	{
		public object Create(object parent, object configContext, XmlNode section)
		{
			List<DataSource> dataSources = new List<DataSource>();
			foreach (XmlNode node in section.SelectNodes("DataSource"))
			{
				dataSources.Add(new DataSource(node));
			}
			return dataSources;
		}
	}
}
