/*
 * Metadata holders for SQL Server types, defaults, columns, key columns and indexes, each a
 * SqlObject tied to its database. The full constructors tag each object with its SqlObjectType.
 * The database-only constructors of SqlType and SqlColumn leave Type at Unknown for the caller to
 * set, while SqlIndex sets Index itself. These classes only hold values and run no queries.
 */
namespace Belverel.SQLTools.Common
{
    public class SqlType : SqlObject
    {
        public int Length { get; set; }
        public bool AllowNull { get; set; }
        /// <summary>
        /// Overridable; this base type reports no precision or scale.
        /// </summary>
        public virtual bool IsPrecisionScale => false;

        public SqlType(SqlDatabase database) : base(database) { }

        public SqlType(SqlDatabase database, int id, string name, int length, bool variable, bool allowNull) : base(database, id, name, SqlObjectType.Type)
        {
            Length = length;
            // Variable comes from SqlObject and marks types that are written with a length.
            Variable = variable;
            AllowNull = allowNull;
        }
    }

    public class SqlDefault : SqlObject
    {
        public string Default { get; set; }

        public SqlDefault(SqlDatabase database, int id, string name, string value) : base(database, id, name, SqlObjectType.Default)
        {
            Default = value;
        }
    }

    public class SqlColumn : SqlObject
    {
        public string DataTypeName { get; set; }
        public int Length { get; set; }
        public bool Nullable { get; set; }
        public bool PrimaryKey { get; set; }
        public bool Identity { get; set; }
        public SqlDefault Default { get; set; }
        public int Precision { get; set; }
        public int Scale { get; set; }
        public int Seed { get; set; }
        public int Increment { get; set; }
        public bool IsGuidColumn { get; set; }

        public SqlColumn(SqlDatabase database) : base(database) { }

        /// <summary>
        /// nullable is 1 for a column that takes NULL.
        /// </summary>
        public SqlColumn(SqlDatabase database, int id, string name, string datatypename, int nullable, int length, bool identity)
            : this(database, id, name, SqlObjectType.Column, datatypename, nullable != 0, length, identity) { }

        /// <summary>
        /// Fields not passed here, such as Precision, Seed, PrimaryKey or Default, start at zero,
        /// false or null.
        /// </summary>
        public SqlColumn(SqlDatabase database, int id, string name, SqlObjectType type, string datatypename, bool nullable, int length, bool identity) : base(database, id, name, type)
        {
            DataTypeName = datatypename;
            Nullable = nullable;
            Length = length;
            Identity = identity;
        }
    }

    public class SqlKeyColumn : SqlColumn
    {
        public enum SortOrder { None, Ascending, Descending }

        /// <summary>
        /// Stays None until it is set.
        /// </summary>
        public SortOrder Sort { get; set; }

        /// <summary>
        /// Key columns are never identity columns, and they get the Column type through the
        /// int-nullable constructor.
        /// </summary>
        public SqlKeyColumn(SqlDatabase database, int id, string name, string datatypename, int nullable, int length)
            : base(database, id, name, datatypename, nullable, length, false) { }
    }

    public class SqlIndex : SqlObject
    {
        public enum SqlKeyType { Index, KEY }

        public bool Unique { get; set; }
        public bool PrimaryKey { get; set; }
        public SqlKeyType KeyType { get; set; }
        /// <summary>
        /// Starts empty, while Columns holds the collection handed to the constructor.
        /// </summary>
        public SqlObjectCollection KeyColumns { get; set; } = new SqlObjectCollection();
        public SqlObjectCollection Columns { get; set; }

        public SqlIndex(SqlDatabase database, SqlObjectCollection columns) : base(database)
        {
            Columns = columns;
            Type = SqlObjectType.Index;
        }

        /// <summary>
        /// Takes the database from the table and sets only the name.
        /// </summary>
        public SqlIndex(SqlTable table, SqlObjectCollection columns, string name, string description, string keys) : this(table.Database, columns)
        {
            Name = name;
        }
    }
}
