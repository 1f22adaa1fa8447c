/*
 * Supplies the SQL Server type, column and table objects. A table's columns come from
 * MsSqlServer.GetSqlTableColumns on first read unless the table is new. Its indexes, keys,
 * triggers, constraints and relationships are only ever empty collections that callers fill.
 * Refresh empties the column cache, so the next read queries the server again.
 */
using Belverel.SQLTools.Common;

namespace Belverel.SQLTools.MsSql
{
    public class MsSqlType : SqlType
    {
        /// <summary>
        /// decimal and numeric take a precision and scale.
        /// </summary>
        public override bool IsPrecisionScale => Name == "decimal" || Name == "numeric";

        public MsSqlType(SqlDatabase database, string name, bool variable) : base(database, -1, name, 0, variable, true) { }
    }

    public class MsSqlColumn : SqlColumn
    {
        public MsSqlColumn(SqlDatabase database) : base(database)
        {
            Type = SqlObjectType.Column;
        }

        public MsSqlColumn(SqlDatabase database, int id, string name, string datatypename, int nullable, int length, bool identity)
            : base(database, id, name, datatypename, nullable, length, identity) { }
    }

    /// <summary>
    /// A SQL Server table. One made with id -1, or with only a database, is new: its columns are
    /// the ones added to it, not read from the server.
    /// </summary>
    public class MsSqlTable : SqlTable
    {
        public override SqlObjectCollection Columns
        {
            // Example: a table built by GetSqlUserTables with id 1977 queries syscolumns on first
            // read, while one with id -1 gets an empty list and no query.
            get => _Columns ?? (_Columns = Id == -1 ? new SqlObjectCollection() : MsSqlServer.GetSqlTableColumns(this));
            set => _Columns = value;
        }

        /// <summary>
        /// None of these read from the server; each is created empty on first use.
        /// </summary>
        public override SqlObjectCollection Indexes => _Indexes ?? (_Indexes = new SqlObjectCollection());
        public override SqlObjectCollection PrimaryKeys => _PrimaryKeys ?? (_PrimaryKeys = new SqlObjectCollection());
        public override SqlObjectCollection Triggers => _Triggers ?? (_Triggers = new SqlObjectCollection());
        public override SqlObjectCollection CheckConstraints => _CheckConstraints ?? (_CheckConstraints = new SqlObjectCollection());
        public override SqlObjectCollection Relationships => _Relationships ?? (_Relationships = new SqlObjectCollection());

        public MsSqlTable(SqlDatabase database) : base(database)
        {
            // Sets _Columns to an empty collection, so Columns never queries the server for this
            // table.
            CreateDefaultCollections();
        }

        public MsSqlTable(SqlDatabase database, int id, string owner, string name) : base(database, id, owner, name) { }

        public override SqlColumn CreateNewColumn(SqlDatabase database, int id, string name, string datatypename, int nullable, int length, bool identity)
        {
            // GetSqlTableColumns builds its columns through this method, so every column read from
            // the server for a SQL Server table is an MsSqlColumn.
            return new MsSqlColumn(database, id, name, datatypename, nullable, length, identity);
        }

        public override SqlIndex GetPrimaryKeyIndex()
        {
            // No primary key index is ever returned, by either overload.
            return null;
        }

        public override SqlIndex GetPrimaryKeyIndex(string pkName)
        {
            return null;
        }

        public override void Refresh()
        {
            // Cleared before base.Refresh, which clears the other five fields but not this one.
            _Columns = null;
            base.Refresh();
        }
    }
}
