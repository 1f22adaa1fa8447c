using System.Text;
using System.IO;

namespace Belverel.Backup
{
    [TaskAttribute("DecryptFiles")]
    public class DecryptFiles : TaskAction
    {
        public DecryptFiles() : base() { }
        /// <summary>
        /// Decrypts every file under WorkDir that matches FileMask, overwriting each original.
        /// Recurse defaults to true and FileMask to "*.*". It returns 0 on success and -1 when a
        /// required parameter comes back null.
        /// </summary>
        public override int Execute(Task task)
        {
            NV nvRecurse = task.FindOptionalParameter("Recurse", true);
            NV nvWorkDir = task.FindRequiredParameter("WorkDir");
            NV nvFileMask = task.FindOptionalParameter("FileMask", "*.*");

            NV nvEncryptKey = task.FindRequiredParameter("EncryptKey");

            string fileMask = ExpandControlCommands(task, nvFileMask.GetString());
            bool recurse = nvRecurse.GetBoolean();

            // Both are required parameters, so this guard covers a lookup that yields null instead
            // of failing.
            if ((nvWorkDir != null) && (nvEncryptKey != null))
            {
                string srcPath = ExpandControlCommands(task, nvWorkDir.GetString());
                string key = ExpandControlCommands(task, nvEncryptKey.GetString());

                DecryptDirectory(key, srcPath, fileMask, recurse);

                return 0;
            }            

            return -1;
        }

        public void DecryptFile(string key, string srcFileName, string dstFileName)
        {
            CryptoProgressCallBack callBack = new CryptoProgressCallBack(ProgressCallBack);
            CryptoHelp.DecryptFile(srcFileName, dstFileName, key, callBack);
        }

        /// <summary>
        /// Each file is decrypted into a fresh temp file, which is then copied back over the
        /// source. A failed decryption throws before the copy, so that source file stays as it was.
        /// Subfolders are visited only after the files of the current folder.
        /// </summary>
        private void DecryptDirectory(string key, string srcPath, string fileMask, bool resurse)
        {
            string tempFileName;

            CryptoProgressCallBack callBack = new CryptoProgressCallBack(ProgressCallBack);

            foreach (string fileName in Directory.GetFiles(srcPath, fileMask))
            {
                tempFileName = System.IO.Path.GetTempFileName();

                CryptoHelp.DecryptFile(fileName, tempFileName, key, callBack);

                // The overwrite flag is needed because the destination is the encrypted source
                // itself.
                File.Copy(tempFileName, fileName, true);

                FileDelete(tempFileName);
            }

            //Recursively call this function
            if (resurse)
            {
                DirectoryInfo di = new DirectoryInfo(srcPath);

                foreach (DirectoryInfo d in di.GetDirectories())
                {
                    // Descends with the same key, mask and flag, so the mask applies at every
                    // depth.
                    DecryptDirectory(key, System.IO.Path.Combine(srcPath, d.Name), fileMask, resurse);
                }
            }
        }

        private void ProgressCallBack(int min, int max, int value)
        {
        }

        /// <summary>
        /// A read-only file would make File.Delete throw, so that flag is cleared first. A missing
        /// file is ignored.
        /// </summary>
        private void FileDelete(string fileName)
        {
            if (File.Exists(fileName))
            {
                FileAttributes attributes = File.GetAttributes(fileName);

                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(fileName, ~FileAttributes.ReadOnly & attributes);
                }
                File.Delete(fileName);
            }
        }
    }
}
