/*
 * Gives a SQL Server database its collections. User tables and types are read on first use through
 * MsSqlServer and kept until Refresh, while users, roles, files and user types start as empty
 * collections. Scripts cannot be run through it, because both execute methods throw.
 */
using Belverel.SQLTools.Common;
using System;

namespace Belverel.SQLTools.MsSql
{
    /// <summary>
    /// A SQL Server database: its user tables, read from the server, and its types.
    /// </summary>
    public class MsSqlDatabase : SqlDatabase
    {
        public override SqlObjectCollection Objects
        {
            // Loaded once per database and shared with UserTables, so both return the same list.
            get => _objects ?? (_objects = MsSqlServer.GetSqlUserTables(this));
            set => _objects = value;
        }

        public override SqlObjectCollection UserTables => Objects;
        /// <summary>
        /// A new empty collection on every read, so anything added to it is not kept.
        /// </summary>
        public override SqlObjectCollection SystemTables => new SqlObjectCollection();
        public override SqlObjectCollection Functions => new SqlObjectCollection();

        public override SqlObjectCollection Users { get => _users ?? (_users = new SqlObjectCollection()); set => _users = value; }
        public override SqlObjectCollection Roles { get => _roles ?? (_roles = new SqlObjectCollection()); set => _roles = value; }
        public override SqlObjectCollection Files { get => _files ?? (_files = new SqlObjectCollection()); set => _files = value; }
        public override SqlObjectCollection Types { get => _types ?? (_types = MsSqlServer.GetSqlDatabaseTypes(this)); set => _types = value; }
        public override SqlObjectCollection UserTypes { get => _usertypes ?? (_usertypes = new SqlObjectCollection()); set => _usertypes = value; }
        /// <summary>
        /// No lazy default: null until a caller assigns it.
        /// </summary>
        public override SqlObjectCollection Synonyms { get => _synonyms; set => _synonyms = value; }

        public MsSqlDatabase(SqlServerConnection connection, int id, string name) : base(connection)
        {
            Id = id;
            Name = name;
        }

        public override SqlTable CreateNewTable(SqlDatabase database, int id, string owner, string name)
        {
            var t = new MsSqlTable(database, id, owner, name);
            // Filling the collections sets _Columns to an empty list, so the table's Columns
            // getter does not query the server even when id is not -1.
            t.CreateDefaultCollections();
            return t;
        }

        public override void Refresh()
        {
            // Only tables and types are dropped; users, roles, files and user types keep whatever
            // was added.
            _objects = null;
            _types = null;
        }

        public override SqlDatabase Copy()
        {
            // The copy gets the connection, id and name only; loaded collections and SystemObject
            // are not carried over.
            return new MsSqlDatabase(Connection, Id, Name);
        }

        /// <summary>
        /// The import writes through its own commands; scripts are not run through this part.
        /// </summary>
        public override int ExecuteSql(int queryTimeout, string commandText, OnDataResultEventHandler resultCallback, OnMessageEventHandler messageCallback)
        {
            throw new NotSupportedException();
        }

        public override int ExecuteSqlInTransaction(int queryTimeout, string commandText, bool throwOnError, OnDataResultEventHandler resultCallback, OnMessageEventHandler messageCallback)
        {
            throw new NotSupportedException();
        }
    }
}
