/*
 * Supplies the folders the tool reads from and the saved server connection list. The two
 * data-folder properties create their folder if it is missing each time they are read, and
 * SqlServers loads settings.xml from the per-user folder on first use, sorts it and keeps it in a
 * static field for later calls.
 */
using System;
using System.IO;
using Belverel.SQLTools.Common;

namespace Belverel.SQLTools.Execute
{
    public sealed class Global
    {
        public static string ApplicationDirectory
        {
            get
            {
                return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            }
        }

        public static string CommonApplicationDirectory
        {
            get
            {
                // Shared folder under the machine-wide application data location, rather than the
                // per-user one used by SettingsPath.
                string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Belverel\SQLToolsExplorer");

                if (!Directory.Exists(dataDir))
                    Directory.CreateDirectory(dataDir);

                return dataDir;
            }
        }

        public static string SettingsPath
        {
            get
            {
                string settingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Belverel\SQLToolsExplorer");

                if (!Directory.Exists(settingsDir))
                    Directory.CreateDirectory(settingsDir);

                return settingsDir;
            }
        }

        /// <summary>
        /// Cache for SqlServers; null until the first read of that property.
        /// </summary>
        public static SqlServerConnectionCollection theSqlServers;

        public static SqlServerConnectionCollection SqlServers
        {
            get
            {
                if (theSqlServers == null)
                {
                    theSqlServers = SqlServerConnectionCollection.GetSqlServerConnectionCollection(Path.Combine(SettingsPath, "settings.xml"));
                    theSqlServers.Sort(new SqlServerConnectionSorter());
                }

                return theSqlServers;
            }
        }
    }
}
