using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace Belverel.Backup {
    [TaskAttribute("RestoreDatabase")]
    public class RestoreDatabase : SqlTaskAction {

        public RestoreDatabase() {
        }

        public override int Execute(Task task) {
            int errCode = -1;
            string dbName = string.Empty;
            string pathTemplate = @"$DATABASE$-Backup-$DATE$.bck";
            // Default command timeout, in seconds, for the restore itself. The other commands keep
            // the connection default.
            int cTimeout = 300;

            if (base.Execute(task) == 0) {
                NV replace = task.FindParameter("BackupReplace");
                NV cmTimeout = task.FindParameter("CommandTimeout");
                if (cmTimeout != null) {
                    cTimeout = cmTimeout.GetInt32();
                }

                NV path = task.FindRequiredParameter("BackupFileName");
                if (path != null) {
                    pathTemplate = ExpandControlCommands(task, path.GetString());
                }


                NV bPath = task.FindRequiredParameter("BackupPath");

                NV database = task.FindRequiredParameter("Database");
                if (database != null) {
                    dbName = ExpandControlCommands(task, database.GetString());
                }

                string pName = Path.Combine(ExpandControlCommands(task, bPath.GetString()),
                                            pathTemplate);

                // Replace defaults to true when the parameter is absent, so an existing target
                // database is overwritten unless the task turns this off.
                bool bReplace = true;
                if (replace != null)
                    bReplace = replace.GetBoolean();

                try {
                    using (SqlConnection cnn = (SqlConnection)this.GetConnection()) {

                        // The device name is built from a GUID hash, so each run gets its own
                        // temporary name. The "_1" suffix keeps the name from starting with a bare
                        // hex digit.
                        string deviceName = "D" + System.Guid.NewGuid().GetHashCode().ToString("X8") + "_1";
                        bool tempDevice = true;

                        try {
                            // Does anything exist already pointing at this filename.
                            try {
                                using (SqlCommand contextSetter =
                                    new SqlCommand("SELECT name FROM sysdevices WHERE phyname = @phyname", cnn)) {
                                    contextSetter.CommandType = CommandType.Text;
                                    contextSetter.Parameters.AddWithValue("@phyname", pName ?? string.Empty);
                                    // If a device already points at this physical file, it is
                                    // reused and is never dropped in the finally block. Only
                                    // devices created here are removed.
                                    string existingDevice = (string)contextSetter.ExecuteScalar();
                                    if (existingDevice != null) {
                                        // No need to create a temporary Device
                                        deviceName = existingDevice;
                                        tempDevice = false;
                                    }
                                }
                            }
                            catch {
                            }

                            // Failures while adding the device are swallowed. The HEADERONLY read
                            // that follows then fails against the missing device and surfaces the
                            // error.
                            if (tempDevice) {
                                try {
                                    using (SqlCommand contextSetter =
                                        new SqlCommand("EXEC sp_addumpdevice 'disk', @devname, @physname", cnn)) {
                                        contextSetter.CommandType = CommandType.Text;
                                        contextSetter.Parameters.AddWithValue("@devname", deviceName);
                                        contextSetter.Parameters.AddWithValue("@physname", pName ?? string.Empty);
                                        contextSetter.ExecuteNonQuery();
                                    }
                                }
                                catch {
                                }
                            }

                            // Get the last backup set number in the backup header.
                            int backupFileNo = GetLastBackupSetNo(cnn, deviceName);

                            // Get the database name of the database that this backup was created from.
                            string originalDatabaseName = GetDatabaseName(cnn, deviceName, backupFileNo);

                            // The WITH clause is built up piece by piece. Each MOVE and REPLACE
                            // ends in a comma, and FILE= is always appended last, so the clause
                            // never ends on a dangling comma.
                            string restoreCommand =
                                string.Format("RESTORE DATABASE [{0}] FROM {1} WITH  ", QuoteIdentifier(dbName), QuoteName(deviceName));

                            // FILELISTONLY must target the same set number as the restore.
                            // Otherwise the logical file names would not match the files that are
                            // actually restored.
                            using (var devCmd = new SqlCommand(string.Format("RESTORE FILELISTONLY FROM {0} WITH FILE= {1}", QuoteName(deviceName), backupFileNo), cnn)) {
                                devCmd.CommandType = CommandType.Text;
                                using (var reader = devCmd.ExecuteReader()) {
                                    if (reader.HasRows) {
                                        while (reader.Read()) {
                                            // Each file in the set is moved into the directory
                                            // where the target database already keeps a file with
                                            // the same name, and the source database name in that
                                            // file name is swapped for the target name. For
                                            // example, "Sales_log.ldf" restored as "Sales2"
                                            // becomes "Sales2_log.ldf". If the original name is
                                            // empty, the Replace call throws.
                                            restoreCommand += string.Format(@" MOVE N'{0}' TO N'{1}', ", QuoteString(reader.GetString(0)), QuoteString(Path.Combine(GetDatabaseDataPath(cnn, dbName, reader.GetString(1)), Path.GetFileName(reader.GetString(1)).Replace(originalDatabaseName, dbName))));
                                        }
                                    }
                                    reader.Close();
                                }
                            }

                            // REPLACE is what allows the restore over an existing database that
                            // was created from a different backup.
                            if (bReplace) {
                                restoreCommand += @" REPLACE,";
                            }

                            restoreCommand += string.Format(" FILE={0}", backupFileNo);


                            // Now do a restore from the device specified.
                            using (SqlCommand command = new SqlCommand(restoreCommand, cnn)) {
                                command.CommandTimeout = cTimeout;
                                command.CommandType = CommandType.Text;
                                command.ExecuteNonQuery();
                            }

                            errCode = 0;
                        }
                        catch (Exception ex) {
                            throw ex;
                        }
                        finally {
                            // Get rid of the temp device
                            if (tempDevice) {
                                try {
                                    using (SqlCommand delCommand =
                                        new SqlCommand("EXEC sp_dropdevice @devname, NULL", cnn)) {
                                        delCommand.CommandType = CommandType.Text;
                                        delCommand.Parameters.AddWithValue("@devname", deviceName);
                                        delCommand.ExecuteNonQuery();
                                    }
                                }
                                catch {
                                }
                            }
                        }
                        cnn.Close();
                    }
                }
                catch (Exception ex) {
                    throw ex;
                }
            }

            return errCode;
        }

        static string QuoteName(string name) {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        static string QuoteIdentifier(string name) {
            return (name ?? string.Empty).Replace("]", "]]");
        }

        static string QuoteString(string value) {
            return (value ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Finds the directory of the target database file whose name matches the backup's physical
        /// file name, ignoring case. If there is no match, or any error occurs, it falls back to
        /// the directory of the database's primary file or of master's.
        /// </summary>
        string GetDatabaseDataPath(SqlConnection theDatabase, string databaseName, string fileName)
        {
            string ret = string.Empty;
            try
            {
                // This connection opens on the target database itself, because sysfiles lists only
                // the files of the current database. If the target does not exist yet, this throws
                // and the fallback is used.
                using (SqlConnection masterCnn = (SqlConnection)this.GetConnection(databaseName))
                {
                    if (masterCnn.State != ConnectionState.Open)
                    {
                        masterCnn.Open();
                    }
                    using (
                        SqlCommand contextSetter =
                            new SqlCommand("SELECT [filename] FROM [sysfiles]", masterCnn))
                    {
                        contextSetter.CommandType = CommandType.Text;
                        using (SqlDataReader reader = contextSetter.ExecuteReader())
                        {
                            if (reader.HasRows)
                            {
                                while (reader.Read())
                                {
                                    // Trimming matters here: padded values in sysfiles would
                                    // otherwise fail the file-name comparison.
                                    string path = reader.GetString(0).Trim();
                                    // Remove these before testing the pathname. If theres an extra trailing or leading space it 
                                    // can affect the comparison below.
                                    if (string.Compare(Path.GetFileName(path), Path.GetFileName(fileName), true) == 0)
                                    {
                                        ret = Path.GetDirectoryName(path);
                                        break;
                                    }
                                }
                            }
                            reader.Close();
                        }
                    }
                    masterCnn.Close();
                }
                if (ret != null && ret.Length > 0)
                {
                    return ret;
                }
            }
            catch
            {
            }
            return GetDatabaseDataPath(theDatabase, databaseName);
        }

        /// <summary>
        /// Rows come back in dbid order and the last row read wins. When the target exists with a
        /// dbid above master's, its directory is used. When only master matches, master's directory
        /// is used. When neither matches, an empty string is returned.
        /// </summary>
        string GetDatabaseDataPath(SqlConnection theDatabase, string databaseName)
        {
            string path = string.Empty;

            using (SqlConnection masterCnn = new SqlConnection(theDatabase.ConnectionString))
            {
                if (masterCnn.State != ConnectionState.Open)
                {
                    masterCnn.Open();
                }
                using (
                    SqlCommand contextSetter =
                        new SqlCommand(
                            "SELECT [filename] FROM [sysdatabases] WHERE [name] IN (@name, 'master') ORDER BY [dbid]",
                            masterCnn))
                {
                    contextSetter.CommandType = CommandType.Text;
                    contextSetter.Parameters.AddWithValue("@name", databaseName ?? string.Empty);
                    using (SqlDataReader reader = contextSetter.ExecuteReader())
                    {
                        if (reader.HasRows) {
                            while (reader.Read()) {
                                path = Path.GetDirectoryName(reader.GetString(0));
                            }
                        }
                        reader.Close();
                    }
                }
            }
            return path;
        }

        /// <summary>
        /// Returns the number of the last backup set on the device, or 0 when the header has no
        /// rows.
        /// </summary>
        int GetLastBackupSetNo(SqlConnection theDatabase, string dumpDevice) {
            int sNo = 0;

            using (SqlCommand setCommand = new SqlCommand(string.Format("RESTORE HEADERONLY FROM {0}", QuoteName(dumpDevice)), theDatabase)) {
                setCommand.CommandType = CommandType.Text;
                using (SqlDataReader dReader = setCommand.ExecuteReader()) {
                    if (dReader.HasRows) {
                        while (dReader.Read()) {
                            // Column 5 of the RESTORE HEADERONLY result is read by position. The
                            // value from the last row wins, so the result is the highest set
                            // number only if rows come back in set order. An empty header gives 0.
                            sNo = Convert.ToInt32(dReader.GetValue(5));
                        }
                    }
                    dReader.Close();
                }

            }

            return sNo;
        }

        /// <summary>
        /// Look at the specified file and read the backup header to work out the database name that was backed up and return it
        /// </summary>
        /// <param name="theDatabase"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public string GetDatabaseName(SqlConnection theDatabase, string fileName) {
            // The device naming and reuse rules are the same as in Execute. A device that already
            // exists for the file is left in place.
            string deviceName = "D" + System.Guid.NewGuid().GetHashCode().ToString("X8") + "_1";
            bool tempDevice = true;

            try {
                // Does anything exist already pointing at this filename.
                try {
                    using (SqlCommand contextSetter =
                        new SqlCommand("SELECT name FROM sysdevices WHERE phyname = @phyname", theDatabase)) {
                        contextSetter.CommandType = CommandType.Text;
                        contextSetter.Parameters.AddWithValue("@phyname", fileName ?? string.Empty);
                        string existingDevice = (string)contextSetter.ExecuteScalar();
                        if (existingDevice != null) {
                            // No need to create a temporary Device
                            deviceName = existingDevice;
                            tempDevice = false;
                        }
                    }
                }
                catch {
                }

                if (tempDevice) {
                    try {
                        using (SqlCommand contextSetter =
                            new SqlCommand("EXEC sp_addumpdevice 'disk', @devname, @physname", theDatabase)) {
                            contextSetter.CommandType = CommandType.Text;
                            contextSetter.Parameters.AddWithValue("@devname", deviceName);
                            contextSetter.Parameters.AddWithValue("@physname", fileName ?? string.Empty);
                            contextSetter.ExecuteNonQuery();
                        }
                    }
                    catch {
                    }
                }

                // Get the last backup set number in the backup header.
                int backupFileNo = GetLastBackupSetNo(theDatabase, deviceName);

                // Get the database name of the database that this backup was created from.
                string originalDatabaseName = GetDatabaseName(theDatabase, deviceName, backupFileNo);

                return originalDatabaseName;
            }
            catch (Exception ex) {
                throw ex;
            }
            finally {
                // Get rid of the temp device
                if (tempDevice) {
                    try {
                        using (SqlCommand delCommand =
                            new SqlCommand("EXEC sp_dropdevice @devname, NULL", theDatabase)) {
                            delCommand.CommandType = CommandType.Text;
                            delCommand.Parameters.AddWithValue("@devname", deviceName);
                            delCommand.ExecuteNonQuery();
                        }
                    }
                    catch {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the DatabaseName of the given set, or an empty string when the column is null or
        /// no rows come back.
        /// </summary>
        string GetDatabaseName(SqlConnection theDatabase, string dumpDevice, int fileNo) {
            string theName = string.Empty;

            using (SqlCommand setCommand = new SqlCommand(string.Format("RESTORE HEADERONLY FROM {0} WITH FILE={1}", QuoteName(dumpDevice), fileNo), theDatabase)) {
                setCommand.CommandType = CommandType.Text;
                using (SqlDataReader dReader = setCommand.ExecuteReader()) {
                    if (dReader.HasRows) {
                        while (dReader.Read()) {
                            // A DBNull check is needed here because a direct cast of a null column
                            // would throw.
                            if (dReader["DatabaseName"] != DBNull.Value) {
                                theName = (string)dReader["DatabaseName"];
                            }
                        }
                    }
                    dReader.Close();
                }
            }
            return theName;
        }
    }
}
