/*
 * Execute resolves the settings and creates the destination; the recursive DirectoryCopy then
 * mirrors matching files folder by folder, overwriting files already present.
 */
using System.IO;

// Copies files from Source, or from WorkDir when no Source is given, to Destination.

namespace Belverel.Backup
{
	[Task("CopyFiles")]
	public class CopyFiles : TaskAction
	{
		public CopyFiles()
		{
		}

		public override int Execute(Task task)
		{
			NV doRecurse = task.FindOptionalParameter("Recurse", true);
			NV workDir = task.FindRequiredParameter("WorkDir");
			NV source = task.FindParameter("Source");
			NV destination = task.FindRequiredParameter("Destination");
			NV fileMask = task.FindOptionalParameter("FileMask", "*.*");

			string mask = "*.*";

			if (fileMask != null)
			{
				mask = ExpandControlCommands(task, fileMask.GetString());
			}

			bool recurse = true;

			if (doRecurse != null)
			{
				recurse = doRecurse.GetBoolean();
			}
			
			// WorkDir must be present even when Source is given; without it or without Destination
			// nothing is copied, and 0 is still returned.
			if (workDir != null && destination != null) 
			{ 
				
				string dest_path = ExpandControlCommands(task, destination.GetString());

				if (!Directory.Exists(dest_path))
				{
					Directory.CreateDirectory(dest_path);
				}

				if (source != null)
				{
					DirectoryCopy(ExpandControlCommands(task, source.GetString()), dest_path, mask, recurse);
				}
				else
				{
					DirectoryCopy(ExpandControlCommands(task, workDir.GetString()), dest_path, mask, recurse);
				}
			}
			return 0;
		}

        /// <summary>
        /// Each destination subfolder is created only when its source folder holds at least one
        /// file matching the mask, so empty or non-matching folders are not recreated;
        /// Source\a\x.bak becomes Destination\a\x.bak.
        /// </summary>
        private void DirectoryCopy(string srcPath, string destPath, string fileMask, bool recurse)
        {
			foreach (string filePath in Directory.GetFiles(srcPath, fileMask)) 
			{
                if (!Directory.Exists(destPath))
                {
                    Directory.CreateDirectory(destPath);
                }
                // Existing files at the destination are overwritten.
                File.Copy(filePath, Path.Combine(destPath, Path.GetFileName(filePath)), true);
			}

			if (recurse)
			{
				DirectoryInfo directories = new DirectoryInfo(srcPath);
				foreach (DirectoryInfo dirPath in directories.GetDirectories()) 
				{
					DirectoryCopy(Path.Combine(srcPath, dirPath.Name), Path.Combine(destPath, dirPath.Name), fileMask, recurse);
				}
			}
		}
	}

}
