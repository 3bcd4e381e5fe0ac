/*
 * Holds the XMLA request's properties as a name-to-value collection, with typed getters for the
 * few the provider reads, and converts it to and from XML. ReadXml reads a Properties element,
 * then an optional PropertyList, and stores each child element's text under its local name.
 * WriteXml writes only the PropertyList, and nothing at all when the collection is empty.
 */
using System;
using System.Collections.Specialized;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ZalnoNo.XmlaProvider
{
	/// <summary>
	/// The XMLA property list: property name to value. Serializes as a PropertyList whose child
	/// elements are named after the properties.
	/// </summary>
	public class Properties : NameValueCollection, IXmlSerializable
	{
		private const string urnxmla = "urn:schemas-microsoft-com:xml-analysis";

		public string UserName
		{
			get { return this["UserName"]; }
		}

		public string Password
		{
			get { return this["Password"]; }
		}

		public string Catalog
		{
			get { return this["Catalog"]; }
		}

		public string DataSourceInfo
		{
			get { return this["DataSourceInfo"]; }
		}

		#region IXmlSerializable Members
		/// <summary>
		/// The reader must sit on a Properties element in the XMLA namespace, or ReadStartElement
		/// throws. An empty element adds no properties.
		/// </summary>
		void IXmlSerializable.ReadXml(XmlReader reader)
		{
			if (!reader.IsEmptyElement)
			{
				reader.ReadStartElement("Properties", urnxmla);

				if (reader.IsStartElement("PropertyList"))
				{
					reader.ReadStartElement();
					// If a name appears twice, the indexer's set replaces the first value, so the
					// last one wins.
					while (reader.IsStartElement())
					{
						string name = reader.LocalName;
						this[name] = reader.ReadElementString();
					}
					reader.ReadEndElement();
				}

				reader.ReadEndElement();
			}
		}

		void IXmlSerializable.WriteXml(XmlWriter writer)
		{
			if (this.Count > 0)
			{
				writer.WriteStartElement("PropertyList", urnxmla);
				foreach (string name in this.AllKeys)
				{
					writer.WriteElementString(name, urnxmla, this[name]);
				}
				writer.WriteEndElement();
			}
		}

		XmlSchema IXmlSerializable.GetSchema()
		{
			return null;
		}
		#endregion
	}
}
