using System;
using System.IO;
using System.Threading;
using Belverel.ZipLib.Zip;

namespace Belverel.Backup
{
    [TaskAttribute("CompressFiles")]
    public class CompressFiles : TaskAction
    {
        public override int Execute(Task task)
        {
            NV workDirParam = task.FindRequiredParameter("WorkDir");
            NV zipFileNameParam = task.FindRequiredParameter("ZipFileName");
            NV recurseParam = task.FindOptionalParameter("Recurse", true);
            NV fileMaskParam = task.FindOptionalParameter("FileMask", "*.*");
            string fileMask = ExpandControlCommands(task, fileMaskParam.GetString());
            bool recurse = recurseParam.GetBoolean();

            // Returns -1 without writing anything when either required parameter is missing.
            if (workDirParam != null && zipFileNameParam != null)
            {
                string workDir = ExpandControlCommands(task, workDirParam.GetString());
                // An absolute archive name overrides the work folder in Path.Combine.
                string zipFileName = Path.Combine(workDir, ExpandControlCommands(task, zipFileNameParam.GetString()));

                ZipDirectory(zipFileName, workDir, fileMask, recurse);

                return 0;
            }

            return -1;
        }

        private void ZipDirectory(String zipFileName, String srcPath, String fileMask, Boolean resurse)
        {
            // If a previous backup file exits, delete it
            if (File.Exists(zipFileName))
            {
                // Deleting first lets a read-only earlier archive be replaced, which File.Create
                // alone would fail on.
                this.FileDelete(zipFileName);
            }

            using (FileStream fs = File.Create(zipFileName))
            {
                using (ZipOutputStream ZipStream = new ZipOutputStream(fs))
                {
                    ZipDirectory(zipFileName, ZipStream, srcPath, srcPath, fileMask, resurse);
                    ZipStream.Close();
                }
                fs.Close();
            }
        }

        private void ZipDirectory(String zipFileName, ZipOutputStream ZipStream, String path, String srcPath, String fileMask, Boolean resurse)
        {
            int tryno;

            foreach (String filename in Directory.GetFiles(srcPath, fileMask))
            {
                // The archive is created inside the work folder, so the mask can match it;
                // skipping it keeps the archive from being packed into itself.
                if (String.Compare(filename, zipFileName) != 0)
                {
                    // Each file gets up to five attempts with four one-second waits; the fifth
                    // failure is rethrown and ends the whole backup.
                    tryno = 4;
                    
                    do
                    {
                        try
                        {
                            // A file removed after the folder was listed is skipped rather than
                            // treated as an error.
                            if (File.Exists(filename))
                            {
                                ZipFile(path, filename, ZipStream);
                            }
                        }
                        catch
                        {
                            if (tryno > 0)
                            {
                                Thread.Sleep(1000);
                                tryno--;
                            }
                            else throw;

                            continue;
                        }

                        break;
                    }
                    while (tryno >= 0);
                }
            }

            if (resurse)
            {
                foreach (String folder in Directory.GetDirectories(srcPath))
                {
                    // The top folder is passed unchanged so that entries in subfolders keep their
                    // relative path.
                    ZipDirectory(zipFileName, ZipStream, path, folder, fileMask, resurse);
                }
            }
        }

        private void ZipFile(string path, string fileName, ZipOutputStream ZipStream)
        {
            const int compressionLevel = 6;
            const int bufferSize = 1024;

            using (FileStream fileSource = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                // Entry names are relative to the top work folder with forward slashes, e.g.
                // "C:\Work\" and "C:\Work\sub\a.txt" give "sub/a.txt".
                ZipEntry entry = new ZipEntry(fileName.Substring(path.TrimEnd('\\').Length+1).Replace("\\", "/"));
                ZipStream.PutNextEntry(entry);
                ZipStream.SetLevel(compressionLevel);
                byte[] buffer = new byte[bufferSize];
                int sourceBytes = fileSource.Read(buffer, 0, buffer.Length);
                ZipStream.Write(buffer, 0, sourceBytes);
                try
                {
                    while (sourceBytes < fileSource.Length)
                    {
                        int reader = fileSource.Read(buffer, 0, buffer.Length);
                        ZipStream.Write(buffer, 0, reader);
                        sourceBytes += reader;
                    }
                }
                catch (Exception exc)
                {
                    throw exc;
                }

                fileSource.Close();
            }
        }

        private void FileDelete(string fileName)
        {
            if (File.Exists(fileName))
            {
                FileAttributes fileAttributes = File.GetAttributes(fileName);

                if ((fileAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    // Only the read-only bit is cleared, because File.Delete refuses read-only
                    // files.
                    File.SetAttributes(fileName, ~FileAttributes.ReadOnly & fileAttributes);
                }

                File.Delete(fileName);
            }
        }
    }
}
