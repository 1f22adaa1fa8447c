/*
 * Extracts a zip archive into the work folder. Execute looks for ZipFileName first as given and
 * then inside WorkDir, returning -1 when neither exists. CrackZip streams each entry into a file
 * under the destination, creating subfolders as needed.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace Belverel.Backup
{
	[Task("DeCompressFiles")]
	public class DeCompressFiles :TaskAction
	{
		public DeCompressFiles()
		{
		}
		public override int Execute(Task task)
		{
			NV workDir	= task.FindRequiredParameter("WorkDir");
			NV zipFileName = task.FindRequiredParameter("ZipFileName");
			NV Recurse = task.FindOptionalParameter("Recurse", true);
			NV fileMask = task.FindOptionalParameter("FileMask", "*.*");

			string mask = ExpandControlCommands(task, fileMask.GetString());

			bool doRecurse = Recurse.GetBoolean();

			if (workDir == null || zipFileName == null) 
				return -1;

			string dir_path = ExpandControlCommands(task, workDir.GetString());
			// The expanded name is tried as-is first, so an absolute path, or one relative to the
			// process's current folder, takes precedence over the work-folder location.
			string zip_file = ExpandControlCommands(task, zipFileName.GetString());

			if (File.Exists(zip_file))
			{
				CrackZip(zip_file, ExpandControlCommands(task, workDir.GetString()));	
				return 0;
			}
			else
			{
				zip_file = Path.Combine(dir_path, ExpandControlCommands(task, zipFileName.GetString()));
				if (File.Exists(zip_file))
				{
					CrackZip(zip_file, ExpandControlCommands(task, workDir.GetString()));	
					return 0;
				}
			}
			return -1;
		}

		public void CrackZip(string zipFile, string destDir)
		{
			// 
			// Unzip the source into a the destination dir.
			//

			string baseDir = Path.GetFullPath(destDir);
			// The trailing separator makes the prefix test exact: with base C:\Work\, a target
			// C:\Work2\x does not match.
			if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				baseDir += Path.DirectorySeparatorChar;
			}

			ZipEntry theEntry;
			using (ZipInputStream zipfile = new ZipInputStream(File.OpenRead(zipFile)))
			while ((theEntry = zipfile.GetNextEntry()) != null) 
			{    
				string pathToZip	= Path.GetDirectoryName(theEntry.Name);
				string fileNameToZip = Path.GetFileName(theEntry.Name);

				// GetFullPath collapses .. segments, so an entry such as ..\x resolves outside the
				// base and is refused with an IOException; entries extracted before it stay on
				// disk.
				string targetPath = Path.GetFullPath(Path.Combine(Path.Combine(destDir, pathToZip), fileNameToZip));
				if (!targetPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
				{
					zipfile.Close();
					throw new IOException(string.Format("Zip entry '{0}' lies outside the destination folder.", theEntry.Name));
				}
		    
				if (!Directory.Exists(Path.Combine(destDir, pathToZip)))
				{
					Directory.CreateDirectory(Path.Combine(destDir, pathToZip));
				}

				// A folder entry has no file name: its folder is all it needs.
				if (fileNameToZip.Length == 0)
				{
					continue;
				}

				// File.Create overwrites any existing file of the same name.
				using (FileStream streamWriter = File.Create(Path.Combine(Path.Combine(destDir, pathToZip), fileNameToZip)))
				{
					int size = 2048;
					byte[] data = new byte[2048];
					// Copies 2048-byte blocks until Read returns 0, which marks the end of the
					// current entry.
					while (true) 
					{
						size = zipfile.Read(data, 0, data.Length);
						if (size > 0)		    
						{
							streamWriter.Write(data, 0, size);
						}
						else
						{
							break;
						}
					}
					streamWriter.Close();
				}
			}
		}
	}
}
