/*
 * Defines the saved connection that every provider extends, a list of them loaded from a settings
 * file, and a name comparer for sorting that list. Loading finds each Connection element, creates
 * the provider class the element names and lets that object read its own attributes through
 * ReadXml, so WriteXml has to write the AssemblyName and ClassName attributes the loader needs.
 * Passwords pass through Encrypt when saved and Decrypt when loaded, so a saved file is only
 * readable by the Windows user who wrote it.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace Belverel.SQLTools.Common
{
    public enum SqlServerType { SQLite, PostgreSQL, SQLServer }

    /// <summary>
    /// A saved connection. Each provider reads and writes its own Connection element of settings.xml.
    /// </summary>
    public abstract class SqlServerConnection
    {
        /// <summary>
        /// SqlAuthentication is another name for SqlServerAuthentication; callers use both.
        /// </summary>
        public enum SqlServerConnectionType { WindowsAuthentication, SqlServerAuthentication, SqlAuthentication = SqlServerAuthentication }

        public string Name { get; set; }
        public string ServerName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public SqlServerConnectionType ConnectionType { get; set; }
        public bool HideSystemObjects { get; set; }
        public bool Connected { get; set; }
        public abstract SqlServerType ServerType { get; set; }

        public abstract string GetConnectionString();
        public abstract string GetConnectionString(string databaseName);
        public abstract IDbConnection GetConnection();
        public abstract IDbConnection GetConnection(string databaseName);
        public abstract bool TestConnection();
        public abstract SqlServer GetServer();
        public abstract IDataAdapter CreateDataAdapter(IDbConnection connection, string cmdText);
        public abstract void ReadXml(XmlReader reader);
        public abstract void WriteXml(XmlWriter writer);

        /// <summary>
        /// Protects a password for the current user, as base64; only that user can read it back.
        /// </summary>
        public static string Encrypt(string text)
        {
            // Null and empty both give an empty string, and Decrypt maps empty back to empty, so
            // an empty password round-trips without touching ProtectedData.
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            // No extra entropy is passed, which is why Decrypt must also pass null.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
        }

        public static string Decrypt(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            // Text that is not base64, or was protected for another user, throws here rather than
            // giving an empty string.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser));
        }
    }

    public class SqlServerConnectionCollection : ArrayList
    {
        /// <summary>
        /// Loads the saved connections of settings.xml; each Connection element names the assembly
        /// and class that reads it. A missing file gives an empty collection.
        /// </summary>
        public static SqlServerConnectionCollection GetSqlServerConnectionCollection(string fileName)
        {
            var connections = new SqlServerConnectionCollection();
            if (!File.Exists(fileName))
                return connections;

            using (var reader = XmlReader.Create(fileName))
            {
                while (reader.Read())
                {
                    // Matches Connection elements at any depth and creates one provider object per
                    // element.
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "Connection")
                    {
                        // CreateInstance needs the full type name and a public parameterless
                        // constructor, and MsSqlServerConnection writes both attributes in
                        // WriteXml. The reader is handed over still on the element, so ReadXml can
                        // walk its attributes.
                        var connection = (SqlServerConnection)Assembly.Load(reader.GetAttribute("AssemblyName")).CreateInstance(reader.GetAttribute("ClassName"));
                        connection.ReadXml(reader);
                        connections.Add(connection);
                    }
                }
            }
            return connections;
        }

        public SqlServerConnection GetByConnectionName(string name)
        {
            // Case-insensitive, and the first match wins: with two saved names differing only in
            // case, the earlier one is returned; null when none matches.
            foreach (SqlServerConnection connection in this)
                if (string.Compare(connection.Name, name, true) == 0)
                    return connection;
            return null;
        }
    }

    public class SqlServerConnectionSorter : IComparer
    {
        public int Compare(object x, object y)
        {
            // Case-insensitive order, so "beta" and "Alpha" sort as Alpha, beta.
            return string.Compare(((SqlServerConnection)x).Name, ((SqlServerConnection)y).Name, true);
        }
    }
}
