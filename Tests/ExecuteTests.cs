/*
 * Runs the Execute program as a child process and checks its exit code, its console output, its
 * log file and the database afterwards, then drives the Postgres and SQLite provider classes
 * directly. The constructor builds a throwaway home folder holding settings.xml with the
 * connections "pg" and "lite". Run points HOME at that folder so the executor finds them, and
 * Dispose deletes it. Scalar reads Postgres over its own connection, so each check sees the
 * server's state rather than anything the code under test reports. The Postgres and SqLite helpers
 * run a setup script and hand back the database object that later steps script against.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Belverel.SQLTools.Common;
using Belverel.SQLTools.Postgres;
using Belverel.SQLTools.SqLite;
using Npgsql;
using Xunit;

namespace Belverel.SQLTools.Tests
{
    /// <summary>
    /// Runs Belverel.SQLTools.Execute as its users do: saved connections in settings.xml, a script
    /// file, and the -s -d -t -l options; then the Postgres and SQLite providers' own classes.
    /// Needs the PostgreSQL database belverel_test, reached as the current user over the local
    /// socket (.ci/run makes it). SQLite databases are opened behind the licence check.
    /// </summary>
    public class ExecuteTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives each test its own folder, so no two tests share
        /// settings.xml, script.sql, run.log or lite.db.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "belverel-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// ServerName holds the socket folder rather than a host name. The connection is named
        /// "pg", which is the value the -s option selects.
        /// </summary>
        private readonly PostgresSqlServerConnection postgres = new PostgresSqlServerConnection { Name = "pg", ServerName = "/var/run/postgresql", UserName = Environment.UserName };

        public ExecuteTests()
        {
            Directory.CreateDirectory(dir);
            // lite.db sits inside dir, so Dispose removes it along with everything else; the file
            // does not have to exist when the settings are written.
            var sqlite = new SqLiteSqlServerConnection { Name = "lite", FileName = Path.Combine(dir, "lite.db") };

            // settings.xml as the connections write it, where Global looks for it under $HOME.
            var settingsDir = Path.Combine(dir, ".local", "share", "Belverel", "SQLToolsExplorer");
            Directory.CreateDirectory(settingsDir);
            var settings = Path.Combine(settingsDir, "settings.xml");
            // Disposing the writer at the end of the using flushes settings.xml to disk before any
            // test starts the executor that reads it.
            using (var writer = XmlWriter.Create(settings))
            {
                // A single Settings root wraps both connection elements, and each connection
                // writes its own element inside it.
                writer.WriteStartElement("Settings");
                postgres.WriteXml(writer);
                sqlite.WriteXml(writer);
                writer.WriteEndElement();
            }
        }

        public void Dispose()
        {
            // The recursive delete also takes the script, the log and any SQLite file a test
            // created.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Starts the executor under Mono with this test's folder as its home.
        /// </summary>
        private int Run(out string output, params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Belverel.SQLTools.Execute.exe");
            // Each argument is wrapped in double quotes, so a temp path containing spaces still
            // reaches the program as one argument.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // The executor looks for settings.xml under $HOME, so pointing HOME at dir makes it
            // read only this test's two connections.
            start.EnvironmentVariables["HOME"] = dir;
            // MONO_IOMAP=all asks Mono to ignore case and backslash separators in file paths, so
            // Windows-style paths inside the executor still resolve.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit; waiting first could hang
                // once the pipe buffer filled and the child blocked on writing.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Unix keeps only the low byte of an exit code, so a program returning -1 shows up
                // as 255. That value is mapped back here, so tests can assert -1.
                return process.ExitCode == 255 ? -1 : process.ExitCode;
            }
        }

        /// <summary>
        /// Every call writes to the same script.sql and overwrites the previous script, then
        /// returns its path for use as the executor's file argument.
        /// </summary>
        private string Script(string text)
        {
            var file = Path.Combine(dir, "script.sql");
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// count(*) comes back from Postgres as bigint, which is why the assertions compare against
        /// long values such as 2L.
        /// </summary>
        private object Scalar(string sql)
        {
            using (var conn = (NpgsqlConnection)postgres.GetConnection("belverel_test"))
            using (var cmd = new NpgsqlCommand(sql, conn))
                return cmd.ExecuteScalar();
        }

        [Fact]
        public void RunsAScriptOfSeveralBatchesOnPostgresAndWritesTheLog()
        {
            var log = Path.Combine(dir, "run.log");
            // Four batches split on GO lines, written once in lower case to show that the
            // separator is matched without regard to case. The last batch has no trailing GO.
            var file = Script("drop table if exists exec_test\nGO\ncreate table exec_test (id int primary key, name text)\ngo\ninsert into exec_test values (1, 'a'), (2, 'b')\nGO\nselect * from exec_test\n");

            // Each option's value is joined to its letter with no space. -spg selects the saved
            // connection and -l gives the log path.
            Assert.Equal(0, Run(out var output, "-spg", "-dbelverel_test", "-t30", "-l" + log, file));

            // The output echoes each batch's text along with its completion message.
            Assert.Contains("insert into exec_test values (1, 'a'), (2, 'b')", output);
            Assert.Contains("Command Completed Successfully", output);
            Assert.DoesNotContain("ERROR", output);
            // Two rows means the insert batch ran after the create batch, in script order.
            Assert.Equal(2L, Scalar("select count(*) from exec_test"));
            var logText = File.ReadAllText(log);
            // The log begins with the batch header rather than with the first batch's text.
            Assert.StartsWith("Command Batch Started On", logText);
            Assert.Contains("select * from exec_test", logText);
        }

        [Fact]
        public void AFailedBatchIsReportedAndTheRestStillRun()
        {
            // The middle batch fails, and the create batch after it must still run.
            var file = Script("drop table if exists exec_fail\nGO\nselect * from no_such_table\nGO\ncreate table exec_fail (id int)\nGO\n");

            // A failed batch still gives exit code 0; only the error text and the warning line in
            // the output show the failure.
            Assert.Equal(0, Run(out var output, "-spg", "-dbelverel_test", file));

            Assert.Contains("*** ERROR:", output);
            Assert.Contains("no_such_table", output);
            Assert.Contains("*** Warning Command Batch Completed with Errors ***", output);
            // A count of 0 rather than an error proves that exec_fail exists, so the batch after
            // the failure did run.
            Assert.Equal(0L, Scalar("select count(*) from exec_fail"));
        }

        [Fact]
        public void MissingScriptAndUnknownConnectionReturnMinusOneWithTheirMessage()
        {
            Assert.Equal(-1, Run(out var output, "-spg", "-dbelverel_test", Path.Combine(dir, "missing.sql")));
            Assert.Contains("SQL Script File Not Found", output);

            // "none" names no connection in settings.xml.
            Assert.Equal(-1, Run(out output, "-snone", "-dbelverel_test", Script("select 1")));
            Assert.Contains("Cannot find Server Connection Details", output);
        }

        [Fact]
        public void TooFewArgumentsPrintUsage()
        {
            // Without -d there are too few arguments, so the usage text is printed and -1
            // returned.
            Assert.Equal(-1, Run(out var output, "-spg", Script("select 1")));
            Assert.Contains("USAGE: Belverel.SQLTools.Execute", output);
        }

        [Fact]
        public void SqLiteDatabasesStayClosedWithoutALicence()
        {
            // The failure shows up as a null-reference message in the output, not as a licence
            // message.
            Assert.Equal(-1, Run(out var output, "-slite", "-dmain", Script("create table t (id int)")));
            Assert.Contains("Object reference not set", output);
        }

        private SqlDatabase Postgres(string setup)
        {
            var database = postgres.GetServer().Databases["belverel_test"];
            // The setup runs in one transaction, so a setup that fails aborts the test before any
            // assertion.
            database.ExecuteSqlInTransaction(30, setup, true, null, null);
            return database;
        }

        private SqlDatabase SqLite(string setup)
        {
            // A fresh connection object with only the file name, pointing at the same lite.db as
            // the "lite" entry in settings.xml.
            var database = new SqLiteSqlDatabase(new SqLiteSqlServerConnection { FileName = Path.Combine(dir, "lite.db") }, "main");
            database.ExecuteSqlInTransaction(30, setup, true, null, null);
            return database;
        }

        [Fact]
        public void PostgresIndexesScriptTheirKindAndDropAndCreateAgain()
        {
            var database = Postgres("drop table if exists ix_test\nGO\ncreate table ix_test (id int primary key, name text)\nGO\ncreate index ix_test_name on ix_test (name)");
            var indexes = ((SqlTable)database.UserTables["ix_test"]).Indexes;

            // ix_test_pkey is the name Postgres gives the primary key of ix_test by default.
            Assert.Contains("PRIMARY KEY (id)", indexes["ix_test_pkey"].ScriptCreate());
            var index = indexes["ix_test_name"];
            // The index object read before the drop is reused for the create afterwards, so it
            // must keep its definition once the index is gone from the server.
            database.ExecuteSqlInTransaction(30, index.ScriptDrop(), true, null, null);
            Assert.Equal(0L, Scalar("select count(*) from pg_indexes where indexname = 'ix_test_name'"));
            database.ExecuteSqlInTransaction(30, index.ScriptCreate(), true, null, null);
            Assert.Equal(1L, Scalar("select count(*) from pg_indexes where indexname = 'ix_test_name'"));
        }

        [Fact]
        public void PostgresNewTableTakesATypeNoColumnUsesYet()
        {
            var database = Postgres("drop table if exists uuid_test");
            var table = database.CreateNewTable(database, -1, null, "uuid_test");
            // No column of the database uses uuid yet, so the new table has to accept a type
            // outside those already in use.
            table.Columns.Add(table.CreateNewColumn(database, 1, "id", "uuid", 0, 0, false));
            table.Columns.Add(table.CreateNewColumn(database, 2, "name", "character varying", 1, 20, false));

            database.ExecuteSqlInTransaction(30, table.ScriptCreate(), true, null, null);

            // information_schema reports varchar under its full name, "character varying".
            Assert.Equal("character varying", Scalar("select data_type from information_schema.columns where table_name = 'uuid_test' and column_name = 'name'"));
        }

        [Fact]
        public void PostgresFailedRunRollsBackAndLeavesNoMessageHandlerBehind()
        {
            var database = Postgres("drop table if exists tx_test");
            int first = 0, second = 0;
            // The second batch fails, so the whole run must roll back, including the create in the
            // first batch; the exception type is not pinned.
            Assert.ThrowsAny<Exception>(() => database.ExecuteSqlInTransaction(30, "create table tx_test (id int)\nGO\nselect * from no_such_table", true, null, (text, severity) => first++));
            // This records how many messages the first handler got, so any message arriving after
            // the failed run can be detected.
            var before = first;
            Assert.Equal(0L, Scalar("select count(*) from pg_tables where tablename = 'tx_test'"));

            // This run uses a new handler. If the first one had stayed attached, the count in
            // first would grow past before.
            database.ExecuteSql(30, "select 1", null, (text, severity) => second++);

            Assert.Equal(before, first);
            // Even "select 1" must produce at least one message for the handler passed to this
            // run.
            Assert.True(second > 0);
        }

        [Fact]
        public void AFailedWriteFromAnEditedDataSetIsLeftOnItsRow()
        {
            // The check constraint rejects the value 'bad', so only the first added row fails on
            // the server.
            Postgres("drop table if exists edit_test\nGO\ncreate table edit_test (id int primary key, name text check (name <> 'bad'))\nGO\ninsert into edit_test values (1, 'a')");
            var dataset = new PostgresClientDataSet(postgres.GetServer().Databases["belverel_test"]);
            using (var conn = (IDbConnection)postgres.GetConnection("belverel_test"))
                dataset.Execute(conn, "select * from public.edit_test");

            // No update call follows; adding a row to the loaded table is enough to send it to the
            // server.
            var bad = dataset.Table.Rows.Add(2, "bad");
            var good = dataset.Table.Rows.Add(3, "c");

            // RowError carries the server's error text, which names the constraint.
            Assert.Contains("edit_test_name_check", bad.RowError);
            // The failed row stays Added instead of being accepted, so it can still be fixed and
            // written again.
            Assert.Equal(DataRowState.Added, bad.RowState);
            Assert.False(good.HasErrors);
            // 2 is the original row plus the good row; the bad row never reached the table.
            Assert.Equal(2L, Scalar("select count(*) from edit_test"));
        }

        [Fact]
        public void AnEditedDataSetOfASelectWithWhereAndOrderBySavesItsChange()
        {
            Postgres("drop table if exists order_test\nGO\ncreate table order_test (id int primary key, name text)\nGO\ninsert into order_test values (1, 'a'), (2, 'b')");
            var dataset = new PostgresClientDataSet(postgres.GetServer().Databases["belverel_test"]);
            using (var conn = (IDbConnection)postgres.GetConnection("belverel_test"))
                dataset.Execute(conn, "select * from public.order_test where id > 0 order by id");

            // With "order by id", Rows[1] is id 2. The where and order by clauses must not stop
            // the dataset from writing the edit back.
            dataset.Table.Rows[1]["name"] = "z";

            Assert.False(dataset.Table.Rows[1].HasErrors);
            Assert.Equal("z", Scalar("select name from order_test where id = 2"));
        }

        [Fact]
        public void AnEditedDataSetWithoutAKeyWritesOnlyItsOwnRowAndFailsOnARowGoneFromTheServer()
        {
            // With no key, each row can only be matched by its values, including the row that is
            // all nulls.
            Postgres("drop table if exists null_test\nGO\ncreate table null_test (id int, name text)\nGO\ninsert into null_test values (1, 'a'), (3, 'c'), (4, 'd'), (null, null)");
            var dataset = new PostgresClientDataSet(postgres.GetServer().Databases["belverel_test"]);
            using (var conn = (IDbConnection)postgres.GetConnection("belverel_test"))
                dataset.Execute(conn, "select * from null_test order by id");
            // Ascending order in Postgres puts nulls last, so these three rows are ids 1, 3 and 4,
            // and the null row is Rows[3].
            var rows = new[] { dataset.Table.Rows[0], dataset.Table.Rows[1], dataset.Table.Rows[2] };
            // id 4 is deleted on the server behind the dataset, so its row in the dataset becomes
            // stale.
            Scalar("delete from null_test where id = 4");

            rows[0]["name"] = "z";
            rows[1].Delete();
            // Updating id 4 matches nothing on the server, which is what gives the "No rows
            // updated!" error checked below.
            rows[2]["name"] = "y";

            // Exactly one 'z' means the edit of id 1 reached only its own row.
            Assert.Equal(1L, Scalar("select count(*) from null_test where name = 'z'"));
            // The all-null row survives the edit and the delete of the other rows.
            Assert.Equal(1L, Scalar("select count(*) from null_test where id is null"));
            Assert.Equal("No rows updated!", rows[2].RowError);
        }

        [Fact]
        public void SqLiteEditedDataSetWithoutAKeyWritesOnlyItsOwnRowAndFailsOnARowGoneFromTheFile()
        {
            // Rows are inserted out of order so that the select's "order by id desc" decides which
            // rows land in rows[0..2].
            var database = SqLite("create table null_test (id int, name text)\nGO\ninsert into null_test values (4, 'd'), (3, 'c'), (1, 'a'), (null, null)");
            var dataset = new SqLiteSqlClientDataSet(database);
            using (var conn = (IDbConnection)database.Connection.GetConnection("main"))
                dataset.Execute(conn, "select * from null_test order by id desc");
            // SQLite sorts nulls lowest, so descending order gives ids 4, 3, 1, with the null row
            // last; rows[0] is id 4 and rows[2] is id 1.
            var rows = new[] { dataset.Table.Rows[0], dataset.Table.Rows[1], dataset.Table.Rows[2] };
            database.ExecuteSqlInTransaction(30, "delete from null_test where id = 4", true, null, null);

            rows[2]["name"] = "z";
            rows[1].Delete();
            rows[0]["name"] = "y";

            var left = new System.Collections.Generic.List<string>();
            // The callback gets each result table. Joining its first column gives one string per
            // result, with null shown as 'null' because of coalesce.
            database.ExecuteSql(30, "select coalesce(name, 'null') from null_test order by id", (sql, table, readOnly) => left.Add(string.Join(",", Array.ConvertAll(table.Select(), r => r[0].ToString()))), null);
            // "null,z" means ids 3 and 4 are gone, id 1 was renamed to z, and the null row (sorted
            // first in ascending order) is left as it was.
            Assert.Equal(new[] { "null,z" }, left);
            Assert.Equal("No rows updated!", rows[0].RowError);
        }

        [Fact]
        public void SqLiteNewTableScriptsItsColumnsAndIndexesDrop()
        {
            var database = SqLite("create table other (id int)");
            var table = database.CreateNewTable(database, -1, null, "people");
            var id = table.CreateNewColumn(database, 1, "id", "integer", 0, 0, true);
            id.PrimaryKey = true;
            var name = table.CreateNewColumn(database, 2, "name", "varchar", 0, 20, false);
            // The default is given as the SQL literal 'x', quotes included; after a refresh it
            // reads back as x.
            name.Default = new SqlDefault(database, -1, string.Empty, "'x'");
            table.Columns.Add(id);
            table.Columns.Add(name);

            // The table script and the index statement run together in one transaction.
            database.ExecuteSqlInTransaction(30, table.ScriptCreate() + "create index ix_people_name on people (name)", true, null, null);
            // Refresh reloads the schema, so UserTables can see the new table and its index.
            database.Refresh();

            var created = (SqlTable)database.UserTables["people"];
            var column = (SqlColumn)created.Columns["name"];
            Assert.Equal(new object[] { "varchar", 20, false, "x" }, new object[] { column.DataTypeName, column.Length, column.Nullable, column.Default.Default });
            Assert.True(((SqlColumn)created.Columns["id"]).PrimaryKey);

            database.ExecuteSqlInTransaction(30, created.Indexes["ix_people_name"].ScriptDrop(), true, null, null);
            database.Refresh();
            // An empty list shows that the primary key on id is not counted among the indexes,
            // leaving only the one that was dropped.
            Assert.Empty(((SqlTable)database.UserTables["people"]).Indexes);
        }
    }
}
