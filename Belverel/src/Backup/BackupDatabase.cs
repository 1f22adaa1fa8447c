/*
 * Backs up a SQL Server database to a disk file through a dump device, driven by task parameters.
 * Execute lets the base action run first, then reads the timeout, target file mask, database and
 * backup options, expanding control commands in the string values. On the connection from
 * GetConnection it reuses a dump device already mapped to the target file, or registers a
 * temporary one. It then issues a BACKUP DATABASE statement whose WITH clause is assembled from
 * the chosen options. A device this code registered is dropped again in a finally block, and
 * QuoteLiteral and QuoteIdentifier escape the values spliced into the SQL text.
 */
using System;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace Belverel.Backup
{
    /// <summary>
    /// Registers the action under the task name "BackupDatabase"; it reads the parameters
    /// CommandTimeout, BackupFileName, Database, BackupName, BackupDescription, BackupOption and
    /// BackupSetOption.
    /// </summary>
    [TaskAttribute("BackupDatabase")]
    public class BackupDatabase : SqlTaskAction
    {
        public BackupDatabase() : base() { }

        /// <summary>
        /// Returns 0 whenever it completes and reports failures as exceptions; parameters are read
        /// and the backup runs only when base.Execute returns 0.
        /// </summary>
        public override int Execute(Task task)
        {
            SqlTaskAction.BackupOption backupOption = SqlTaskAction.BackupOption.FULL_BACKUP;
            SqlTaskAction.BackupSetOption setOption = SqlTaskAction.BackupSetOption.APPEND;

            string dataBase = String.Empty;
            string backupName = null;
            string backupDescription = null;
            string backupFileName = null;
            // Used only if BackupFileName is absent; its placeholder tokens are resolved later by
            // ExpandControlCommands.
            string backupFileNameMask = "$DATABASE$-Backup-$DATE$.bck";
            // In seconds, and applied only to the BACKUP command; the device lookup, creation and
            // drop commands keep the command default.
            int commandTimeout = 300;
            
            if (base.Execute(task) == 0)
            {
                NV nvParam = task.FindParameter("CommandTimeout");
                if (nvParam != null)
                    commandTimeout = nvParam.GetInt32();

                // The mask is expanded here and again after being joined with the work directory,
                // so tokens in the directory part are expanded too.
                nvParam = task.FindRequiredParameter("BackupFileName");
                if (nvParam != null)
                    backupFileNameMask = ExpandControlCommands(task, nvParam.GetString());

                string workDir = CreateWorkDir(task);
                // Example: work dir C:\work with the default mask gives
                // C:\work\$DATABASE$-Backup-$DATE$.bck before expansion.
                backupFileName = ExpandControlCommands(task, Path.Combine(workDir, backupFileNameMask));

                nvParam = task.FindRequiredParameter("Database");
                if (nvParam != null)
                    dataBase = ExpandControlCommands(task, nvParam.GetString());

                nvParam = task.FindParameter("BackupName");
                if (nvParam != null)
                    backupName = ExpandControlCommands(task, nvParam.GetString());

                nvParam = task.FindParameter("BackupDescription");
                if (nvParam != null)
                    backupDescription = ExpandControlCommands(task, nvParam.GetString());

                nvParam = task.FindParameter("BackupOption");
                if (nvParam != null)
                    backupOption = (SqlTaskAction.BackupOption)Enum.Parse(typeof(SqlTaskAction.BackupOption), nvParam.GetString(), true);

                nvParam = task.FindParameter("BackupSetOption");
                if (nvParam != null)
                    setOption = (SqlTaskAction.BackupSetOption)Enum.Parse(typeof(SqlTaskAction.BackupSetOption), nvParam.GetString(), true);

                try
                {
                    using (SqlConnection conn = (SqlConnection)GetConnection())
                    {  
                        // Name for a temporary device: "D", the hash of a new GUID as 8 uppercase
                        // hex digits, then "_1", for example D0A1B2C3D_1.
                        string backupDevice = "D" + Guid.NewGuid().GetHashCode().ToString("X8") + "_1";
                        // True means this run owns the device and must drop it in the finally
                        // block; it is set false once an existing device for the same file is
                        // found.
                        bool createdDevice = true;
                        try
                        {
                            try
                            {
                                // Looks for a device already mapped to this physical path; if the
                                // query throws, the error is ignored and the code goes on to
                                // create a new device.
                                using (SqlCommand cmd = new SqlCommand(String.Format("SELECT name FROM sysdevices WHERE phyname = N'{0}'", QuoteLiteral(backupFileName)), conn))
                                {
                                    cmd.CommandType = CommandType.Text;

                                    string result = (string)cmd.ExecuteScalar();

                                    if (result != null)
                                    {
                                        backupDevice = result;
                                        createdDevice = false;
                                    }
                                }
                            }
                            catch
                            {
                            }

                            if (createdDevice)
                            {
                                // create the device;

                                try
                                {
                                    // Registers the file as a disk dump device; an error here is
                                    // ignored, and the BACKUP statement still names this device.
                                    using (SqlCommand cmd = new SqlCommand(String.Format("sp_addumpdevice 'disk', N'{0}', N'{1}'", QuoteLiteral(backupDevice), QuoteLiteral(backupFileName)), conn))
                                    {
                                        cmd.CommandType = CommandType.Text;
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                catch
                                {
                                }
                            }

                            //Perform the Backup
                            string backupSql = String.Format("BACKUP DATABASE [{0}] TO [{1}]", QuoteIdentifier(dataBase), QuoteIdentifier(backupDevice));                           
                            
                            // previous marks that an option has been written, so the next one is
                            // preceded by a comma; withAdded stays true until the WITH keyword has
                            // been emitted.
                            bool previous = false;
                            bool withAdded = true;

                            if (backupOption == SqlTaskAction.BackupOption.DIFFERENTIAL)
                            {
                                if (withAdded)
                                {
                                    backupSql += " WITH ";
                                    withAdded = false;
                                }

                                if (previous)
                                    backupSql += ", ";

                                // Trace: DIFFERENTIAL, name Nightly and OVERWRITE give "... TO
                                // [dev] WITH DIFFERENTIAL , Name = N'Nightly' , FORMAT ".
                                backupSql += "DIFFERENTIAL ";
                                
                                previous = true;
                            }

                            // A null or empty name leaves the option out entirely, as does a null
                            // or empty description below.
                            if ((backupName != null) && (backupName.Length > 0))
                            {
                                if (withAdded)
                                {
                                    backupSql += " WITH ";
                                    withAdded = false;
                                }

                                if (previous)
                                    backupSql += ", ";

                                backupSql += String.Format("Name = N'{0}' ", QuoteLiteral(backupName));

                                previous = true;
                            }
                            
                            if ((backupDescription != null) && (backupDescription.Length > 0))
                            {

                                if (withAdded)
                                {
                                    backupSql += " WITH ";
                                    withAdded = false;
                                }

                                if (previous)
                                    backupSql += ", ";

                                backupSql += String.Format("DESCRIPTION = N'{0}' ", QuoteLiteral(backupDescription));

                                previous = true;
                            }

                            if (setOption == SqlTaskAction.BackupSetOption.OVERWRITE)
                            {
                                if (withAdded) { backupSql += " WITH "; withAdded = false; };
                                if (previous) { backupSql += ", "; };

                                // Emitted only for OVERWRITE; APPEND adds nothing, leaving the
                                // statement without a FORMAT option.
                                backupSql += "FORMAT ";

                                previous = true;
                            }

                            using (SqlCommand cmd = new SqlCommand(backupSql, conn))
                            {
                                cmd.CommandTimeout = commandTimeout;
                                cmd.CommandType = CommandType.Text;
                                cmd.ExecuteNonQuery();
                            }
                        }
                        catch (Exception ex)
                        {
                            throw ex;
                        }
                        finally
                        {
                            //Tidy up
                            if (createdDevice)
                            {
                                // Runs only for a device this run registered; any error while
                                // dropping it is ignored.
                                try
                                {
                                    using (SqlCommand cmd = new SqlCommand(String.Format("sp_dropdevice N'{0}', NULL", QuoteLiteral(backupDevice)), conn))
                                    {
                                        cmd.CommandType = CommandType.Text;
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                        // Reached only when the backup and cleanup raised no exception; the using
                        // block disposes the connection in every case.
                        conn.Close();
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            return 0;
        }

        /// <summary>
        /// Doubles single quotes for N'...' literals, so O'Brien becomes O''Brien; null is returned
        /// unchanged.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Doubles closing brackets for [...] identifiers, so a]b becomes a]]b; null is returned
        /// unchanged.
        /// </summary>
        private static string QuoteIdentifier(string value)
        {
            return value == null ? value : value.Replace("]", "]]");
        }
    }
}
