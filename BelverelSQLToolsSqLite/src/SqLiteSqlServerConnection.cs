/*
 * Holds the settings for one SQLite database file and turns them into open SQLiteConnection
 * objects, connection strings and an XML element. FileName drives both the Data Source of every
 * connection string and the displayed ServerName. GetServer hands out one cached SqLiteSqlServer
 * built on this connection. Each GetConnection call opens a new connection that the caller owns
 * and must dispose, and sets Connected to whether opening worked.
 */
using Belverel.SQLTools.Common;
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Xml;

namespace Belverel.SQLTools.SqLite
{
    /// <summary>
    /// Represents a SQLite Server Connection
    /// </summary>
    public class SqLiteSqlServerConnection : SqlServerConnection
    {
        // Backing store for the Native SQL Server
        protected SqlServer _sqlServer;

        protected string _fileName = string.Empty;

        public string FileName
        {
            get { return _fileName; }
            set
            {
                _fileName = value;
                // Setting the path also renames the server to the file name without extension, so
                // data/shop.db shows as shop.
                this.ServerName = Path.GetFileNameWithoutExtension(_fileName);
            }
        }

        public override SqlServerType ServerType
        {
            get { return SqlServerType.SQLite; }
            // The type is fixed at SQLite; assignments are ignored.
            set
            {

            }
        }

        /// <summary>
        /// SqlServerConnection
        /// </summary>
        public SqLiteSqlServerConnection()
            : base()
        {            
            ServerName = "SQLite";
            ConnectionType = SqlServerConnectionType.SqlServerAuthentication;
            HideSystemObjects = false;
        }

        /// <summary>
        /// GetConnectionString
        /// </summary>
        /// <returns></returns>        
        public override string GetConnectionString()
        {
            // Credentials are added only when UserName is set, and the path is wrapped in double
            // quotes so spaces in it stay part of the value.
            if (!string.IsNullOrEmpty(UserName))
            {
                return $"Data Source=\"{FileName}\";User ID={UserName};Password={Password};";
            }
            return $"Data Source=\"{FileName}\"";
        }

        /// <summary>
        /// GetConnection
        /// </summary>
        /// <returns></returns>
        public override IDbConnection GetConnection()
        {
            try
            {
                // A missing file is created empty first, so opening a new path yields a fresh
                // database instead of an error; only this overload does this.
                if (!File.Exists(FileName))
                {
                    SQLiteConnection.CreateFile(FileName);
                }

                var conn = new SQLiteConnection(GetConnectionString());
                conn.Open();
                this.Connected = true;
                return conn;
            }
            catch 
            {
                Connected = false;
                throw;
            }
        }

        /// <summary>
        /// GetConnection
        /// </summary>
        /// <param name="databaseName"></param>
        /// <returns></returns>
        public override IDbConnection GetConnection(string databaseName)
        {
            // Unlike the parameterless overload this one never creates the file, and
            // GetConnectionString(databaseName) builds the same string for any name, so every
            // database name opens FileName.
            try
            {
                var conn = new SQLiteConnection(GetConnectionString(databaseName));
                conn.Open();
                Connected = true;
                return conn;
            }
            catch 
            {
                Connected = false;                
                throw;
            }
        }

        
        public override string GetConnectionString(string databaseName)
        {
            if (!string.IsNullOrEmpty(UserName))
            {
                return $"Data Source=\"{FileName}\";User ID={UserName};Password={Password};";
            }
            return $"Data Source=\"{FileName}\"";
        }

        
        public override bool TestConnection()
        {
            // Success is signalled by returning true; a failed open throws out of this method
            // rather than returning false.
            using (GetConnection())
            {

            }
            return true;
        }

        /// <summary>
        /// Get the native sql server for this connection
        /// </summary>
        /// <returns></returns>
        public override SqlServer GetServer()
        {
            // The server is created once and reused, so its cached database list survives between
            // calls until its Refresh runs.
            if(_sqlServer == null)
            {
                _sqlServer = new SqLiteSqlServer(this);
            }
            return _sqlServer;
        }

        public override IDataAdapter CreateDataAdapter(IDbConnection connection, string cmdText)
        {
            return new SQLiteDataAdapter(cmdText, (SQLiteConnection)connection);
        }

        /// <summary>
        /// ReadXml
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>        
        public override void ReadXml(XmlReader reader)
        {
            // Reads only the attributes of a Connection element; AssemblyName, ClassName and
            // unknown attributes are ignored. Attributes apply in document order, so the filename
            // attribute written after server resets ServerName to the file's stem.
            if (reader.NodeType == XmlNodeType.Element && reader.Name.CompareTo("Connection") == 0)
            {
                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "name":
                            this.Name = reader.Value;
                            break;
                        case "server":
                            this.ServerName = reader.Value;
                            break;
                        case "filename":
                            this.FileName = reader.Value;
                            break;
                        case "username":
                            this.UserName = reader.Value;
                            break;
                        case "password":
                            this.Password = Decrypt(reader.Value);
                            break;
                    }
                }
            }
            return;
        }

        /// <summary>
        /// WriteXml
        /// </summary>
        /// <param name="writer"></param>
        /// <returns></returns>        
        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("Connection");
            // Keeps the part of the assembly's full name before the first comma, that is its
            // simple name without version and culture.
            writer.WriteAttributeString("AssemblyName", this.GetType().Assembly.FullName.Substring(0, this.GetType().Assembly.FullName.IndexOf(",")));            
            writer.WriteAttributeString("ClassName", this.GetType().ToString());
            writer.WriteAttributeString("name", this.Name);
            writer.WriteAttributeString("server", this.ServerName);
            writer.WriteAttributeString("filename", this.FileName);
            writer.WriteAttributeString("username", this.UserName);
            // The password is written through Encrypt and read back through Decrypt in ReadXml.
            writer.WriteAttributeString("password", Encrypt(this.Password));
            writer.WriteEndElement();
        }
    }
}
