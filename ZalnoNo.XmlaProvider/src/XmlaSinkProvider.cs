using System;
using static ZalnoNo.XmlaProvider.ODBC.ODBC32;

namespace ZalnoNo.XmlaProvider
{
    /// <summary>
    /// Provides sinks to access data via XMLA.
    /// </summary>
    public abstract class XmlaSinkProvider : IXmlaSinkProvider
    {

        /// <summary>
        /// Semicolons, quotes and slashes are refused in login names and passwords, since the
        /// values may be appended to an ODBC connect string as UID and PWD.
        /// </summary>
        static char[] _badDSNChars = ";\"\\/".ToCharArray();
        /// <summary>
        /// ValidUsers is a comma separated list; empty entries are dropped.
        /// </summary>
        static string[] _seps = { "," };
        private IXmlaSinkProvider _next;
        private DataSource _dataSource;


        /// <summary>
        /// Constructor.
        /// </summary>
        public XmlaSinkProvider()
        {
            
        }


        /// <summary>
        /// Configures the internal state based on the specified DataSources
        /// element in the config file.
        /// </summary>
        /// <param name="config">DataSources configuration element.</param>
        public void Configure(DataSource config)
        {
            _dataSource = config;
        }


        /// <summary>
        /// Returns the configured DataSource object.
        /// </summary>
        protected DataSource DataSource
        {
            get { return _dataSource; }
        }

        /// <summary>
        /// Accessor to underlying data source info string.
        /// </summary>
        public string DataSourceInfo
        {
            get { return DataSource.DataSourceInfo; }
        }

        /// <summary>
        /// Accessor to underlying cache timeout info.
        /// </summary>
        public int CacheTimeout
        {
            get { return DataSource.CacheTimeout; }
        }
        /// <summary>
        /// Creates a new sink connection to the underlying data.
        /// </summary>
        /// <param name="properties">Connection properties.</param>
        /// <returns>New sink.</returns>
        public abstract IXmlaSink CreateSink(Properties properties);



        /// <summary>
        /// Provides the description from the underlying data provider.
        /// </summary>
        public virtual string DataSourceDescription
        {
            get
            {
                return DataSource.Description;
            }
        }

        /// <summary>
        /// Name of the XmlaSinkProvider.
        /// </summary>
        public virtual string ProviderName
        {
            get
            {
                return this.GetType().Name;
            }
        }

        /// <summary>
        /// Returns the wire protocol used for data access.  Defaults to "TDP".
        /// </summary>
        public virtual string ProviderType
        {
            get
            {
                return "TDP";
            }
        }

        /// <summary>
        /// Returns "Authenticated" when the data source requires client authentication,
        /// otherwise "Unauthenticated".
        /// </summary>
        public virtual string AuthenticationMode
        {
            get
            {
                return DataSource.ClientAuthRequired ? "Authenticated" : "Unauthenticated";
            }
        }



        /// <summary>
        /// XmlaSinkProviders are linked together.
        /// </summary>
        public IXmlaSinkProvider Next
        {
            get
            {
                return _next;
            }
            set
            {
                _next = value;
            }
        }




        /// <summary>
        /// Helper method used by derivations to check the authentication of the connection.
        /// </summary>
        /// <param name="dsn">DataSource with authenticationation configurations.</param>
        /// <param name="properties">Connection properties with authentication (login) data.</param>
        protected void VerifyLogin(DataSource dsn, Properties properties)
        {
            // All checks are skipped when the data source does not require client authentication.
            bool fail = false;
            if (dsn.ClientAuthRequired)
            {
                string username = properties.UserName;
                string password = properties.Password;
                // A null user name or password always fails when authentication is required.
                if (username == null || username.IndexOfAny(_badDSNChars) >= 0)
                    fail = true;
                if (password == null || password.IndexOfAny(_badDSNChars) >= 0)
                    fail = true;
                // An empty ValidUsers list admits any user name.
                if (!fail && dsn.ValidUsers.Length > 0)
                {
                    bool found = false;
                    string[] users = dsn.ValidUsers.Split(_seps, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string s in users)
                    {
                        // User names must match exactly, including case.
                        if (username.Equals(s, StringComparison.InvariantCulture))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found == false)
                        fail = true;
                }
                // An empty configured password accepts any password that passed the character
                // check.
                if (!fail && dsn.Password.Length > 0 && !password.Equals(dsn.Password, StringComparison.InvariantCulture))
                    fail = true;
            }
            // Every failure gives the same message, so the caller cannot tell which check rejected
            // the login.
            if (fail)
                throw new System.Exception("Bad login");
        }
    }
}
