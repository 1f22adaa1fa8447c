/*
 * Builds OLE DB connection strings for SQL Server from the saved settings, opens connections with
 * them, and saves and loads those settings as a Connection element. Every query in MsSqlServer
 * goes through GetConnection, which records in Connected whether the last open succeeded. The
 * native client subclass changes only the provider name, and because WriteXml records the runtime
 * class, the loader recreates the same subclass.
 */
using Belverel.SQLTools.Common;
using System.Data;
using System.Data.OleDb;
using System.Xml;

namespace Belverel.SQLTools.MsSql
{
    /// <summary>
    /// A SQL Server connection through the SQL Server OLE DB provider, with Windows or SQL Server
    /// authentication, a network library and OLE DB connection pooling.
    /// </summary>
    public class MsSqlServerConnection : SqlServerConnection
    {
        public bool ConnectionPooling { get; set; }
        public string NetworkLibrary { get; set; }

        protected virtual string Provider => "SQLOLEDB";

        public override SqlServerType ServerType
        {
            get { return SqlServerType.SQLServer; }
            // The type is fixed; assigned values are ignored.
            set { }
        }

        /// <summary>
        /// Without a database name the connection goes to master.
        /// </summary>
        public override string GetConnectionString()
        {
            return GetConnectionString("master");
        }

        public override string GetConnectionString(string databaseName)
        {
            // Example: server srv, Windows authentication, no network library and pooling off give
            // Provider=SQLOLEDB;Data Source=srv;Initial Catalog=master;Integrated
            // Security=SSPI;OLE DB Services=-2;
            var text = string.Format("Provider={0};Data Source={1};Initial Catalog={2};", Provider, ServerName, databaseName);
            // Windows authentication ignores UserName and Password; any other type puts both into
            // the string as they are.
            if (ConnectionType == SqlServerConnectionType.WindowsAuthentication)
                text += "Integrated Security=SSPI;";
            else
                text += string.Format("User ID={0};Password={1};", UserName, Password);
            if (!string.IsNullOrEmpty(NetworkLibrary))
                text += string.Format("Network Library={0};", NetworkLibrary);
            // OLE DB Services=-2 keeps every OLE DB service except pooling.
            if (!ConnectionPooling)
                text += "OLE DB Services=-2;";
            return text;
        }

        public override IDbConnection GetConnection()
        {
            return GetConnection("master");
        }

        public override IDbConnection GetConnection(string databaseName)
        {
            try
            {
                var conn = new OleDbConnection(GetConnectionString(databaseName));
                conn.Open();
                // Connected tracks only the most recent open and is not cleared when the returned
                // connection is closed.
                Connected = true;
                return conn;
            }
            catch
            {
                Connected = false;
                throw;
            }
        }

        public override bool TestConnection()
        {
            // The connection is opened and closed at once; a failure throws from GetConnection
            // rather than returning false.
            using (GetConnection())
            {
            }
            return true;
        }

        public override SqlServer GetServer()
        {
            return new MsSqlServer(this);
        }

        public override IDataAdapter CreateDataAdapter(IDbConnection connection, string cmdText)
        {
            // The caller's connection must be an OleDbConnection, or the cast throws.
            return new OleDbDataAdapter(cmdText, (OleDbConnection)connection);
        }

        public override void ReadXml(XmlReader reader)
        {
            if (reader.NodeType == XmlNodeType.Element && reader.Name == "Connection")
            {
                // AssemblyName, ClassName and unknown attributes are skipped. ConnectionPooling
                // and NetworkLibrary are not read, so a loaded connection keeps false and null and
                // runs without pooling.
                while (reader.MoveToNextAttribute())
                {
                    switch (reader.Name)
                    {
                        case "name":
                            Name = reader.Value;
                            break;
                        case "server":
                            ServerName = reader.Value;
                            break;
                        case "username":
                            UserName = reader.Value;
                            // An empty username means Windows authentication. WriteXml writes an
                            // empty username for Windows connections, so the type survives a save
                            // and load.
                            ConnectionType = UserName.Length > 0 ? SqlServerConnectionType.SqlServerAuthentication : SqlServerConnectionType.WindowsAuthentication;
                            break;
                        case "password":
                            Password = Decrypt(reader.Value);
                            break;
                    }
                }
            }
        }

        public override void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("Connection");
            // The short assembly name and the full type name are what
            // GetSqlServerConnectionCollection passes to Assembly.Load and CreateInstance.
            writer.WriteAttributeString("AssemblyName", GetType().Assembly.GetName().Name);
            writer.WriteAttributeString("ClassName", GetType().ToString());
            writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("server", ServerName);
            writer.WriteAttributeString("username", ConnectionType == SqlServerConnectionType.WindowsAuthentication ? string.Empty : UserName);
            writer.WriteAttributeString("password", Encrypt(Password));
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// The same connection through the SQL Server Native Client OLE DB provider.
    /// </summary>
    public class MsSqlNativeClientServerConnection : MsSqlServerConnection
    {
        protected override string Provider => "SQLNCLI11";
    }
}
