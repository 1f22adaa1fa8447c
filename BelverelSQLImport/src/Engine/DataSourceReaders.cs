/*
 * Reads a table from an external source into a DataTable: the base reader builds its table lazily
 * and fills it through two virtual hooks. The DataTable property is first touched by LoadData,
 * Columns or the base GetRowCount, and that first access runs LoadSchema, so column definitions
 * exist before any rows are added. The OLE DB reader opens a new connection for each operation
 * from GetConnectionString and names the table by Name. The CSV reader's constructor writes a
 * Schema.ini next to the file and derives Name from the file name, so it must finish before
 * anything queries the file.
 */
using System;
using System.Text;
using System.Data.OleDb;
using System.Data;
using System.Collections.Specialized;
using System.IO;

namespace Belverel.SQLImport.Engine
{
    public class DataSourceReader
    {
        /// <summary>
        /// Stays null until the DataTable getter first runs.
        /// </summary>
        DataTable _DataTable = null;
        private string _Name = string.Empty;
        private bool _SingleTable = false;
        private bool _loaded = false;

        public string Name 
        { 
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
            } 
        }

        public virtual DataTable DataTable
        {
            get
            {
                // Built and given its schema once, so later changes to Name do not reshape a table
                // that already exists.
                if (_DataTable == null)
                {
                    _DataTable = new DataTable();
                    this.LoadSchema(_DataTable);
                }
                return _DataTable;
            }
        }

        public virtual DataColumnCollection Columns
        {
            get
            {
                return DataTable.Columns;
            }
        }

        public bool SingleTable
        {
            get
            {
                return _SingleTable;
            }
            set
            {
                _SingleTable = value;
            }
        }

        public bool Loaded
        {
            get
            {
                return this._loaded;
            }
            set
            {
                this._loaded = value;
            }
        }
        
        public DataSourceReader(){}

        /// <summary>
        /// Touching DataTable loads the schema, so before LoadData this returns 0 rather than
        /// failing.
        /// </summary>
        public virtual long GetRowCount()
        {
            return DataTable.Rows.Count;
        }

        public virtual void LoadSchema(DataTable dataTable)
        {

        }

        /// <summary>
        /// Goes through the DataTable property, so the schema is loaded before rows are filled.
        /// </summary>
        public void LoadData()
        {
            this.LoadData(DataTable);
        }

        public virtual void LoadData(DataTable dataTable)
        {

        }
        
        public virtual StringCollection GetTableNames()
        {
            return new StringCollection();
        }

    }

    class OleDbDataSourceReader : DataSourceReader
    {
        private string _driver;

        public string Driver
        {
            get 
            { 
                return _driver; 
            }
            set 
            {
                _driver = value; 
            }
        }

        public OleDbDataSourceReader() : base(){}

        /// <summary>
        /// Every OLE DB operation in this class passes this value straight to OleDbConnection, so
        /// subclasses must override it.
        /// </summary>
        public virtual string GetConnectionString()
        {
            return String.Empty;
        }

        /// <summary>
        /// FillSchema with SchemaType.Source adds columns as the provider reports them, with no
        /// rows; GetSqlCommand and the column mapper later read these columns.
        /// </summary>
        public override void LoadSchema(DataTable dataTable)
        {
            using (OleDbConnection olecon = new OleDbConnection(GetConnectionString()))
            {
                olecon.Open();

                using (OleDbDataAdapter adapter = new OleDbDataAdapter(String.Format("SELECT * FROM [{0}]", Name), olecon))
                {
                    adapter.FillSchema(dataTable, SchemaType.Source);
                }
            }
        }

        /// <summary>
        /// GetSqlCommand reads Columns, which loads the schema first if that has not happened yet.
        /// Loaded is set only after Fill returns, so an exception leaves it unchanged.
        /// </summary>
        public override void LoadData(DataTable dataTable)
        {

            using (OleDbConnection olecon = new OleDbConnection(GetConnectionString()))
            {
                olecon.Open();
               
                using (OleDbDataAdapter adapter = new OleDbDataAdapter(GetSqlCommand(), olecon))
                {
                    adapter.Fill(dataTable);
                }
            }

            this.Loaded = true;
        }

        public override long GetRowCount()
        {
            return GetRowCount(Name);
        }

        /// <summary>
        /// The method returns 0 on any exception, such as an open failure or a missing table, and
        /// also on a null or DBNull result. A 0 therefore does not distinguish an empty table from
        /// an error.
        /// </summary>
        public virtual long GetRowCount(string tableName)
        {
            try
            {
                using (OleDbConnection olecon = new OleDbConnection(GetConnectionString()))
                {
                    olecon.Open();
                    using (OleDbCommand cmd = new OleDbCommand(String.Format("SELECT COUNT(*) FROM [{0}]", tableName), olecon))
                    {
                        object result = cmd.ExecuteScalar();

                        if ((result != null) && (result != System.DBNull.Value))
                        {
                            return Int64.Parse(result.ToString());
                        }
                    }
                }
            }
            catch
            {
                 
            }
            return 0;
        }

        /// <summary>
        /// In the OLE DB TABLES schema, column 2 is the table name. One leading and one trailing
        /// single quote are stripped, so 'Orders' becomes Orders.
        /// </summary>
        public override System.Collections.Specialized.StringCollection GetTableNames()
        {
            System.Collections.Specialized.StringCollection tables = new StringCollection();

            using (OleDbConnection olecon = new OleDbConnection(GetConnectionString()))
            {
                olecon.Open();
                DataTable dataTable = olecon.GetSchema("TABLES");

                foreach (DataRow dr in dataTable.Rows)
                {
                    String name = dr[2].ToString();

                    if (name.StartsWith("'"))
                    {
                        name = name.Substring(1);
                    }

                    if (name.EndsWith("'"))
                    {
                        name = name.Substring(0, name.Length - 1);
                    }

                    tables.Add(name);
                }
            }

            return tables;
        }

        /// <summary>
        /// Column names are bracketed, and at most 255 are listed. max starts at 255 and the loop
        /// stops when it reaches 0, so a 300-column table selects only its first 255. With no
        /// columns the query falls back to SELECT *.
        /// </summary>
        private string GetSqlCommand()
        {
            StringBuilder sb = new StringBuilder();

            if (Columns != null && Columns.Count > 0)
            {
                sb.Append("SELECT ");
                bool hasCol = false;
                int max = 255;

                foreach (DataColumn dc in Columns)
                {
                    if (hasCol)
                    {
                        sb.Append(", ");
                    }
                    sb.AppendFormat("[{0}]", dc.ColumnName);
                    hasCol = true;
                    max--;
                    if (max == 0)
                    {
                        break;
                    }
                }

                sb.AppendFormat(" FROM [{0}]", Name);

                return sb.ToString();
            }

            return String.Format("SELECT * FROM[{0}]", Name);
        }

    }

    class CsvDataSource : OleDbDataSourceReader
    {
        /// <summary>
        /// This folder is the connection's Data Source. The text provider treats the folder as the
        /// database and each file in it as a table, which is why Name holds only the file name.
        /// </summary>
        private string filePath;

        public CsvDataSource(string fileName)
            : base()
        {
            Driver = "Microsoft.Jet.OLEDB.4.0";
            filePath = System.IO.Path.GetDirectoryName(fileName);
            Name = System.IO.Path.GetFileName(fileName);
            SingleTable = true;

            // Any existing Schema.ini in that folder is deleted and rewritten with a section for
            // this file alone.
            string schemaIni = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fileName), "Schema.ini");

            if (System.IO.File.Exists(schemaIni))
            {
                System.IO.File.Delete(schemaIni); 
            }

            using (StreamWriter sw = System.IO.File.CreateText(schemaIni))
            {
                // The section name must match the file name, which is also the table name used in
                // queries.
                sw.WriteLine(String.Format("[{0}]",System.IO.Path.GetFileName(fileName)));
                sw.WriteLine("Format=Delimited({0})", CaluculateDelimiter(fileName));
                // The provider samples this many rows when it infers column types.
                sw.WriteLine("MaxScanRows=100");
                sw.WriteLine("CharacterSet=ANSI");
            }

            System.IO.File.SetAttributes(schemaIni, System.IO.File.GetAttributes(schemaIni) | FileAttributes.Hidden);
        }

        /// <summary>
        /// Only the first line is read. FileShare.ReadWrite lets the read succeed while another
        /// process has the file open. For an empty file every candidate splits into one piece, so
        /// the comma wins.
        /// </summary>
        private string CaluculateDelimiter(string fileName)
        {
            string headerLine = String.Empty;
                       
            using (System.IO.FileStream fs = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read,System.IO.FileShare.ReadWrite))
            {
                using (System.IO.StreamReader sr = new StreamReader(fs))
                {
                    headerLine = sr.ReadLine() ?? String.Empty;
                }
            }

            return GetMaxInstances(headerLine, ",;|\t");
        }

        public override string GetConnectionString()
        {
            // HDR=Yes makes the first line supply the column names.
            return String.Format("Provider={0};Data Source={1};Extended Properties=\"text;HDR=Yes;FMT=Delimited\"", Driver, filePath);
        }

        /// <summary>
        /// Each candidate is scored by how many pieces Split yields, and the highest score wins.
        /// Because a later candidate replaces the current one only when its score is strictly
        /// greater, ties go to the earlier character. For "a;b;c,d" the scores are comma 2,
        /// semicolon 3, pipe 1 and tab 1, so ";" is returned.
        /// </summary>
        private string GetMaxInstances(string line, string chars)
        {
            int numChars = chars.Length;

            int[] lengths = new int[numChars];
            int maxCharIndex = 0;

            for (int i = 0; i < numChars; i++)
            {
                lengths[i] = line.Split(char.Parse(chars.Substring(i, 1))).Length;
            }

            for (int i = 0; i < numChars; i++)
            {
                if (lengths[i] > lengths[maxCharIndex])
                {
                    maxCharIndex = i;
                }
            }

            return chars.Substring(maxCharIndex, 1);
        }

    }
}
