/*
 * Represents one attached database of a SQLite connection. Its objects and types are filled from
 * SqLiteSqlServer on first use, and Refresh empties those caches. Users, roles, files, system
 * tables and functions have nothing to load and come back empty. Scripts run in one of two ways.
 * ExecuteSqlInTransaction sends every batch through ExecuteNonQuery inside one transaction.
 * ExecuteSql runs each batch through its own SqLiteSqlClientDataSet and passes each result table
 * to the caller. Both split the script with SplitBatches and attach the caller's message handler
 * to OnMessage for the run.
 */
using Belverel.SQLTools.Common;
using System;
using System.Data.SQLite;
using System.Text.RegularExpressions;

namespace Belverel.SQLTools.SqLite
{
    /// <summary>
    /// A database of a SQLite file, as listed by pragma database_list ("main" for the file itself).
    /// </summary>
    public class SqLiteSqlDatabase : SqlDatabase
    {
        public override SqlObjectCollection Objects
        {
            // Loaded on first read and kept until Refresh or the setter replaces it. UserTables
            // indexes into this collection, so reading UserTables also starts the load.
            get => _objects ?? (_objects = SqLiteSqlServer.GetSqlObjects(this));
            set => _objects = value;
        }

        public override SqlObjectCollection UserTables => Objects[SqlObject.SqlObjectType.Table];
        /// <summary>
        /// A new empty collection is built on every read, so items added to it are lost.
        /// </summary>
        public override SqlObjectCollection SystemTables => new SqlObjectCollection();
        public override SqlObjectCollection Functions => new SqlObjectCollection();

        public override SqlObjectCollection Users { get => _users ?? (_users = new SqlObjectCollection()); set => _users = value; }
        public override SqlObjectCollection Roles { get => _roles ?? (_roles = new SqlObjectCollection()); set => _roles = value; }
        public override SqlObjectCollection Files { get => _files ?? (_files = new SqlObjectCollection()); set => _files = value; }
        public override SqlObjectCollection Types { get => _types ?? (_types = SqLiteSqlServer.GetSqlDatabaseTypes(this)); set => _types = value; }
        public override SqlObjectCollection UserTypes { get => _usertypes ?? (_usertypes = new SqlObjectCollection()); set => _usertypes = value; }
        public override SqlObjectCollection Synonyms { get => _synonyms; set => _synonyms = value; }

        public SqLiteSqlDatabase(SqlServerConnection connection, string name) : base(connection)
        {
            Name = name;
        }

        public override SqlTable CreateNewTable(SqlDatabase database, int id, string owner, string name)
        {
            // The owner argument is dropped and an empty owner is passed instead.
            var t = new SqLiteSqlTable(database, id, string.Empty, name);
            t.CreateDefaultCollections();
            return t;
        }

        public override void Refresh()
        {
            // Only objects and types are cleared. Users, roles, files and user types stay cached.
            _objects = null;
            _types = null;
        }

        public override SqlDatabase Copy()
        {
            // The copy shares the connection but none of the cached collections, which it loads
            // again on demand.
            return new SqLiteSqlDatabase(Connection, Name);
        }

        /// <summary>
        /// Runs the script in one transaction, batch by batch at the GO lines; an error rolls all
        /// of it back.
        /// </summary>
        public override int ExecuteSqlInTransaction(int queryTimeout, string commandText, bool throwOnError, OnDataResultEventHandler resultCallback, OnMessageEventHandler messageCallback)
        {
            // The handler is attached before the connection opens, so a failure to connect is also
            // reported through it.
            OnMessage += messageCallback;
            try
            {
                using (var connection = (SQLiteConnection)Connection.GetConnection(Name))
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var sqlCommand in SplitBatches(commandText))
                    {
                        SendMessage(sqlCommand);
                        using (var cmd = new SQLiteCommand(sqlCommand, connection, transaction))
                        {
                            cmd.CommandTimeout = queryTimeout;
                            // A negative count from ExecuteNonQuery is shown as 0 in the message.
                            SendMessage($"\nCommand Completed Successfully ({Math.Max(cmd.ExecuteNonQuery(), 0)} rows affected)\n");
                        }
                    }
                    // Reached only after every batch has run without an exception.
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                // With throwOnError false the error is only reported, and the method returns 0,
                // the same value as a success.
                SendMessage(ex.Message, SqlMessage.MessageType.Error);
                if (throwOnError)
                    throw;
            }
            finally
            {
                // Detaching in finally means a rethrown error does not leave the caller's handler
                // subscribed.
                OnMessage -= messageCallback;
            }
            return 0;
        }

        /// <summary>
        /// Runs the script batch by batch at the GO lines; a failed batch is reported and the rest
        /// still run. Returns the number of result tables.
        /// </summary>
        public override int ExecuteSql(int queryTimeout, string commandText, OnDataResultEventHandler resultCallback, OnMessageEventHandler messageCallback)
        {
            // result counts result tables across all batches. totalErrors only decides whether the
            // closing warning is sent.
            int result = 0;
            var totalErrors = 0;

            OnMessage += messageCallback;

            // Every batch shares this one connection, so connection-scoped state such as temporary
            // tables carries from one batch to the next.
            using (var connection = (SQLiteConnection)Connection.GetConnection(Name))
            {
                foreach (var sqlCommand in SplitBatches(commandText))
                {
                    SendMessage(sqlCommand);
                    var startTime = DateTime.Now;
                    try
                    {
                        // Each batch gets a fresh dataset, so tables from earlier batches are not
                        // passed on again.
                        var dataset = new SqLiteSqlClientDataSet(this) { CommandTimeout = queryTimeout };
                        dataset.Execute(connection, sqlCommand);

                        SendMessage($"\nCommand Completed Successfully in {DateTime.Now - startTime}\n");

                        foreach (System.Data.DataTable resultTable in dataset.Tables)
                        {
                            // Each table goes out with the batch text that produced it. Tables are
                            // counted even when there is no callback.
                            resultCallback?.Invoke(sqlCommand, resultTable, dataset.ReadOnly);
                            result += 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        SendMessage($"*** ERROR: {ex.Message} ***", SqlMessage.MessageType.Error);
                        totalErrors += 1;
                    }
                }
            }

            if (totalErrors > 0)
                SendMessage("\n\n*** Warning Command Batch Completed with Errors ***", SqlMessage.MessageType.Error);

            OnMessage -= messageCallback;
            return result;
        }

        private static string[] SplitBatches(string commandText)
        {
            // A separator is GO at the start of a line, followed only by optional whitespace and
            // the line end, in any letter case. The appended newline lets a GO on the last line
            // match. Pieces are trimmed and blank ones dropped, so leading, trailing or repeated
            // GO lines give no empty batches. Example: "a\nGO\nb" gives ["a", "b"]. A GO on the
            // very first line has no newline before it, so it stays inside the first batch.
            return Array.FindAll(Array.ConvertAll(Regex.Split(commandText + "\n", @"\nGO\s*?\r|\nGO\s*?\n|\nGO\s*?\z", RegexOptions.IgnoreCase), s => s.Trim()), s => s.Length > 0);
        }
    }
}
