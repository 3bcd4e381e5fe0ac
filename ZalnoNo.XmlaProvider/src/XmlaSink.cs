/*
 * Base class for the sinks: a table maps each request type to a registration holding its handler.
 * Discover looks up the type, builds the event args, runs the handler and returns the rowset the
 * args hold afterwards. Execute always goes to the derived OnExecute. The constructor registers
 * two built-in discover types, and derived classes add theirs through RegisterDiscoverMethod.
 */
using System;
using System.Data;

namespace ZalnoNo.XmlaProvider
{
	/// <summary>
	/// Base of the sinks: Discover dispatches on the request type to the registered methods,
	/// Execute goes to OnExecute. DISCOVER_LITERALS and DISCOVER_SCHEMA_ROWSETS are registered here.
	/// </summary>
	public abstract class XmlaSink : IXmlaSink
	{
		private DiscoverRegistrationCollection _registrations = new DiscoverRegistrationCollection();

		protected XmlaSink()
		{
			// The delegates bind to this instance, so the derived override of OnDiscoverLiterals
			// runs. A derived class that registers the same request type replaces the entry,
			// because registration assigns through the indexer.
			RegisterDiscoverMethod("DISCOVER_SCHEMA_ROWSETS", new DiscoverMethod(this.OnDiscoverSchemaRowsets));
			RegisterDiscoverMethod("DISCOVER_LITERALS", new DiscoverMethod(this.OnDiscoverLiterals));
		}

		~XmlaSink()
		{
			// The finalizer passes false, so a derived Dispose must not touch other managed
			// objects on that path.
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			// After an explicit Dispose(true) the finalizer is suppressed, so Dispose(false) does
			// not run again.
			GC.SuppressFinalize(this);
		}

		protected abstract void Dispose(bool disposing);

		protected abstract void OnExecute(object sender, ExecuteEventArgs e);

		protected abstract void OnDiscoverLiterals(object sender, DiscoverEventArgs e);

		public DiscoverRegistrationCollection DiscoverRegistrations
		{
			get { return _registrations; }
		}

		public void RegisterDiscoverMethod(string requestType, DiscoverMethod method)
		{
			_registrations[requestType] = new DiscoverRegistration(requestType, method);
		}

		public void RegisterDiscoverMethod(string requestType, DiscoverMethod method, string[] restrictions)
		{
			DiscoverRegistration registration = new DiscoverRegistration(requestType, method);
			// The names become the Restrictions column of DISCOVER_SCHEMA_ROWSETS, in the order
			// given.
			registration.Restrictions.AddRange(restrictions);
			_registrations[requestType] = registration;
		}

		/// <summary>
		/// An unknown request type gives the empty rowset.
		/// </summary>
		public Rowset Discover(string requestType, Properties properties, Restrictions restrictions)
		{
			DiscoverRegistration registration;
			// A null request type gets the same empty rowset as an unregistered one.
			if (requestType == null || !_registrations.TryGetValue(requestType, out registration))
			{
				return new Rowset();
			}

			DiscoverEventArgs args = new DiscoverEventArgs(requestType, properties, restrictions);
			registration.Discover(this, args);
			return args.Rowset;
		}

		public Rowset Execute(string statement, Properties properties)
		{
			ExecuteEventArgs args = new ExecuteEventArgs(statement, properties);
			OnExecute(this, args);
			return args.Rowset;
		}

		private void OnDiscoverSchemaRowsets(object sender, DiscoverEventArgs e)
		{
			DataTable table = new DataTable();
			table.Columns.Add("SchemaName", typeof(string));
			table.Columns.Add("Restrictions", typeof(string));
			table.Columns.Add("Description", typeof(string));
			// Gives one row per registration, its own entry and DISCOVER_LITERALS included.
			// Restriction names "A" and "B" become "A,B"; a registration with none gives "".
			foreach (DiscoverRegistration registration in _registrations.Values)
			{
				string[] names = new string[registration.Restrictions.Count];
				registration.Restrictions.CopyTo(names, 0);
				table.Rows.Add(registration.RequestType, string.Join(",", names), registration.Description);
			}
			e.DataTable = table;
		}
	}
}
