/*
 * Wraps a DataTable and serializes it as an XMLA rowset: a root element whose default namespace
 * marks it as either a rowset or empty, holding an inline XSD that describes the columns, followed
 * by one row element per DataRow. WriteXml builds the schema with MakeSchema and TypeToName, and
 * ReadXml rebuilds the columns from it with MakeTable and NameToType. The two type maps must
 * therefore stay mirror images for a column type to survive a round trip. Column names pass
 * through XmlConvert name encoding on the way out and decoding on the way in. A null table, or one
 * with no columns, travels as the empty form and reads back as null.
 */
using System;
using System.Collections;
using System.Data;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace ZalnoNo.XmlaProvider
{

	public class Rowset : IXmlSerializable
	{
		// This is used by Serializer for construction of document
		private const string urnxsd = "http://www.w3.org/2001/XMLSchema";
		private const string urnsql = "urn:schemas-microsoft-com:xml-sql";
		private const string urnxmla = "urn:schemas-microsoft-com:xml-analysis";

		/// <summary>
		/// Null means the rowset is written in the empty form.
		/// </summary>
		private DataTable _table;

		public Rowset()
		{
		}

		public Rowset(DataTable table)
		{
			_table = table;
		}

		public DataTable DataTable
		{
			get
			{
				return _table;
			}
			set
			{
				_table = value;
			}
		}

		#region IXmlSerializable Members

        void IXmlSerializable.ReadXml(System.Xml.XmlReader reader)
        {
            // ReadXml starts on the wrapper element that the serializer owns; this Read steps to
            // the next node, expected to be root, whose namespace and emptiness are captured
            // before ReadStartElement moves past it.
            reader.Read(); // reads xmlns attribute
            XmlSchema schema;
            String urn = reader.NamespaceURI;
            bool empty = reader.IsEmptyElement;

            reader.ReadStartElement("root");
            // The root's default namespace selects the form: ":rowset" carries data, ":empty"
            // carries none, and anything else is rejected.
            if (urn == urnxmla + ":rowset")
            {
                // The schema is optional. Without it MakeTable returns a table with no columns,
                // and each column is then created from the first row that names it.
                if (reader.LocalName == "schema")
                {
                    schema = XmlSchema.Read(reader, new ValidationEventHandler(ValidationCB));
                    reader.ReadEndElement(); // eat final element
                }
                else
                {
                    schema = null;
                }

                _table = MakeTable(schema);
                _table.Namespace = urn;

                while (reader.IsStartElement("row"))
                {
                    reader.ReadStartElement();

                    DataRow row = _table.NewRow();
                    while (reader.IsStartElement())
                    {
                        // Each child of a row is one cell; its element name is decoded back to a
                        // column name, e.g. Unit_x0020_Price becomes "Unit Price".
                        String name = DecodeName(reader.Name);
                        String sval = reader.ReadElementString();
                        DataColumn col = _table.Columns[name];

                        if (col == null)
                        {
                            // Columns missing from the schema are added with
                            // DataColumnCollection.Add(string), which makes them string columns,
                            // so their text is stored as is.
                            col = _table.Columns.Add(name);
                        }

                        object value = DBNull.Value;
                        
                        // String columns keep the text even when it is empty, while for the other
                        // listed types an empty element stays DBNull. A null cell, written as an
                        // empty element, therefore reads back as DBNull except in string columns.
                        if (col.DataType == typeof(String))
                        {
                            value = sval;
                        }
                        else if (sval.Length > 0)
                        {
                            // Parsing uses XmlConvert, so values must be in XSD lexical form, e.g.
                            // "true" or "1" for boolean and "1.5" with a dot for double regardless
                            // of culture. Malformed text throws FormatException out of ReadXml.
                            if (col.DataType == typeof(int))
                            {
                                value = System.Xml.XmlConvert.ToInt32(sval);
                            }
                            else if (col.DataType == typeof(short))
                            {
                                value = System.Xml.XmlConvert.ToInt16(sval);
                            }
                            else if (col.DataType == typeof(uint))
                            {
                                value = System.Xml.XmlConvert.ToUInt32(sval);
                            }
                            else if (col.DataType == typeof(UInt16))
                            {
                                value = System.Xml.XmlConvert.ToUInt16(sval);
                            }
                            else if (col.DataType == typeof(bool))
                            {
                                value = System.Xml.XmlConvert.ToBoolean(sval);
                            }
                            else if (col.DataType == typeof(decimal))
                            {
                                value = System.Xml.XmlConvert.ToDecimal(sval);
                            }
                            else if (col.DataType == typeof(double))
                            {
                                value = System.Xml.XmlConvert.ToDouble(sval);
                            }
                            else if (col.DataType == typeof(float))
                            {
                                value = System.Xml.XmlConvert.ToSingle(sval);
                            }
                            else if (col.DataType == typeof(char))
                            {
                                value = System.Xml.XmlConvert.ToChar(sval);
                            }
                            else if (col.DataType == typeof(byte))
                            {
                                value = System.Xml.XmlConvert.ToByte(sval);
                            }
                            else if (col.DataType == typeof(sbyte))
                            {
                                value = System.Xml.XmlConvert.ToSByte(sval);
                            }
                            else if (col.DataType == typeof(long))
                            {
                                value = System.Xml.XmlConvert.ToInt64(sval);
                            }
                            else if (col.DataType == typeof(DateTime))
                            {
                                // RoundtripKind keeps the kind the text states: a trailing Z gives
                                // a UTC value, an offset gives local time, and no suffix gives
                                // Unspecified.
                                value = System.Xml.XmlConvert.ToDateTime(sval, XmlDateTimeSerializationMode.RoundtripKind);
                            }
                            else if (col.DataType == typeof(byte[]))
                            {
                                value = System.Convert.FromBase64String(sval);
                            }
                        }
                        
                        row[col] = value;
                    }
                    _table.Rows.Add(row);
                    reader.ReadEndElement(); // eat final element
                }
                // After the last row the reader must sit on the root's end tag; any other element
                // there ends the read with an exception.
                if (reader.Name != "root")
                {
                    throw new XmlException("root");
                }

                reader.ReadEndElement(); // eat final element
            }
            else if (urn == urnxmla + ":empty")
            {
                _table = null;
                // ReadStartElement has already consumed an empty root, so only a root with content
                // has anything left to skip.
                if (!empty)
                {
                    reader.Skip();
                }
            }
            else
            {
                throw new XmlException(String.Format("XMLA root type '{0}' unexpected",urn));
            }
            // Consumes the end tag of the serializer's wrapper element, leaving the reader after
            // it as IXmlSerializable requires.
            reader.ReadEndElement(); // eat final element
        }

        void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer)
        {
            // A table without columns is written in the same empty form as a null table and so
            // reads back as null. WriteFullEndElement gives an explicit end tag instead of a
            // self-closing root.
            if(_table==null || _table.Columns.Count==0)
            {
                writer.WriteStartElement("root");
                writer.WriteAttributeString("xmlns",urnxmla+":empty");
                writer.WriteFullEndElement();
            }
            else
            {
                writer.WriteStartElement("root");
                // The rowset namespace is declared as the default namespace, which ReadXml checks
                // to choose the data form.
                writer.WriteAttributeString("xmlns",urnxmla+":rowset");             

                // First element must be schema (if it exists)
                XmlSchema schema = MakeSchema(_table);

                if (schema != null)
                {
                    schema.Write(writer);
                }

                foreach (DataRow row in _table.Rows)
                {
                    writer.WriteStartElement("row");
                    // Every column is written for every row, in column order. A null cell becomes
                    // an empty element, so on reading it can be told apart only by the column's
                    // type.
                    foreach (DataColumn col in _table.Columns)
                    {
                        // Encoding escapes characters not allowed in XML names, e.g. "Unit Price"
                        // becomes Unit_x0020_Price, and DecodeName reverses this on read.
                        writer.WriteStartElement(EncodeName(col.ColumnName));
                        if (!row.IsNull(col))
                        {
                            writer.WriteValue(row[col]);
                        }
                        writer.WriteEndElement();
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

		private static string DecodeName(string name)
		{
			return System.Xml.XmlConvert.DecodeName(name);
		}

		private static string EncodeName(string name)
		{
			return System.Xml.XmlConvert.EncodeLocalName(name);
		}


		/// <summary>
		/// Builds a schema with one complex type named row, whose content is an optional, unbounded
		/// choice of one element per column; this is the shape MakeTable looks for.
		/// </summary>
		private XmlSchema MakeSchema(DataTable table)
		{
			if (table == null)
			{
				return null;
			}

			XmlSchema s = new XmlSchema();
			XmlDocument doc = new XmlDocument();
			String sql_encoded_name;

			XmlSchemaChoice c = new XmlSchemaChoice();
			c.MinOccurs = 0;
			c.MaxOccursString = "unbounded";

			XmlSchemaComplexType t = new XmlSchemaComplexType();
			t.Particle = c;
			t.Name = "row";

			s.Items.Add(t);

			// Caches the qualified name per CLR type for this schema only, so columns of the same
			// type share one XmlQualifiedName instance.
			Hashtable typeMap = new Hashtable();

			foreach (DataColumn col in table.Columns)
			{
				string encodedName = EncodeName(col.ColumnName);

				XmlSchemaElement elt;
				elt = new XmlSchemaElement();
				elt.Name = encodedName;
				elt.SchemaTypeName = TypeToName(typeMap, col.DataType);

				// Each element carries a sql:field attribute naming the source field. It is the
				// column's "sql:field" extended property when set, and otherwise the unencoded
				// column name.
				sql_encoded_name = col.ExtendedProperties["sql:field"] as string;
				if (sql_encoded_name == null)
				{
                    sql_encoded_name = col.ColumnName;
   				}
                
                XmlAttribute a = doc.CreateAttribute("field", urnsql);
                a.Value = sql_encoded_name;

				elt.UnhandledAttributes = new XmlAttribute[] { a };

				c.Items.Add(elt);
			}
			{
				// Binds the s and sql prefixes so the written schema uses them instead of
				// generated ones.
				XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
				ns.Add("s", urnxsd);
				ns.Add("sql",urnsql);
				s.Namespaces = ns;				
			}

			return s;
		}


		/// <summary>
		/// Maps CLR types to XSD built-in names. Signedness flips between the two vocabularies, so
		/// sbyte is "byte" and byte is "unsignedByte". Types not listed become "any", which
		/// NameToType maps back to object.
		/// </summary>
		private XmlQualifiedName TypeToName(Hashtable typeMap, Type clrType)
		{
			XmlQualifiedName type = (XmlQualifiedName)typeMap[clrType];
			
			if (type == null)
			{
				string xsdType;

				if (clrType == typeof(string))
				{
					xsdType = "string";
				}
				else if (clrType == typeof(int))
				{
					// older versions of the XMLA spec combine integer and int into int.
					xsdType = "int";
				}
				else if (clrType == typeof(short))
				{
					xsdType = "short";
				}
				else if (clrType == typeof(uint))
				{
					xsdType = "unsignedInt";
				}
				else if (clrType == typeof(UInt16))
				{
					xsdType = "unsignedShort";
				}
				else if (clrType == typeof(bool))
				{
					xsdType = "boolean";
				}
				else if (clrType == typeof(Decimal))
				{
					xsdType = "decimal";
				}
				else if (clrType == typeof(double))
				{
					xsdType = "double";
				}
				else if (clrType == typeof(float))
				{
					xsdType = "float";
				}
				else if (clrType == typeof(char))
				{
					xsdType = "char";
				}
				else if (clrType == typeof(byte))
				{
					xsdType = "unsignedByte";
				}
				else if (clrType == typeof(sbyte))
				{
					xsdType = "byte";
				}
				else if (clrType == typeof(byte[]))
				{
					xsdType = "base64Binary";
				}
				else if (clrType == typeof(long))
				{
					xsdType = "long";
				}
				else if (clrType == typeof(DateTime))
				{
					xsdType = "dateTime";
				}
				else
				{
					xsdType = "any";
				}

				type = new XmlQualifiedName(xsdType, urnxsd);
				typeMap[clrType] = type;
			}
			return type;
		}


		/// <summary>
		/// Only the local name is compared, so the namespace of the type reference is ignored.
		/// Unknown names fall back to string, e.g. "dateTime" gives DateTime but "date" gives
		/// string.
		/// </summary>
		private Type NameToType(XmlQualifiedName typeName)
		{
			String typeLabel = typeName.Name;

			if (typeLabel == "string")
			{
				return typeof(string);
			}
			else if (typeLabel == "int")
			{
				// older versions of the XMLA spec combine integer and int into int.
				return typeof(int);
			}
			else if (typeLabel == "short")
			{
				return typeof(short);
			}
			else if (typeLabel == "unsignedInt")
			{
				return typeof(uint);
			}
			else if (typeLabel == "unsignedShort")
			{
				return typeof(UInt16);
			}
			else if (typeLabel == "boolean")
			{
				return typeof(bool);
			}
			else if (typeLabel == "decimal")
			{
				return typeof(decimal);
			}
			else if (typeLabel == "double")
			{
				return typeof(double);
			}
			else if (typeLabel == "float")
			{
                return typeof(float);
			}
			else if (typeLabel == "char")
			{
				return typeof(char);
			}
			else if (typeLabel == "unsignedByte")
			{
				return typeof(byte);
			}
			else if (typeLabel == "byte")
			{
				return typeof(sbyte);
			}
			else if (typeLabel == "base64Binary")
			{
				return typeof(byte[]);
			}
			else if (typeLabel == "long")
			{
				return typeof(long);
			}
			else if (typeLabel == "dateTime")
			{
				return typeof(DateTime);
			}
			else if (typeLabel == "any")
			{
				return typeof(object);
			}
			else
			{
				return typeof(string);
			}
		}

		/// <summary>
		/// Only a top-level complex type named row with a choice particle is read. Other schema
		/// items are ignored, and the elements inside the choice become columns in their order.
		/// </summary>
		private DataTable MakeTable(XmlSchema schema)
		{
			DataTable table = new DataTable();

			if (schema != null)
			{
				// Search Schema for public rowset structure definition
				foreach (XmlSchemaObject o in schema.Items)
				{
					if (o is XmlSchemaComplexType)
					{
						XmlSchemaComplexType t = (XmlSchemaComplexType)o;

						if (t.Name == "row" && t.Particle is XmlSchemaChoice)
						{
							XmlSchemaChoice c = (XmlSchemaChoice)t.Particle;
							
							foreach (XmlSchemaObject co in c.Items)
							{
								if (co is XmlSchemaElement)
								{
									XmlSchemaElement el = (XmlSchemaElement)co;

									// Create the column.
									string name = DecodeName(el.Name);
									Type clrType = NameToType(el.SchemaTypeName);

									DataColumn column = new DataColumn();
									column.ColumnName = name;
									column.DataType = clrType;
									table.Columns.Add(column);

									// Find unhandled attributes and deal with them
									// appropriately
									if (el.UnhandledAttributes != null)
									{
										foreach (XmlAttribute att in el.UnhandledAttributes)
										{
											// att.Name is the qualified name, so a sql:field
											// attribute written by MakeSchema comes back under the
											// key "sql:field", which MakeSchema reads when the
											// table is written again. An incoming schema using
											// another prefix gives a different key.
											if (att.NamespaceURI == urnsql)
											{
												column.ExtendedProperties.Add(att.Name,att.Value);
											}
										}
									}
								}
							}
						}
					}
				}
			}

			return table;
		}
		
		/// <summary>
		/// Receives schema warnings and errors from XmlSchema.Read and only prints them to the
		/// console; because a handler is supplied, these problems are reported here instead of
		/// being thrown.
		/// </summary>
		public void ValidationCB(object sender, ValidationEventArgs args)
		{
			Console.WriteLine("----BEGIN VALIDATION CALLBACK----");
			Console.WriteLine(args.Message);
			Console.WriteLine("----END VALIDATION CALLBACK----");
		}
	}
}
