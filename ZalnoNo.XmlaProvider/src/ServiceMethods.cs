/*
 * Defines the event arguments and registration types through which Discover and Execute requests
 * reach handler code. A handler reads the request type, restrictions, statement or properties from
 * the arguments and answers by setting Rowset or DataTable. DiscoverRegistration pairs a request
 * type with its handler delegate, and DiscoverRegistrationCollection keeps registrations sorted by
 * request type.
 */
using System;
using System.Data;

namespace ZalnoNo.XmlaProvider
{
	/// <summary>
	/// Generic Arguments for method invocation. Base for Discover and Execute. Designed to
	/// be event specific to simplify routing.
	/// </summary>
	public class XmlaMethodEventArgs : EventArgs
	{
		private Properties _properties;
		private Rowset _rowset;

		public XmlaMethodEventArgs(Properties properties)
		{
			_properties = properties;
			// Rowset stays null until a handler assigns a result.
			_rowset = null;
		}

		/// <summary>
		/// Properties at request. May be null.
		/// May be modified.
		/// </summary>
		public Properties Properties
		{
			get
			{
				return _properties;				
			}
		}

		public Rowset Rowset
		{
			get
			{
				return _rowset;
			}
			set
			{
				_rowset = value;
			}
		}

		public DataTable DataTable
		{
			get
			{
				if (_rowset == null)
				{
					return null;
				}
				
				return _rowset.DataTable;
			}
			set
			{
				// Setting a table always wraps it in a fresh Rowset, replacing any Rowset set
				// earlier; a null table gives a Rowset that writes the empty form.
				_rowset = new ZalnoNo.XmlaProvider.Rowset(value);
			}
		}
	}

	/// <summary>
	///  Event Arguments for discovery event.
	/// </summary>
	public class DiscoverEventArgs : XmlaMethodEventArgs
	{
		private String _requestType;
		private Restrictions _restrictions;

		public DiscoverEventArgs(
			string requestType, 
			Properties properties, 
			Restrictions restrictions) : base(properties)
		{
			_requestType = requestType;
			_restrictions = restrictions;
		}

		// Readonly
		public string RequestType
		{
			get
			{
				return _requestType;
			}
		}

		// Readonly
		public Restrictions Restrictions
		{
			get
			{
				return _restrictions;
			}
		}

		public object GetRestriction(string name)
		{
			object value = null;
		
			if (this.Restrictions != null)
			{
				// A leading "*" asks for the first value parsed as an Int32, e.g. "*LEVEL" with
				// first value "2" yields a boxed 2. A missing or empty value yields null, and
				// non-numeric text throws FormatException.
				if (name.StartsWith("*"))
				{
					string strVal = Restrictions.GetFirstValue(name.Substring(1));
					
					if (strVal != null && strVal.Length > 0)
					{
						value = Int32.Parse(strVal);
					}
				}
				else
				{
					value = Restrictions.GetFirstValue(name);

					if (value is string)
					{
						// The literal text "undefined" is treated the same as no restriction and
						// returned as null.
						if ((string)value == "undefined")
						{
							value = null;
						}
					}
				}
			}
			return value;
		}


		/// <summary>
		/// Same lookup without the "*" integer form, typed as string. It reads through
		/// GetFirstValue, so it never adds a key to the restrictions.
		/// </summary>
		public string GetStringRestriction(string name)
		{
            string value = null;
            
			if (this.Restrictions != null) 
			{
                 value = Restrictions.GetFirstValue(name);
                 if (value == "undefined")
                 {
                     value = null;
                 }
			}
			return value;
		}

	}

	// Delegate declarations

	// Discover Delegate
	public delegate void DiscoverMethod(object sender, DiscoverEventArgs e);

	// Execute Delegate
	public delegate void ExecuteMethod(object sender, ExecuteEventArgs e);

	/// <summary>
	/// Registration for Discover Event
	/// </summary>
	public class DiscoverRegistration
	{
		private MetaRestrictions _restrictions;
		private String _requestType;
		private String _description;
		private DiscoverMethod _method;
		
		public DiscoverRegistration(string requestType, DiscoverMethod method)
		{
			_requestType = requestType;
			_method = method;
			// Description defaults to an empty string rather than null.
			_description = "";
			_restrictions = new MetaRestrictions();
		}

		public string RequestType 
		{
			get 
			{ 
				return _requestType; 
			}
		}
		
		public string Description 
		{
			get 
			{ 
				return _description; 
			}
			set 
			{ 
				_description = value; 
			}
		}

		public MetaRestrictions Restrictions
		{
			get
			{
				return _restrictions;
			}
		}

		public DiscoverMethod Discover
		{
			get
			{
				return _method;
			}
		}
	}
	
	/// <summary>
	/// Collection of Registrations. Key of is request type.
	/// </summary>
	public class DiscoverRegistrationCollection : System.Collections.Generic.SortedList<string, DiscoverRegistration>
	{
		/// <summary>
		/// SortedList keys are unique, so adding a second registration for the same request type
		/// throws ArgumentException.
		/// </summary>
		public DiscoverRegistrationCollection()
		{
		}
	}

	/// <summary>
	///  Event Arguments for Execute event.
	/// </summary>
	public class ExecuteEventArgs : XmlaMethodEventArgs
	{
		private String _statement;

		public ExecuteEventArgs(string statement, Properties properties) : base(properties)
		{
			_statement = statement;
		}

		// Readonly
		public string Statement
		{
			get
			{
				return _statement;
			}
		}
	}
}
