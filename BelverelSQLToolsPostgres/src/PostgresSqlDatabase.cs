/*
 * Represents one Postgres database to the shared tool layer. Its object and type lists load lazily
 * through PostgresSqlServer static calls and stay cached in base-class fields until Refresh drops
 * them. Scripts run through two paths that share the same GO splitting and USE handling:
 * ExecuteSqlInTransaction sends each batch as a non-query inside a transaction, while ExecuteSql
 * runs each batch through PostgresClientDataSet and hands every result table to a callback. Both
 * attach the caller's message handler for the run, report progress and errors through SendMessage,
 * and log connection state changes. Drop and the static CreateDatabase issue DROP and CREATE
 * DATABASE with a quoted name.
 */
using Npgsql;
using Belverel.SQLTools.Common;
using System;
using System.Text.RegularExpressions;

namespace Belverel.SQLTools.Postgres
{
    /// <summary>
    /// Postgres Database Class.
    /// </summary>
    public class PostgresSqlDatabase : SqlDatabase
    {
        /// <summary>
        /// Loaded on first read by a single PostgresSqlServer.GetSqlObjects call and cached in
        /// _objects. UserTables, SystemTables and Functions below all index this same cache by
        /// object type, so whichever is read first triggers the load, and Refresh or the setter
        /// replaces it.
        /// </summary>
        public override SqlObjectCollection Objects
        {
            get
            {
                if (_objects == null)
                 _objects = PostgresSqlServer.GetSqlObjects(this);

                return _objects;
            }
            set => _objects = value;
        }

        public override SqlObjectCollection UserTables => Objects[SqlObject.SqlObjectType.UserTable];

        public override SqlObjectCollection SystemTables => Objects[SqlObject.SqlObjectType.SystemTable];

        public override SqlObjectCollection Functions =>  Objects[SqlObject.SqlObjectType.Function];

        /// <summary>
        /// Users, Roles, Files and UserTypes are never queried from the server here. The getter
        /// only creates an empty collection on first read, so callers never get null, and whatever
        /// the setter stores is returned as is.
        /// </summary>
        public override SqlObjectCollection Users
        {
            get
            {
                if (_users == null)
                    _users = new SqlObjectCollection();

                return _users;
            }
            set => _users = value;
        }

        public override SqlObjectCollection Roles
        {
            get
            {
                if (_roles == null)
                    _roles = new SqlObjectCollection();

                return _roles;
            }
            set => _roles = value;
        }

        public override SqlObjectCollection Files
        {
            get
            {
                if (_files == null)
                    _files = new SqlObjectCollection();

                return _files;
            }
            set => _files = value;
        }

        /// <summary>
        /// Unlike most of the other collections, types are fetched from the server on first read.
        /// ScriptCreate in PostgresSqlTable looks column types up here to decide whether to print a
        /// length.
        /// </summary>
        public override SqlObjectCollection Types
        {
            get
            {
                if (_types == null)
                    _types = PostgresSqlServer.GetSqlDatabaseTypes(this);

                return _types;
            }
            set => _types = value;
        }

        public override SqlObjectCollection UserTypes
        {
            get
            {
                if (_usertypes == null)
                    _usertypes = new SqlObjectCollection();

                return _usertypes;
            }
            set => _usertypes = value;
        }

        /// <summary>
        /// No empty collection is created here, so the getter returns null until something is
        /// assigned through the setter.
        /// </summary>
        public override SqlObjectCollection Synonyms
        {
            get
            {
                if (_synonyms == null)
                    return null;

                return _synonyms;
            }
            set => _synonyms = value;
        }

        /// <summary>
        /// Creates Postgres Database Object. Used for XML Serialization.
        /// </summary>
        public PostgresSqlDatabase(SqlServerConnection connection) : base(connection)
        {
        }

        /// <summary>
        /// Creates Postgres Database Object.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="id"></param>
        /// <param name="name"></param>
        public PostgresSqlDatabase(SqlServerConnection connection, int id, string name) : base(connection)
        {
            Id = id;
            Name = name;
        }

        /// <summary>
        /// Sets only the name; Id keeps whatever the base constructor gives it.
        /// </summary>
        public PostgresSqlDatabase(SqlServerConnection connection, string name) : base(connection)
        {
            Name = name;
        }

        /// <summary>
        /// Creates a new Table Object for this Database.
        /// </summary>
        /// <param name="database"></param>
        /// <param name="id"></param>
        /// <param name="owner"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public override SqlTable CreateNewTable(SqlDatabase database, int id, string owner, string name)
        {
            // An empty or null owner becomes "public", the schema Postgres uses by default, so the
            // table always carries a schema name; the table is built for the database argument,
            // not necessarily this instance.
            PostgresSqlTable t = new PostgresSqlTable(database, id, string.IsNullOrEmpty(owner) ? "public" : owner, name);
            t.CreateDefaultCollections();
            return t;
        }

        /// <summary>
        /// Nulling the caches makes the next read of Objects or Types query the server again, and
        /// gives Users, Roles and Files fresh empty collections; _usertypes and _synonyms are left
        /// as they are.
        /// </summary>
        public override void Refresh()
        {
            _objects = null;
            _roles = null;
            _users = null;
            _files = null;
            _types = null;
        }

        /// <summary>
        /// Execute SQL and return result code.
        /// </summary>
        /// <param name="queryTimeout"></param>
        /// <param name="commandText"></param>
        /// <param name="throwOnError"></param>
        /// <param name="resultCallback"></param>
        /// <param name="messageCallback"></param>
        /// <returns></returns>
        public override int ExecuteSqlInTransaction(int queryTimeout, string commandText, bool throwOnError, SqlDatabase.OnDataResultEventHandler resultCallback, SqlDatabase.OnMessageEventHandler messageCallback)
        {
            // The method returns this 0 whenever it finishes, even after failed batches; failures
            // show up only as messages or, with throwOnError, as the rethrown exception.
            const int result = 0;
            var totalErrors = 0;

            var dbname = Name;

            // The caller's message handler is attached only for this run and removed at the end,
            // or before an error is rethrown.
            OnMessage += messageCallback;

            commandText += "\n";

            // Splits on lines made of GO. For example, "SELECT 1\r\nGO\r\nSELECT 2" plus the added
            // newline yields "SELECT 1\r" and "\nSELECT 2\n", which are trimmed later. GO must
            // follow a line break and only whitespace may follow it, so GO on the very first line
            // or a line such as GOTO does not split, and a trailing GO leaves an empty piece.
            var cmdArray = Regex.Split(commandText, @"\nGO\s*?\r|\nGO\s*?\n|\nGO\s*?\z", RegexOptions.IgnoreCase | RegexOptions.Multiline);

            using (var connection = (NpgsqlConnection)Connection.GetConnection(Name))
            {
                // Hook up our Event handler
                connection.StateChange += Connection_StateChange;
                // Left uncommitted when an error is rethrown, so closing the connection rolls it back.
                var transaction = connection.BeginTransaction();

                foreach (var sqlCommand in cmdArray)
                {
                    // A batch starting with USE switches the open connection to that database
                    // instead of being sent as SQL; backticks and brackets are stripped from the
                    // name. A transaction cannot span databases, so the work so far is committed.
                    var match = Regex.Match(sqlCommand.Trim(), @"^USE ([][\w]+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);

                    if (match.Success)
                    {
                        // Example: "USE [sales]" captures "[sales]" and becomes "sales".
                        dbname = match.Result("$1").Replace("`", "").Replace("[", "").Replace("]", "");
                        transaction.Commit();
                        connection.ChangeDatabase(dbname);
                        // A fresh transaction is begun because later batches and the final Commit
                        // both expect one to be open.
                        transaction = connection.BeginTransaction();
                    }
                    else
                    {
                        // Whitespace-only pieces, such as the one after a trailing GO, are skipped
                        // silently; other text is echoed before it runs.
                        if (sqlCommand.Trim().Length > 0)
                        {
                            SendMessage(sqlCommand.Trim());

                            var startTime = DateTime.Now;
                            try
                            {
                                // The untrimmed batch text is what gets executed; only the echoed
                                // copy was trimmed.
                                using (var cmd = new NpgsqlCommand(sqlCommand, connection))
                                {
                                    cmd.CommandType = System.Data.CommandType.Text;
                                    cmd.CommandTimeout = queryTimeout;

                                    var r = cmd.ExecuteNonQuery();

                                    // ADO.NET returns -1 when a statement has no affected-row
                                    // count, for instance DDL such as CREATE TABLE, and that is
                                    // shown as 0 rows.
                                    if (r == -1)
                                        r = 0;

                                    SendMessage($"\nCommand Completed Successfully in {DateTime.Now - startTime} ({r} rows affected)\n");
                                }

                                SendMessage("\n");
                            }
                            catch (Exception ex)
                            {
                                SendMessage(ex.Message, SqlMessage.MessageType.Error);
                                // With throwOnError false the loop carries on to the next batch,
                                // and the error only counts toward the closing warning.
                                totalErrors++;

                                if (throwOnError)
                                {
                                    // Detaches here because the normal detach at the end is
                                    // skipped when the exception leaves the method.
                                    OnMessage -= messageCallback;
                                    throw ex;
                                }
                            }
                        }
                    }
                }

                // Commits whatever ran since the start or since the last USE.
                transaction.Commit();
                connection.Close();
            }

            if (totalErrors > 0)
                SendMessage("\n\n*** Warning Command Batch Completed with Errors ***", SqlMessage.MessageType.Error);

            OnMessage -= messageCallback;

            return result;
        }

        /// <summary>
        /// Execute SQL and return result code and handle data.
        /// </summary>
        /// <param name="queryTimeout"></param>
        /// <param name="commandText"></param>
        /// <param name="resultCallback"></param>
        /// <param name="messageCallback"></param>
        /// <returns></returns>
        public override int ExecuteSql(int queryTimeout, string commandText, SqlDatabase.OnDataResultEventHandler resultCallback, SqlDatabase.OnMessageEventHandler messageCallback)
        {
            // Here result counts the result tables handed out across all batches; for example, two
            // batches that each yield one table return 2.
            int result = 0;
            var totalErrors = 0;

            var dbname = Name;

            OnMessage += messageCallback;

            commandText += "\n";

            var cmdArray = Regex.Split(commandText, @"\nGO\s*?\r|\nGO\s*?\n|\nGO\s*?\z", RegexOptions.IgnoreCase | RegexOptions.Multiline);

            using (var connection = (NpgsqlConnection)Connection.GetConnection(Name))
            {
                // Hook up our Event handler
                connection.StateChange += Connection_StateChange;

                foreach (var sqlCommand in cmdArray)
                {
                    var match = Regex.Match(sqlCommand.Trim(), @"^USE ([][\w]+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);

                    if (match.Success)
                    {
                        dbname = match.Result("$1").Replace("`", "").Replace("[", "").Replace("]", "");
                        // There is no transaction on this path, so a USE simply switches the
                        // database, and each batch takes effect as it runs.
                        connection.ChangeDatabase(dbname);
                    }
                    else
                    {
                        if (sqlCommand.Trim().Length > 0)
                        {
                            SendMessage(sqlCommand.Trim());

                            var startTime = DateTime.Now;

                            try
                            {
                                // A new data set is created for each batch and runs the trimmed
                                // text. Its result tables are then walked in order, and each goes
                                // to resultCallback together with the untrimmed batch text and the
                                // data set's ReadOnly flag.
                                var dataset = new PostgresClientDataSet(this);

                                dataset.CommandTimeout = queryTimeout;
                                dataset.Execute(connection, sqlCommand.Trim());

                                SendMessage($"\nCommand Completed Successfully in {DateTime.Now - startTime}\n");

                                for (int tablecount = 0; tablecount < dataset.Tables.Count; tablecount++)
                                {
                                    var resultTable = dataset.Tables[tablecount];

                                    if (resultCallback != null)
                                        resultCallback(sqlCommand, resultTable, dataset.ReadOnly);

                                    // Counted whether or not a callback was supplied.
                                    result += 1;
                                }

                                SendMessage("\n");
                            }
                            catch (Exception ex)
                            {
                                // Errors are never rethrown on this path: each failed batch is
                                // reported and counted, and the loop moves on.
                                SendMessage($"*** ERROR: {ex.Message} ***", SqlMessage.MessageType.Error);
                                totalErrors += 1;
                            }
                        }
                    }
                }

                connection.Close();
            }

            if (totalErrors > 0)
                SendMessage("\n\n*** Warning Command Batch Completed with Errors ***", SqlMessage.MessageType.Error);

            OnMessage -= messageCallback;

            return result;
        }

        /// <summary>
        /// Attached to each connection the two execute methods open, so state changes such as the
        /// Close at the end appear as Order messages, for example "Connection Closed".
        /// </summary>
        private void Connection_StateChange(object sender, System.Data.StateChangeEventArgs e)
        {
            SendMessage("Connection " + e.CurrentState.ToString(), SqlMessage.MessageType.Order);
        }

        /// <summary>
        /// Wraps a name in double quotes and doubles any embedded quote, so my"db becomes "my""db"
        /// and a null name becomes "". Quoted names keep their case in Postgres instead of being
        /// folded to lower case.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "\"" + (name ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        public override bool Drop()
        {
            try
            {
                // Returns true only when the DROP DATABASE command completes; any exception goes
                // back to the caller.
                using (var conn = (NpgsqlConnection)Connection.GetConnection())
                {
                    using (NpgsqlCommand cmd = new NpgsqlCommand(string.Format("drop database {0}", QuoteIdentifier(Name)), conn))
                    {
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.ExecuteNonQuery();
                    }
                    conn.Close();
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public override SqlDatabase Copy()
        {
            // The copy shares this instance's Connection and takes Id, Name, CompatibilityLevel,
            // Version and Owner. The lazily loaded collections are not passed along, so the copy
            // loads its own on first use.
            return new PostgresSqlDatabase(Connection, Id, Name)
            {
                CompatibilityLevel = CompatibilityLevel,
                Version = Version,
                Owner = Owner
            };
        }

        public static bool CreateDatabase(SqlServer server, string name)
        {
            try
            {
                // Runs CREATE DATABASE with the quoted name over the server's connection and
                // returns true on success; otherwise the exception reaches the caller.
                using (var conn = (NpgsqlConnection)server.Connection.GetConnection())
                {
                    using (NpgsqlCommand cmd = new NpgsqlCommand(string.Format("create database {0}", QuoteIdentifier(name)), conn))
                    {
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.ExecuteNonQuery();
                    }
                    conn.Close();
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
