/*
 * Serves XMLA requests from one ODBC connection that the constructor opens and all later calls
 * share under a lock on that connection object. The constructor completes the connect string with
 * login data, connects, and registers each discover handler under its request type together with
 * the restriction names it reads. OnExecute runs a statement that starts with "*" through the
 * matching handler and runs any other statement as SQL. Each schema handler reads its
 * restrictions, opens a cursor on an ODBC catalog call, fetches into a DataTable and renames the
 * leading columns to the schema rowset names. When the driver reports ACCESS as its DBMS, handlers
 * do not default the catalog and they blank the catalog values they return.
 */
using System;
using System.Data;
using static ZalnoNo.XmlaProvider.ODBC.ODBC32;

namespace ZalnoNo.XmlaProvider
{
    /// <summary>
    /// XmlaSink implemented using the ODBC platform.
    /// </summary>
    sealed class Odbc32XmlaSink : XmlaSink
    {
        #region DBSchema_Literals restrictions

        private static readonly string[] colDbInfoLiterals = new string[] {
        };

        #endregion

        #region DBSchema_Catalogs restrictions

        /// <summary>
        /// DBSCHEMA_CATALOGS is registered with this empty list, so it declares no restriction
        /// names.
        /// </summary>
        private static readonly string[] colCatalogs = new string[] {
        };

        #endregion
        
        #region DBSchema_Columns restrictions

        /// <summary>
        /// The order matters: each index both picks the restriction read by OnDBSchema_Columns and
        /// names the result column at that same position.
        /// </summary>
        private static readonly string[] colColumns = new string[] {
            "TABLE_CATALOG",
            "TABLE_SCHEMA",
            "TABLE_NAME",
            "COLUMN_NAME"
            };

        #endregion

        #region DBSchema_Foreign_Keys restrictions and columns

        /// <summary>
        /// The first three entries describe the primary-key table and the last three the
        /// foreign-key table. In the result, entries 0–2 name columns 0–2 and entries 3–5 name
        /// columns 4–6; key column names sit at 3 and 7.
        /// </summary>
        private static readonly string[] colForeign_Keys = new string[] {
            "PK_TABLE_CATALOG",
            "PK_TABLE_SCHEMA",
            "PK_TABLE_NAME",
            "FK_TABLE_CATALOG",
            "FK_TABLE_SCHEMA",
            "FK_TABLE_NAME"
            };

        #endregion

        #region DBSchema_Primary_Keys restrictions and columns

        private static readonly string[] colPrimary_Keys = new string[] {
            "TABLE_CATALOG",
            "TABLE_SCHEMA",
            "TABLE_NAME"
            };

        #endregion

        #region DBSchema_Tables restrictions and columns

        private static readonly string[] colTables = new string[] {
            "TABLE_CATALOG",
            "TABLE_SCHEMA",
            "TABLE_NAME",
            "TABLE_TYPE"
            };

        #endregion

        /// <summary>
        /// Shared by every handler and used as the lock object; set to null by Dispose.
        /// </summary>
        private Connection _dbConnection;
        /// <summary>
        /// Copied from the configuration and applied only to cursors for SQL statements in
        /// OnExecute, not to schema rowsets.
        /// </summary>
        private int _maxRows;
        /// <summary>
        /// Set only when GetDBMS returns exactly "ACCESS". It stops handlers from defaulting the
        /// catalog and makes them blank the catalog columns, and it turns DBSCHEMA_CATALOGS into a
        /// handler that returns nothing.
        /// </summary>
        private bool _catalogHack;

        public Odbc32XmlaSink(DataSource config, string userName, string password)
        {
            string connString = config.ConnectString;
            
            // UID is appended only when the configured connect string lacks one, so a UID written
            // into the configuration always wins over the client's login name. Values are quoted
            // as ODBC quotes them: in braces, with any closing brace doubled.
            if (config.StuffUID == true && connString.Contains(";UID=")==false)
            {
                // Example: user name a}b appends ;UID={a}}b}.
                connString += String.Format(";UID={{{0}}}", userName.Replace("}", "}}"));
            }
            
            if (config.StuffPWD == true && connString.Contains(";PWD=")==false)
            {
                connString += String.Format(";PWD={{{0}}}", password.Replace("}", "}}"));
            }
            
            _maxRows = config.MaxRows;
            _dbConnection = new Connection();
            // The connection must be open before GetDBMS can query the driver further down.
            _dbConnection.Connect(connString);

            // No restriction list is passed, so this request type declares no restriction names.
            this.RegisterDiscoverMethod("DEBUG_PROPERTIES", new DiscoverMethod(this.OnDebug_Properties));
            this.RegisterDiscoverMethod("DBSCHEMA_CATALOGS", new DiscoverMethod(this.OnDBSchema_Catalogs), colCatalogs);
            this.RegisterDiscoverMethod("DBSCHEMA_COLUMNS", new DiscoverMethod(this.OnDBSchema_Columns), colColumns);
            this.RegisterDiscoverMethod("DBSCHEMA_FOREIGN_KEYS", new DiscoverMethod(this.OnDBSchema_Foreign_Keys), colForeign_Keys);
            this.RegisterDiscoverMethod("DBSCHEMA_PRIMARY_KEYS", new DiscoverMethod(this.OnDBSchema_Primary_Keys), colPrimary_Keys);
            this.RegisterDiscoverMethod("DBSCHEMA_TABLES", new DiscoverMethod(this.OnDBSchema_Tables), colTables);

            string dbms = _dbConnection.GetDBMS();
            if (dbms == "ACCESS")
                _catalogHack = true;
        }

        /// <summary>
        /// Disconnect runs only on an explicit dispose, but the field is nulled in both cases, so a
        /// second call does nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_dbConnection != null)
            {
                if (disposing)
                    _dbConnection.Disconnect();
                _dbConnection = null;
            }
        }

        protected override void OnExecute(object sender, ExecuteEventArgs e)
        {
            // A statement such as "*DBSCHEMA_TABLES" uses "DBSCHEMA_TABLES" as the key. If no
            // handler is registered under it, the method returns with no result, because the SQL
            // branch is an else.
            if (e.Statement.StartsWith("*"))
            {
                string key = e.Statement.Substring(1);
                if ( DiscoverRegistrations.ContainsKey(key) )
                {
                    DiscoverRegistration dr = DiscoverRegistrations[key];
                    if (dr != null)
                    {
                        // The handler gets the request's properties but no restrictions, so a
                        // starred statement cannot filter.
                        DiscoverEventArgs args = new DiscoverEventArgs(dr.RequestType, e.Properties, null);
                        dr.Discover(this, args);
                        e.Rowset = args.Rowset;
                        return;
                    }
                }
            }
            else if (_dbConnection != null)
            {
                // Like the discover handlers, this SQL path locks the connection.
                lock (_dbConnection)
                {
                    Cursor cursor = _dbConnection.CreateCursor();
                    try
                    {
                        cursor.OpenSQL(e.Statement);
                        // The row limit is set after opening and before fetching. If open or fetch
                        // throws, the finally block still disposes the cursor and the exception
                        // propagates.
                        cursor.MaxRows = _maxRows;
                        e.DataTable = cursor.Fetch();
                    }
                    finally
                    {
                        cursor.Dispose();
                    }
                }
            }
            
        }

        /// <summary>
        /// Echoes the request properties as a two-column table, one row per key in AllKeys.
        /// </summary>
        private void OnDebug_Properties(object sender, DiscoverEventArgs e)
        {
            System.Data.DataTable dt = new System.Data.DataTable();
            System.Data.DataColumn cn = dt.Columns.Add("PROPERTY");
            System.Data.DataColumn cv = dt.Columns.Add("VALUE");
            System.Data.DataRow row;
            foreach (string p in e.Properties.AllKeys)
            {
                row = dt.NewRow();
                row[cn] = p;
                row[cv] = e.Properties[p];
                dt.Rows.Add(row);
            }
            e.DataTable = dt;
        }

        protected override void OnDiscoverLiterals(object sender, DiscoverEventArgs e)
        {
            lock(_dbConnection)
            {
                e.DataTable = _dbConnection.GetLiteralsDataTable();
            }
        }

        private void OnDBSchema_Catalogs(object sender, DiscoverEventArgs e)
        {
            // For ACCESS the method returns without setting e.DataTable.
            if (_catalogHack) return;
            Cursor cursor;
            lock (_dbConnection)
            {
                cursor = _dbConnection.CreateCursor();
                cursor.OpenCatalogs();
                e.DataTable = cursor.Fetch();
                cursor.Dispose();
            }
            // Columns are removed from the highest index down so earlier indices stay valid. Since
            // Columns[1] is used afterwards, the fetch has at least five columns; with exactly
            // five, original columns 0 and 4 remain and become CATALOG_NAME and DESCRIPTION.
            e.DataTable.Columns.RemoveAt(3);
            e.DataTable.Columns.RemoveAt(2);
            e.DataTable.Columns.RemoveAt(1);
            e.DataTable.Columns[0].ColumnName = "CATALOG_NAME";
            e.DataTable.Columns[1].ColumnName = "DESCRIPTION";
        }

        private void OnDBSchema_Columns(object sender, DiscoverEventArgs e)
        {
            string catalog = e.GetStringRestriction(colColumns[0]);
            string schema = e.GetStringRestriction(colColumns[1]);
            string table = e.GetStringRestriction(colColumns[2]);
            string column = e.GetStringRestriction(colColumns[3]);
            // When the client gives no catalog restriction, the session catalog from the request
            // properties is used instead, except for ACCESS.
            if (catalog == null && e.Properties != null && !_catalogHack)
                catalog = e.Properties.Catalog;
            Cursor cursor;
            lock (_dbConnection)
            {
                cursor = _dbConnection.CreateCursor();
                cursor.OpenColumns(catalog, schema, table, column);
                e.DataTable = cursor.Fetch();
                cursor.Dispose();
            }
            
            if (_catalogHack)
            {
                foreach (System.Data.DataRow row in e.DataTable.Rows)
                    row[0] = string.Empty;
            }

            // Only the first four driver columns are renamed; the rest keep the names the driver
            // returned.
            for (int i = 0; i < 4; i++)
                e.DataTable.Columns[i].ColumnName = colColumns[i];
        }

        private void OnDBSchema_Foreign_Keys(object sender, DiscoverEventArgs e)
        {
            string pkCatalog = e.GetStringRestriction(colForeign_Keys[0]);
            string pkSchema = e.GetStringRestriction(colForeign_Keys[1]);
            string pkTable = e.GetStringRestriction(colForeign_Keys[2]);
            string fkCatalog = e.GetStringRestriction(colForeign_Keys[3]);
            string fkSchema = e.GetStringRestriction(colForeign_Keys[4]);
            string fkTable = e.GetStringRestriction(colForeign_Keys[5]);

            // Only the primary-key catalog falls back to the session catalog; the foreign-key
            // catalog stays as restricted.
            if (pkCatalog == null && e.Properties != null && !_catalogHack)
                pkCatalog = e.Properties.Catalog;

            Cursor cursor = null;
            try
            {
                lock (_dbConnection)
                {
                    cursor = _dbConnection.CreateCursor();
                    // With a primary-key table name, one ODBC call suffices. Without one, every
                    // object of type TABLE in the given catalog and schema is listed first, then
                    // queried one by one, and each result is appended to the same DataTable.
                    if (pkTable != null)
                    {
                        cursor.OpenForeignKeys(pkCatalog, pkSchema, pkTable, fkCatalog, fkSchema, fkTable);
                        e.DataTable = cursor.Fetch();
                    }
                    else
                    {
                        cursor.OpenTables(pkCatalog, pkSchema, null, "TABLE");
                        DataTable tables = cursor.Fetch();
                        e.DataTable = new System.Data.DataTable();
                        foreach (System.Data.DataRow row in tables.Rows)
                        {
                            // DBNull catalog or schema values become null before the next call;
                            // the table name in column 2 is cast directly.
                            pkCatalog = (row[0] == System.DBNull.Value ? null : (string)row[0]);
                            pkSchema = (row[1] == System.DBNull.Value ? null : (string)row[1]);
                            // The table list was fully fetched into memory, so reopening the same
                            // cursor for each table does not disturb the loop.
                            cursor.OpenForeignKeys(pkCatalog, pkSchema, (string)row[2], fkCatalog, fkSchema, fkTable);
                            cursor.Fetch(e.DataTable);
                        }
                    }
                    cursor.Dispose();
                }
            }
            catch(ODBCException)
            {
                // On an ODBC error the cursor is disposed under the lock, the result is set to
                // null, and the renaming below is skipped.
                if (cursor != null)
                    lock (_dbConnection)
                        cursor.Dispose();
                e.DataTable = null;
                return;
            }

            if (_catalogHack)
            {
                // Columns 0 and 4 hold the primary-key and foreign-key catalogs, per the renaming
                // below.
                foreach (System.Data.DataRow row in e.DataTable.Rows)
                    row[0] = row[4] = string.Empty;
            }

            // Nine columns are renamed, so the fetched table must have at least nine.
            e.DataTable.Columns[0].ColumnName = colForeign_Keys[0];
            e.DataTable.Columns[1].ColumnName = colForeign_Keys[1];
            e.DataTable.Columns[2].ColumnName = colForeign_Keys[2];
            e.DataTable.Columns[3].ColumnName = "PK_COLUMN_NAME";
            e.DataTable.Columns[4].ColumnName = colForeign_Keys[3];
            e.DataTable.Columns[5].ColumnName = colForeign_Keys[4];
            e.DataTable.Columns[6].ColumnName = colForeign_Keys[5];
            e.DataTable.Columns[7].ColumnName = "FK_COLUMN_NAME";
            e.DataTable.Columns[8].ColumnName = "ORDINAL";
        }
        
        private void OnDBSchema_Primary_Keys(object sender, DiscoverEventArgs e)
        {
            string catalog = e.GetStringRestriction(colPrimary_Keys[0]);
            string schema = e.GetStringRestriction(colPrimary_Keys[1]);
            string table = e.GetStringRestriction(colPrimary_Keys[2]);

            if (catalog == null && e.Properties != null && !_catalogHack)
                catalog = e.Properties.Catalog;

            Cursor cursor = null;
            try
            {
                lock (_dbConnection)
                {
                    cursor = _dbConnection.CreateCursor();
                    // Same two paths as the foreign-key handler: a direct call when a table is
                    // named, otherwise one call per listed table, with rows appended to a single
                    // DataTable.
                    if (table != null)
                    {
                        cursor.OpenPrimaryKeys(catalog, schema, table);
                        e.DataTable = cursor.Fetch();
                    }
                    else
                    {
                        cursor.OpenTables(catalog, schema, null, "TABLE");
                        DataTable tables = cursor.Fetch();
                        e.DataTable = new System.Data.DataTable();
                        foreach (System.Data.DataRow row in tables.Rows)
                        {
                            catalog = (row[0] == System.DBNull.Value ? null : (string)row[0]);
                            schema = (row[1] == System.DBNull.Value ? null : (string)row[1]);
                            cursor.OpenPrimaryKeys(catalog, schema, (string)row[2]);
                            cursor.Fetch(e.DataTable);
                        }
                    }
                    cursor.Dispose();
                }
            }
            catch (ODBCException)
            {
                if (cursor != null)
                    lock (_dbConnection)
                        cursor.Dispose();
                e.DataTable = null;
                return;
            }
            
            if (_catalogHack)
            {
                foreach (System.Data.DataRow row in e.DataTable.Rows)
                    row[0] = string.Empty;
            }

            // Columns 0–2 get the restriction names and column 4 becomes ORDINAL; column 3 keeps
            // the driver's name.
            for (int i=0;i<3;i++)
                e.DataTable.Columns[i].ColumnName = colPrimary_Keys[i];
            e.DataTable.Columns[4].ColumnName = "ORDINAL";
            
        }

        private void OnDBSchema_Tables(object sender, DiscoverEventArgs e)
        {
            string catalog = e.GetStringRestriction(colTables[0]);
            string schema = e.GetStringRestriction(colTables[1]);
            string table = e.GetStringRestriction(colTables[2]);
            string type = e.GetStringRestriction(colTables[3]);

            // The type restriction goes to OpenTables as given, whereas the key handlers hard-code
            // "TABLE".
            if (catalog == null && e.Properties != null && !_catalogHack)
                catalog = e.Properties.Catalog;
            Cursor cursor;
            lock (_dbConnection)
            {
                cursor = _dbConnection.CreateCursor();
                cursor.OpenTables(catalog, schema, table, type);
                e.DataTable = cursor.Fetch();
                cursor.Dispose();
            }
            
            if (_catalogHack)
            {
                foreach (System.Data.DataRow row in e.DataTable.Rows)
                    row[0] = string.Empty;
            }
            
            for (int i=0;i<4;i++)
                e.DataTable.Columns[i].ColumnName = colTables[i];

        }
    }
}
