/*
 * Exposes XMLA Discover and Execute as ASP.NET SOAP web methods in document/literal bare style, so
 * each request body is the Discover or Execute element itself, bound to the request classes
 * declared below. Each method forwards the request's fields to Global.TheDriver and wraps the
 * resulting Rowset in a response object whose "return" element the Rowset serializes itself. When
 * there is no request, or the call yields null, an empty Rowset is returned, which is written in
 * the empty rowset form. The SoapHeader attributes bind the session headers to the public header
 * fields.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace ZalnoNo.XmlaProvider
{
	[WebService(Namespace="urn:schemas-microsoft-com:xml-analysis")]
	[WebServiceBinding(Name="MsXmlAnalysisSoap", Namespace="urn:schemas-microsoft-com:xml-analysis")]
	public class Service : WebService
	{
		/// <summary>
		/// ASP.NET fills these fields from the matching SOAP headers named in each method's
		/// attributes; only Session is also written back on the response.
		/// </summary>
		public Session SessionValue;
		public BeginSession BeginSessionValue;
		public EndSession EndSessionValue;

		[WebMethod(Description="Hello test")]
		public string HelloWorld(string v)
		{
			return "Hello world! (" + v + ")";
		}

		[WebMethod(Description="XMLA Discover", MessageName="Discover"),
		 SoapHeader("SessionValue",Direction=SoapHeaderDirection.InOut),
		 SoapHeader("BeginSessionValue"),
		 SoapHeader("EndSessionValue"),
		 SoapDocumentMethod("urn:schemas-microsoft-com:xml-analysis:Discover", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Bare)]
		[return: XmlElement("DiscoverResponse",Namespace="urn:schemas-microsoft-com:xml-analysis")]
		public DiscoverResponse Discover(
			[XmlElement("Discover",Namespace="urn:schemas-microsoft-com:xml-analysis")] Discover parameters, 
			[XmlElement(Namespace="urn:schemas-microsoft-com:xml-analysis")] ref Session Session, 
			[XmlElement(Namespace="urn:schemas-microsoft-com:xml-analysis")] BeginSession BeginSession, 
			[XmlElement(Namespace="urn:schemas-microsoft-com:xml-analysis")] EndSession EndSession)
		{
			Rowset rowset = null;
		
			// A missing Discover body skips the driver and falls through to the empty rowset.
			if (parameters != null)
			{
				rowset = Global.TheDriver.Discover(parameters.RequestType,parameters.Properties,parameters.Restrictions);
			}

			if (rowset == null)
			{
				rowset = new Rowset();
			}

			DiscoverResponse r = new DiscoverResponse();
			r.@return = rowset;
			return r;
		}

		[WebMethod(Description="XMLA Execute", MessageName="Execute"),
		 SoapHeader("SessionValue", Direction=SoapHeaderDirection.InOut),
		 SoapHeader("BeginSessionValue"),
		 SoapHeader("EndSessionValue"),
		 SoapDocumentMethod("urn:schemas-microsoft-com:xml-analysis:Execute", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Bare)]
		[return: XmlElement("ExecuteResponse",Namespace="urn:schemas-microsoft-com:xml-analysis")]
		public ExecuteResponse Execute(
			[XmlElement("Execute",Namespace="urn:schemas-microsoft-com:xml-analysis")]Execute parameters, 			
			[XmlElement(Namespace="urn:schemas-microsoft-com:xml-analysis")] ref Session Session, 
			[XmlElement(Namespace="urn:schemas-microsoft-com:xml-analysis")] BeginSession BeginSession, 
			[XmlElement(Namespace="urn:schemas-microsoft-com:xml-analysis")] EndSession EndSession )
		{
			Rowset rowset = null;
		
			// Both a body and its Command are required before the driver is called; otherwise the
			// response is an empty rowset.
			if (parameters != null && parameters.Command != null)
			{
				rowset = Global.TheDriver.Execute(parameters.Command.Statement, parameters.Properties);
			}

			if (rowset == null)
			{
				rowset = new Rowset();
			}

			ExecuteResponse r = new ExecuteResponse();
			r.@return = rowset;
			return r;
		}
	}


	[XmlRoot(ElementName = "Session", IsNullable = false, Namespace = "urn:schemas-microsoft-com:xml-analysis"), XmlType(AnonymousType = true)]
	public class Session : SoapHeader
	{
		[XmlAttribute(AttributeName = "SessionId")]
		public string SessionId;
	}

	[XmlType(AnonymousType = true)]
	public class ExecuteResponse
	{
		/// <summary>
		/// The @ prefix lets the C# keyword serve as a field name, so the element is serialized as
		/// "return".
		/// </summary>
		public Rowset @return;
	}

	[XmlType(AnonymousType = true)]
	public class Execute
	{
		/// <summary>
		/// A null value is written as an element marked xsi:nil rather than being omitted.
		/// </summary>
		[XmlElement(IsNullable = true)]
		public Command Command;
		
		[XmlElement(IsNullable = true)]
		public Properties Properties;
	}
	
	/// <summary>
	/// The command of an Execute request: its statement.
	/// </summary>
	[XmlType(AnonymousType = true)]
	public class Command
	{
		public string Statement;
	}

	[XmlType(AnonymousType = true)]
	public class DiscoverResponse
	{
		public Rowset @return;
	}

	[XmlType(AnonymousType = true)]
	public class Discover
	{
		[XmlElement(IsNullable = true)]
		public String RequestType;
		
		/// <summary>
		/// Deserialized through the Restrictions class's own ReadXml, which expects this element to
		/// wrap a RestrictionList.
		/// </summary>
		[XmlElement(IsNullable = true)]
		public Restrictions Restrictions;

		[XmlElement(IsNullable = true)]
		public Properties Properties;
	}

	[XmlRoot(ElementName = "BeginSession", IsNullable = false, Namespace = "urn:schemas-microsoft-com:xml-analysis"), XmlType(AnonymousType = true)]
	public class BeginSession : SoapHeader
	{
	}

	[XmlRoot(ElementName = "EndSession", IsNullable = false, Namespace = "urn:schemas-microsoft-com:xml-analysis"), XmlType(AnonymousType = true)]
	public class EndSession : SoapHeader
	{
		[XmlAttribute(AttributeName = "SessionId")]
		public string SessionId;
	}
}
