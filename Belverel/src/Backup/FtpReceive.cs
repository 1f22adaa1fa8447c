/*
 * Downloads files matching a mask from an FTP server into a local working folder. Execute reads
 * and expands the task parameters, logs in, optionally changes the remote directory, switches to
 * binary mode and calls DirectoryCopy. DirectoryCopy parses a file name from each listing line
 * using the server's OS format and downloads the file only when its local path stays inside the
 * working folder. The connection is closed in finally.
 */
using System;
using System.IO;

namespace Belverel.Backup
{
	/// <summary>
	/// Copies Files via Ftp
	/// </summary>
	[TaskAttribute("FtpReceive")]
	public class FtpReceive : TaskAction
	{
		public FtpReceive() : base()
		{
		}

		/// <summary>
		/// Returns 0 when every step completes; failures surface as exceptions, not as a result
		/// code.
		/// </summary>
		public override int Execute(Task task)
		{
			//Default Parameters
			NV v_recurse = task.FindOptionalParameter("Recurse", true);
			NV v_workdir = task.FindRequiredParameter("WorkDir");
			NV v_filemask = task.FindOptionalParameter("FileMask", "*.*");
			NV v_ftpcomputer = task.FindRequiredParameter("FtpServer");
			NV v_ftpusername = task.FindRequiredParameter("FtpUsername");
			NV v_ftppassword = task.FindRequiredParameter("FtpPassword");
			NV v_ftpdir = task.FindParameter("FtpDirectory");
			NV v_ftpport = task.FindOptionalParameter("FtpPort",21);
			int ftpPort = v_ftpport.GetInt32();
			
			string sFileMask = ExpandControlCommands(task, v_filemask.GetString());
			bool recurse = v_recurse.GetBoolean();


			FtpClient ftp = new FtpClient();
			try
			{
				ftp.Server = ExpandControlCommands(task, v_ftpcomputer.GetString());
				ftp.Username = ExpandControlCommands(task, v_ftpusername.GetString());
				ftp.Password = ExpandControlCommands(task, v_ftppassword.GetString());
				ftp.Port = ftpPort;
				ftp.VerboseDebugging = true;

				// The login must come before ChangeDir and the listing, which need an open
				// session.
				ftp.Login();

				if (v_ftpdir != null)
				 ftp.ChangeDir(ExpandControlCommands(task, v_ftpdir.GetString()));

				ftp.BinaryMode = true;

				DirectoryCopy(ftp, ExpandControlCommands(task, v_workdir.GetString()), sFileMask, recurse);

			}
			finally
			{
				// Closed on every path, also when a step after the login throws.
				ftp.Close();
			}
			return 0;
		}

		private void DirectoryCopy(FtpClient ftp, string destPath, string fileMask, bool recurse)
		{
			//Populate the files to copy.
			string[] fileEntries = ftp.GetFileList(fileMask);
			string fileName;
			foreach(string fileEntry in fileEntries)
			{
				fileName = String.Empty;
				// Lines from a server whose OS is neither Unix nor Win leave the name empty, so
				// they are skipped.
				if (ftp.ServerOS == OSType.Unix)
				{
					fileName = ParseUnixDirLine(fileEntry);
				}
				else if (ftp.ServerOS == OSType.Win)
				{
					fileName = ParseDosDirLine(fileEntry);
				}

				if (fileName != null && fileName.Length > 0)
				{
					string localPath = Path.Combine(destPath, fileName);
					if (IsInsideDirectory(destPath, localPath))
						ftp.Download(fileName, localPath);
				}
			}
		}

		/// <summary>
		/// The base gets one trailing separator, so "C:\work" does not accept "C:\workdir\a"; a
		/// name such as "..\a" that resolves outside the base fails the prefix test. An empty base
		/// means the current directory.
		/// </summary>
		private static bool IsInsideDirectory(string basePath, string path)
		{
			string fullBase = Path.GetFullPath(String.IsNullOrEmpty(basePath) ? "." : basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Drops three space-separated leading fields and returns the rest, so names with spaces
		/// survive: "A  B  C my file.txt" yields "my file.txt". A line with fewer fields makes
		/// Substring throw, and the catch returns an empty name.
		/// </summary>
		private string ParseDosDirLine(string line)
		{
			try
			{
				string[] lineParts = new string[3];
				int indx=0;
				int pos=0;

				pos=line.IndexOf(' ');
				while(indx < lineParts.Length)
				{
					lineParts[indx]=line.Substring(0, pos);
					line=line.Substring(pos);
					line=line.Trim();
					indx++;
					pos=line.IndexOf(' ');
				}

				return line;
			}
			catch {}

			return String.Empty;
		}

		/// <summary>
		/// Uses the same scheme with eight leading fields, as in a typical ls -l line; everything
		/// after them is the name.
		/// </summary>
		private string ParseUnixDirLine(string line)
		{
			try
			{
				string[] lineParts = new string[8];
				int indx=0;
				int pos=0;

				pos=line.IndexOf(' ');
				while(indx < lineParts.Length)
				{
					lineParts[indx]=line.Substring(0, pos);
					line=line.Substring(pos);
					line=line.Trim();
					indx++;
					pos=line.IndexOf(' ');
				}

				return line;
			}
			catch {}
			return String.Empty;
		}

	}
}
