/*
 * Decrypts matching files in the work folder in place, optionally through subfolders, using the
 * key from the EncryptKey setting. Each file is decrypted into a temporary file, which is copied
 * back over the original and then removed. Progress reports are accepted and ignored.
 */
using System.IO;

namespace Belverel.Backup
{
	[Task("DecryptFiles")]
	public class DecryptFiles : TaskAction
	{
		public DecryptFiles()
		{
		}
		public override int Execute(Task task)
		{
			NV doRecurse = task.FindOptionalParameter("Recurse", true);
			NV workDir = task.FindRequiredParameter("WorkDir");
			NV fileMask = task.FindOptionalParameter("FileMask", "*.*");
			NV encryptKey = task.FindRequiredParameter("EncryptKey");

			string mask = ExpandControlCommands(task, fileMask.GetString());			
			bool recurse = doRecurse.GetBoolean();
			
			// Returns -1 when WorkDir or EncryptKey is missing, and 0 once the folder has been
			// processed.
			if (workDir != null && encryptKey != null) 
			{ 
				string dir_path = ExpandControlCommands(task, workDir.GetString());

				DecryptDirectory(ExpandControlCommands(task, encryptKey.GetString()), dir_path, mask, recurse);
				return 0;
			}
			return -1;
		}

		/// <summary>
		/// Decrypts one file to a separate destination and leaves the source file in place.
		/// </summary>
		public void DecryptFile(string key, string srcFileName, string dstFileName)
		{
			CryptoProgressCallBack ProgressCallbackDelegate = new CryptoProgressCallBack(ProgressCallBack);
			CryptoHelp.DecryptFile(srcFileName, dstFileName, key, ProgressCallbackDelegate);
		}

        private void DecryptDirectory(string key, string srcPath, string fileMask, bool recurse)
        {
			CryptoProgressCallBack ProgressCallbackDelegate = new CryptoProgressCallBack(ProgressCallBack);
			
			foreach (string filePath in Directory.GetFiles(srcPath, fileMask)) 
			{
				// GetTempFileName creates an empty file in the user's temp folder; decrypting into
				// it means that if decryption throws, the original stays as it was.
				string fileName = Path.GetTempFileName();
				
				CryptoHelp.DecryptFile(filePath, fileName, key, ProgressCallbackDelegate);
				
				// Overwrites the original with the decrypted content.
				File.Copy(fileName, filePath, true);

				FileDelete(fileName);
			}

			if (recurse)
			{
				DirectoryInfo directories = new DirectoryInfo(srcPath);
				foreach (DirectoryInfo dirPath in directories.GetDirectories()) 
				{
					DecryptDirectory(key, Path.Combine(srcPath, dirPath.Name), fileMask, recurse);
				}
			}
		}
		void ProgressCallBack(int min, int max, int value)
		{
			// Do nothing at the moment
		}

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
