/*
 * Runs backup tasks end to end against a fresh temporary folder that holds src/a.bak,
 * src/sub/b.bak and src/c.txt, and deletes it afterwards. Each test builds a task tree as XML,
 * with parameters as NV elements and follow-up tasks nested in OnSuccess and OnFail. It then runs
 * the tree through Run and checks the failure count and the files left on disk. Network tasks are
 * tested against a local FTP server or an HttpListener on a random port that answers in the
 * background. The last test saves a task built in code and reads it back.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Belverel.Backup;
using Belverel.Framework.Xml;
using Xunit;

namespace Belverel.SQLTools.Tests
{
    /// <summary>
    /// Runs backup task trees as a host does: the XML is read with XmlSerialiser into a Task and
    /// run with RunTask, which returns the number of tasks that failed.
    /// </summary>
    public class BackupTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder, and the
        /// Guid keeps parallel runs apart.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "belverel-" + Guid.NewGuid().ToString("N"));

        public BackupTests()
        {
            // Creating src/sub also creates src.
            Directory.CreateDirectory(Path.Combine(dir, "src", "sub"));
            File.WriteAllText(Path.Combine(dir, "src", "a.bak"), "alpha");
            File.WriteAllText(Path.Combine(dir, "src", "sub", "b.bak"), "beta");
            File.WriteAllText(Path.Combine(dir, "src", "c.txt"), "gamma");
        }

        public void Dispose()
        {
            // The recursive delete removes whatever the tasks left behind, including folders they
            // created.
            Directory.Delete(dir, true);
        }

        private int Run(string xml)
        {
            // Each call overwrites task.xml in the test folder, so a test that runs several trees
            // reuses the same file.
            File.WriteAllText(Path.Combine(dir, "task.xml"), xml);
            Task task = (Task)XmlSerialiser.DeSerialise(Path.Combine(dir, "task.xml"), typeof(Task));
            return task.RunTask(new ConsoleStatusWriter());
        }

        private static string NV(string name, string value)
        {
            // Every parameter has type String. The value goes into the attribute without escaping,
            // so callers must pass values without quotes or ampersands.
            return String.Format("<NV Name=\"{0}\" DataType=\"String\" Value=\"{1}\" />", name, value);
        }

        [Fact]
        public void CopiesZipsUnzipsAndDeletesThroughOnSuccessWithInheritedValues()
        {
            // $BASE$ and $FILEDATE$ stay in the XML for the tasks to expand. CompressFiles has no
            // WorkDir of its own and takes the one set by CopyFiles. DeCompressFiles must expand
            // $FILEDATE$ to the same name CompressFiles wrote.
            int failed = Run(
                "<Task name=\"CopyFiles\"><NVCollection>" + NV("Base", dir) + NV("WorkDir", "$BASE$/work") +
                NV("Source", "$BASE$/src") + NV("Destination", "$BASE$/work") + NV("FileMask", "*.bak") + "</NVCollection>" +
                "<OnSuccess><Task name=\"CompressFiles\"><NVCollection>" + NV("ZipFileName", "backup-$FILEDATE$.zip") + "</NVCollection>" +
                "<OnSuccess><Task name=\"DeCompressFiles\"><NVCollection>" + NV("WorkDir", "$BASE$/restored") +
                NV("ZipFileName", "$BASE$/work/backup-$FILEDATE$.zip") + "</NVCollection>" +
                "<OnSuccess><Task name=\"DeleteFiles\"><NVCollection>" + NV("WorkDir", "$BASE$/work") + NV("FileMask", "*") + "</NVCollection></Task></OnSuccess>" +
                "</Task></OnSuccess></Task></OnSuccess></Task>");

            Assert.Equal(0, failed);
            // Only *.bak files were copied, so c.txt must be missing from the restore. sub/b.bak
            // shows that copying and zipping kept the subfolder.
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "restored", "a.bak")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(dir, "restored", "sub", "b.bak")));
            Assert.False(File.Exists(Path.Combine(dir, "restored", "c.txt")));
            // DeleteFiles with mask * is expected to remove the work folder itself, not just its
            // files.
            Assert.False(Directory.Exists(Path.Combine(dir, "work")));
        }

        [Fact]
        public void DeleteFilesKeepsAFolderThatStillHoldsASubfolder()
        {
            // With Recurse False, the files in src are deleted but sub is not entered, and src
            // stays because it still holds sub.
            int failed = Run("<Task name=\"DeleteFiles\"><NVCollection>" + NV("WorkDir", dir + "/src") + NV("FileMask", "*") +
                NV("Recurse", "False") + "</NVCollection></Task>");

            Assert.Equal(0, failed);
            // Getting back only sub shows that both a.bak and c.txt were deleted.
            Assert.Equal(new[] { Path.Combine(dir, "src", "sub") }, Directory.GetFileSystemEntries(Path.Combine(dir, "src")));
        }

        [Fact]
        public void CompressFilesNamesEntriesWholeWhenWorkDirEndsInASeparator()
        {
            // The trailing separator on WorkDir is what this test checks: entry names must be
            // relative to src, with no leading separator.
            Assert.Equal(0, Run("<Task name=\"CompressFiles\"><NVCollection>" + NV("WorkDir", dir + "/src/") +
                NV("ZipFileName", "out.zip") + NV("FileMask", "*.bak") + "</NVCollection></Task>"));

            // Entries must come in this order, the top-level file first, with a forward slash
            // inside the archive.
            using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(File.OpenRead(Path.Combine(dir, "src", "out.zip"))))
            {
                Assert.Equal("a.bak", zip.GetNextEntry().Name);
                Assert.Equal("sub/b.bak", zip.GetNextEntry().Name);
            }
        }

        [Fact]
        public void DeCompressFilesTakesAZipThatStoresFolderEntries()
        {
            var data = new byte[3000];
            // The fixed seed makes the bytes the same on every run.
            new Random(2).NextBytes(data);
            using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(File.Create(Path.Combine(dir, "folders.zip"))))
            {
                // The sub/ entry holds no data. The task must handle it and still extract
                // sub/c.bin byte for byte.
                zip.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry("sub/"));
                zip.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry("sub/c.bin"));
                zip.Write(data, 0, data.Length);
            }

            Assert.Equal(0, Run("<Task name=\"DeCompressFiles\"><NVCollection>" + NV("WorkDir", dir + "/out") +
                NV("ZipFileName", dir + "/folders.zip") + "</NVCollection></Task>"));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir, "out", "sub", "c.bin")));
        }

        [Fact]
        public void AFailingTaskRunsItsOnFailTasksAndIsCounted()
        {
            // CompressFiles lacks ZipFileName; RunProgram, given no Program, returns -1 and counts too.
            int failed = Run(
                "<Task name=\"CompressFiles\"><NVCollection>" + NV("WorkDir", dir + "/src") + "</NVCollection>" +
                "<OnSuccess><Task name=\"DeleteFiles\" /></OnSuccess>" +
                "<OnFail><Task name=\"RunProgram\"><NVCollection>" + NV("Program", "touch") + NV("CommandLine", dir + "/failed") + "</NVCollection></Task>" +
                "<Task name=\"RunProgram\" /></OnFail></Task>");

            // The count of 2 is the failed CompressFiles plus the second OnFail task.
            Assert.Equal(2, failed);
            // The file created by touch shows that the first OnFail task ran.
            Assert.True(File.Exists(Path.Combine(dir, "failed")));
            // a.bak still existing shows that the OnSuccess DeleteFiles did not run.
            Assert.True(File.Exists(Path.Combine(dir, "src", "a.bak")));
        }

        [Fact]
        public void DecryptsFilesInPlaceAndAWrongKeyFails()
        {
            string file = Path.Combine(dir, "src", "a.bak");
            // The file is laid out as 16 bytes of salt, then 16 bytes of IV, then the ciphertext,
            // and the task must read it that way.
            byte[] salt = new byte[16], iv = new byte[16];
            new Random(1).NextBytes(salt);
            using (Aes aes = Aes.Create())
            using (FileStream output = File.Create(file))
            {
                // The 32-byte key comes from PBKDF2 with 10000 iterations over the passphrase and
                // salt, which the task must repeat to decrypt.
                aes.Key = new Rfc2898DeriveBytes("secret", salt, 10000).GetBytes(32);
                aes.IV = iv;
                output.Write(salt, 0, 16);
                output.Write(iv, 0, 16);
                using (CryptoStream cs = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    cs.Write(Encoding.UTF8.GetBytes("alpha"), 0, 5);
            }
            string task = "<Task name=\"DecryptFiles\"><NVCollection>" + NV("WorkDir", dir + "/src") + NV("FileMask", "a.bak") +
                NV("EncryptKey", "{0}") + "</NVCollection></Task>";

            // A wrong key counts as one failure and must leave the file intact, because the right
            // key then succeeds on the same file.
            Assert.Equal(1, Run(String.Format(task, "wrong")));
            Assert.Equal(0, Run(String.Format(task, "secret")));
            Assert.Equal("alpha", File.ReadAllText(file));
        }

        [Fact]
        public void SendsFilesByFtpAndReceivesThemBack()
        {
            // Needs the FTP server that .ci/run starts on port 2121, with an anonymous upload folder.
            int failed = Run(
                "<Task name=\"FtpSend\"><NVCollection>" + NV("WorkDir", dir + "/src") + NV("FtpServer", "localhost") +
                NV("FtpPort", "2121") + NV("FtpUsername", "anonymous") + NV("FtpPassword", "") + NV("FtpDirectory", "belverel") + "</NVCollection>" +
                "<OnSuccess><Task name=\"FtpReceive\"><NVCollection>" + NV("WorkDir", dir + "/got") + NV("FileMask", "*.bak") + "</NVCollection></Task></OnSuccess></Task>");

            Assert.Equal(0, failed);
            // FtpReceive has no server settings of its own, so it takes them from its parent
            // FtpSend. Exactly a.bak must come back.
            Assert.Equal(new[] { "a.bak" }, Directory.GetFiles(Path.Combine(dir, "got")).Select(Path.GetFileName));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "got", "a.bak")));
        }

        [Fact]
        public void SendsAnSmsThroughTheWebServiceAtSmsUrl()
        {
            int port;
            var listener = Listen(out port);
            string request = null;
            // This handler answers a single request. It stores the posted body and replies with a
            // fixed SOAP response that reports the message as sent.
            listener.BeginGetContext(result =>
            {
                var context = listener.EndGetContext(result);
                // request is set on the listener's thread and read after Run returns, by which
                // time the reply has been sent.
                request = new StreamReader(context.Request.InputStream).ReadToEnd();
                byte[] reply = Encoding.UTF8.GetBytes(
                    "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                    "<m:SubmitMessageResponse xmlns:m=\"http://www.csoft.co.uk/dtd/sendsms4.xsd\"><Report>Sent</Report>" +
                    "<MessageIdentifier>7</MessageIdentifier><Text>ok</Text></m:SubmitMessageResponse></soap:Body></soap:Envelope>");
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }, null);
            try
            {
                // $MACHINE$ must be replaced with the machine name, and the Contains check on the
                // request body confirms it.
                int failed = Run("<Task name=\"CSoftSMS\"><NVCollection>" + NV("SmsUrl", "http://127.0.0.1:" + port + "/sendsms4") +
                    NV("SmsUsername", "user") + NV("SmsPin", "1234") + NV("SmsMessage", "Backup on $MACHINE$ done") + NV("SmsNumber", "447700900123") +
                    "</NVCollection></Task>");

                Assert.Equal(0, failed);
                Assert.Contains("447700900123", request);
                Assert.Contains("Backup on " + Environment.MachineName + " done", request);
            }
            finally
            {
                // Closing in finally stops the listener even when an assertion fails.
                listener.Close();
            }
        }

        [Fact]
        public void HttpRequestSucceedsOnlyFor200()
        {
            int port;
            var listener = Listen(out port);
            // The listener is passed as state so that Answer can take the next request.
            listener.BeginGetContext(Answer, listener);
            try
            {
                string task = "<Task name=\"HttpRequest\"><NVCollection>" + NV("HttpUrl", "http://127.0.0.1:" + port + "/{0}") + "</NVCollection></Task>";
                // /ok gets 200 and succeeds. Any other path gets 404 and counts as one failure,
                // and so does a task with no HttpUrl.
                Assert.Equal(0, Run(String.Format(task, "ok")));
                Assert.Equal(1, Run(String.Format(task, "missing")));
                Assert.Equal(1, Run("<Task name=\"HttpRequest\" />"));
            }
            finally
            {
                listener.Close();
            }
        }

        private static HttpListener Listen(out int port)
        {
            var listener = new HttpListener();
            // A random port from 20000 to 59999 lowers the chance of a clash. Start throws if the
            // port is already taken.
            port = new Random().Next(20000, 60000);
            listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            return listener;
        }

        private static void Answer(IAsyncResult result)
        {
            var listener = (HttpListener)result.AsyncState;
            HttpListenerContext context;
            // EndGetContext throws once the listener is closed, which ends the answer loop without
            // an error.
            try { context = listener.EndGetContext(result); } catch { return; }
            // The next wait starts before the reply is sent, so further requests in the same test
            // are accepted.
            listener.BeginGetContext(Answer, listener);
            context.Response.StatusCode = context.Request.Url.AbsolutePath == "/ok" ? 200 : 404;
            context.Response.Close();
        }

        [Fact]
        public void ASavedTaskTreeReadsBackWithoutItsInternalValues()
        {
            var task = new Task(new XmlString(
                "<Task name=\"CopyFiles\"><NVCollection>" + NV("Destination", "/backup") + "</NVCollection>" +
                "<OnFail><Task name=\"RunProgram\" /></OnFail></Task>"));
            // WorkDir is added with true as the third argument, and the test expects it to be left
            // out when the task is saved.
            task.Values.Add("WorkDir", "/tmp/run", true);

            var read = (Task)XmlSerialiser.DeSerialise(new XmlString(XmlSerialiser.Serialise(task)), typeof(Task));

            Assert.Equal("CopyFiles", read.Name);
            Assert.Equal("/backup", read.FindParameter("Destination").GetString());
            Assert.Null(read.FindParameter("WorkDir"));
            Task onFail = Assert.Single(read.OnFail.Cast<Task>());
            Assert.Equal("RunProgram", onFail.Name);
            // Reading the tree back must restore each OnFail task's link to its parent, not just
            // its name.
            Assert.Same(read, onFail.Parent);
        }
    }
}
