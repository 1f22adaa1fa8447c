using System;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.Mime;
using System.Collections;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.SqlClient;

namespace Belverel.Backup
{
    public abstract class TaskAction
    {
        public abstract int Execute(Task task);

        public TaskAction()
        {
        }

        public string CreateWorkDir(Task task)
        {
            string tempDir = string.Empty;

            NV workDir = task.FindParameter("WorkDir");

            if (workDir == null)
            {
                // With no WorkDir parameter, a new folder named by a braced GUID is created under
                // the all-users application data folder, so each call gets its own directory. It
                // is then recorded as WorkDir, so later expansion replaces $WORKDIR$ with it.
                tempDir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), Guid.NewGuid().ToString("B"));

                if (!System.IO.Directory.Exists(tempDir))
                    System.IO.Directory.CreateDirectory(tempDir);

                //Add the work dir temporary value
                task.Values.Add("WorkDir", tempDir, true);

                return tempDir;
            }

            // A configured WorkDir may contain tokens. It is expanded first and created if it does
            // not exist.
            tempDir = ExpandControlCommands(task, workDir.GetString());

            if (!System.IO.Directory.Exists(tempDir))
                System.IO.Directory.CreateDirectory(tempDir);

            return tempDir;
        }

        public string ExpandControlCommands(Task task, String text)
        {
            // Built-in tokens are replaced before task values, so a task value named like a
            // built-in, such as DATE, never takes effect. Replacements run in sequence, so text
            // inserted by one token is scanned again by every later token.
            String result = text;

            //Basic Date Variables
            result = result.Replace("$DAY$", DateTime.Now.Day.ToString("D2"));
            // Each token reads the clock again, so tokens in one string can straddle a second or
            // midnight boundary. D2 pads to two digits; month 3 becomes "03".
            result = result.Replace("$MONTH$", DateTime.Now.Month.ToString("D2"));
            result = result.Replace("$YEAR$", DateTime.Now.Year.ToString("D4"));

            //Display Dates and Times
            result = result.Replace("$FILEDATE$", DateTime.Now.ToString("yyyyMMdd"));
            result = result.Replace("$DATE$", DateTime.Now.ToString("yyyy-MM-dd"));

            result = result.Replace("$FILETIME$", DateTime.Now.ToString("HHmmss"));
            result = result.Replace("$TIME$", DateTime.Now.ToString("HH:mm:ss"));

            result = result.Replace("$HOUR$", DateTime.Now.ToString("HH"));
            result = result.Replace("$MIN$", DateTime.Now.ToString("mm"));
            result = result.Replace("$SEC$", DateTime.Now.ToString("ss"));

            //Network Variables
            result = result.Replace("$MACHINE$", System.Environment.MachineName);
            result = result.Replace("$USERNAME$", Environment.UserName);
            result = result.Replace("$DOMAIN$", Environment.UserDomainName);

            //Local Folder Variables
            result = result.Replace("$APPPATH$", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
            result = result.Replace("$PERSONAL$", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            result = result.Replace("$SYSTEM$", Environment.GetFolderPath(Environment.SpecialFolder.System));
            result = result.Replace("$MYCOMPUTER$", Environment.GetFolderPath(Environment.SpecialFolder.MyComputer));

            result = result.Replace("$LOCALAPPLICATIONDATA$", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            result = result.Replace("$APPLICATIONDATA$", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

            result = result.Replace("$DESKTOP$", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            result = result.Replace("$DESKTOPDIRECTORY$", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            result = result.Replace("$COMMONAPPLICATIONDATA$", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            result = result.Replace("$PROGRAMFILES$", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));

            result = result.Replace("$CALLSTACK$", task.CallStack.ToString());

            //Parent Stack
            Task parentTask = task;

            while (true)
            {
                foreach (NV n in parentTask.Values)
                {
                    // Task values are matched as $NAME$ with the name upper-cased, and Replace is
                    // case-sensitive, so a value named WorkDir replaces only $WORKDIR$. The
                    // current task is scanned before its parents, so when a name repeats, the
                    // nearest task's value wins.
                    result = result.Replace(String.Format("${0}$", n.Name.ToUpper()), n.GetString());
                }

                if (parentTask.Parent == null)
                    break;

                parentTask = parentTask.Parent;
            }
            return result;
        }
    }

    public class SqlTaskAction : TaskAction
    {
        private string _serverName = string.Empty;

        public string ServerName
        {
            get
            {

                // The backslash of a named instance is swapped out here: HOST\SQLEXPRESS becomes
                // HOST-SQLEXPRESS. The connection strings use the raw field, which keeps the
                // backslash that the Data Source needs.
                return _serverName.Replace(@"\", "-");
            }
            set
            {
                _serverName = value;
            }
        }

        private string _userName = string.Empty;

        public string UserName
        {
            get { return _userName; }
            set { _userName = value; }
        }

        private string _password = string.Empty;

        public string Password
        {
            get { return _password; }
            set { _password = value; }
        }

        private SqlServerConnectionType _connectionType = SqlServerConnectionType.Trusted;

        public SqlServerConnectionType ConnectionType
        {
            get { return _connectionType; }
            set { _connectionType = value; }
        }

        public enum BackupOption
        {
            FULL_BACKUP,
            DIFFERENTIAL,
        }

        public enum BackupSetOption
        {
            APPEND,
            OVERWRITE,
        }

        public enum SqlServerConnectionType
        {
            Trusted,
            Sql
        }

        public SqlTaskAction()
        {
        }

        public string GetConnectionString()
        {
            if (ConnectionType == SqlServerConnectionType.Trusted)
            {
                // An empty Initial Catalog connects to the login's default database. With
                // Pooling=false, each Open makes a new physical connection and Close ends it.
                return String.Format(@"Data Source={0};Initial Catalog=;Integrated Security=true;{1}Pooling=false;", _serverName, string.Empty);
            }
            return String.Format(@"Data Source={0};Initial Catalog=;persist security info=True;{1}User ID={2};Password={3};Pooling=false;", _serverName, string.Empty, UserName, Password);
        }

        public object GetConnection()
        {
            // This returns an open SqlConnection typed as object, and the caller owns it and must
            // close or dispose it. Open throws SqlException when the server cannot be reached or
            // the login fails.
            SqlConnection sqlConn = new SqlConnection(GetConnectionString());
            sqlConn.Open();
            return sqlConn;
        }

        public object GetConnection(string databaseName)
        {
            SqlConnection sqlConn = new SqlConnection(GetConnectionString(databaseName));
            sqlConn.Open();
            return sqlConn;
        }

        public string GetConnectionString(string databaseName)
        {
            if (ConnectionType == SqlServerConnectionType.Trusted)
            {
                return String.Format(@"Data Source={0};Initial Catalog={1};Integrated Security=true;Pooling=false;", _serverName, databaseName);
            }
            return String.Format("Data Source={0};Initial Catalog={1};persist security info=True;User ID={2};Password={3};Pooling=false;", _serverName, databaseName, UserName, Password);
        }

        public override int Execute(Task task)
        {
            // Every parameter is optional. A missing one leaves the current property value, so the
            // login mode stays Trusted and the user name and password stay empty.
            NV server = task.FindParameter("Server");

            if (server != null)
            {
                ServerName = ExpandControlCommands(task, server.GetString());
            }

            NV username = task.FindParameter("Username");

            if (username != null)
            {
                UserName = ExpandControlCommands(task, username.GetString());
            }

            NV password = task.FindParameter("Password");

            if (password != null)
            {
                Password = ExpandControlCommands(task, password.GetString());
            }

            NV loginmode = task.FindParameter("LoginMode");

            if (loginmode != null)
            {
                // Parsing ignores case, so "sql" and "TRUSTED" both work; any other name throws
                // ArgumentException.
                ConnectionType = (SqlServerConnectionType)Enum.Parse(typeof(SqlServerConnectionType), loginmode.GetString(), true);
            }

            // This only stores settings, and the shown code always returns 0.
            return 0;
        }
    }
}
