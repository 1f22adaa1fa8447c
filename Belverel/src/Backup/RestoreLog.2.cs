using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace Belverel.Backup
{
	/// <summary>
	/// Restore a log backup to a SQL Server Database.
	/// </summary>
	[TaskAttribute("RestoreLog")]
	public class RestoreLog : SqlTaskAction
	{
		public RestoreLog() : base()
		{
		}

		/// <summary>
		/// Override the Execute Method
		/// </summary>
		/// <param name="task">The Calling Task</param>
		/// <returns>0 on Success</returns>
		public override int Execute(Task task)
		{
			// Stays -1 unless the restore command completes, so a failed base setup also reports
			// -1.
			int iResult = -1;
			string databaseName = String.Empty;
			// Used only if the BackupFileName lookup returns null; otherwise replaced by the
			// expanded parameter value.
			string backupFile = "$DATABASE$-Backup-$DATE$.bck";
			// Seconds. Applied only to the final RESTORE LOG command, not to the lookups before
			// it.
			int ctoTimeout = 300;

			if (base.Execute(task) == 0)
			{
				NV restoreRecovery = task.FindOptionalParameter("RestoreRecovery", "RECOVERY");
				NV v_ctoTimeout = task.FindParameter("CommandTimeout");
				if (v_ctoTimeout != null)
					ctoTimeout = v_ctoTimeout.GetInt32();
				NV v_backupFile = task.FindRequiredParameter("BackupFileName");
				NV v_backupPath = task.FindRequiredParameter("BackupPath");
				if (v_backupFile != null)
					backupFile = ExpandControlCommands(task, v_backupFile.GetString());

				NV v_databaseName = task.FindRequiredParameter("Database");
				if (v_databaseName != null)
					databaseName = ExpandControlCommands(task, v_databaseName.GetString());

				// The full physical path. It is also the key used to find an existing dump device
				// for the same file.
				string backupFilePath = Path.Combine(ExpandControlCommands(task, v_backupPath.GetString()), backupFile);
				try
				{
					using (SqlConnection theDatabase = (SqlConnection)GetConnection())
					{
						// A random logical device name: "D", eight hex digits, then "_1".
						string dumpDeviceName = "D" + Guid.NewGuid().GetHashCode().ToString("X8") + "_1";
						bool createDevice = true;

						try
						{
							try
							{
								// If a dump device already points at this file, it is reused, and
								// createDevice turns false so the finally block leaves it
								// registered.
								using (SqlCommand command = new SqlCommand("SELECT name FROM sysdevices WHERE phyname = @phyname", theDatabase))
								{
									command.CommandType = CommandType.Text;
									command.Parameters.AddWithValue("@phyname", backupFilePath);
									string v = (string)command.ExecuteScalar();
									if (v != null)
									{
										dumpDeviceName = v;
										createDevice = false;
									}
								}
							}
							catch { }

							// A failed lookup counts as not found, so a temporary device is
							// registered.
							if (createDevice)
							{
								try
								{
									using (SqlCommand command = new SqlCommand("EXEC sp_addumpdevice 'disk', @logicalname, @physicalname", theDatabase))
									{
										command.CommandType = CommandType.Text;
										command.Parameters.AddWithValue("@logicalname", dumpDeviceName);
										command.Parameters.AddWithValue("@physicalname", backupFilePath);
										command.ExecuteNonQuery();
									}
								}
								catch { }
							}

							// FILE= takes the position of the last backup set on the device, so
							// the newest set in the file is restored.
							int setNo = GetLastBackupSetNo(theDatabase, dumpDeviceName);

							//And build the restore log sql
							string backupSQL = String.Format("RESTORE LOG [{0}] FROM {1} WITH {2}, ", databaseName.Replace("]", "]]"), dumpDeviceName, ExpandControlCommands(task, restoreRecovery.GetString()));

							// Each file in the backup gets a MOVE clause. The target is the
							// directory where the database keeps a file of the same name.
							using (SqlCommand command = new SqlCommand(String.Format("RESTORE FILELISTONLY FROM {0} WITH FILE={1}", dumpDeviceName, setNo), theDatabase))
							{
								command.CommandType = CommandType.Text;
								using (SqlDataReader reader = command.ExecuteReader())
								{
									//First we collect the regular database-files:
									if (reader.HasRows)
									{

										while (reader.Read())
										{
											// Apostrophes are doubled because both values sit
											// inside N'...' literals.
											backupSQL += String.Format(" MOVE N'{0}' TO N'{1}', ", reader.GetString(0).Replace("'", "''"), Path.Combine(GetDatabaseDataPath(theDatabase, databaseName, reader.GetString(1)), Path.GetFileName(reader.GetString(1))).Replace("'", "''"));
										}
									}
									reader.Close();
								}
							}

							//Now our set size and misc options:
							backupSQL += String.Format(" FILE={0}", setNo);

							// The statement is built as WITH recovery option, any MOVE clauses,
							// then FILE=n.
							using (SqlCommand command = new SqlCommand(backupSQL, theDatabase))
							{
								command.CommandTimeout = ctoTimeout;
								command.CommandType = CommandType.Text;
								command.ExecuteNonQuery();
							}

							iResult = 0;
						}
						finally
						{
							// Only a device registered by this call is dropped. A drop failure is
							// ignored so it cannot replace the restore's own result or exception.
							if (createDevice)
							{
								try
								{
									using (SqlCommand command = new SqlCommand("EXEC sp_dropdevice @logicalname, NULL", theDatabase))
									{
										command.CommandType = CommandType.Text;
										command.Parameters.AddWithValue("@logicalname", dumpDeviceName);
										command.ExecuteNonQuery();
									}
								}
								catch { }
							}
						}
						theDatabase.Close();
					}
				}
				catch(Exception sx)
				{
					throw sx;
				}
			}
			return iResult;
		}
		
		/// <summary>
		/// Returns the directory of the database file whose name matches fileName, ignoring case.
		/// If there is no match, it falls back to the database's or master's directory.
		/// </summary>
		private string GetDatabaseDataPath(SqlConnection theDatabase, string databaseName, string fileName)
		{

			string result = string.Empty;

			// Reads master's sysaltfiles, because a database left restoring takes no connection.
			using (SqlConnection theCatalog = new SqlConnection(theDatabase.ConnectionString))
			{
				if (theCatalog.State != ConnectionState.Open)
					theCatalog.Open();

				using (SqlCommand command = new SqlCommand("SELECT [filename] FROM [master].[dbo].[sysaltfiles] WHERE [dbid] = DB_ID(@name)", theCatalog))
				{
					command.CommandType = CommandType.Text;
					command.Parameters.AddWithValue("@name", databaseName);
					using (SqlDataReader reader = command.ExecuteReader())
					{
						if (reader.HasRows)
						{

							while (reader.Read())
							{
								string dbfile = (reader.GetString(0)).Trim();

								if (string.Compare(Path.GetFileName(dbfile), Path.GetFileName(fileName), true) == 0)
								{
									result = Path.GetDirectoryName(dbfile);
									break;
								}
							}
						}
						reader.Close();
					}
				}
				theCatalog.Close();
			}

			if (result != null && result.Length > 0)
				return result;

			return GetDatabaseDataPath(theDatabase, databaseName);
		}

		private string GetDatabaseDataPath(SqlConnection theDatabase, string databaseName)
		{
			string result = string.Empty;

			using (SqlConnection theCatalog = new SqlConnection(theDatabase.ConnectionString))
			{
				if (theCatalog.State != ConnectionState.Open)
					theCatalog.Open();

				// The last row read wins. master has dbid 1, so the target database's directory is
				// used when that database exists, and master's otherwise.
				using (SqlCommand command = new SqlCommand("SELECT [filename] FROM [sysdatabases] WHERE [name] IN (@name, 'master') ORDER BY [dbid]", theCatalog))
				{
					command.CommandType = CommandType.Text;
					command.Parameters.AddWithValue("@name", databaseName);
					using(SqlDataReader reader = command.ExecuteReader())
					{
						if (reader.HasRows)
						{
						
							while (reader.Read())
							{
								result = Path.GetDirectoryName(reader.GetString(0));
							}
						}
						reader.Close();
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the Position column of the last backup set on the device, or 0 if the header
		/// lists none.
		/// </summary>
		private int GetLastBackupSetNo(SqlConnection theDatabase, string dumpDevice)
		{
			int setNo = 0;

			using (SqlCommand command = new SqlCommand(String.Format("RESTORE HEADERONLY FROM {0}", dumpDevice), theDatabase))
			{
				command.CommandType = CommandType.Text;
				using (SqlDataReader reader = command.ExecuteReader())
				{
					if (reader.HasRows)
					{
						while (reader.Read())
						{
							setNo = reader.GetInt16(5);
						}
					}
					reader.Close();
				}
			}

			return setNo;
		}
	}
}
