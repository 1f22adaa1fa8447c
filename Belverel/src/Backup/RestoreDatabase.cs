/*
 * Restores a SQL Server database from the last backup set in a disk backup file and moves each of
 * its files into a folder on the server. Execute builds the file path and target name from task
 * parameters, then maps the file to a logical dump device. It reuses a device that sysdevices
 * already has for that path, else adds a temporary one. It then reads the last set number and the
 * database name stored in it, and issues one RESTORE DATABASE with a MOVE clause per file; only a
 * device added here is dropped afterwards.
 */
using System;
using System.Data;
using System.IO;
using System.Data.SqlClient;
using System.Data.SqlTypes;

namespace Belverel.Backup
{
	[TaskAttribute("RestoreDatabase")]
	public class RestoreDatabase : SqlTaskAction
	{
		public RestoreDatabase() : base()	{}
		
		/// <summary>
		/// Returns 0 once the restore statement has run, and -1 when base.Execute does not return
		/// 0; errors from the restore are rethrown after device cleanup.
		/// </summary>
		public override int Execute(Task task)
		{
			int returnVal = -1;
			string databaseName = string.Empty;
			string fileName = "$DATABASE$-Backup-$DATE$.bck";
			int commandTimeout = 300;

			if (base.Execute(task) == 0)
			{
				NV pReplace = task.FindParameter("BackupReplace");
				NV pCommandTimeout = task.FindParameter("CommandTimeout");
				if (pCommandTimeout != null)
				{
					commandTimeout = pCommandTimeout.GetInt32();
				}

				NV pFileName = task.FindRequiredParameter("BackupFileName");
				if (pFileName != null)
				{
					fileName = ExpandControlCommands(task, pFileName.GetString());
				}

				NV pPath = task.FindRequiredParameter("BackupPath");
				NV pDatabase = task.FindRequiredParameter("Database");
				if (pDatabase != null)
				{
					databaseName = ExpandControlCommands(task, pDatabase.GetString());
				}
					
				// Full backup path: BackupPath D:\Backups and file Sales.bck give
				// D:\Backups\Sales.bck. This exact string is matched against phyname in
				// sysdevices.
				string physDevice = Path.Combine( ExpandControlCommands(task, pPath.GetString()) , fileName);
				bool blnReplace = true;
				
				if (pReplace != null)
				{
					blnReplace = pReplace.GetBoolean();
				}

				try
				{
					using(SqlConnection database = (SqlConnection)GetConnection())
					{
						//Generate a unique backup name.
						string dumpDevice = "D" + Guid.NewGuid().GetHashCode().ToString("X8") + "_1";
						// Stays true unless an existing device already maps this path. The finally
						// block drops the device only while it is true, so a device registered
						// outside this task is kept.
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

							// Errors while adding are swallowed; if no device exists, the failure
							// shows when RESTORE HEADERONLY reads it.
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

							// Last set in the file, for example 3 for a file holding three
							// backups; the same number goes to FILELISTONLY and to the final FILE
							// option.
							int setNo = GetLastBackupSetNo(database, dumpDevice);
								
							// Database name recorded in that set; below, it is replaced by the
							// target name inside each moved file name.
							string theDatabaseName = GetDatabaseName(database, dumpDevice, setNo );
								
							// The target name is bracket-quoted with ] doubled, so a]b becomes
							// [a]]b].
							string commandString = String.Format("RESTORE DATABASE [{0}] FROM {1} WITH  ", databaseName.Replace("]", "]]"), QuoteName(dumpDevice)) ;

							using (SqlCommand cmdHeader = new System.Data.SqlClient.SqlCommand(String.Format("RESTORE FILELISTONLY FROM {0} WITH FILE= {1}", QuoteName(dumpDevice), setNo), database))
							{
								cmdHeader.CommandType = CommandType.Text;
								using(SqlDataReader drHeader = cmdHeader.ExecuteReader())
								{

									if (drHeader.HasRows)
									{
										while (drHeader.Read())
										{
											// FILELISTONLY gives the logical name in column 0 and
											// the backed-up path in column 1. Each file keeps its
											// file name with the old database name swapped
											// case-sensitively, so Sales_Data.MDF from Sales
											// restored as Test becomes Test_Data.MDF. Quotes are
											// doubled for the N'' literals, and each clause ends
											// in a comma for the options that follow.
											commandString += String.Format(" MOVE N'{0}' TO N'{1}', ",drHeader.GetString(0).Replace("'", "''"),
												Path.Combine(GetDatabaseDataPath(database, databaseName, drHeader.GetString(1)), Path.GetFileName(drHeader.GetString(1)).Replace(theDatabaseName, databaseName)).Replace("'", "''"));
										}
									}

									drHeader.Close();
								}	
							}

							if (blnReplace)
							{
								commandString += " REPLACE,";
							}
							
							// FILE closes the WITH list, giving for example WITH MOVE N'a' TO
							// N'b', REPLACE, FILE=3.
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
							// Drop errors are swallowed so they cannot mask an exception from the
							// restore.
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
		/// Searches the target database's sysfiles, over a connection opened to databaseName, for a
		/// file whose name matches the backed-up one case-insensitively, and returns its folder.
		/// Restoring Sales over an existing Sales with D:\Data\Sales_Data.MDF gives D:\Data. A
		/// missing database, no match or any error falls back to the two-argument overload.
		/// </summary>
		private string GetDatabaseDataPath(SqlConnection theDatabase, string databaseName, string fileName)
		{
			string retVal = string.Empty;

			try
			{
				using(SqlConnection database2 = (SqlConnection)GetConnection(databaseName))
				{
					if (database2.State != ConnectionState.Open)
						database2.Open();

					using (SqlCommand cmdFilePath = new System.Data.SqlClient.SqlCommand("SELECT [filename] FROM [sysfiles]", database2))
					{
				
						cmdFilePath.CommandType = CommandType.Text;
					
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
			}
			catch {}

			return GetDatabaseDataPath(theDatabase, databaseName);
		}

		/// <summary>
		/// Reads sysdatabases for the target and master, ordered by dbid, on a new connection with
		/// the same connection string. The last row wins, and master has dbid 1, so the target's
		/// folder is returned if the target exists, else master's; empty when no rows come back.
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
		/// HEADERONLY returns one row per backup set; column 5 (the set position) of the last row
		/// is returned, or 0 for an empty file.
		/// </summary>
		private int GetLastBackupSetNo(SqlConnection theDatabase, string dumpDevice)
		{
			int retVal = 0;

			using (SqlCommand cmdHeader = new System.Data.SqlClient.SqlCommand(String.Format("RESTORE HEADERONLY FROM {0}", QuoteName(dumpDevice)), theDatabase))
			{
				
				cmdHeader.CommandType = CommandType.Text;
				using(SqlDataReader drHeader = cmdHeader.ExecuteReader())
				{
					if (drHeader.HasRows)
					{
						while (drHeader.Read())
						{
							retVal = Convert.ToInt32(drHeader.GetValue(5));
						}
					}

					drHeader.Close();
				}
			}

			
			return retVal;
		}

		/// <summary>
		/// Returns the database name stored in the last set of a backup file given by physical
		/// path, using the same device reuse, add and drop steps as Execute.
		/// </summary>
		public string GetDatabaseName(SqlConnection theDatabase, string fileName)
		{
			string dumpDevice = "D" + Guid.NewGuid().GetHashCode().ToString("X8") + "_1";
			bool blnAdd = true;

			try
			{
				using (SqlCommand cmdCheckDev = new System.Data.SqlClient.SqlCommand("SELECT name FROM sysdevices WHERE phyname = @phyname", theDatabase))
				{
					cmdCheckDev.CommandType = CommandType.Text;
					cmdCheckDev.Parameters.AddWithValue("@phyname", fileName);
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
					using (SqlCommand cmdDevice = new System.Data.SqlClient.SqlCommand("sp_addumpdevice 'disk', @logicalname, @physicalname", theDatabase))
					{
						cmdDevice.CommandType = CommandType.Text;
						cmdDevice.Parameters.AddWithValue("@logicalname", dumpDevice);
						cmdDevice.Parameters.AddWithValue("@physicalname", fileName);
						cmdDevice.ExecuteNonQuery();
					}
				}
				catch{}
			}

			try
			{
				int fileIndex = GetLastBackupSetNo(theDatabase, dumpDevice);
				return GetDatabaseName(theDatabase, dumpDevice, fileIndex);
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
						using (SqlCommand cmdDevice = new System.Data.SqlClient.SqlCommand("EXEC sp_dropdevice @devname, NULL", theDatabase))
						{
							cmdDevice.CommandType = CommandType.Text;
							cmdDevice.Parameters.AddWithValue("@devname", dumpDevice);
							cmdDevice.ExecuteNonQuery();
						}
					}
					catch{}
				}
			}
		}

		/// <summary>
		/// Returns the DatabaseName of that set, or empty when no row comes back or the value is
		/// null.
		/// </summary>
		private string GetDatabaseName(SqlConnection theDatabase, string dumpDevice, int fileNo)
		{
			string retVal = string.Empty;

			using (SqlCommand cmdHeader = new System.Data.SqlClient.SqlCommand(String.Format("RESTORE HEADERONLY FROM {0} WITH FILE={1}", QuoteName(dumpDevice), fileNo), theDatabase))
			{
				
				cmdHeader.CommandType = CommandType.Text;
				using(SqlDataReader drHeader = cmdHeader.ExecuteReader())
				{
					if (drHeader.HasRows)
					{
						while (drHeader.Read())
						{
							if (drHeader["DatabaseName"] != DBNull.Value)
							{
								retVal = (string) drHeader["DatabaseName"];
							}
						}
					}

					drHeader.Close();
				}
					
			}
			
			return retVal;

		}
	}
}
