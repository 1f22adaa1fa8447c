/*
 * Holds the settings for an SMTP connection: a list of servers plus connection-wide options such
 * as log file name, retry count, receive timeout and the initial multiline flag. The UserName,
 * Password, HostName and Port properties have no fields of their own; they read and write the
 * server at activeIndex. Initialize sets the defaults: one default SmtpServer, 3 retries, a 20000
 * receive timeout and index 0. Every constructor and ResetConnectionArgsState go through it.
 * Enumerating the object yields the servers in collection order.
 */
using System;

namespace Belverel.Framework.Messaging.Smtp
{
	[Serializable]
	internal sealed class ConnectionArgs : IConnectionArgs, System.Collections.IEnumerable
	{
		private SmtpServerCollection smtpServers;
		private string logFileName;
		private bool initialMultilineResponse;
		private int retries;
		private int receiveTimeout;

		/// <summary>
		/// Picks the server that the per-server properties read and write; it is 0 after
		/// Initialize.
		/// </summary>
		private int activeIndex;

		public System.Collections.IEnumerator GetEnumerator() 
		{
			// Each call builds a fresh enumerator over the collection referenced at that moment.
			return new ConnectionArgsEnumerator(smtpServers);
		}
		
		#region Enumerator

		private sealed class ConnectionArgsEnumerator : System.Collections.IEnumerator
		{
			private SmtpServerCollection smtpServers;
			private int index;

			private ConnectionArgsEnumerator() {}

			internal ConnectionArgsEnumerator(SmtpServerCollection smtpServers)
			{
				this.smtpServers = smtpServers;
				// Starts before the first element, so the first MoveNext lands on index 0.
				this.index = -1;
			}

			object System.Collections.IEnumerator.Current
			{
				get 
				{
					return smtpServers[index];
				}
			}
        
			void System.Collections.IEnumerator.Reset() 
			{
				index = -1;
			}
		
			bool System.Collections.IEnumerator.MoveNext() 
			{
				// Increments before comparing: with two servers, calls move to 0 and 1 and return
				// true, and the third moves to 2 and returns false.
				if (++index >= smtpServers.Count) 
				{
					return false;
				} 

				return true;
			}
		}

		#endregion

		#region IConnectionArgs Members

		SmtpServer IConnectionArgs.this[int index]
		{
			get
			{
				if (index < 0 || index >= smtpServers.Count) 
				{
					throw new ArgumentOutOfRangeException();
				} 

				return smtpServers[index]; 
			} 
			set
			{	
				// The null check runs before the range check, so a null value throws
				// ArgumentNullException even when the index is also out of range.
				IOBase.CheckForNull(value);

				if (index < 0 || index >= smtpServers.Count) 
				{
					throw new ArgumentOutOfRangeException();
				} 

				smtpServers[index] = value; 
			}
		}

		SmtpServerCollection IConnectionArgs.SmtpServers
		{
			set
			{
				IOBase.CheckForNull(value);
				smtpServers = value;				
			}
			get
			{
				return smtpServers;
			}
		}

		string IConnectionArgs.UserName
		{
			get
			{
				// Reads from the server at activeIndex; after a reset that is the single default
				// server.
				return smtpServers[activeIndex].UserName;
			}
			set
			{
				IOBase.CheckForNull(value);
				smtpServers[activeIndex].UserName = value;
			}
		}

		string IConnectionArgs.Password
		{
			get
			{
				return smtpServers[activeIndex].Password;
			}
			set
			{
				IOBase.CheckForNull(value);
				smtpServers[activeIndex].Password = value;
			}
		}

		string IConnectionArgs.HostName
		{
			get
			{
				return smtpServers[activeIndex].HostName;
			}
			set
			{
				IOBase.CheckForNull(value);
				smtpServers[activeIndex].HostName = value;
			}
		}

		string IConnectionArgs.LogToFileName 
		{
			get
			{
				return logFileName;
			}
			set
			{
				IOBase.CheckForNull(value);				
				logFileName = value;
			}
		}		
		
		bool IConnectionArgs.InitialMultilineResponse
		{
			get
			{
				return initialMultilineResponse;
			}
			set
			{
				initialMultilineResponse = value;
			}
		}

		int IConnectionArgs.Port
		{
			get
			{
				return smtpServers[activeIndex].Port;
			}
			set
			{
				smtpServers[activeIndex].Port = value;
			}
		}

		int IConnectionArgs.Retries
		{
			get
			{
				return retries;
			}
			set
			{
				retries = value;
			}
		}
		
		int IConnectionArgs.ReceiveTimeout
		{
			get 
			{
				return receiveTimeout;
			}
			set 
			{
				receiveTimeout = value;
			}
		}

		int IConnectionArgs.ActiveIndex
		{
			get
			{
				return activeIndex;
			}
			set
			{
				activeIndex = value;
			}
		}

		#endregion

		#region Constructors

		public ConnectionArgs()
		{
			Initialize();
		}
		
		/// <summary>
		/// Port 25 is the standard SMTP port.
		/// </summary>
		public ConnectionArgs(string hostName) : this(hostName, 25)
		{
		}

		public ConnectionArgs(int port) : this("localhost", port)
		{
		}

		public ConnectionArgs(string hostName, int port) : this(hostName, port, string.Empty, string.Empty)
		{
		}

		public ConnectionArgs(string hostName, int port, string userName, string password) : this(new SmtpServer(hostName, port, userName, password))
		{
		}

		public ConnectionArgs(SmtpServer smtpServer) 
		{
			Initialize();
			// Initialize leaves exactly one server, so Count - 1 is 0 and this replaces the
			// default entry rather than adding a second one.
			smtpServers[smtpServers.Count - 1] = smtpServer;
		}

		#endregion

		void IConnectionArgs.ResetConnectionArgsState()
		{
			// Discards all servers and settings, including activeIndex, and restores the
			// constructor defaults.
			Initialize();
		}

		private void Initialize()
		{
			smtpServers = new SmtpServerCollection();
			smtpServers.Add(new SmtpServer());
			logFileName = string.Empty;
			initialMultilineResponse = false;
			retries = 3;
			receiveTimeout = 20000;
			activeIndex = 0;
		}
	}
}
