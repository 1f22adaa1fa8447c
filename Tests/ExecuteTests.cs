using System;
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
    /// file, and the -s -d -t -l options. Needs the PostgreSQL database belverel_test, reached as
    /// the current user over the local socket (.ci/run makes it).
    /// </summary>
    public class ExecuteTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "belverel-" + Guid.NewGuid().ToString("N"));
        private readonly PostgresSqlServerConnection postgres = new PostgresSqlServerConnection { Name = "pg", ServerName = "/var/run/postgresql", UserName = Environment.UserName };

        public ExecuteTests()
        {
            Directory.CreateDirectory(dir);
            var sqlite = new SqLiteSqlServerConnection { Name = "lite", FileName = Path.Combine(dir, "lite.db") };

            // settings.xml as the connections write it, where Global looks for it under $HOME.
            var settingsDir = Path.Combine(dir, ".local", "share", "Belverel", "SQLToolsExplorer");
            Directory.CreateDirectory(settingsDir);
            var settings = Path.Combine(settingsDir, "settings.xml");
            using (var writer = XmlWriter.Create(settings))
            {
                writer.WriteStartElement("Settings");
                postgres.WriteXml(writer);
                sqlite.WriteXml(writer);
                writer.WriteEndElement();
            }
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Starts the executor under Mono with this test's folder as its home.
        /// </summary>
        private int Run(out string output, params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Belverel.SQLTools.Execute.exe");
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["HOME"] = dir;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 255 ? -1 : process.ExitCode;
            }
        }

        private string Script(string text)
        {
            var file = Path.Combine(dir, "script.sql");
            File.WriteAllText(file, text);
            return file;
        }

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
            var file = Script("drop table if exists exec_test\nGO\ncreate table exec_test (id int primary key, name text)\ngo\ninsert into exec_test values (1, 'a'), (2, 'b')\nGO\nselect * from exec_test\n");

            Assert.Equal(0, Run(out var output, "-spg", "-dbelverel_test", "-t30", "-l" + log, file));

            Assert.Contains("insert into exec_test values (1, 'a'), (2, 'b')", output);
            Assert.Contains("Command Completed Successfully", output);
            Assert.DoesNotContain("ERROR", output);
            Assert.Equal(2L, Scalar("select count(*) from exec_test"));
            var logText = File.ReadAllText(log);
            Assert.StartsWith("Command Batch Started On", logText);
            Assert.Contains("select * from exec_test", logText);
        }

        [Fact]
        public void AFailedBatchIsReportedAndTheRestStillRun()
        {
            var file = Script("drop table if exists exec_fail\nGO\nselect * from no_such_table\nGO\ncreate table exec_fail (id int)\nGO\n");

            Assert.Equal(0, Run(out var output, "-spg", "-dbelverel_test", file));

            Assert.Contains("*** ERROR:", output);
            Assert.Contains("no_such_table", output);
            Assert.Contains("*** Warning Command Batch Completed with Errors ***", output);
            Assert.Equal(0L, Scalar("select count(*) from exec_fail"));
        }

        [Fact]
        public void MissingScriptAndUnknownConnectionReturnMinusOneWithTheirMessage()
        {
            Assert.Equal(-1, Run(out var output, "-spg", "-dbelverel_test", Path.Combine(dir, "missing.sql")));
            Assert.Contains("SQL Script File Not Found", output);

            Assert.Equal(-1, Run(out output, "-snone", "-dbelverel_test", Script("select 1")));
            Assert.Contains("Cannot find Server Connection Details", output);
        }

        [Fact]
        public void TooFewArgumentsPrintUsage()
        {
            Assert.Equal(-1, Run(out var output, "-spg", Script("select 1")));
            Assert.Contains("USAGE: Belverel.SQLTools.Execute", output);
        }

        [Fact]
        public void SqLiteDatabasesStayClosedWithoutALicence()
        {
            Assert.Equal(-1, Run(out var output, "-slite", "-dmain", Script("create table t (id int)")));
            Assert.Contains("Object reference not set", output);
        }
    }
}
