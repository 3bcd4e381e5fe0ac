namespace ZalnoNo.XmlaProvider
{
    /// <summary>
    /// SinkProvider helper implemented for ODBC data providers.
    /// </summary>
    public class Odbc32XmlaSinkProvider : XmlaSinkProvider
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public Odbc32XmlaSinkProvider()
            : base()
        {
        }


        /// <summary>
        /// Creates an XmlaSink object for the specified connection priopertites.
        /// </summary>
        /// <param name="properties">Connection Properties.</param>
        /// <returns>New XmlaSink.</returns>
        public override IXmlaSink CreateSink(Properties properties)
        {
            // The login is checked before any connection is opened, so rejected clients never
            // reach the database.
            VerifyLogin(DataSource, properties);
            // The client's credentials are passed so the sink can add them to the connect string
            // when configured to.
            return new Odbc32XmlaSink(DataSource, properties.UserName, properties.Password);
        }
    }
}
