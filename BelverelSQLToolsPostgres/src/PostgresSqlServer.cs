/*
 * Reads PostgreSQL's catalogues through Npgsql into the generic model. Databases come from
 * pg_database over a connection with no database named, and are cached until Refresh. Each
 * internal helper takes a database, and sometimes a table, opens a connection to that database in
 * GetDataTable, runs one query with named parameters, and turns the rows into tables, views,
 * functions, columns, indexes or types. Identifiers are escaped with double quotes, and Supports
 * claims four features.
 */
using Belverel.SQLTools.Common;
using Npgsql;
using System.Data;

namespace Belverel.SQLTools.Postgres
{
    /// <summary>
    /// PostgreSQL server: its databases, and the catalogue queries behind tables, columns,
    /// indexes and types.
    /// </summary>
    public class PostgresSqlServer : SqlServer
    {
        public override SqlDatabaseCollection Databases
        {
            get
            {
                if (_databases == null)
                {
                    _databases = new SqlDatabaseCollection();
                    // Template databases, such as template0 and template1, are left out.
                    foreach (DataRow row in GetDataTable(Connection, null, "select oid::int, datname from pg_database where not datistemplate").Rows)
                        _databases.Add(new PostgresSqlDatabase(Connection, (int)row[0], (string)row[1]));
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

        public PostgresSqlServer(SqlServerConnection connection) : base(connection)
        {
            _escapeOpen = "\"";
            _escapeClosed = "\"";
        }

        public override bool Supports(ClientSupports supports)
        {
            // Only these four give true; every other ClientSupports value falls through to false.
            switch (supports)
            {
                case ClientSupports.CreateDatabase:
                case ClientSupports.SchemasSupported:
                case ClientSupports.TruncateTable:
                case ClientSupports.CreateTableStatement:
                    return true;
            }
            return false;
        }

        public override void Refresh()
        {
            _databases = null;
            base.Refresh();
        }

        internal static SqlObjectCollection GetSqlObjects(SqlDatabase database)
        {
            var objs = new SqlObjectCollection();
            // UNION ALL keeps every row, so a table and a function with the same name both appear.
            var schema = GetDataTable(database.Connection, database.Name,
                "select table_schema, table_name, table_type from information_schema.tables union all " +
                "select routine_schema, routine_name, 'FUNCTION' from information_schema.routines");
            foreach (DataRow row in schema.Rows)
            {
                var owner = (string)row[0];
                var name = (string)row[1];
                // Objects in pg_catalog and information_schema count as system: their base tables
                // become SystemTable, their functions are skipped, and their views are added like
                // any other.
                var system = owner == "pg_catalog" || owner == "information_schema";
                // Table types other than BASE TABLE and VIEW, such as FOREIGN or LOCAL TEMPORARY,
                // match no case and are dropped.
                switch ((string)row[2])
                {
                    case "BASE TABLE":
                        objs.Add(new PostgresSqlTable(database, owner, name, system ? SqlObject.SqlObjectType.SystemTable : SqlObject.SqlObjectType.UserTable));
                        break;
                    case "VIEW":
                        objs.Add(new PostgresSqlView(database, owner, name, SqlObject.SqlObjectType.View));
                        break;
                    case "FUNCTION":
                        if (!system)
                            objs.Add(new SqlOwnerObject(database, -1, owner, name, SqlObject.SqlObjectType.Function));
                        break;
                }
            }
            objs.Sort(new SqlObjectSorter());
            return objs;
        }

        internal static SqlObjectCollection GetSqlTableColumns(SqlDatabase database, SqlTable table)
        {
            var cols = new SqlObjectCollection();
            // The exists subquery marks a column as a primary key when a PRIMARY KEY constraint of
            // the same schema and table lists it in key_column_usage. The length is 0 for types
            // without a character length.
            var schema = GetDataTable(database.Connection, database.Name,
                "select c.ordinal_position, c.column_name, c.data_type, c.is_nullable, coalesce(c.character_maximum_length, 0), c.column_default, " +
                "exists (select 1 from information_schema.table_constraints t join information_schema.key_column_usage k " +
                "on k.constraint_name = t.constraint_name and k.table_schema = t.table_schema " +
                "where t.constraint_type = 'PRIMARY KEY' and t.table_schema = c.table_schema and t.table_name = c.table_name and k.column_name = c.column_name) " +
                "from information_schema.columns c where c.table_schema = @owner and c.table_name = @name",
                new NpgsqlParameter("owner", table.Owner), new NpgsqlParameter("name", table.Name));
            foreach (DataRow row in schema.Rows)
            {
                var columnDefault = DbHelper.GetValue(row, "column_default", string.Empty);
                // Nullable is 1 only for is_nullable YES. A default starting with nextval( marks
                // the column as identity, as with a serial column whose default is
                // nextval('orders_id_seq'::regclass).
                var col = table.CreateNewColumn(database, (int)row[0], (string)row[1], (string)row[2], (string)row[3] == "YES" ? 1 : 0, (int)row[4], columnDefault.StartsWith("nextval("));
                col.PrimaryKey = (bool)row[6];
                if (columnDefault.Length > 0)
                    col.Default = new SqlDefault(database, -1, string.Empty, columnDefault);
                cols.Add(col);
            }
            cols.Sort(new SqlObjectIdSorter());
            return cols;
        }

        internal static SqlObjectCollection GetSqlTableIndexes(SqlDatabase database, SqlTable table)
        {
            var indexes = new SqlObjectCollection();
            // The left join finds the primary key or unique constraint, if any, that owns each
            // index. quote_ident builds a schema.index name that casts to regclass even when the
            // names need quotes, and coalesce turns a plain index's missing contype into an empty
            // string.
            var schema = GetDataTable(database.Connection, database.Name,
                "select i.indexname, i.indexdef, coalesce(c.contype::text, '') from pg_indexes i left join pg_constraint c " +
                "on c.conindid = (quote_ident(i.schemaname) || '.' || quote_ident(i.indexname))::regclass and c.contype in ('p', 'u') " +
                "where i.schemaname = @owner and i.tablename = @name",
                new NpgsqlParameter("owner", table.Owner), new NpgsqlParameter("name", table.Name));
            foreach (DataRow row in schema.Rows)
            {
                // A primary key or unique constraint is scripted as a constraint, any other index
                // as CREATE INDEX (KEY).
                var constraint = (string)row[2];
                // Reading table.Columns here loads the columns first if they are not cached.
                // Example: contype p gives PrimaryKey true and KeyType Index, u gives PrimaryKey
                // false and KeyType Index, and an empty contype gives KeyType KEY.
                indexes.Add(new PostgresSqlIndex(table, table.Columns, (string)row[0], (string)row[1], null)
                {
                    PrimaryKey = constraint == "p",
                    KeyType = constraint.Length == 0 ? SqlIndex.SqlKeyType.KEY : SqlIndex.SqlKeyType.Index,
                });
            }
            return indexes;
        }

        internal static SqlObjectCollection GetSqlDatabaseTypes(SqlDatabase database)
        {
            // The query keeps base, domain, enum and range types (typtype b, d, e, r) but not
            // arrays (typcategory A), and its UNION drops names found in both halves, so each name
            // appears once.
            var types = new SqlObjectCollection();
            // The database's own types by the names information_schema gives its columns, and the
            // names it gives columns of other kinds (ARRAY, USER-DEFINED).
            foreach (DataRow row in GetDataTable(database.Connection, database.Name,
                "select format_type(oid, null) from pg_type where typtype in ('b', 'd', 'e', 'r') and typcategory <> 'A' " +
                "union select data_type from information_schema.columns").Rows)
            {
                var name = (string)row[0];
                // Variable is true for names beginning with character, such as character varying,
                // and for bit varying; bit, integer and text are not variable.
                types.Add(new PostgresSqlType(database, name, 0, name.StartsWith("character") || name == "bit varying", true));
            }
            // Unlike the other helpers, this result is not sorted.
            return types;
        }

        private static DataTable GetDataTable(SqlServerConnection connection, string databaseName, string query, params NpgsqlParameter[] parameters)
        {
            // A null database name opens connection.GetConnection(), which the Databases getter
            // uses to list databases before any is chosen.
            using (var conn = (NpgsqlConnection)(databaseName == null ? connection.GetConnection() : connection.GetConnection(databaseName)))
            using (var cmd = new NpgsqlCommand(query, conn))
            using (var adapter = new NpgsqlDataAdapter(cmd))
            {
                // Parameters are matched to @owner and @name by name, not by position.
                cmd.Parameters.AddRange(parameters);
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }
    }
}
