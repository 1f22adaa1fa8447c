/*
 * Base for a provider's database object, plus a name lookup over a list of databases. A subclass
 * supplies the object collections, table creation, script execution and Copy. The base only stores
 * the connection and settings and forwards messages to OnMessage subscribers, using
 * SqlMessage.MessageType as the severity number. A database is itself a SqlObject with no parent
 * database.
 */
using System.Collections;
using System.Data;

namespace Belverel.SQLTools.Common
{
    public class SqlMessage
    {
        /// <summary>
        /// Cast to int for the severity: Message is 0, Order is 1 and Error is 2.
        /// </summary>
        public enum MessageType { Message, Order, Error }
    }

    public abstract class SqlDatabase : SqlObject
    {
        public delegate void OnMessageEventHandler(string messageText, int severity);
        public delegate void OnDataResultEventHandler(string sqlText, DataTable resultTable, bool readOnly);

        public event OnMessageEventHandler OnMessage;

        /// <summary>
        /// Storage left to subclasses; nothing in this base reads these fields.
        /// </summary>
        protected SqlObjectCollection _objects;
        protected SqlObjectCollection _users;
        protected SqlObjectCollection _roles;
        protected SqlObjectCollection _files;
        protected SqlObjectCollection _types;
        protected SqlObjectCollection _usertypes;
        protected SqlObjectCollection _synonyms;

        public SqlServerConnection Connection { get; set; }
        public string Owner { get; set; }
        public string Version { get; set; }
        public int CompatibilityLevel { get; set; }

        public abstract SqlObjectCollection Objects { get; set; }
        public abstract SqlObjectCollection UserTables { get; }
        public abstract SqlObjectCollection SystemTables { get; }
        public abstract SqlObjectCollection Functions { get; }
        public abstract SqlObjectCollection Users { get; set; }
        public abstract SqlObjectCollection Roles { get; set; }
        public abstract SqlObjectCollection Files { get; set; }
        public abstract SqlObjectCollection Types { get; set; }
        public abstract SqlObjectCollection UserTypes { get; set; }
        public abstract SqlObjectCollection Synonyms { get; set; }

        /// <summary>
        /// A database sits in no other database, so SqlObject gets null; Type is then set to
        /// Database.
        /// </summary>
        protected SqlDatabase(SqlServerConnection connection) : base(null)
        {
            Connection = connection;
            Type = SqlObjectType.Database;
        }

        public abstract SqlTable CreateNewTable(SqlDatabase database, int id, string owner, string name);

        /// <summary>
        /// Runs a script batch by batch; returns the number of result tables.
        /// </summary>
        public abstract int ExecuteSql(int queryTimeout, string commandText, OnDataResultEventHandler resultCallback, OnMessageEventHandler messageCallback);

        public abstract int ExecuteSqlInTransaction(int queryTimeout, string commandText, bool throwOnError, OnDataResultEventHandler resultCallback, OnMessageEventHandler messageCallback);

        public abstract SqlDatabase Copy();

        protected void SendMessage(string messageText)
        {
            // Plain messages are sent with severity 0.
            SendMessage(messageText, SqlMessage.MessageType.Message);
        }

        protected void SendMessage(string messageText, SqlMessage.MessageType type)
        {
            // When nobody has subscribed, nothing is sent and no exception is raised.
            OnMessage?.Invoke(messageText, (int)type);
        }
    }

    public class SqlDatabaseCollection : ArrayList
    {
        /// <summary>
        /// The database of that name, ignoring case, or null.
        /// </summary>
        public SqlDatabase this[string name]
        {
            get
            {
                // Linear search in list order. The first name that matches, ignoring case, wins,
                // and a missing name gives null rather than an exception.
                foreach (SqlDatabase db in this)
                    if (string.Compare(db.Name, name, true) == 0)
                        return db;
                return null;
            }
        }
    }
}
