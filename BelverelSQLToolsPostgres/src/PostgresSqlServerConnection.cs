/*
 * Describes one PostgreSQL login and turns it into Npgsql connection strings and open connections,
 * using the postgres database when no database is named. GetConnection builds its string through
 * GetConnectionString, opens it and records the result in Connected, rethrowing any failure to
 * open. TestConnection depends on that rethrow: it can only return true after a successful open
 * and dispose. GetServer creates one PostgresSqlServer for this connection and reuses it. ReadXml
 * and WriteXml store the settings as attributes of a Connection element, with the password passed
 * through Encrypt and Decrypt.
 */
using Belverel.SQLTools.Common;
using Npgsql;
using System.Data;
using System.Xml;

namespace Belverel.SQLTools.Postgres
{
    /// <summary>
    /// A saved PostgreSQL connection: host, port, user and password.
    /// </summary>
    public class PostgresSqlServerConnection : SqlServerConnection
    {
        /// <summary>
        /// Set by GetServer on its first call and never cleared in this class, so later changes to
        /// host or port keep the same server object.
        /// </summary>
        protected SqlServer _sqlServer;

        /// <summary>
        /// ReadXml changes this only when a port attribute is present, so a saved connection
        /// without one keeps this value.
        /// </summary>
        public int Port { get; set; } = 5432;

        /// <summary>
        /// The setter discards any assigned value, so the type read back is PostgreSQL whatever is
        /// assigned.
        /// </summary>
        public override SqlServerType ServerType
        {
            get { return SqlServerType.PostgreSQL; }
            set { }
        }

        public PostgresSqlServerConnection()
        {
            ServerName = "localhost";
            ConnectionType = SqlServerConnectionType.SqlServerAuthentication;
        }

        /// <summary>
        /// Without a database name the connection goes to the postgres database.
        /// </summary>
        public override string GetConnectionString()
        {
            return GetConnectionString("postgres");
        }

        public override string GetConnectionString(string databaseName)
        {
            // Each call builds a fresh string, so changes to ServerName, Port, UserName or
            // Password apply from the next connection on.
            return new NpgsqlConnectionStringBuilder
            {
                Host = ServerName,
                Port = Port,
                Username = UserName,
                Password = string.IsNullOrEmpty(Password) ? null : Password,
                Database = databaseName,
            }.ConnectionString;
        }

        public override IDbConnection GetConnection()
        {
            return GetConnection("postgres");
        }

        public override IDbConnection GetConnection(string databaseName)
        {
            try
            {
                var conn = new NpgsqlConnection(GetConnectionString(databaseName));
                // The connection is returned already open, so the caller owns it and must dispose
                // it.
                conn.Open();
                Connected = true;
                return conn;
            }
            catch
            {
                // Connected is reset before the exception continues, so a failed open does not
                // leave an earlier success showing.
                Connected = false;
                throw;
            }
        }

        public override bool TestConnection()
        {
            // The connection is opened and closed at once; a failure reaches the caller as the
            // exception from GetConnection, not as false.
            using ((NpgsqlConnection)GetConnection())
            {
            }
            return true;
        }

        public override SqlServer GetServer()
        {
            if (_sqlServer == null)
                _sqlServer = new PostgresSqlServer(this);
            return _sqlServer;
        }

        public override IDataAdapter CreateDataAdapter(IDbConnection connection, string cmdText)
        {
            // The connection must be an NpgsqlConnection, or the cast throws.
            return new NpgsqlDataAdapter(cmdText, (NpgsqlConnection)connection);
        }

        public override void ReadXml(XmlReader reader)
        {
            // Only a Connection element is read. The AssemblyName and ClassName attributes written
            // by WriteXml match no case and are skipped.
            if (reader.NodeType == XmlNodeType.Element && reader.Name == "Connection")
            {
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
                        case "port":
                            // int.Parse throws on a non-numeric port, and attributes read before
                            // it stay applied.
                            Port = int.Parse(reader.Value);
                            break;
                        case "username":
                            UserName = reader.Value;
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
            // These record the concrete assembly and class of the connection; ReadXml reads
            // neither of them.
            writer.WriteAttributeString("AssemblyName", GetType().Assembly.GetName().Name);
            writer.WriteAttributeString("ClassName", GetType().ToString());
            writer.WriteAttributeString("name", Name);
            writer.WriteAttributeString("server", ServerName);
            writer.WriteAttributeString("port", Port.ToString());
            writer.WriteAttributeString("username", UserName);
            writer.WriteAttributeString("password", Encrypt(Password));
            writer.WriteEndElement();
        }
    }
}
