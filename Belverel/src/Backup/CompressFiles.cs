/*
 * Zips the files of a work folder into an archive placed in that same folder. Execute resolves
 * WorkDir, the archive name, a file mask and a recurse flag. The outer ZipDirectory then replaces
 * any old archive and opens one ZipOutputStream, which the recursive overload fills folder by
 * folder. ZipFile streams each file into its own entry, named by its path relative to the top
 * folder.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using System.Threading;

namespace Belverel.Backup
{
	[Task("CompressFiles")]
	public class CompressFiles :TaskAction
	{
		public CompressFiles()
		{
		}
		public override int Execute(Task task)
		{
			NV workDir	= task.FindRequiredParameter("WorkDir");
			NV zipFileName = task.FindRequiredParameter("ZipFileName");
			// Recurse defaults to true and FileMask to all files.
			NV Recurse = task.FindOptionalParameter("Recurse", true);
			NV fileMask = task.FindOptionalParameter("FileMask", "*.*");

			string mask = ExpandControlCommands(task, fileMask.GetString());

			bool doRecurse = Recurse.GetBoolean();

			// Returns -1 without touching the disk when either required setting is missing.
			if (workDir == null || zipFileName == null) 
				return -1;

			string dir_path = ExpandControlCommands(task, workDir.GetString());
			// The archive name is joined to the work folder, so the archive lands inside the
			// folder being zipped.
			string zip_file = Path.Combine(dir_path, ExpandControlCommands(task, zipFileName.GetString()));

			ZipDirectory(zip_file, dir_path, mask, doRecurse);
			return 0;
		}

        private void ZipDirectory(string zipFileName, string srcPath, string fileMask, bool recurse)
        {
			// Deleting an existing archive first, with its read-only flag cleared, lets
			// File.Create succeed even when the old archive is read-only.
			if (File.Exists(zipFileName))
			{
				FileDelete(zipFileName);
			}
			
			using (FileStream fs = File.Create(zipFileName))
			{
				using (ZipOutputStream zStream = new ZipOutputStream(fs))
				{
					// path and srcPath start out equal; path stays fixed as the root for entry
					// names while srcPath moves down the tree.
					ZipDirectory(zipFileName, zStream ,srcPath, srcPath, fileMask, recurse);
					zStream.Close();
				}

				fs.Close();
			}
		}

		private void ZipDirectory(string zipFileName, ZipOutputStream ZipStream, string path, string srcPath, string fileMask, bool recurse)
		{
			foreach (string filePath in Directory.GetFiles(srcPath,fileMask)) 
			{
                // Skips the archive being written, which can match the mask in the top folder; the
                // comparison is exact and case-sensitive.
                if (string.Compare(filePath, zipFileName) != 0)
                {
                    // Each file gets at most five attempts, each failure but the last followed by
                    // a one-second pause; the last failure is rethrown and fails the task.
                    int retryCounter = 4;
                    do
                    {
                        try
                        {
                            // A file removed between listing and zipping is skipped.
                            if (File.Exists(filePath))
                            {
                                ZipFile(path, filePath, ZipStream);
                            }
                        }
                        catch
                        {
                            if (retryCounter > 0)
                            {
                                System.Threading.Thread.Sleep(1000);
                                retryCounter--;
                            }
                            else
                                throw;
                            continue;
                        }
                        break;
                    } while (retryCounter >= 0); 
                }
			}
            
			if (recurse)
			{
				foreach (string dirPath in Directory.GetDirectories(srcPath)) 
				{
					ZipDirectory(zipFileName, ZipStream, path, dirPath, fileMask, recurse);
				}
			}
		}

        private void ZipFile(string path, string fileName, ZipOutputStream ZipStream)
        {
			// Compression level 6 is set after each entry is opened and before its data is
			// written.
			int COMPRESSION_LEVEL = 6;
			int buffer_Size = 1024;

			using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				// Entry names are relative to the top folder and use forward slashes: root C:\Work\
				// and file C:\Work\sub\a.bak give sub/a.bak.
				string entryPath = fileName.Substring(path.TrimEnd('\\', '/').Length + 1).Replace(@"\","/");

				// Create the Entry
				ZipEntry ent = new ZipEntry( entryPath );

				// Put the entry
				ZipStream.PutNextEntry(ent);

				// Level of compression
				ZipStream.SetLevel(COMPRESSION_LEVEL);

				// How big are we talking
				byte[] my_buffer = new byte[buffer_Size];

				// Read the first block, then the rest of the file
				int byteCnt = fs.Read(my_buffer , 0 , my_buffer.Length);
				ZipStream.Write(my_buffer , 0 , byteCnt);

				int total_read_in = byteCnt;
				
				try
				{
					// Reads 1024-byte blocks until the bytes counted reach the file's length; an
					// empty file writes a zero-length first block and skips the loop.
					while ( total_read_in < fs.Length)
					{
						int buffer_read_in = fs.Read(my_buffer , 0 , my_buffer.Length);
						ZipStream.Write(my_buffer , 0 , buffer_read_in);
						total_read_in += buffer_read_in;
					}
				}
				catch(Exception ex)
				{
					throw ex;
				}
				fs.Close();
			}
		}

		/// <summary>
		/// Clears the read-only attribute first, because File.Delete refuses read-only files.
		/// </summary>
		private void FileDelete(string fileName)
		{
			if (File.Exists(fileName))
			{
				FileAttributes fileAttribs = File.GetAttributes(fileName);
				if ((fileAttribs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				{
					File.SetAttributes(fileName, ~FileAttributes.ReadOnly & fileAttribs);
				}
				File.Delete(fileName);
			}
		}
    }
}
