using System.Text;
using System.Data;
using System.IO;
using System.Threading;

namespace Belverel.Backup
{
    [TaskAttribute("DeleteFiles")]
	public class DeleteFiles : TaskAction
	{
		public DeleteFiles() : base()
		{
		}

		/// <summary>
		/// Always returns 0. A missing WorkDir or a directory that does not exist deletes nothing.
		/// </summary>
		public override int Execute(Task task)
		{
			//Get some parameters.
			NV v_recurse = task.FindOptionalParameter("Recurse", true);
			NV v_workdir = task.FindRequiredParameter("WorkDir");
			NV v_filemask = task.FindOptionalParameter("FileMask", "*.*");
			
			string sFileMask = ExpandControlCommands(task, v_filemask.GetString());
			bool recurse = v_recurse.GetBoolean();
  
			if (v_workdir != null)
			{
				DirectoryDelete(ExpandControlCommands(task, v_workdir.GetString()), sFileMask, recurse);
			}
			return 0;
		}
	
		private void DirectoryDelete(string srcPath, string fileMask, bool resurse)
		{
			if (Directory.Exists(srcPath))
			{
				//Populate the files to delete.
				string[] fileEntries = Directory.GetFiles(srcPath, fileMask);
				foreach(string file in fileEntries)
				{
					// Up to four tries, 500 ms apart. After the fourth failure the loop ends and
					// the next file is processed.
					int attempt = 4;
					do
					{
						try
						{
							FileDelete(file);
							
						}
						catch
						{
							if (attempt > 0)
							{
								Thread.Sleep(500);
								attempt--;
							}
							else
								throw;
							
							continue;
						}
						break;
					}
					while (attempt > 0);
				}
			
   
				// Subdirectories are handled after the files, so each one can be removed once it
				// has been emptied.
				if (resurse)
				{
					DirectoryInfo theDirectory = new DirectoryInfo(srcPath);
					foreach(DirectoryInfo subDirectory in theDirectory.GetDirectories())
					{
						DirectoryDelete(Path.Combine(srcPath, subDirectory.Name), fileMask, resurse);
					}
				}

				// Any emptied directory is removed, including WorkDir itself.
				if (Directory.GetFileSystemEntries(srcPath).Length == 0)
				 Directory.Delete(srcPath);
			}
		}

		private void FileDelete(string fileName)
		{
			if (File.Exists(fileName))
			{
				FileAttributes fileAttributes = File.GetAttributes(fileName);

				// The read-only flag is cleared first because File.Delete fails on read-only
				// files.
				if ((fileAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
					File.SetAttributes(fileName, ~FileAttributes.ReadOnly & fileAttributes);
			
				File.Delete(fileName);
			}
		}
	}
}
