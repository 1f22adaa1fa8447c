/*
 * Backs up a SQL Server database or its transaction log to a file in the task's work folder.
 * SqlTaskAction reads the server, login and login-mode settings and builds connection strings.
 * BackupDatabase and BackupLog call its Execute first, then read their own settings and build the
 * target path. Each backup finds a dump device already mapped to that file or registers a
 * temporary one, runs a BACKUP statement with optional WITH clauses against it, and drops the
 * temporary device afterwards, even when the backup fails.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;

namespace Belverel.Backup
{
    /// <summary>
    /// Holds the connection settings shared by the backup actions; its Execute only loads them and
    /// does no database work.
    /// </summary>
    public class SqlTaskAction : TaskAction
    {
        /// <summary>
        /// FULL_BACKUP adds no option; DIFFERENTIAL adds the DIFFERENTIAL keyword, and only BACKUP
        /// DATABASE reads it.
        /// </summary>
        public enum BackupOption { FULL_BACKUP, DIFFERENTIAL };
        /// <summary>
        /// APPEND adds nothing, leaving SQL Server's default of adding a new backup set to the
        /// file; OVERWRITE adds FORMAT, which rewrites the media.
        /// </summary>
        public enum BackupSetOption { APPEND, OVERWRITE };

        /// <summary>
        /// Trusted uses Windows integrated security and Sql sends UserName and Password; LoginMode
        /// is parsed case-insensitively, so "sql" also selects Sql.
        /// </summary>
        public enum SqlServerConnectionType
        {
            Trusted,
            Sql,
        }

        private string _serverName = string.Empty;
        private string _userName = string.Empty;
        private string _password = string.Empty;
        /// <summary>
        /// Trusted applies whenever no LoginMode setting is given.
        /// </summary>
        private SqlServerConnectionType _connectionType = SqlServerConnectionType.Trusted;

        public string ServerName
        {
            // Only the getter swaps backslashes for dashes, e.g. HOST\SQLEXPRESS reads back as
            // HOST-SQLEXPRESS; connection strings use the raw field, so the instance name keeps
            // its backslash when connecting.
            get { return _serverName.Replace(@"\", "-"); }
            set { _serverName = value; }
        }

        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        public SqlServerConnectionType ConnectionType
        {
            get { return _connectionType; }
            set { _connectionType = value; }
        }

        /// <summary>
        /// Identifiers cannot be passed as SQL parameters, so database and device names are
        /// bracket-quoted instead, with any closing bracket doubled: a]b becomes [a]]b].
        /// </summary>
        protected static string QuoteName(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        public string GetConnectionString()
        {
            if (ConnectionType == SqlServerConnectionType.Trusted)
            {
                // An empty Initial Catalog leaves the login's default database in use; with
                // Pooling=false, closing the connection ends the physical link instead of
                // returning it to a pool.
                return string.Format("Data Source={0};Initial Catalog=;Integrated Security=true;{1}Pooling=false;", _serverName, string.Empty);
            }
            else
            {
                // Sql mode embeds UserName and Password as plain text; persist security info=True
                // keeps them readable from the opened connection's ConnectionString.
                return string.Format("Data Source={0};Initial Catalog=;persist security info=True;{1}User ID={2};Password={3};Pooling=false;", _serverName, string.Empty, UserName, Password);
            }
        }

        /// <summary>
        /// Returns an already opened connection typed as object; callers cast it to SqlConnection
        /// and own its disposal.
        /// </summary>
        public object GetConnection()
        {
            SqlConnection connection = new SqlConnection(GetConnectionString());
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Same as above, but bound to the named database through Initial Catalog.
        /// </summary>
        public object GetConnection(string databaseName)
        {
            SqlConnection connection = new SqlConnection(GetConnectionString(databaseName));
            connection.Open();
            return connection;
        }

        public string GetConnectionString(string databaseName)
        {
            if (ConnectionType == SqlServerConnectionType.Trusted)
            {
                return string.Format("Data Source={0};Initial Catalog={1};Integrated Security=true;Pooling=false;", _serverName, databaseName);
            }
            else
            {
                return string.Format("Data Source={0};Initial Catalog={1};persist security info=True;User ID={2};Password={3};Pooling=false;", _serverName, databaseName, UserName, Password);
            }
        }

        /// <summary>
        /// Loads the connection settings, expanding placeholders in server, user and password; an
        /// absent parameter leaves the current field value. Unknown LoginMode text makes Enum.Parse
        /// throw. It always returns 0, which the derived Execute methods test before going on.
        /// </summary>
        public override int Execute(Task task)
        {
            NV serverName = task.FindParameter("Server");
            NV userName = task.FindParameter("Username");
            NV password = task.FindParameter("Password");
            NV loginMode = task.FindParameter("LoginMode");

            if (serverName != null)
            {
                ServerName = (string)ExpandControlCommands(task, serverName.GetString());
            }

            if (userName != null)
            {
                UserName = (string)ExpandControlCommands(task, userName.GetString());
            }

            if (password != null)
            {
                Password = (string)ExpandControlCommands(task, password.GetString());
            }

            if (loginMode != null)
            {
                ConnectionType = (SqlServerConnectionType)Enum.Parse(typeof(SqlServerConnectionType), loginMode.GetString(), true);
            }

            return 0;
        }
    };

    [Task("BackupDatabase")]
    public class BackupDatabase : SqlTaskAction
    {
        /// <summary>
        /// Backs up the whole database, or only the changes since the last full backup when
        /// BackupOption is DIFFERENTIAL.
        /// </summary>
        public override int Execute(Task task)
        {
            BackupOption backupOption = BackupOption.FULL_BACKUP;
            BackupSetOption backupSetOption = BackupSetOption.APPEND;
            string database = string.Empty;
            string backupName = null;
            string backupDescription = null;
            string backupFile = null;
            string backupFileName = "$DATABASE$-Backup-$DATE$.bck";
            // Timeout in seconds for the BACKUP statement only: five minutes unless a
            // CommandTimeout setting overrides it.
            int CommandTimeout = 300;

            // Connection settings must be loaded before GetConnection runs further down.
            if (base.Execute(task) == 0)
            {
                NV commandTimeout = task.FindParameter("CommandTimeout");
                if (commandTimeout != null)
                {
                    CommandTimeout = commandTimeout.GetInt32();
                }

                NV backupfilename = task.FindRequiredParameter("BackupFileName");
                if (backupfilename != null)
                {
                    // The name is expanded here and again after being joined to the work folder,
                    // so tokens whose values only exist once CreateWorkDir has run, such as
                    // $WORKDIR$, still resolve.
                    backupFileName = (string)ExpandControlCommands(task, backupfilename.GetString());
                }

                // Creates the folder if needed; with no WorkDir setting this is a new GUID-named
                // folder under common application data.
                string work_dir = CreateWorkDir(task);

                // backupFile is the physical path handed to SQL Server, so the server resolves it
                // on its own machine.
                backupFile = (string)ExpandControlCommands(task, Path.Combine(work_dir, backupFileName));

                NV db = task.FindRequiredParameter("Database");
                if (db != null)
                {
                    database = (string)ExpandControlCommands(task, db.GetString());
                }

                NV backup_name = task.FindParameter("BackupName");
                if (backup_name != null)
                {
                    backupName = (string)ExpandControlCommands(task, backup_name.GetString());
                }

                NV backup_description = task.FindParameter("BackupDescription");
                if (backup_description != null)
                {
                    backupDescription = (string)ExpandControlCommands(task, backup_description.GetString());
                }

                NV backup_option = task.FindParameter("BackupOption");
                if (backup_option != null)
                {
                    // Case-insensitive, so "differential" works; any other text throws.
                    backupOption = (BackupOption)Enum.Parse(typeof(BackupOption), backup_option.GetString(), true);
                }

                NV backup_set_option = task.FindParameter("BackupSetOption");
                if (backup_set_option != null)
                {
                    backupSetOption = (BackupSetOption)Enum.Parse(typeof(BackupSetOption), backup_set_option.GetString(), true);
                }

                try
                {
                    using (SqlConnection connection = (SqlConnection)GetConnection())
                    {
                        SqlCommand com;
                        
                        // Temporary logical device name: D, eight uppercase hex digits from a new
                        // GUID's hash, then _1, e.g. D0A1B2C3D_1.
                        string deviceName = "D" + Guid.NewGuid().GetHashCode().ToString("X8") + "_1";
                        bool dropDevice = true;

                        try
                        {
                            // If a device already maps to this exact physical path, it is reused
                            // and left registered afterwards; errors from the lookup are ignored,
                            // and a new device is registered instead.
                            com = new SqlCommand("SELECT name FROM sysdevices WHERE phyname = @phyname", connection);
                            com.CommandType = CommandType.Text;
                            com.Parameters.AddWithValue("@phyname", backupFile);
                            string devicename = (string)com.ExecuteScalar();
                            if (devicename != null)
                            {
                                deviceName = devicename;
                                dropDevice = false;
                            }
                        }
                        catch
                        {
                            // Messy, carry on
                        }

                        // Add the device name for the file
                        if (dropDevice)
                        {
                            try
                            {
                                // A failure here is swallowed and surfaces, if at all, when the
                                // BACKUP statement runs against the device name.
                                com = new SqlCommand("EXEC sp_addumpdevice 'disk', @logicalname, @physicalname", connection);
                                com.CommandType = CommandType.Text;
                                com.Parameters.AddWithValue("@logicalname", deviceName);
                                com.Parameters.AddWithValue("@physicalname", backupFile);
                                com.ExecuteNonQuery();
                            }
                            catch
                            {
                                // Messy, carry on
                            }
                        }

                        // Only names are spliced into the text, bracket-quoted; option values go
                        // through parameters.
                        string sSQL = string.Format("BACKUP DATABASE {0} TO {1}", QuoteName(database), QuoteName(deviceName));

                        // FIRST puts a single WITH before the first option and COMMA_SEPERATE puts
                        // commas before later ones; with DIFFERENTIAL, a name and OVERWRITE, the
                        // tail reads WITH DIFFERENTIAL , Name = @backupName , FORMAT .
                        bool COMMA_SEPERATE = false;
                        bool FIRST = true;
                        
                        if (backupOption == BackupOption.DIFFERENTIAL)
                        {
                            if (FIRST) sSQL += " WITH "; FIRST = false;
                            if (COMMA_SEPERATE) sSQL += ", ";
                            sSQL += "DIFFERENTIAL ";
                            COMMA_SEPERATE = true;
                        }

                        if (backupName != null && backupName.Length > 0)
                        {
                            if (FIRST) sSQL += " WITH "; FIRST = false;
                            if (COMMA_SEPERATE) sSQL += ", ";
                            sSQL += "Name = @backupName ";
                            COMMA_SEPERATE = true;
                        }

                        if (backupDescription != null && backupDescription.Length > 0)
                        {
                            if (FIRST) sSQL += " WITH "; FIRST = false;
                            if (COMMA_SEPERATE) sSQL += ", ";
                            sSQL += "DESCRIPTION = @backupDescription ";
                            COMMA_SEPERATE = true;
                        }

                        if (backupSetOption == BackupSetOption.OVERWRITE)
                        {
                            if (FIRST) sSQL += " WITH "; FIRST = false;
                            if (COMMA_SEPERATE) sSQL += ", ";
                            sSQL += "FORMAT ";
                            COMMA_SEPERATE = true;
                        }

                        try
                        {
                            com = new SqlCommand(sSQL, connection);
                            com.CommandTimeout = CommandTimeout;
                            com.CommandType = CommandType.Text;
                            // Both parameters are always supplied, as empty strings when unset,
                            // whether or not the statement refers to them.
                            com.Parameters.AddWithValue("@backupName", backupName ?? string.Empty);
                            com.Parameters.AddWithValue("@backupDescription", backupDescription ?? string.Empty);
                            com.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                        finally
                        {
                            // Runs whether the backup succeeded or threw, but only for a device
                            // this call registered; a reused device stays. Drop errors are
                            // ignored, so they cannot replace the backup's own exception.
                            if (dropDevice)
                            {
                                try
                                {
                                    // The NULL second argument makes sp_dropdevice remove only the
                                    // device entry and leave the backup file on disk.
                                    sSQL = "EXEC sp_dropdevice @logicalname, NULL";
                                    com = new SqlCommand(sSQL, connection);
                                    com.CommandType = CommandType.Text;
                                    com.Parameters.AddWithValue("@logicalname", deviceName);
                                    com.ExecuteNonQuery();
                                }
                                catch
                                {
                                    //Ignore, fingers crossed
                                }
                            }
                        }
                        connection.Close();
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
            }

            // Returns 0; failures leave this method only as exceptions.
            return 0;
        }
    };

    [Task("BackupLog")]
    public class BackupLog : SqlTaskAction
    {
        /// <summary>
        /// Follows the same sequence as BackupDatabase but issues BACKUP LOG, offers no
        /// DIFFERENTIAL choice and defaults to a -BackupLog- file name.
        /// </summary>
        public override int Execute(Task task)
        {
            BackupSetOption backupSetOption = BackupSetOption.APPEND;
            string database = string.Empty;
            string backupName = null;
            string backupDescription = null;
            string backupFile = null;
            string backupFileName = "$DATABASE$-BackupLog-$DATE$.bck";
            int CommandTimeout = 300;

            if (base.Execute(task) == 0)
            {
                NV commandTimeout = task.FindParameter("CommandTimeout");
                if (commandTimeout != null)
                {
                    CommandTimeout = commandTimeout.GetInt32();
                }

                NV backupfilename = task.FindRequiredParameter("BackupFileName");
                if (backupfilename != null)
                {
                    // The name is not expanded on its own here; its placeholders are resolved
                    // once, together with the work folder path, when the combined path is
                    // expanded.
                    backupFileName = backupfilename.GetString();
                }

                string work_dir = CreateWorkDir(task);

                backupFile = (string)ExpandControlCommands(task, Path.Combine(work_dir, backupFileName));

                NV db = task.FindRequiredParameter("Database");
                if (db != null)
                {
                    database = (string)ExpandControlCommands(task, db.GetString());
                }

                NV backup_name = task.FindParameter("BackupName");
                if (backup_name != null)
                {
                    backupName = (string)ExpandControlCommands(task, backup_name.GetString());
                }

                NV backup_description = task.FindParameter("BackupDescription");
                if (backup_description != null)
                {
                    // The description is used as given, without placeholder expansion.
                    backupDescription = backup_description.GetString();
                }

                NV backup_set_option = task.FindParameter("BackupSetOption");
                if (backup_set_option != null)
                {
                    backupSetOption = (BackupSetOption)Enum.Parse(typeof(BackupSetOption), backup_set_option.GetString(), true);
                }

                try
                {
                    using (SqlConnection connection = (SqlConnection)GetConnection())
                    {
                        SqlCommand com;

                        // Device naming, reuse of an existing device and cleanup follow the same
                        // rules as in BackupDatabase.
                        string deviceName = "D" + Guid.NewGuid().GetHashCode().ToString("X8") + "_1";
                        bool dropDevice = true;

                        try
                        {
                            com = new SqlCommand("SELECT name FROM sysdevices WHERE phyname = @phyname", connection);
                            com.CommandType = CommandType.Text;
                            com.Parameters.AddWithValue("@phyname", backupFile);
                            string devicename = (string)com.ExecuteScalar();
                            if (devicename != null)
                            {
                                deviceName = devicename;
                                dropDevice = false;
                            }
                        }
                        catch
                        {
                            // Messy, carry on
                        }

                        // Add the device name for the file
                        if (dropDevice)
                        {
                            try
                            {
                                com = new SqlCommand("EXEC sp_addumpdevice 'disk', @logicalname, @physicalname", connection);
                                com.CommandType = CommandType.Text;
                                com.Parameters.AddWithValue("@logicalname", deviceName);
                                com.Parameters.AddWithValue("@physicalname", backupFile);
                                com.ExecuteNonQuery();
                            }
                            catch
                            {
                                // Messy, carry on
                            }
                        }

                        // SQL Server refuses a log backup for a database in the simple recovery
                        // model, so this statement fails for such databases.
                        string logSQL = string.Format("BACKUP LOG {0} TO {1}", QuoteName(database), QuoteName(deviceName));

                        // Same WITH and comma building; a name plus a description gives WITH Name
                        // = @backupName , DESCRIPTION = @backupDescription .
                        bool COMMA_SEPERATE = false;
                        bool FIRST = true;

                        if (backupName != null && backupName.Length > 0)
                        {
                            if (FIRST) logSQL += " WITH "; FIRST = false;
                            if (COMMA_SEPERATE) logSQL += ", ";
                            logSQL += "Name = @backupName ";
                            COMMA_SEPERATE = true;
                        }

                        if (backupDescription != null && backupDescription.Length > 0)
                        {
                            if (FIRST) logSQL += " WITH "; FIRST = false;
                            if (COMMA_SEPERATE) logSQL += ", ";
                            logSQL += "DESCRIPTION = @backupDescription ";
                            COMMA_SEPERATE = true;
                        }

                        if (backupSetOption == BackupSetOption.OVERWRITE)
                        {
                            if (FIRST) logSQL += " WITH "; FIRST = false;
                            if (COMMA_SEPERATE) logSQL += ", ";
                            logSQL += "FORMAT ";
                            COMMA_SEPERATE = true;
                        }

                        try
                        {
                            com = new SqlCommand(logSQL, connection);
                            com.CommandTimeout = CommandTimeout;
                            com.CommandType = CommandType.Text;
                            com.Parameters.AddWithValue("@backupName", backupName ?? string.Empty);
                            com.Parameters.AddWithValue("@backupDescription", backupDescription ?? string.Empty);
                            com.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                        finally
                        {
                            // Drops only a device this call registered, even after a failed
                            // backup.
                            if (dropDevice)
                            {
                                try
                                {
                                    logSQL = "EXEC sp_dropdevice @logicalname, NULL";
                                    com = new SqlCommand(logSQL, connection);
                                    com.CommandType = CommandType.Text;
                                    com.Parameters.AddWithValue("@logicalname", deviceName);
                                    com.ExecuteNonQuery();
                                }
                                catch
                                {
                                    // Ignore
                                }
                            }
                        }
                        connection.Close();
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
            }

            // Returns 0; errors propagate as exceptions.
            return 0;
        }
    };
}
