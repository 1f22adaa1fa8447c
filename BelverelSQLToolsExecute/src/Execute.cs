/*
 * Command-line tool that runs one SQL script file against a named database, using a server
 * connection looked up from saved settings. Main parses the switches, optionally opens a fresh log
 * file, builds an Execute with the connection name and timeout, then calls Run, whose result
 * becomes the process exit code. Run reads the script as UTF-8 and hands it to the database
 * together with OnMessage, which echoes each message to the console and, when a log is open, to
 * the shared static log writer. Any failure is reported the same way and yields -1 instead of 0.
 */
using System;
using System.Text;
using System.IO;
using Belverel.SQLTools.Common;
namespace Belverel.SQLTools.Execute 
{
    public class Execute
    {
        private SqlServerConnection sqlServerConnection;
        private int timeout;

        /// <summary>
        /// Resolves the connection by name through Global.SqlServers; an unknown name throws, which
        /// Main catches and turns into exit code -1.
        /// </summary>
        public Execute(string connectionName, int timeout)
        {
            this.sqlServerConnection = Global.SqlServers.GetByConnectionName(connectionName);

            if (sqlServerConnection == null)
                throw new ArgumentException("Cannot find Server Connection Details, check that the Task is running as the correct user.");

            this.timeout = timeout;
        }

        /// <summary>
        /// Returns 0 when the script was handed to the database without an exception and -1
        /// otherwise; errors are not rethrown but passed to OnMessage with severity 2.
        /// </summary>
        public int Run(string sqlFileName, string databaseName)
        {
            int returnValue = 0;
            try
            {
                if (this.sqlServerConnection != null)
                {
                    if (File.Exists(sqlFileName))
                    {
                        string sqlText = String.Empty;

                        using (FileStream fileStream = File.OpenRead(sqlFileName))
                        using (StreamReader sr = new StreamReader(fileStream, new UTF8Encoding()))
                        {
                            sqlText = sr.ReadToEnd();
                        }

                        sqlServerConnection.GetConnection();
                        SqlDatabase db = sqlServerConnection.GetServer().Databases[databaseName];

                        db.ExecuteSql(this.timeout, sqlText, null, OnMessage);
                    }
                    else
                    {
                        // A missing script is raised as an exception so it ends up in the catch
                        // below and produces -1 like any other failure.
                        throw new FileNotFoundException("SQL Script File Not Found", sqlFileName);
                    }
                }
            }
            catch (Exception Ex)
            {
                returnValue = -1;
                OnMessage(Ex.Message, 2);
            }

            return returnValue;
        }

        /// <summary>
        /// Writes each message followed by CRLF, to the log file first when one is open and then to
        /// the console.
        /// </summary>
        public void OnMessage(string messageText, int severity)
        {
            if (logWriter != null)
            {
                logWriter.Write(messageText);
                logWriter.Write("\r\n");
            }

            Console.Write(messageText);
            Console.Write("\r\n");
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        public static int Main(string[] args)
        {
            int returnValue = -1;

            try
            {
                int arguments = 0;
                int timeout = 60;

                string server = string.Empty;
                string database = string.Empty;
                string sqlscript = string.Empty;
                string logFile = string.Empty;

                // Option values are attached to their switch, so "-sMyConn" gives "MyConn"; any
                // argument not starting with a known switch is taken as the script path, and a
                // later one replaces an earlier one.
                foreach (string argument in args)
                {
                    if (argument.StartsWith("-s"))
                    {
                        server = argument.Substring(2).Trim();
                        arguments++;
                    }
                    else if (argument.StartsWith("-d"))
                    {
                        database = argument.Substring(2).Trim();
                        arguments++;
                    }
                    else if (argument.StartsWith("-t"))
                    {
                        // A timeout that is not a valid integer, such as "-tabc", is ignored and
                        // the default of 60 is kept.
                        try
                        {
                            timeout = Convert.ToInt32(argument.Substring(2).Trim());
                        }
                        catch { }
                    }
                    else if (argument.StartsWith("-l"))
                    {
                        logFile = argument.Substring(2).Trim();
                    }
                    else
                    {
                        sqlscript = argument.Trim();
                        arguments++;
                    }
                }

                // Only -s, -d and bare arguments are counted, so -t and -l never satisfy this
                // check; with fewer than three the usage text is printed and -1 returned.
                if (arguments < 3)
                {
                    Console.WriteLine("Belverel SQL Batch Execute");
                    Console.WriteLine();
                    Console.WriteLine("USAGE: Belverel.SQLTools.Execute -s -d [-t] [-l] filename");
                    Console.WriteLine();
                    Console.WriteLine("  -s        Connection Name");
                    Console.WriteLine("  -d        Database Name");
                    Console.WriteLine("  -t        Optional Command Timeout default 60 seconds");
                    Console.WriteLine("  -l        Optional Log File");
                    Console.WriteLine("  filename  SQL Command Batch to Execute");

                    return -1;
                }

                // Any previous log is removed so each run's log holds only this batch, starting
                // with a timestamp header.
                if (logFile != null && logFile.Length > 0)
                {
                    if (File.Exists(logFile))
                    {
                        File.Delete(logFile);
                    }

                    logWriter = File.CreateText(logFile);
                    logWriter.WriteLine(String.Format("Command Batch Started On {0} at {1}\r\n", DateTime.Now.ToLongDateString(), DateTime.Now.ToLongTimeString()));
                }

                Execute execute = new Execute(server, timeout);
                returnValue = execute.Run(sqlscript, database);
            }
            catch (Exception Ex)
            {
                returnValue = -1;
                if (logWriter != null)
                {
                    logWriter.Write(Ex.Message);
                    logWriter.Write("\r\n");
                }

                Console.Write(Ex.Message);
                Console.Write("\r\n");
            }
            finally
            {
                // Runs after both success and failure so buffered log text is written before exit.
                if (logWriter != null)
                {
                    logWriter.Flush();
                    logWriter.Close();
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Static so the static Main and the instance OnMessage share it; it stays null when no -l
        /// switch is given.
        /// </summary>
        private static StreamWriter logWriter = null;
    }
}
