/*
 * SQLite versions of the shared type, column, key, table and view objects. Tables and views load
 * their columns from SqLiteSqlServer by database and table name on first read. Tables also load
 * indexes that way. Their primary keys, triggers, check constraints and relationships stay empty,
 * and they return no primary-key index. ScriptCreate builds a CREATE TABLE from the column data
 * and looks up each column's type in the database's Types collection. Table Refresh drops the
 * cached columns.
 */
using Belverel.SQLTools.Common;
using System.Text;

namespace Belverel.SQLTools.SqLite
{
    public class SqLiteSqlType : SqlType
    {
        public SqLiteSqlType(SqlDatabase database, int id, string name, int length, bool variable, bool allowNull) : base(database, id, name, length, variable, allowNull) { }
    }

    public class SqLiteSqlColumn : SqlColumn
    {
        public SqLiteSqlColumn(SqlDatabase database, int id, string name, SqlObjectType type, string datatypename, bool nullable, int length, bool identity)
            : base(database, id, name, type, datatypename, nullable, length, identity)
        {
            // Column names are quoted with square brackets, a form of quoting SQLite accepts.
            PREFIX = "[";
            POSTFIX = "]";
        }
    }

    public class SqLiteSqlKeyColumn : SqlKeyColumn
    {
        public SqLiteSqlKeyColumn(SqlDatabase database, int id, string name, string datatypename, int nullable, int length) : base(database, id, name, datatypename, nullable, length) { }
    }

    /// <summary>
    /// A SQLite table; SQLite has no schemas, so the owner is empty.
    /// </summary>
    public class SqLiteSqlTable : SqlTable
    {
        public override SqlObjectCollection Columns
        {
            // Fetched on first read and kept until Refresh or the setter replaces it.
            get => _Columns ?? (_Columns = SqLiteSqlServer.GetSqlTableColumns(Database, Name));
            set => _Columns = value;
        }

        public override SqlObjectCollection Indexes => _Indexes ?? (_Indexes = SqLiteSqlServer.GetSqlTableIndexes(this));
        public override SqlObjectCollection PrimaryKeys => _PrimaryKeys ?? (_PrimaryKeys = new SqlObjectCollection());
        public override SqlObjectCollection Triggers => _Triggers ?? (_Triggers = new SqlObjectCollection());
        public override SqlObjectCollection CheckConstraints => _CheckConstraints ?? (_CheckConstraints = new SqlObjectCollection());
        public override SqlObjectCollection Relationships => _Relationships ?? (_Relationships = new SqlObjectCollection());

        /// <summary>
        /// This constructor always gives the table an id of -1.
        /// </summary>
        public SqLiteSqlTable(SqlDatabase database, string owner, string name, SqlObjectType type) : base(database, -1, owner, name, type) { }

        public SqLiteSqlTable(SqlDatabase database, int id, string owner, string name) : base(database, id, owner, name) { }

        public override SqlColumn CreateNewColumn(SqlDatabase database, int id, string name, string datatypename, int nullable, int length, bool identity)
        {
            // The integer flag becomes a bool: any non-zero value means the column is nullable.
            return new SqLiteSqlColumn(database, id, name, SqlObjectType.Column, datatypename, nullable != 0, length, identity);
        }

        public override SqlIndex GetPrimaryKeyIndex()
        {
            // Key membership is read from each column's PrimaryKey flag in ScriptCreate, not from
            // an index object.
            return null;
        }

        public override SqlIndex GetPrimaryKeyIndex(string pkName)
        {
            return null;
        }

        /// <summary>
        /// CREATE TABLE from the columns: a length for variable types, PRIMARY KEY, AUTOINCREMENT
        /// for an identity, NULL or NOT NULL and the default.
        /// </summary>
        public override string ScriptCreate()
        {
            var sql = new StringBuilder();
            sql.AppendFormat("CREATE TABLE {0} (\r\n", GetQualifiedName(Name));
            for (int i = 0; i < Columns.Count; i++)
            {
                var column = (SqlColumn)Columns[i];
                // If this lookup gives null, no length is written for the column.
                var type = (SqlType)Database.Types[column.DataTypeName];
                sql.AppendFormat("\t{0} {1}", EscapeObject(column.Name), column.DataTypeName);
                // Example: a variable type with length 50 is written as TYPE(50). A length of 0 or
                // less, or a fixed type, gets no parentheses.
                if (type != null && type.Variable && column.Length > 0)
                    sql.AppendFormat("({0})", column.Length);
                if (column.PrimaryKey)
                    sql.Append(column.Identity ? " PRIMARY KEY AUTOINCREMENT" : " PRIMARY KEY");
                // NULL is written out for nullable columns instead of being left implicit.
                sql.Append(column.Nullable ? " NULL" : " NOT NULL");
                if (column.Default != null && column.Default.Default != null)
                    sql.AppendFormat(" DEFAULT {0}", column.Default.Default);
                // Every column except the last is followed by a comma, so the closing parenthesis
                // comes after a valid list.
                sql.Append(i < Columns.Count - 1 ? ",\r\n" : "\r\n");
            }
            sql.Append(")\r\n");
            return AppendGo(sql.ToString());
        }

        public override string ScriptDrop()
        {
            return AppendGo("DROP TABLE " + GetQualifiedName(Name));
        }

        public override void Refresh()
        {
            // Without this reset, a table that has changed would keep scripting its old columns.
            _Columns = null;
            base.Refresh();
        }
    }

    public class SqLiteSqlView : SqlView
    {
        public override SqlObjectCollection Columns
        {
            // Views use the same column query as tables, looked up by name.
            get => _Columns ?? (_Columns = SqLiteSqlServer.GetSqlTableColumns(Database, Name));
            set => _Columns = value;
        }

        public SqLiteSqlView(SqlDatabase database, int id, string owner, string name, SqlObjectType type) : base(database, id, owner, name, type) { }

        public override string ScriptDrop()
        {
            return AppendGo("DROP VIEW " + GetQualifiedName(Name));
        }
    }
}
