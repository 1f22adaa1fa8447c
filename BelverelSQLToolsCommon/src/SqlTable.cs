/*
 * Holds the abstract table and view that providers derive from. Each child collection lives in a
 * protected field that the provider's getter fills on first use, either from the server or as an
 * empty collection. Refresh sets fields back to null, so the next read reloads them.
 */
namespace Belverel.SQLTools.Common
{
    /// <summary>
    /// Data Table. The provider loads its columns and indexes.
    /// </summary>
    public abstract class SqlTable : SqlOwnerObject
    {
        protected SqlObjectCollection _Columns;
        protected SqlObjectCollection _Indexes;
        protected SqlObjectCollection _PrimaryKeys;
        protected SqlObjectCollection _Triggers;
        protected SqlObjectCollection _CheckConstraints;
        protected SqlObjectCollection _Relationships;

        public abstract SqlObjectCollection Columns { get; set; }
        public abstract SqlObjectCollection Indexes { get; }
        public abstract SqlObjectCollection PrimaryKeys { get; }
        public abstract SqlObjectCollection Triggers { get; }
        public abstract SqlObjectCollection CheckConstraints { get; }
        public abstract SqlObjectCollection Relationships { get; }

        protected SqlTable(SqlDatabase database) : base(database) { Type = SqlObjectType.Table; }

        protected SqlTable(SqlDatabase database, int id, string owner, string name) : this(database, id, owner, name, SqlObjectType.Table) { }

        /// <summary>
        /// This constructor lets a provider give an object type other than Table or View.
        /// </summary>
        protected SqlTable(SqlDatabase database, int id, string owner, string name, SqlObjectType type) : base(database, id, owner, name, type) { }

        public abstract SqlColumn CreateNewColumn(SqlDatabase database, int id, string name, string datatypename, int nullable, int length, bool identity);

        public abstract SqlIndex GetPrimaryKeyIndex();

        public abstract SqlIndex GetPrimaryKeyIndex(string pkName);

        /// <summary>
        /// Empty collections for a new table, so columns and keys can be added before it exists.
        /// </summary>
        public void CreateDefaultCollections()
        {
            // Only null fields are filled, so collections already loaded or assigned are kept.
            // Once _Columns is set here, a provider getter that reads the server when the field is
            // null no longer does so.
            if (_Columns == null) _Columns = new SqlObjectCollection();
            if (_Indexes == null) _Indexes = new SqlObjectCollection();
            if (_PrimaryKeys == null) _PrimaryKeys = new SqlObjectCollection();
            if (_Triggers == null) _Triggers = new SqlObjectCollection();
            if (_CheckConstraints == null) _CheckConstraints = new SqlObjectCollection();
            if (_Relationships == null) _Relationships = new SqlObjectCollection();
        }

        public override void Refresh()
        {
            // _Columns is not cleared here; MsSqlTable clears it in its own Refresh before calling
            // this.
            _Indexes = null;
            _PrimaryKeys = null;
            _Triggers = null;
            _CheckConstraints = null;
            _Relationships = null;
        }
    }

    public abstract class SqlView : SqlOwnerObject
    {
        protected SqlObjectCollection _Columns;

        public abstract SqlObjectCollection Columns { get; set; }

        protected SqlView(SqlDatabase database) : base(database) { Type = SqlObjectType.View; }

        protected SqlView(SqlDatabase database, int id, string owner, string name) : this(database, id, owner, name, SqlObjectType.View) { }

        protected SqlView(SqlDatabase database, int id, string owner, string name, SqlObjectType type) : base(database, id, owner, name, type) { }

        public override void Refresh()
        {
            // The next read of Columns builds the list again through the provider's getter.
            _Columns = null;
        }
    }
}
