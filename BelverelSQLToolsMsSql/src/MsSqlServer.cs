/*
 * Reads SQL Server's catalogue through OLE DB into the generic model. Databases are listed from
 * sysdatabases in master and cached until Refresh. MsSqlDatabase and MsSqlTable call the internal
 * helpers on first use of their tables and columns, and each helper opens its own connection to
 * the named database through GetDataTable, runs one query and closes it. The type list is fixed
 * rather than queried, and Supports claims no feature.
 */
using Belverel.SQLTools.Common;
using System;
using System.Data;
using System.Data.OleDb;

namespace Belverel.SQLTools.MsSql
{
    /// <summary>
    /// SQL Server: its databases, and the catalogue queries behind user tables and their columns.
    /// </summary>
    public class MsSqlServer : SqlServer
    {
        public override SqlDatabaseCollection Databases
        {
            get
            {
                if (_databases == null)
                {
                    _databases = new SqlDatabaseCollection();
                    // master, tempdb, model and msdb have the ids 1 to 4.
                    foreach (DataRow row in GetDataTable(Connection, "master", "select dbid, name from sysdatabases").Rows)
                    {
                        var id = Convert.ToInt32(row[0]);
                        // Example: msdb with id 4 is marked as a system object; a user database
                        // with id 5 is not.
                        _databases.Add(new MsSqlDatabase(Connection, id, (string)row[1]) { SystemObject = id <= 4 });
                    }
                    _databases.Sort(new SqlObjectSorter());
                }
                return _databases;
            }
            set => _databases = value;
        }

        public override SqlObjectCollection Logins
        {
            get => _logins ?? (_logins = new SqlObjectCollection());
            set => _logins = value;
        }

        public override SqlObjectCollection Logs
        {
            get => _logs ?? (_logs = new SqlObjectCollection());
            set => _logs = value;
        }

        public MsSqlServer(SqlServerConnection connection) : base(connection)
        {
        }

        public override bool Supports(ClientSupports supports)
        {
            // Every ClientSupports value gives false.
            return false;
        }

        public override void Refresh()
        {
            // Databases reload from the server on the next read; database objects already handed
            // out keep their own caches.
            _databases = null;
            base.Refresh();
        }

        internal static SqlObjectCollection GetSqlUserTables(SqlDatabase database)
        {
            var tables = new SqlObjectCollection();
            // Only rows with xtype 'U' are read; user_name(uid) gives the owner name the table is
            // created with.
            foreach (DataRow row in GetDataTable(database.Connection, database.Name, "select id, user_name(uid), name from sysobjects where xtype = 'U'").Rows)
                tables.Add(new MsSqlTable(database, Convert.ToInt32(row[0]), (string)row[1], (string)row[2]));
            tables.Sort(new SqlObjectSorter());
            return tables;
        }

        internal static SqlObjectCollection GetSqlTableColumns(SqlTable table)
        {
            var cols = new SqlObjectCollection();
            // The ? placeholder is positional in OLE DB and is filled by table.Id through
            // GetDataTable.
            var schema = GetDataTable(table.Database.Connection, table.Database.Name,
                "select c.colid, c.name, t.name, c.isnullable, c.length, c.xprec, c.xscale, columnproperty(c.id, c.name, 'IsIdentity'), c.isrowguidcol " +
                "from syscolumns c join systypes t on t.xusertype = c.xusertype where c.id = ?", table.Id);
            foreach (DataRow row in schema.Rows)
            {
                // Identity is true only when columnproperty returns 1; the length is the byte
                // length stored in syscolumns.
                var col = table.CreateNewColumn(table.Database, Convert.ToInt32(row[0]), (string)row[1], (string)row[2], Convert.ToInt32(row[3]), Convert.ToInt32(row[4]), Convert.ToInt32(row[7]) == 1);
                // xprec and xscale are copied onto every column, not only decimal and numeric
                // ones.
                col.Precision = Convert.ToInt32(row[5]);
                col.Scale = Convert.ToInt32(row[6]);
                col.IsGuidColumn = Convert.ToBoolean(row[8]);
                cols.Add(col);
            }
            cols.Sort(new SqlObjectIdSorter());
            return cols;
        }

        /// <summary>
        /// SQL Server's own types, by the names Import and Map use; those written with a length
        /// are Variable, decimal and numeric take a precision and scale.
        /// </summary>
        internal static SqlObjectCollection GetSqlDatabaseTypes(SqlDatabase database)
        {
            var types = new SqlObjectCollection();
            // A fixed list of 26 names, not read from the server, so every database gets the same
            // types.
            foreach (var name in new[] { "bigint", "bit", "datetime", "decimal", "float", "image", "int", "money", "ntext", "numeric", "real",
                "smalldatetime", "smallint", "smallmoney", "sql_variant", "text", "timestamp", "tinyint", "uniqueidentifier", "xml" })
                types.Add(new MsSqlType(database, name, false));
            foreach (var name in new[] { "binary", "char", "nchar", "nvarchar", "varbinary", "varchar" })
                types.Add(new MsSqlType(database, name, true));
            types.Sort(new SqlObjectSorter());
            return types;
        }

        private static DataTable GetDataTable(SqlServerConnection connection, string databaseName, string query, params object[] values)
        {
            // GetConnection opens the connection, so Fill leaves it open and the using block
            // closes it; a failed open throws from here with Connected set to false.
            using (var conn = (OleDbConnection)connection.GetConnection(databaseName))
            using (var cmd = new OleDbCommand(query, conn))
            using (var adapter = new OleDbDataAdapter(cmd))
            {
                // Each value is added under the name "?" in order, matching the placeholders by
                // position.
                foreach (var value in values)
                    cmd.Parameters.AddWithValue("?", value);
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }
    }
}
