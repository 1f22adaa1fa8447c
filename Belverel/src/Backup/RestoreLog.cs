/*
 * Restores a transaction log from the last backup set in a disk backup file onto a named database,
 * with a recovery option taken from the task. It reuses a logical dump device that sysdevices maps
 * to the file path, else adds a temporary one and drops it in finally. It then reads the last set
 * number and builds one RESTORE LOG statement with MOVE clauses. Folders come from the target's
 * files in master's sysaltfiles, else from sysdatabases.
 */
using System;
using System.Data;
using System.IO;
using System.Data.SqlClient;
using System.Data.SqlTypes;

namespace Belverel.Backup
{
	[TaskAttribute("RestoreLog")]
	public class RestoreLog : SqlTaskAction
	{
		public RestoreLog() : base()	{}
		
		/// <summary>
		/// Returns 0 after RESTORE LOG runs and -1 when base.Execute does not return 0; SQL errors
		/// are rethrown.
		/// </summary>
		public override int Execute(Task task)
		{
			int returnVal = -1;
			string databaseName = string.Empty;
			string fileName = "$DATABASE$-Backup-$DATE$.bck";
			int commandTimeout = 300;

			if (base.Execute(task) == 0)
			{
				// Its expanded text becomes the first WITH option; NORECOVERY, for example, leaves
				// the database restoring so that further logs can follow.
				NV pReplace = task.FindOptionalParameter("RestoreRecovery", "RECOVERY");
				NV pCommandTimeout = task.FindParameter("CommandTimeout");
				if (pCommandTimeout != null)
				{
					commandTimeout = pCommandTimeout.GetInt32();
				}

				
				NV pFileName = task.FindRequiredParameter("BackupFileName");
				NV pPath = task.FindRequiredParameter("BackupPath");
				if (pFileName != null)
				{
					fileName = ExpandControlCommands(task, pFileName.GetString());
				}

				NV pDatabase = task.FindRequiredParameter("Database");
				if (pDatabase != null)
				{
					databaseName = ExpandControlCommands(task, pDatabase.GetString());
				}
					
				string physDevice = Path.Combine( ExpandControlCommands(task, pPath.GetString()) , fileName);
				
				try
				{
					using(SqlConnection database = (SqlConnection)GetConnection())
					{
						//Generate a unique backup name.
						string dumpDevice = "D" + Guid.NewGuid().GetHashCode().ToString("X8") + "_1";
						// Cleared when an existing device maps the path, so only a device added
						// here is dropped.
						bool blnAdd = true;

						try
						{
							try
							{
								using (SqlCommand cmdCheckDev = new System.Data.SqlClient.SqlCommand("SELECT name FROM sysdevices WHERE phyname = @phyname", database))
								{
									cmdCheckDev.CommandType = CommandType.Text;
									cmdCheckDev.Parameters.AddWithValue("@phyname", physDevice);
									string strCheckDevice = (string) cmdCheckDev.ExecuteScalar();
									
									if (strCheckDevice != null)
									{
										dumpDevice = strCheckDevice;
										blnAdd = false;
									}
								}

							}
							catch {}

							if (blnAdd)
							{
								try
								{
									using (SqlCommand cmdDevice = new System.Data.SqlClient.SqlCommand("sp_addumpdevice 'disk', @logicalname, @physicalname", database))
									{
										cmdDevice.CommandType = CommandType.Text;
										cmdDevice.Parameters.AddWithValue("@logicalname", dumpDevice);
										cmdDevice.Parameters.AddWithValue("@physicalname", physDevice);
										cmdDevice.ExecuteNonQuery();
									}
								}
								catch{}
							}

							// Last set in the file; the statement below restores that set through
							// FILE=n.
							int setNo = GetLastBackupSetNo(database, dumpDevice);
								
							// With RECOVERY this starts RESTORE LOG [Sales] FROM, then the device
							// name, then WITH RECOVERY, followed by the MOVE clauses and FILE=n.
							string commandString = String.Format("RESTORE LOG [{0}] FROM {1} WITH {2}, ",databaseName.Replace("]", "]]"), dumpDevice, ExpandControlCommands(task, pReplace.GetString())) ;

							// FILELISTONLY lists the files of the same set, setNo, that FILE=n restores.
							using (SqlCommand cmdHeader = new System.Data.SqlClient.SqlCommand(String.Format("RESTORE FILELISTONLY FROM {0} WITH FILE={1}", dumpDevice, setNo), database))
							{
								cmdHeader.CommandType = CommandType.Text;
								using(SqlDataReader drHeader = cmdHeader.ExecuteReader())
								{

									if (drHeader.HasRows)
									{
										while (drHeader.Read())
										{
											// Each logical name in column 0 is moved to its
											// backed-up file name, unchanged, inside the folder
											// from GetDatabaseDataPath. Single quotes are doubled,
											// and each clause ends in a comma before FILE.
											commandString += String.Format(" MOVE N'{0}' TO N'{1}', ",drHeader.GetString(0).Replace("'", "''"),
												Path.Combine(GetDatabaseDataPath(database, databaseName, drHeader.GetString(1)), Path.GetFileName(drHeader.GetString(1))).Replace("'", "''"));
										}
									}

									drHeader.Close();
								}	
							}

							commandString += String.Format(" FILE={0}", setNo);

							using (SqlCommand cmdRestore = new System.Data.SqlClient.SqlCommand(commandString, database))
							{
								cmdRestore.CommandTimeout = commandTimeout;
								cmdRestore.CommandType = CommandType.Text;
								cmdRestore.ExecuteNonQuery();
							}

							returnVal = 0;
						}
						catch (Exception e)
						{
							throw e;
						}
						finally
						{
							if (blnAdd)
							{
								try
								{
									using (SqlCommand cmdDevice = new System.Data.SqlClient.SqlCommand("EXEC sp_dropdevice @devname, NULL", database))
									{
										cmdDevice.CommandType = CommandType.Text;
										cmdDevice.Parameters.AddWithValue("@devname", dumpDevice);
										cmdDevice.ExecuteNonQuery();
									}
								}
								catch{}
							}
						}

						database.Close();
					}
				}
				catch (Exception e)
				{
					throw e;
				}
			}
					
			return returnVal;
		}

		/// <summary>
		/// Returns the folder of the target's file whose name matches fileName case-insensitively,
		/// read from master's sysaltfiles, which also lists a database left restoring. With no
		/// match it falls back to sysdatabases. Connection and query errors here are not caught
		/// and end the task.
		/// </summary>
		private string GetDatabaseDataPath(SqlConnection theDatabase, string databaseName, string fileName)
		{
			string retVal = string.Empty;

			using(SqlConnection database2 = new SqlConnection(theDatabase.ConnectionString))
			{
				if (database2.State != ConnectionState.Open)
					database2.Open();
				
				using (SqlCommand cmdFilePath = new System.Data.SqlClient.SqlCommand("SELECT [filename] FROM [master].[dbo].[sysaltfiles] WHERE [dbid] = DB_ID(@name)", database2))
				{
					cmdFilePath.CommandType = CommandType.Text;
					cmdFilePath.Parameters.AddWithValue("@name", databaseName);
					
					using(SqlDataReader drFilePath = cmdFilePath.ExecuteReader())
					{
						if (drFilePath.HasRows)
						{
							while (drFilePath.Read())
							{
								string work = drFilePath.GetString(0).Trim();

								if (String.Compare(Path.GetFileName(work), Path.GetFileName(fileName), true) == 0)
								{
									retVal = Path.GetDirectoryName(work);
									break;
								}	
							}
						}

						drFilePath.Close();
					}		
				}

				database2.Close();
			}

			if (retVal != null && retVal.Length > 0)
			{
				return retVal;
			}
			
			return GetDatabaseDataPath(theDatabase, databaseName);
		}

		/// <summary>
		/// The last row wins: with the target and master ordered by dbid, the target's folder is
		/// returned if it exists, else master's.
		/// </summary>
		private string GetDatabaseDataPath(SqlConnection theDatabase, string databaseName)
		{
			string retVal = string.Empty;
	
			using(SqlConnection database2 = new SqlConnection(theDatabase.ConnectionString))
			{
				if (database2.State != ConnectionState.Open)
					database2.Open();

				using (SqlCommand cmdFilePath = new System.Data.SqlClient.SqlCommand(
					"SELECT [filename] FROM [sysdatabases] WHERE [name] IN (@name, 'master') ORDER BY [dbid]",
					database2))
				{
							
					cmdFilePath.CommandType = CommandType.Text;
					cmdFilePath.Parameters.AddWithValue("@name", databaseName);
					using (SqlDataReader drFilePath = cmdFilePath.ExecuteReader())
					{
						if (drFilePath.HasRows)
						{
							while (drFilePath.Read())
							{
								retVal = Path.GetDirectoryName(drFilePath.GetString(0));
							}
						}

						drFilePath.Close();
					}
				}
			}

			return retVal;
		}

		/// <summary>
		/// Keeps column 5, the position, from the last HEADERONLY row. It is read with GetInt16, so
		/// the column must hold a 16-bit integer; the result is 0 when there are no sets.
		/// </summary>
		private int GetLastBackupSetNo(SqlConnection theDatabase, string dumpDevice)
		{
			int retVal = 0;

			using (SqlCommand cmdHeader = new System.Data.SqlClient.SqlCommand(String.Format("RESTORE HEADERONLY FROM {0}", dumpDevice), theDatabase))
			{
				
				cmdHeader.CommandType = CommandType.Text;
				using(SqlDataReader drHeader = cmdHeader.ExecuteReader())
				{
					if (drHeader.HasRows)
					{
						while (drHeader.Read())
						{
							retVal = drHeader.GetInt16(5);
						}
					}

					drHeader.Close();
				}
			}

			
			return retVal;
		}

	}
}
