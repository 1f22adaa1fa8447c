/*
 * Holds one SMTP server's host name, port, user name and password. Constructors default to
 * "localhost" and port 25 with empty credentials. The string property setters pass each value
 * through IOBase.CheckForNull before storing it.
 */
using System;

namespace Belverel.Framework.Messaging.Smtp
{
    [Serializable]
    internal sealed class SmtpServer
    {
        private string userName;
        private string password;
        private string hostName;
        private int port;

        public SmtpServer() : this("localhost", 25)
        {
        }
        public SmtpServer(string hostName) : this(hostName, 25)
        {
        }
        public SmtpServer(int port) : this("localhost", port)
        {
        }
        public SmtpServer(string hostName, int port) : this(hostName, port, String.Empty, String.Empty)
        {
        }
        /// <summary>
        /// Stores the values directly, without the IOBase.CheckForNull call the property setters
        /// make.
        /// </summary>
        public SmtpServer(string hostName, int port, string userName, string password)
        {
            this.hostName = hostName;
            this.port = port;
            this.userName = userName;
            this.password = password;
        }
        public string HostName
        {
            get
            {
                return this.hostName;
            }
            set
            {
                IOBase.CheckForNull(value);
                this.hostName = value;
            }
        }
        public string UserName
        {
            get
            {
                return this.userName;
            }
            set
            {
                IOBase.CheckForNull(value);
                this.userName = value;
            }
        }
        public string Password
        {
            get
            {
                return this.password;
            }
            set
            {
                IOBase.CheckForNull(value);
                this.password = value;
            }
        }
        public int Port
        {
            get
            {
                return this.port;
            }
            set
            {
                // The port is stored without any range check.
                this.port = value;
            }
        }
    }
}
