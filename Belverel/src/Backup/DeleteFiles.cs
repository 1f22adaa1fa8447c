/*
 * Deletes files matching a mask from the work folder and, when recursing, from its subfolders,
 * then removes each folder left with no files. Execute resolves the settings, and DirectoryDelete
 * walks the tree depth-first, so subfolders are emptied and removed before their parent is tested.
 */
using System.IO;

namespace Belverel.Backup
{
	[Task("DeleteFiles")]
	public class DeleteFiles : TaskAction
	{
		public DeleteFiles()
		{
		}

		public override int Execute(Task task)
		{
			NV recurseParameter = task.FindOptionalParameter("Recurse", true);
			NV workDir = task.FindRequiredParameter("WorkDir");
			NV fileMask = task.FindOptionalParameter("FileMask", "*.*");

			string mask = ExpandControlCommands(task, fileMask.GetString());
			bool recurse = recurseParameter.GetBoolean();
			
			// A missing WorkDir does nothing and still returns 0.
			if (workDir != null) 
			{
				DirectoryDelete(ExpandControlCommands(task, workDir.GetString()), mask, recurse);
			}
			return 0;
		}

        private void DirectoryDelete(string srcPath, string fileMask, bool recurse)
        {
            // A folder that does not exist is skipped, not treated as an error.
            if (Directory.Exists(srcPath))
            {
                foreach (string filePath in Directory.GetFiles(srcPath, fileMask))
                {
                    // Each file gets at most five attempts, each failure but the last followed by
                    // a half-second pause; the last failure is rethrown and fails the task.
                    int retryCounter = 4;
                    do
                    {
                        try
                        {
                            FileDelete(filePath);
                        }
                        catch
                        {
                            if (retryCounter > 0)
                            {
                                System.Threading.Thread.Sleep(500);
                                retryCounter--;
                            }
                            else
                                throw;
                            continue;
                        }
                        break;
                    } while (retryCounter >= 0); 
                }

                if (recurse)
                {
                    DirectoryInfo directories = new DirectoryInfo(srcPath);
                    foreach (DirectoryInfo dirPath in directories.GetDirectories())
                    {
                        DirectoryDelete(Path.Combine(srcPath, dirPath.Name), fileMask, recurse);
                    }
                }

                // The test counts all entries, not only files matching the mask, so a folder that
                // keeps non-matching files or any subfolder stays.
                if (Directory.GetFileSystemEntries(srcPath).Length == 0)
                {
                    Directory.Delete(srcPath);
                }
            }
        }

		private void FileDelete(string fileName)
		{
			if (File.Exists(fileName))
			{
				FileAttributes fileAttribs = File.GetAttributes(fileName);
				// File.Delete refuses read-only files, so the read-only flag is cleared first.
				if ((fileAttribs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				{
					File.SetAttributes(fileName, ~FileAttributes.ReadOnly & fileAttribs);
				}
				File.Delete(fileName);
			}
		}
	}
}
