/*
 * Holds XMLA Discover restrictions as a map from restriction name to a StringCollection of values,
 * and converts that map to and from XML for XmlSerializer. Reading expects a Restrictions wrapper
 * around a RestrictionList whose child element names become keys. Writing emits only the
 * RestrictionList, because the serializer writes the wrapper element itself. The indexer creates
 * an empty collection for an unknown name, so any lookup through it also adds a key that WriteXml
 * will later emit.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ZalnoNo.XmlaProvider
{
	public class Restrictions : System.Collections.DictionaryBase, IXmlSerializable
	{
		// This is used by Serializer for construction of document
		private const string urnxmla = "urn:schemas-microsoft-com:xml-analysis";

		#region IXmlSerializable Members
		void IXmlSerializable.ReadXml(System.Xml.XmlReader reader)
		{
			// An empty Restrictions element has no list to read, and Skip consumes it so the
			// serializer resumes after it.
			if (!reader.IsEmptyElement)
			{
				reader.ReadStartElement("Restrictions", urnxmla);

				if (reader.IsStartElement("RestrictionList") && reader.IsEmptyElement)
				{
					reader.Skip();
				}
				else if (reader.IsStartElement("RestrictionList"))
				{
					reader.ReadStartElement();
					while (reader.IsStartElement())
					{
						string name = reader.LocalName;
						// Repeated elements with the same name append to one collection, because
						// the indexer returns the entry already stored.
						StringCollection values = this[name];
						// An empty element is one empty value, as an element with no text is.
						if (reader.IsEmptyElement)
						{
							values.Add(reader.ReadElementString());
							continue;
						}
						reader.ReadStartElement();
						// Each Value child adds one entry, so an element holding Value children
						// "a" and "b" yields ["a","b"]; plain text content yields a single entry.
						if (reader.IsStartElement("Value"))
						{
							while (reader.IsStartElement("Value"))
							{
								values.Add(reader.ReadElementString());
							}
						}
						else
						{
							values.Add(reader.ReadString());
						}
						reader.ReadEndElement();
					}
					if (reader.LocalName != "RestrictionList")
					{
						throw new XmlException("RestrictionList");
					}

					reader.ReadEndElement();
				}

				reader.ReadEndElement();
			}
			else
			{
				reader.Skip();
			}
		}
		void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer)
		{
			ICollection keys = this.Dictionary.Keys;
			// With no keys nothing is written at all, and that reads back through the
			// empty-element branch of ReadXml.
			if (keys.Count > 0)
			{
				writer.WriteStartElement("RestrictionList", urnxmla);

				foreach (string name in keys)
				{
					writer.WriteStartElement(name, urnxmla);
					StringCollection values = this[name];
					// One value is written as bare text and reads back the same way. Zero values
					// give an empty element that reads back as one empty string. Two or more
					// values use Value children.
					if (values.Count == 1)
					{
						writer.WriteString(values[0]);
					}
					else
					{
						foreach (string value in this[name])
						{
							writer.WriteStartElement("Value", urnxmla);
							// A null entry becomes an empty Value element, which reads back as an
							// empty string.
							if (value != null)
							{
								writer.WriteString(value.ToString());
							}
							writer.WriteEndElement();
						}
					}
					writer.WriteEndElement();
				}
				
				writer.WriteEndElement();
			}
		}
		XmlSchema IXmlSerializable.GetSchema()
		{
			return null; 
		}
		#endregion
		/// <summary>
		/// Reading a missing name stores and returns a new empty collection, unlike GetFirstValue,
		/// which leaves the map unchanged.
		/// </summary>
		public System.Collections.Specialized.StringCollection this[string name]
		{
			get
			{
				StringCollection col = (StringCollection)Dictionary[name];
				if (col == null)
				{
					Dictionary[name] = col = new StringCollection();
				}
				return col;
			}
			set
			{
				Dictionary[name] = value;
			}
		}

		public string GetFirstValue(string name)
		{
			StringCollection col = (StringCollection)Dictionary[name];
			if (col != null && col.Count > 0)
			{
				return col[0];
			}
			return null;
		}

		public void SetFirstValue(string name, string value)
		{
			StringCollection col = this[name];
			if (col.Count > 0)
			{
				col[0] = value;
			}
			else
			{
				col.Add(value);
			}
		}

		/// <summary>
		/// The map is Hashtable-backed, so adding a name already present throws, whereas the
		/// indexer setter replaces the entry.
		/// </summary>
		public void Add(string name, StringCollection value)
		{
			Dictionary.Add(name, value);
		}

		/// <summary>
		/// Dictionary operations work on keys, so these look up the name that holds the value
		/// collection.
		/// </summary>
		public void Remove(StringCollection value)
		{
			// Matches by reference and removes only the first entry holding that instance.
			foreach (DictionaryEntry entry in Dictionary)
			{
				if (entry.Value == value)
				{
					Dictionary.Remove(entry.Key);
					return;
				}
			}
		}

		public bool Contains(StringCollection value)
		{
			return InnerHashtable.ContainsValue(value);
		}

		public ICollection Keys
		{
			get
			{
				return Dictionary.Keys;
			}
		}
	}
}
