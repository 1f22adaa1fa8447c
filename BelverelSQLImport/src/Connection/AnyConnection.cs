using System.Windows.Forms;
using Belverel.SQLTools.Common;

namespace Belverel.SQLImport.Connection
{
    /// <summary>
    /// Base of the connection views: the connection it was opened with, the kind of connection
    /// it builds, and the target database and table chosen on it.
    /// </summary>
    internal abstract class AnyConnection : UserControl
    {
        public enum ConnectionType { SQLServer, SQLServerNativeClient }

        public SqlServerConnection TheConnection { get; set; }
        public ConnectionType TheConnectionType { get; set; }

        public abstract string DatabaseName { get; }
        public abstract SqlTable Table { get; }
        public abstract string TableName { get; }

        protected AnyConnection()
        {
        }

        protected AnyConnection(SqlServerConnection connection)
        {
            TheConnection = connection;
        }

        public virtual void UpdateDisplay()
        {
        }

        /// <summary>
        /// A new connection from what the view shows.
        /// </summary>
        public abstract SqlServerConnection GetConnection();

        public abstract void SetServerName(string serverName);
    }
}
