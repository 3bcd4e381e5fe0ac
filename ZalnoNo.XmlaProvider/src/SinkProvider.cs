using System;
using System.Xml.Serialization;

namespace ZalnoNo.XmlaProvider
{
	/// <summary>
	/// Interface for sink that actually functions for 
	/// Connection provides.
	/// </summary>
	public interface IXmlaSink : IDisposable
	{
		/// <summary>
		/// Returns the rowset for a discovery request type. The service replaces a null return with
		/// an empty rowset.
		/// </summary>
		Rowset Discover(String requestType, Properties properties, Restrictions restrictions);

		/// <summary>
		///  Execute command on data source.
		/// </summary>
		Rowset Execute(string statement, Properties properties);
	}

	/// <summary>
	/// Interface for a Sink Provider.
	/// </summary>
	public interface IXmlaSinkProvider
	{
		/// <summary>
		/// Configure Provider.
		/// </summary>
		void Configure(DataSource config);

		/// <summary>
		///  Create a XmlaSink from incoming properties. 
		///  May not return null
		///  Key and CatalogName properties can be used as
		///  hints for shared pooled connections so that
		///  various domains can share.
		/// </summary>
		IXmlaSink CreateSink(Properties properties);
	    int CacheTimeout {
		get ;
	    }
	    string DataSourceInfo
		{
			get;
		}

		string DataSourceDescription
		{
			get;
		}

		string ProviderName
		{
			get;
		}

		string ProviderType
		{
			get;
		}

		string AuthenticationMode
		{
			get;
		}

		/// <summary>
		/// Next Provider (to use if more restrictions than can be
		/// handled by this Provider apply.) Optional
		/// </summary>
		IXmlaSinkProvider Next
		{
			get;
			set;
		}
	}
}
