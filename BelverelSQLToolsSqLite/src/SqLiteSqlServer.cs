using Belverel.SQLTools.Common;
using System;
using System.Data;
using System.Data.SQLite;

namespace Belverel.SQLTools.SqLite
{
    /// <summary>
    /// SQLite SqlServer
    /// </summary>
    public class SqLiteSqlServer : SqlServer
    {
        public override SqlDatabaseCollection Databases
        {
            get
            {
                // The list is loaded on first read only when base.IsLicensed holds; otherwise the
                // getter returns the current field, which is null until the setter or a licensed
                // read fills it.
                if (base.IsLicensed && _databases == null)
                {
                    _databases = GetSqlDatabases(Connection);
                }
                return _databases;
            }
            set
            {
                _databases = value;
            }
        }

        public override SqlObjectCollection Logins
        {
            get
            {
                // Logins and Logs are never queried from the database here; each starts as an
                // empty collection created on first read.
                if (_logins == null) _logins = new SqlObjectCollection();
                return _logins;
            }
            set
            {
                _logins = value;
            }
        }

        public override SqlObjectCollection Logs
        {
            get
            {
                if (_logs == null) _logs = new SqlObjectCollection();
                return _logs;
            }
            set
            {
                _logs = value;
            }
        }

        /// <summary>
        /// Construct the SQLite SQL Server
        /// </summary>
        /// <param name="connection">The Server Connection</param>
        public SqLiteSqlServer(SqlServerConnection connection)
            : base(connection)
        {
            // Square brackets are the identifier quotes for this server object, unlike the
            // backticks of SqLiteSqlClientDataSet; SQLite accepts both.
            _escapeOpen = "[";
            _escapeClosed = "]";
        }

        /// <summary>
        /// Supports
        /// </summary>
        /// <param name="supports"></param>
        /// <returns></returns>
        public override bool Supports(ClientSupports supports)
        {
            // Features not named in the switch, including any ClientSupports value added later,
            // fall through to the final false.
            switch (supports)
            {
                case ClientSupports.Backup:
                case ClientSupports.CreateDatabase:
                case ClientSupports.DefaultConstraints:
                case ClientSupports.SpHelpIndex:
                case ClientSupports.SpHelpText:
                case ClientSupports.HelpDatabase:
                case ClientSupports.ExtendedProperties:
                case ClientSupports.CreateColumnSupported:
                case ClientSupports.CreateTableStatement:
                    return true;
                case ClientSupports.HelpIndex:
                    return false;
                case ClientSupports.SpHelpConstraint:
                    return false;
                case ClientSupports.ConnectionUserInstance:
                    return false;
                case ClientSupports.CreateDatabaseStatement:
                    return false;
                case ClientSupports.SqlCmdExec:
                    return false;
                case ClientSupports.SchemasSupported:
                    return false;
                case ClientSupports.TargetedTableStatistics:
                    return true;
                case ClientSupports.TruncateTable:
                    return true;
                case ClientSupports.GotoTrigger:
                    return false;
                case ClientSupports.TargetedTableStatisticsUseStatisticsDialog:
                    return false;
                case ClientSupports.AlterTableObjectTargeted:
                    return true;
                case ClientSupports.CreateUserIdentity:
                    return false;
                case ClientSupports.ExtractChangeScript:
                    return false;
                case ClientSupports.ExecuteFullTextIndex:
                    return false;
                case ClientSupports.ExecuteUpdateUsageSupported:
                    return false;
                case ClientSupports.HelpTableObject:
                    return false;
                case ClientSupports.HelpColumns:
                    return false;
                case ClientSupports.HelpColumnsObject:
                    return false;
                case ClientSupports.CreateColumnConstraintsObject:
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Refresh
        /// </summary>
        public override void Refresh()
        {
            // Clearing and nulling the fields makes the next Databases read run GetSqlDatabases
            // again; Logins is kept as it is.
            if (_databases != null)
            {
                _databases.Clear();
                _databases = null;
            }

            if (_logs != null)
            {
                _logs.Clear();
                _logs = null;
            }

            base.Refresh();
        }

        /// <summary>
        /// Open the Connection and retrieve the list of databases
        /// </summary>
        /// <param name="connection">The Server Connection</param>
        /// <returns></returns>
        internal static SqlDatabaseCollection GetSqlDatabases(SqlServerConnection connection)
        {
            var dbs = new SqlDatabaseCollection();

            using (var sqlConn = (SQLiteConnection)connection.GetConnection())
            {
                using (var cmd = new SQLiteCommand("pragma database_list", sqlConn))
                {
                    using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        dbs.Add(new SqLiteSqlDatabase(connection, DbHelper.GetValue(reader, "name", "main")));
                    }
                }
            }

            dbs.Sort(new SqlObjectSorter());
            return dbs;
        }

        /// <summary>
        /// Get the list of tables and views in the database
        /// </summary>
        /// <param name="database"></param>
        /// <returns></returns>
        internal static SqlObjectCollection GetSqlObjects(SqlDatabase database)
        {
            var objs = new SqlObjectCollection();

            using (var sqlConn = (SQLiteConnection)database.Connection.GetConnection(database.Name))
            {
                // Only sqlite_master rows of type table or view are requested, so the switch sees
                // just those two, and upper-casing makes the match independent of stored case;
                // internal tables listed there, such as sqlite_sequence, come back as ordinary
                // tables.
                using (var cmd = new SQLiteCommand("select * FROM sqlite_master WHERE type IN ('table', 'view')", sqlConn))
                {
                    using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        switch (DbHelper.GetValue(reader,"type", "").ToUpperInvariant())
                        {
                            case "TABLE":
                                objs.Add(new SqLiteSqlTable(database, "", DbHelper.GetValue(reader, "name", ""), SqlObject.SqlObjectType.Table));
                                break;
                            case "VIEW":
                                objs.Add(new SqLiteSqlView(database, -1, "", DbHelper.GetValue(reader, "name", ""), SqlObject.SqlObjectType.View));
                                break;
                        }
                    }
                }
            }

            objs.Sort(new SqlObjectSorter());
            return objs;
        }

        /// <summary>
        /// Get the table columns
        /// </summary>
        /// <param name="database"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        internal static SqlObjectCollection GetSqlTableColumns(SqlDatabase database, string tableName)
        {
            var cols = new SqlObjectCollection();
            using (var sqlConn = (SQLiteConnection)database.Connection.GetConnection(database.Name))
            {
                // The restriction array follows the provider's catalog, schema, table, column
                // order, so only the third slot is set and the columns of tableName come back, one
                // DataRow each.
                var schema = sqlConn.GetSchema("Columns", new string[] { null, null, tableName, null });
                foreach (DataRow sRow in schema.Rows)
                {
                    var dataTypeName = DbHelper.GetValue(sRow, "DATA_TYPE", "text");
                    // A declared type missing from database.Types falls back to text, so a column
                    // declared json, for instance, is treated as text.
                    var type = (SqlType)database.Types[dataTypeName];
                    if (type == null)
                        type = (SqlType)database.Types["text"];

                    var allowNull = DbHelper.GetValue(sRow, "IS_NULLABLE", false);
                    var pos = DbHelper.GetValue(sRow, "ORDINAL_POSITION", 0); 
                    var name = DbHelper.GetValue(sRow, "COLUMN_NAME", "UNKNOWN");
                    var length = DbHelper.GetValue(sRow, "CHARACTER_MAXIMUM_LENGTH", 0);
                    var columnDefault = DbHelper.GetValue(sRow, "COLUMN_DEFAULT", string.Empty);
                    var primaryKey = DbHelper.GetValue(sRow, "PRIMARY_KEY", false);
                    var isAutoIncrement = DbHelper.GetValue(sRow, "AUTOINCREMENT", false);

                    var col = new SqLiteSqlColumn(database, pos, name, SqlObject.SqlObjectType.Column, type.Name, allowNull, length, false)
                    {
                        PrimaryKey = primaryKey,
                        Identity = isAutoIncrement,
                    };

                    if (!string.IsNullOrEmpty(columnDefault))
                    {                            
                        // The raw default text passes through ParseDefault with the resolved type
                        // name; an empty default leaves col.Default unset.
                        col.Default = new SqlDefault(database, -1, string.Empty, ParseDefault(columnDefault, type.Name));
                    }

                    // A primary-key column is reported non-nullable whatever IS_NULLABLE said.
                    if (col.PrimaryKey)
                        col.Nullable = false;

                    if (col != null)
                        cols.Add(col);
                }
            }
            cols.Sort(new SqlObjectIdSorter());
            return cols;
        }

        /// <summary>
        /// GetSqlTableIndexes
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        internal static SqlObjectCollection GetSqlTableIndexes(SqlTable table)
        {
            var indexes = new SqlObjectCollection();

            var schema = GetDataTable(table.Database, $"pragma index_list({table.GetQualifiedName(table.Name)})");
            foreach (DataRow sRow in schema.Rows)
            {
                var name = DbHelper.GetValue(sRow, "name", string.Empty);

                if (!string.IsNullOrEmpty(name))
                {
                    var indexInfo = GetDataTable(table.Database, $"pragma index_xinfo({table.GetQualifiedName(name)})");
                    var cols = table.Columns;

                    var keys = new SqlObjectCollection();

                    // Index entries that are not table columns have no name and are skipped
                    foreach (DataRow keyInfo in indexInfo.Rows)
                    {
                        var columnName = DbHelper.GetValue(keyInfo, "name", string.Empty);
                        // desc is read as a boolean flag and maps to Descending when set,
                        // Ascending otherwise.
                        var desc = DbHelper.GetValue(keyInfo, "desc", false);

                        if (!string.IsNullOrEmpty(columnName))
                        {
                            // Key columns are matched to the table's own column objects by name; a
                            // name not found there is dropped, so an index can end up with fewer
                            // keys, or none, and is still added.
                            var col = (SqLiteSqlColumn)cols[columnName];
                            if (col != null)
                            {
                                // The fifth argument is 1 for a nullable column and 0 otherwise,
                                // and type name and length are copied from the table column.
                                keys.Add(new SqLiteSqlKeyColumn(table.Database, 0, columnName, col.DataTypeName, col.Nullable ? 1 : 0, col.Length)
                                {                                    
                                    Sort = desc ? SqlKeyColumn.SortOrder.Descending : SqlKeyColumn.SortOrder.Ascending
                                });
                            }
                        }
                    }

                    indexes.Add(new SqLiteSqlIndex(table, keys, name, string.Empty, null));
                }
            }

            return indexes;
        }

        /// <summary>
        /// GetSqlDatabaseTypes
        /// </summary>
        /// <param name="database"></param>
        /// <returns></returns>
        internal static SqlObjectCollection GetSqlDatabaseTypes(SqlDatabase database)
        {
            // https://www.sqlite.org/datatypes.html
            return new SqlObjectCollection
            {
                new SqLiteSqlType(database, 1, "int", 0, false, true),
                new SqLiteSqlType(database, 2, "integer", 0, false, true),
                new SqLiteSqlType(database, 3, "tinyint", 0, false, true),
                new SqLiteSqlType(database, 4, "smallint", 0, false, true),
                new SqLiteSqlType(database, 5, "mediumint", 0, false, true),
                new SqLiteSqlType(database, 1, "bigint", 0, false, true),
                new SqLiteSqlType(database, 2, "unsigned big int", 0, false, true),
                new SqLiteSqlType(database, 3, "int2", 0, false, true),
                new SqLiteSqlType(database, 4, "int8", 0, false, true),


                new SqLiteSqlType(database, 5, "character", 0, true, true),
                new SqLiteSqlType(database, 1, "varchar", 0, true, true),
                new SqLiteSqlType(database, 2, "varying character", 0, true, true),
                new SqLiteSqlType(database, 3, "nchar", 0, true, true),
                new SqLiteSqlType(database, 4, "native character", 0, true, true),
                new SqLiteSqlType(database, 5, "nvarchar", 0, true, true),
                new SqLiteSqlType(database, 1, "text", 0, false, true),
                new SqLiteSqlType(database, 2, "clob", 0, false, true),

                new SqLiteSqlType(database, 3, "blob", 0, false, true),

                new SqLiteSqlType(database, 4, "real", 0, false, true),

                new SqLiteSqlType(database, 5, "double", 0,  false, true),
                new SqLiteSqlType(database, 5, "double precision", 0,  false, true),

                new SqLiteSqlType(database, 5, "float", 0,  false, true),

                new SqLiteSqlType(database, 5, "numeric", 0,  false, true),
                new SqLiteSqlType(database, 5, "decimal", 0,  false, true),

                new SqLiteSqlType(database, 5, "boolean", 0,  false, true),
                new SqLiteSqlType(database, 5, "date", 0,  false, true),
                new SqLiteSqlType(database, 5, "datetime", 0,  false, true),                
            };
        }

        /// <summary>
        /// GetDataTable
        /// </summary>
        /// <param name="database"></param>
        /// <param name="query"></param>
        /// <returns></returns>
        internal static DataTable GetDataTable(SqlDatabase database, string query)
        {
            // Opens its own connection without a database name and disposes it after Fill, so the
            // returned DataTable stands alone; a query with no rows returns an empty table and
            // callers' loops simply do nothing.
            using (var sqlConn = (SQLiteConnection)database.Connection.GetConnection())
            {
                using (var dataAdapter = new SQLiteDataAdapter(query, sqlConn))
                {
                    var table = new DataTable();
                    dataAdapter.Fill(table);
                    return table;
                }
            }
        }

        /// <summary>
        /// ParseDefault
        /// </summary>
        internal static string ParseDefault(string def, string dataType)
        {
            // Only bit, nvarchar and ntext get special handling; every other type returns the
            // stripped text straight from the default case.
            switch (dataType)
            {
                case "bit":
                    // For bit, No in any case becomes 0 and Yes, checked after the switch, becomes
                    // 1: ='No' strips to No and returns 0, while Maybe comes back unchanged.
                    if (string.Compare(StripDefault(def), "No", true) == 0)
                    {
                        return "0";
                    }
                    break;
                case "nvarchar":
                case "ntext":
                    // String types get their quotes back: 'abc' strips to abc and returns as
                    // 'abc', so the result has one enclosing pair of quotes.
                    return string.Format("'{0}'", StripDefault(def));
                default:
                    return StripDefault(def);
            }

            if (string.Compare(StripDefault(def), "Yes", true) == 0)
            {
                return "1";
            }
            return StripDefault(def);
        }

        internal static string StripDefault(string def)
        {
            // Removes at most one leading =, then one leading and one trailing quote, in that
            // order: ='x' becomes x, 5 stays 5, and a lone quote becomes empty. def must not be
            // null; GetSqlTableColumns checks IsNullOrEmpty before calling ParseDefault.
            if (def.StartsWith("="))
                def = def.Substring(1);
            if (def.StartsWith("'"))
                def = def.Substring(1);
            if (def.EndsWith("'"))
                def = def.Substring(0, def.Length - 1);
            return def;
        }
    }
}
