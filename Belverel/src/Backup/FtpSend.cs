/*
 * Uploads a local working folder to an FTP server, with the same parameter handling, login,
 * optional directory change and binary mode as FtpReceive, followed by a single UploadDirectory
 * call. Returns 0 unless something throws, and the connection is closed in finally.
 */
namespace Belverel.Backup
{
	/// <summary>
	/// Copies Files via Ftp
	/// </summary>
	[TaskAttribute("FtpSend")]
	public class FtpSend : TaskAction
	{
		public FtpSend() : base()
		{
		}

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

				// The login precedes ChangeDir and the upload.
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

		/// <summary>
		/// A backslash is appended to the source path, and the recurse flag and mask are passed on
		/// in that order.
		/// </summary>
		private void DirectoryCopy(FtpClient ftp, string srcPath, string fileMask, bool recurse)
		{
			ftp.UploadDirectory(srcPath + "\\",recurse, fileMask);
		}
	}
}
