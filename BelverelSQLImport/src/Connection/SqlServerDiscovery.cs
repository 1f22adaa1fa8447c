using System.Collections.Generic;
using System.Data;
using System.Data.Sql;

namespace Belverel.SQLImport.Connection
{
    /// <summary>
    /// Finds the SQL Server instances that answer on the network, as SERVER or SERVER\INSTANCE.
    /// </summary>
    internal static class SqlServerDiscovery
    {
        public static string[] GetServers()
        {
            var servers = new List<string>();
            foreach (DataRow row in SqlDataSourceEnumerator.Instance.GetDataSources().Rows)
            {
                var instance = row["InstanceName"] as string;
                servers.Add(string.IsNullOrEmpty(instance) ? (string)row["ServerName"] : row["ServerName"] + @"\" + instance);
            }
            return servers.ToArray();
        }
    }
}
