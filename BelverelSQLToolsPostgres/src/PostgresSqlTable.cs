/*
 * Models a Postgres table. Its columns and indexes are loaded from the server through
 * PostgresSqlServer on first read and then cached, while primary keys, triggers, check constraints
 * and relationships start as empty collections. ScriptCreate and ScriptDrop build CREATE TABLE and
 * DROP TABLE text from the cached columns and the database's type list, passing each result
 * through AppendGo. Refresh drops the column cache so the next read reloads it.
 */
using Belverel.SQLTools.Common;
using System;
using System.Text;

namespace Belverel.SQLTools.Postgres
{
    /// <summary>
    /// Data Table. Contains columns, indexes, relationships, etc...
    /// </summary>
    public class PostgresSqlTable : SqlTable
    {
        private string PK_Index_Name;

        /// <summary>
        /// The first read calls GetSqlTableColumns with the owning database and this table, and
        /// later reads return the cache until the setter or Refresh replaces it. Reading it from
        /// ScriptCreate or IsPrimaryKeyDefined can therefore trigger a server query.
        /// </summary>
        public override SqlObjectCollection Columns
        {
            get
            {
                if (_Columns == null)
                    _Columns = PostgresSqlServer.GetSqlTableColumns(Database, this);
                
                return _Columns;
            }
            set => _Columns = value;
        }

        /// <summary>
        /// Loaded once through GetSqlTableIndexes like Columns, but with no setter, so it is
        /// replaced only by code that writes _Indexes directly.
        /// </summary>
        public override SqlObjectCollection Indexes
        {
            get
            {
                if (_Indexes == null)
                    _Indexes = PostgresSqlServer.GetSqlTableIndexes(Database, this);

                return _Indexes;
            }
        }

        /// <summary>
        /// This collection and the three below are only created empty on demand, so they hold just
        /// what callers add.
        /// </summary>
        public override SqlObjectCollection PrimaryKeys
        {
            get
            {
                if (_PrimaryKeys == null)
                    _PrimaryKeys = new SqlObjectCollection();

                return _PrimaryKeys;
            }
        }

        public override SqlObjectCollection Triggers
        {
            get
            {
                if (_Triggers == null)
                    _Triggers = new SqlObjectCollection();

                return _Triggers;
            }
        }

        public override SqlObjectCollection CheckConstraints
        {
            get
            {
                if (_CheckConstraints == null)
                    _CheckConstraints = new SqlObjectCollection();

                return _CheckConstraints;
            }
        }

        public override SqlObjectCollection Relationships
        {
            get
            {
                if (_Relationships == null)
                    _Relationships = new SqlObjectCollection();

                return _Relationships;
            }
        }

        /// <summary>
        /// Constructor. Used for XML Serialization.
        /// </summary>
        /// <param name="database"></param>
        public PostgresSqlTable(SqlDatabase database) : base(database)
        {
            // Every constructor sets both delimiters to a double quote, the identifier quote
            // character in Postgres.
            POSTFIX = "\"";
            PREFIX = "\"";
        }

        /// <summary>
        /// Constructor. Used for new Tables.
        /// </summary>
        /// <param name="database"></param>
        /// <param name="owner"></param>
        /// <param name="name"></param>
        /// <param name="type"></param>
        public PostgresSqlTable(SqlDatabase database, string owner, string name, SqlObject.SqlObjectType type) : base(database, -1, owner, name, type)
        {
            // Passes -1 as the id to the base constructor.
            POSTFIX = "\"";
            PREFIX = "\"";
        }

        /// <summary>
        /// Constructor. Used for new Tables.
        /// </summary>
        /// <param name="database"></param>
        /// <param name="id"></param>
        /// <param name="owner"></param>
        /// <param name="name"></param>
        public PostgresSqlTable(SqlDatabase database, int id, string owner, string name) : base(database, id, owner, name)
        {
            POSTFIX = "\"";
            PREFIX = "\"";
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="database"></param>
        /// <param name="id"></param>
        /// <param name="owner"></param>
        /// <param name="name"></param>
        /// <param name="type"></param>
        public PostgresSqlTable(SqlDatabase database, int id, string owner, string name, SqlObject.SqlObjectType type) : base(database, id, owner, name, type)
        {
            POSTFIX = "\"";
            PREFIX = "\"";
        }

        /// <summary>
        /// Creates a new Column for this Table.
        /// </summary>
        /// <param name="database"></param>
        /// <param name="id"></param>
        /// <param name="name"></param>
        /// <param name="datatypename"></param>
        /// <param name="nullable"></param>
        /// <param name="length"></param>
        /// <param name="identity"></param>
        /// <returns></returns>
        public override SqlColumn CreateNewColumn(SqlDatabase database, int id, string name, string datatypename, int nullable, int length, bool identity)
        {
            // Returns a PostgresSqlColumn, so columns created through the table are Postgres
            // columns.
            return new PostgresSqlColumn(database, id, name, datatypename, nullable, length, identity);
        }

        /// <summary>
        /// Drops this Table.
        /// </summary>
        public override bool Drop()
        {
            return false;
        }

        /// <summary>
        /// Script this Table.
        /// </summary>
        /// <returns></returns>
        public override string Script()
        {
            StringBuilder sql = new StringBuilder();
            return sql.ToString();
        }

        /// <summary>
        /// Script this Table for Create.
        /// </summary>
        /// <returns></returns>
        public override string ScriptCreate()
        {
            StringBuilder sql = new StringBuilder();

            // Example: an int column id marked PrimaryKey and not nullable, and a varchar column
            // name with Length 50, nullable, default 'x', give the lines "id int PRIMARY KEY NOT
            // NULL," and "name varchar(50) NULL DEFAULT 'x'", each tab-indented with names passed
            // through EscapeObject, followed by a closing ")".
            sql.AppendFormat("CREATE TABLE {0} (\r\n", GetQualifiedName(Name));

            for (int i = 0; i < Columns.Count; i++)
            {
                SqlColumn dc = (SqlColumn)Columns[i];

                // A length is printed only when the type is marked Variable in Database.Types and
                // the column length is positive, so a varchar with Length 0 is written bare; this
                // lookup may load the type list from the server.
                if (Database.Types[dc.DataTypeName].Variable && dc.Length > 0)
                    sql.AppendFormat("\t{0} {1}({2})", EscapeObject(dc.Name), dc.DataTypeName, dc.Length);
                else
                    sql.AppendFormat("\t{0} {1}", EscapeObject(dc.Name), dc.DataTypeName);

                if (dc.PrimaryKey)
                    sql.Append(" PRIMARY KEY");

                // NULL is written out for nullable columns rather than left implicit.
                if (dc.Nullable)
                    sql.Append(" NULL");
                else
                    sql.Append(" NOT NULL");

                // The default expression is inserted verbatim, so it must already be SQL text,
                // such as a quoted literal.
                if (dc.Default != null && dc.Default.Default != null)
                    sql.AppendFormat(" DEFAULT {0}", dc.Default.Default);

                // Separates columns with commas, leaving none after the last one.
                if (i < Columns.Count - 1)
                    sql.Append(",");

                sql.Append("\r\n");
            }

            sql.Append(")\r\n");

            return AppendGo(sql.ToString());
        }

        private bool IsPrimaryKeyDefined()
        {
            // Returns true as soon as any column is flagged PrimaryKey; it reads Columns, so it
            // may load them.
            foreach (var s in Columns)
            {
                if (((SqlColumn)s).PrimaryKey)
                    return true;
            }
            return false;
        }

        public override SqlIndex GetPrimaryKeyIndex()
        {
            IsPrimaryKeyDefined();
            return null;
        }

        public override SqlIndex GetPrimaryKeyIndex(string pkName)
        {
            IsPrimaryKeyDefined();
            return null;
        }

        /// <summary>
        /// Script Drop Table string.
        /// </summary>
        /// <returns></returns>
        public override string ScriptDrop()
        {
            StringBuilder sql = new StringBuilder();
            // Produces "DROP TABLE" followed by the qualified name and a newline, before AppendGo.
            sql.Append("DROP TABLE ");
            sql.AppendFormat("{0}\n", GetQualifiedName(Name));
            return AppendGo(sql.ToString());
        }

        public override void Refresh()
        {
            // Clearing before nulling also empties the collection object for anyone still holding
            // it; the next Columns read reloads from the server.
            if (_Columns != null)
            {
                _Columns.Clear();
                _Columns = null;
            }
            base.Refresh();
        }
    }

}
