/*
 * Tests the XMLA service against a SQLite schema of customers and orders built once by the
 * XmlaApplication fixture after its Application_Start. Each test calls the service's Execute or
 * Discover directly with a fresh null session and reads the DataTable of the response. Helpers
 * build Restrictions and Properties and read one column back as strings. Serializer, Read and
 * RoundTrip check that Rowset and Restrictions keep their content through XML in the XMLA
 * namespace.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Xunit;
using ZalnoNo.XmlaProvider;

namespace ZalnoNo.Tests
{
    using Properties = ZalnoNo.XmlaProvider.Properties;

    /// <summary>
    /// The application started by its own Application_Start from the DataSources section of the
    /// test's config, over a SQLite file made through the service's own Execute.
    /// </summary>
    public class XmlaApplication : Global
    {
        public XmlaApplication()
        {
            // Removes any xmla-test.db left from an earlier run; File.Delete does not throw when
            // the file is absent.
            File.Delete("xmla-test.db");
            Application_Start(this, EventArgs.Empty);
            // The single order references customer 1, which gives the one foreign key that
            // SchemaRowsetsDescribeTheDatabase expects.
            foreach (string sql in new[] {
                "CREATE TABLE customers (id INTEGER PRIMARY KEY, name VARCHAR(40))",
                "CREATE TABLE orders (id INTEGER PRIMARY KEY, customer_id INTEGER REFERENCES customers(id), total DOUBLE)",
                "INSERT INTO customers VALUES (1, 'Ann'), (2, 'Bo'), (3, 'Cy')",
                "INSERT INTO orders VALUES (10, 1, 9.5)" })
                XmlaTests.Execute(sql);
        }
    }

    /// <summary>
    /// xUnit creates one XmlaApplication before the first test here and shares it, so the schema is
    /// built once for the whole class.
    /// </summary>
    public class XmlaTests : IClassFixture<XmlaApplication>
    {
        public static DataTable Execute(string statement, Properties properties = null)
        {
            Session session = null;
            Execute execute = new Execute { Command = new Command { Statement = statement }, Properties = properties };
            return new Service().Execute(execute, ref session, null, null).@return.DataTable;
        }

        private static DataTable Discover(string requestType, Restrictions restrictions = null, Properties properties = null)
        {
            Session session = null;
            Discover discover = new Discover { RequestType = requestType, Restrictions = restrictions, Properties = properties };
            return new Service().Discover(discover, ref session, null, null).@return.DataTable;
        }

        private static Restrictions Restrict(string name, string value)
        {
            Restrictions r = new Restrictions();
            // r[name] gives a list even for a name not set before, which the round-trip test also
            // relies on when it adds TABLE_TYPE values.
            r[name].Add(value);
            return r;
        }

        private static Properties Props(params string[] nameValues)
        {
            Properties p = new Properties();
            // Arguments come in name, value pairs, so Props("Catalog", "main", "Format",
            // "Tabular") sets two properties; an odd count throws at nameValues[i + 1].
            for (int i = 0; i < nameValues.Length; i += 2)
                p[nameValues[i]] = nameValues[i + 1];
            return p;
        }

        private static string[] Column(DataTable t, string name)
        {
            // Convert.ToString turns DBNull into an empty string, so null cells compare as "".
            return t.Rows.Cast<DataRow>().Select(r => Convert.ToString(r[name])).ToArray();
        }

        [Fact]
        public void HelloWorld()
        {
            Assert.Equal("Hello world! (x)", new Service().HelloWorld("x"));
        }

        [Fact]
        public void SchemaRowsetsDescribeTheDatabase()
        {
            // The names are sorted before the comparison, so the test does not depend on the order
            // of the rowset's rows.
            Assert.Equal(new[] { "customers", "orders" }, Column(Discover("DBSCHEMA_TABLES"), "TABLE_NAME").OrderBy(n => n));
            DataTable orders = Discover("DBSCHEMA_TABLES", Restrict("TABLE_NAME", "orders"));
            Assert.Equal(new[] { "orders" }, Column(orders, "TABLE_NAME"));
            Assert.Equal("TABLE", orders.Rows[0]["TABLE_TYPE"]);

            DataTable columns = Discover("DBSCHEMA_COLUMNS", Restrict("TABLE_NAME", "orders"));
            Assert.Equal(new[] { "id", "customer_id", "total" }, Column(columns, "COLUMN_NAME"));

            DataTable keys = Discover("DBSCHEMA_PRIMARY_KEYS");
            // Column 3 holds the key's column name, which is joined to the table name to give
            // values such as "orders/id".
            Assert.Equal(new[] { "customers/id", "orders/id" }, keys.Rows.Cast<DataRow>().Select(r => r["TABLE_NAME"] + "/" + r[3]).OrderBy(n => n));
            Assert.Equal("1", Convert.ToString(keys.Rows[0]["ORDINAL"]));

            DataTable foreign = Discover("DBSCHEMA_FOREIGN_KEYS");
            Assert.Equal(1, foreign.Rows.Count);
            Assert.Equal(new object[] { "customers", "id", "orders", "customer_id" },
                new[] { foreign.Rows[0]["PK_TABLE_NAME"], foreign.Rows[0]["PK_COLUMN_NAME"], foreign.Rows[0]["FK_TABLE_NAME"], foreign.Rows[0]["FK_COLUMN_NAME"] });

            DataTable catalogs = Discover("DBSCHEMA_CATALOGS");
            // Only the shape of the catalogs rowset is checked, not its rows.
            Assert.Equal(new[] { "CATALOG_NAME", "DESCRIPTION" }, catalogs.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        }

        [Fact]
        public void DiscoverAnswersTheProvidersOwnRowsets()
        {
            DataTable literals = Discover("DISCOVER_LITERALS");
            Assert.Contains("Quote_Prefix", Column(literals, "LiteralName"));

            DataTable sources = Discover("DISCOVER_DATASOURCES");
            // The data sources come back in this order, and "secured" is the one that
            // LoginIsCheckedWhenTheDataSourceRequiresIt logs in to.
            Assert.Equal(new[] { "test", "secured" }, Column(sources, "DataSourceInfo"));
            Assert.Equal(new[] { "Unauthenticated", "Authenticated" }, Column(sources, "AuthenticationMode"));
            Assert.Equal("Odbc32XmlaSinkProvider", sources.Rows[0]["ProviderName"]);

            DataTable rowsets = Discover("DISCOVER_SCHEMA_ROWSETS");
            // DataTable.Select filters with a row expression, and Single fails unless exactly one
            // row matches.
            DataRow tables = rowsets.Select("SchemaName = 'DBSCHEMA_TABLES'").Single();
            // A rowset's restrictions come back as one comma-separated string of restriction
            // names.
            Assert.Equal("TABLE_CATALOG,TABLE_SCHEMA,TABLE_NAME,TABLE_TYPE", tables["Restrictions"]);
            Assert.Contains("DISCOVER_LITERALS", Column(rowsets, "SchemaName"));

            DataTable debug = Discover("DEBUG_PROPERTIES", null, Props("Catalog", "main", "Format", "Tabular"));
            // The properties sent come back one row each, in the order they were set.
            Assert.Equal(new[] { "Catalog=main", "Format=Tabular" }, debug.Rows.Cast<DataRow>().Select(r => r["PROPERTY"] + "=" + r["VALUE"]));

            // An unknown request type yields no DataTable instead of an exception.
            Assert.Null(Discover("NO_SUCH_ROWSET"));
        }

        [Fact]
        public void ExecuteReturnsRowsUpToMaxRowsAndSchemaRowsets()
        {
            DataTable rows = Execute("SELECT id, name FROM customers ORDER BY id");
            // Three customers exist but only two rows come back, so this test depends on a row cap
            // of two.
            Assert.Equal(new[] { "Ann", "Bo" }, Column(rows, "name"));
            Assert.Equal(typeof(int), rows.Columns["id"].DataType);

            // A statement that starts with * is answered with the named schema rowset instead of
            // being run as SQL.
            Assert.Equal(new[] { "customers", "orders" }, Column(Execute("*DBSCHEMA_TABLES"), "TABLE_NAME").OrderBy(n => n));

            Execute("CREATE TABLE codes (code VARCHAR(2))");
            Execute("INSERT INTO codes VALUES ('ab'), ('long')");
            // SQLite stores 'long' in full, but the result is cut to the declared width of 2. The
            // finally drops the table so that tests listing tables still see only customers and
            // orders.
            try { Assert.Equal(new[] { "ab", "lo" }, Column(Execute("SELECT code FROM codes"), "code")); }
            finally { Execute("DROP TABLE codes"); }
        }

        [Fact]
        public void LoginIsCheckedWhenTheDataSourceRequiresIt()
        {
            // Assert.Throws<Exception> requires exactly Exception, not a subtype. A wrong
            // password, an unknown user and a password with an extra ';' are each refused, while
            // bob/secret gets the one row of SELECT 1.
            Assert.Throws<Exception>(() => Execute("SELECT 1", Props("DataSourceInfo", "secured", "UserName", "alice", "Password", "wrong")));
            Assert.Throws<Exception>(() => Execute("SELECT 1", Props("DataSourceInfo", "secured", "UserName", "eve", "Password", "secret")));
            Assert.Throws<Exception>(() => Execute("SELECT 1", Props("DataSourceInfo", "secured", "UserName", "alice", "Password", "secret;")));
            Assert.Equal(1, Execute("SELECT 1", Props("DataSourceInfo", "secured", "UserName", "bob", "Password", "secret")).Rows.Count);
            // An unknown DataSourceInfo raises an ArgumentException instead.
            Assert.Throws<ArgumentException>(() => Execute("SELECT 1", Props("DataSourceInfo", "nowhere")));
        }

        [Fact]
        public void RowsetAndRestrictionsReadBackWhatTheyWrite()
        {
            DataTable table = new DataTable();
            table.Columns.Add("name", typeof(string));
            table.Columns.Add("count", typeof(int));
            table.Columns.Add("odd name", typeof(double));
            // 5000000000 is beyond Int32's range, so this column checks that long values are not
            // narrowed on the way back.
            table.Columns.Add("big", typeof(long));
            table.Columns.Add("when", typeof(DateTime));
            DateTime when = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Local);
            table.Rows.Add("a", 1, 1.5, 5000000000L, when);
            // The second row sets an empty string in one column and DBNull in every other, and the
            // two must read back as different values.
            table.Rows.Add("", DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value);
            DataTable back = RoundTrip(new Rowset(table)).DataTable;
            Assert.Equal(new[] { typeof(string), typeof(int), typeof(double), typeof(long), typeof(DateTime) }, back.Columns.Cast<DataColumn>().Select(c => c.DataType));
            Assert.Equal(new object[] { "a", 1, 1.5, 5000000000L, when }, back.Rows[0].ItemArray);
            Assert.Equal(new object[] { "", DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value }, back.Rows[1].ItemArray);
            // A Rowset with no table, and one whose root is in the empty namespace, both read back
            // with a null DataTable.
            Assert.Null(RoundTrip(new Rowset()).DataTable);
            Assert.Null(Read<Rowset>("<Rowset xmlns='urn:schemas-microsoft-com:xml-analysis'><root xmlns='urn:schemas-microsoft-com:xml-analysis:empty'/></Rowset>").DataTable);

            Restrictions restrictions = Restrict("TABLE_NAME", "orders");
            restrictions["TABLE_TYPE"].AddRange(new[] { "TABLE", "VIEW" });
            Restrictions read = RoundTrip(restrictions);
            Assert.Equal(new[] { "orders" }, read["TABLE_NAME"].Cast<string>());
            Assert.Equal(new[] { "TABLE", "VIEW" }, read["TABLE_TYPE"].Cast<string>());

            // Contains and Remove take the value list, not the name, and removing the list also
            // drops its key.
            Assert.True(read.Contains(read["TABLE_TYPE"]));
            read.Remove(read["TABLE_TYPE"]);
            Assert.Equal(new[] { "TABLE_NAME" }, read.Keys.Cast<string>());

            Assert.Empty(Read<Restrictions>("<Restrictions xmlns='urn:schemas-microsoft-com:xml-analysis'><RestrictionList/></Restrictions>").Keys);
            // An empty element such as <TABLE_SCHEMA/> reads as one empty-string value rather than
            // as no value.
            read = Read<Restrictions>("<Restrictions xmlns='urn:schemas-microsoft-com:xml-analysis'><RestrictionList><TABLE_SCHEMA/><TABLE_NAME>orders</TABLE_NAME></RestrictionList></Restrictions>");
            Assert.Equal(new[] { "" }, read["TABLE_SCHEMA"].Cast<string>());
            Assert.Equal(new[] { "orders" }, read["TABLE_NAME"].Cast<string>());
        }

        private static XmlSerializer Serializer<T>()
        {
            // The root element is named after the type and placed in the XMLA namespace, which
            // matches the hand-written XML passed to Read.
            return new XmlSerializer(typeof(T), new XmlRootAttribute(typeof(T).Name) { Namespace = "urn:schemas-microsoft-com:xml-analysis" });
        }

        private static T Read<T>(string xml)
        {
            return (T)Serializer<T>().Deserialize(new StringReader(xml));
        }

        private static T RoundTrip<T>(T value)
        {
            // Serializes to a string and parses it back, so the assertions see only what survives
            // the XML form.
            StringWriter writer = new StringWriter();
            Serializer<T>().Serialize(writer, value);
            return Read<T>(writer.ToString());
        }
    }
}
