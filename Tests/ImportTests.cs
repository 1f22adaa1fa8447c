/*
 * Tests import rules that need no SQL Server and no OLE DB text driver. Map turns ADO.NET
 * DataColumns into SQL Server column types, CsvDataSource rewrites Schema.ini from a CSV header
 * line, and Import builds a CREATE TABLE script from mapped columns. The script test puts Map's
 * output straight into Import, so a change to either shows up there.
 */
using System;
using System.Data;
using System.IO;
using Belverel.SQLImport;
using Belverel.SQLImport.Engine;
using Belverel.SQLTools.Common;
using Belverel.SQLTools.MsSql;
using Xunit;

namespace Belverel.SQLTools.Tests
{
    /// <summary>
    /// The rules the import rests on that run without SQL Server or an OLE DB text driver: the
    /// column mapping, the Schema.ini of a delimited file, and the CREATE TABLE script.
    /// </summary>
    public class ImportTests
    {
        private static DataColumn Column(string name, Type type, int maxLength = -1)
        {
            // -1 is DataColumn's default for MaxLength and means no limit, which the mapping
            // treats as long text.
            return new DataColumn(name, type) { MaxLength = maxLength };
        }

        [Fact]
        public void MapGivesSqlServerTypesAndKeepsShortTextAsNvarchar()
        {
            // Each mapped column is rendered as its type name and length, so "int 4" reads as type
            // int, length 4.
            Func<DataColumn, string> map = dc => { var c = Map.CreateSqlColumn(dc); return c.DataTypeName + " " + c.Length; };

            Assert.Equal("int 4", map(Column("a", typeof(int))));
            Assert.Equal("float 8", map(Column("a", typeof(double))));
            Assert.Equal("uniqueidentifier 16", map(Column("a", typeof(Guid))));
            // 255 is the longest text kept as nvarchar; 256 characters, or no limit at all, become
            // ntext with length 16.
            Assert.Equal("nvarchar 255", map(Column("a", typeof(string), 255)));
            Assert.Equal("ntext 16", map(Column("a", typeof(string), 256)));
            Assert.Equal("ntext 16", map(Column("a", typeof(string))));
        }

        [Fact]
        public void CsvDataSourceReplacesSchemaIniWithTheDelimiterOfTheHeaderLine()
        {
            var dir = Path.Combine(Path.GetTempPath(), "belverel-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // A leftover section for another file proves that Schema.ini is replaced as a
                // whole, not appended to.
                File.WriteAllText(Path.Combine(dir, "Schema.ini"), "[old.csv]\r\n");
                // The header holds both ';' and ',', and ';' is the delimiter expected to be
                // picked.
                File.WriteAllText(Path.Combine(dir, "people.csv"), "id;name,first;amount\r\n1;a,b;2\r\n");

                var source = new CsvDataSource(Path.Combine(dir, "people.csv"));

                Assert.Equal("people.csv", source.Name);
                // The whole file must be exactly these four lines: the section for people.csv,
                // then its settings.
                Assert.Equal(new[] { "[people.csv]", "Format=Delimited(;)", "MaxScanRows=100", "CharacterSet=ANSI" },
                    File.ReadAllLines(Path.Combine(dir, "Schema.ini")));

                // An empty file has no header line and falls back to a comma.
                File.WriteAllText(Path.Combine(dir, "empty.csv"), "");
                // Only the constructor runs here; it alone rewrites Schema.ini.
                new CsvDataSource(Path.Combine(dir, "empty.csv"));
                Assert.Contains("Format=Delimited(,)", File.ReadAllLines(Path.Combine(dir, "Schema.ini")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ScriptCreateWritesLengthsPrecisionAndNullability()
        {
            // The types are the database's own list, so no server is reached.
            var database = new MsSqlDatabase(new MsSqlServerConnection { ServerName = "nohost" }, 5, "sales");
            var import = new Import(database, "dbo", "people");
            import.Add(Map.CreateSqlColumn(new DataColumn("name", typeof(string)) { MaxLength = 20, AllowDBNull = false }), "name");
            import.Add(Map.CreateSqlColumn(Column("amount", typeof(decimal))), "amount");
            import.Add(Map.CreateSqlColumn(Column("notes", typeof(string))), "notes");

            // Lengths come from MaxLength (20 gives nvarchar(20)). A decimal without set precision
            // becomes decimal(38, 0), and ntext takes no length. AllowDBNull=false gives NOT NULL.
            // Columns are tab-indented and lines end in CRLF.
            Assert.Equal("CREATE TABLE [dbo].[people] (\r\n" +
                "\t[name] nvarchar(20) NOT NULL,\r\n" +
                "\t[amount] decimal(38, 0) NULL,\r\n" +
                "\t[notes] ntext NULL\r\n)\r\n", import.ScriptCreate(import.Table));
        }
    }
}
