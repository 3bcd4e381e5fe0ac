using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Web;

namespace ZalnoNo.XmlaProvider
{
	/// <summary>
	/// The application (Global.asax): its driver, built from the DataSources section, serves the
	/// Service's requests.
	/// </summary>
	public class Global : HttpApplication
	{
		public static IXmlaSink TheDriver;

		protected void Application_Start(object sender, EventArgs e)
		{
			TheDriver = new Driver((List<DataSource>)ConfigurationManager.GetSection("DataSources"));
		}

		protected void Application_End(object sender, EventArgs e)
		{
			TheDriver.Dispose();
		}

		/// <summary>
		/// Routes each request to the provider of its DataSourceInfo (the first when none is
		/// asked), and keeps each sink for its provider's CacheTimeout.
		/// </summary>
		private sealed class Driver : IXmlaSink
		{
			private IXmlaSinkProvider _providers;
			private Hashtable _sinks = new Hashtable();

			public Driver(List<DataSource> dataSources)
			{
				IXmlaSinkProvider last = null;
				foreach (DataSource dataSource in dataSources)
				{
					IXmlaSinkProvider provider = (IXmlaSinkProvider)Activator.CreateInstance(Type.GetType(dataSource.Provider, true));
					provider.Configure(dataSource);
					if (last == null)
						_providers = provider;
					else
						last.Next = provider;
					last = provider;
				}
			}

			public Rowset Discover(string requestType, Properties properties, Restrictions restrictions)
			{
				if (requestType == "DISCOVER_DATASOURCES")
					return DiscoverDataSources();
				properties = properties ?? new Properties();
				lock (_sinks)
					return GetSink(properties).Discover(requestType, properties, restrictions);
			}

			public Rowset Execute(string statement, Properties properties)
			{
				properties = properties ?? new Properties();
				lock (_sinks)
					return GetSink(properties).Execute(statement, properties);
			}

			private Rowset DiscoverDataSources()
			{
				DataTable table = new DataTable();
				table.Columns.Add("DataSourceInfo", typeof(string));
				table.Columns.Add("DataSourceDescription", typeof(string));
				table.Columns.Add("ProviderName", typeof(string));
				table.Columns.Add("ProviderType", typeof(string));
				table.Columns.Add("AuthenticationMode", typeof(string));
				for (IXmlaSinkProvider p = _providers; p != null; p = p.Next)
					table.Rows.Add(p.DataSourceInfo, p.DataSourceDescription, p.ProviderName, p.ProviderType, p.AuthenticationMode);
				return new Rowset(table);
			}

			private IXmlaSinkProvider GetProvider(string dataSourceInfo)
			{
				if (string.IsNullOrEmpty(dataSourceInfo))
					return _providers;
				for (IXmlaSinkProvider p = _providers; p != null; p = p.Next)
				{
					if (p.DataSourceInfo == dataSourceInfo)
						return p;
				}
				throw new ArgumentException("Unknown DataSourceInfo " + dataSourceInfo);
			}

			/// <summary>
			/// A sink is kept per provider and login, so a login is verified again whenever it
			/// differs from the cached one's. Sinks are used under the lock on _sinks, so an
			/// expired one is disposed while no request uses it.
			/// </summary>
			private IXmlaSink GetSink(Properties properties)
			{
				IXmlaSinkProvider provider = GetProvider(properties.DataSourceInfo);
				string key = string.Join("\n", provider.DataSourceInfo, properties.UserName, properties.Password);
				CachedSink cached = _sinks[key] as CachedSink;
				if (cached != null && cached.Expires > DateTime.UtcNow)
					return cached.Sink;
				if (cached != null)
					cached.Sink.Dispose();
				_sinks.Remove(key);
				cached = new CachedSink();
				cached.Sink = provider.CreateSink(properties);
				cached.Expires = DateTime.UtcNow.AddSeconds(provider.CacheTimeout);
				_sinks[key] = cached;
				return cached.Sink;
			}

			public void Dispose()
			{
				lock (_sinks)
				{
					foreach (CachedSink cached in _sinks.Values)
						cached.Sink.Dispose();
					_sinks.Clear();
				}
			}

			private sealed class CachedSink
			{
				public IXmlaSink Sink;
				public DateTime Expires;
			}
		}
	}
}
