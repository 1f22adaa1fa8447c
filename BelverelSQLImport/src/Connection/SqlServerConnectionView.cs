/*
 * A user control for picking a SQL Server connection and a target table. Servers are found through
 * the local registry and network discovery when the server list is first dropped down or Refresh
 * is clicked. GetConnection builds a fresh connection from the current fields each time it is
 * called, and the database and table lists, their fill handlers and the Table property all query
 * through it. Changing the server text clears both lists, and picking a database refills the
 * tables, so each list always belongs to the choice above it.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Microsoft.Win32;

using Belverel.SQLTools.Common;
using Belverel.SQLTools.MsSql;

namespace Belverel.SQLImport.Connection
{
	/// <summary>
	/// View that exposes connection parameters for the SQLServerConnection object.
	/// </summary>
	internal class SqlServerConnectionView : AnyConnection
	{
        #region Fields

		/// <summary>
		/// Kept in the same order as the items of listLibraryList, because GetConnection picks the
		/// entry by that combo box's SelectedIndex.
		/// </summary>
		protected string[] NetworkLibList = new string[] {
						"DBNMPNTW",
						"DBMSSOCN",
						"DBMSRPCN",
						"BMSSPXN",
						"DBMSADSN",
						"DBMSVINN"};

        protected System.Windows.Forms.Label label1;
		protected System.Windows.Forms.ComboBox listServers;
		protected System.Windows.Forms.Button buttonRefresh;
		protected System.Windows.Forms.GroupBox groupBox1;
		protected System.Windows.Forms.Label labelPassword;
		protected System.Windows.Forms.TextBox textPassword;
		protected System.Windows.Forms.Label labelUserName;
		protected System.Windows.Forms.TextBox textUserName;
		protected System.Windows.Forms.RadioButton radioSQL;
		protected System.Windows.Forms.ComboBox listLibraryList;
		protected System.Windows.Forms.Label label2;
		protected System.Windows.Forms.RadioButton radioWindows;

        private System.Windows.Forms.ComboBox listDatabases;
		protected System.Windows.Forms.Label label3;
		protected System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox listTables;

        #endregion

        /// <summary>
		/// Empty Constructor for the SqlServerConnectionView object.
		/// </summary>
		public SqlServerConnectionView()
		{
			// The controls must exist before the defaults below and UpdateDisplay touch them.
			InitializeComponent();

            // Set up some defaults
			listLibraryList.SelectedIndex = 0;
			TheConnectionType = ConnectionType.SQLServer;

            UpdateDisplay();
		}

		/// <summary>
		/// Constructor for the SqlServerConnectionView object with an existing connection.
		/// </summary>
		public SqlServerConnectionView(SqlServerConnection connection) : base(connection)
		{
			InitializeComponent();

            // Set up some defaults
			listLibraryList.SelectedIndex = 0;
			TheConnectionType = ConnectionType.SQLServer;

			UpdateDisplay();	
		}

        /// <summary>
        /// Initializes the component.
        /// </summary>
		protected void InitializeComponent() 
		{ 
			label1 = new System.Windows.Forms.Label(); 
			listServers = new System.Windows.Forms.ComboBox(); 
			buttonRefresh = new System.Windows.Forms.Button(); 
			groupBox1 = new System.Windows.Forms.GroupBox(); 
			labelPassword = new System.Windows.Forms.Label(); 
			textPassword = new System.Windows.Forms.TextBox(); 
			labelUserName = new System.Windows.Forms.Label(); 
			textUserName = new System.Windows.Forms.TextBox(); 
			radioSQL = new System.Windows.Forms.RadioButton(); 
			radioWindows = new System.Windows.Forms.RadioButton(); 
			listLibraryList = new System.Windows.Forms.ComboBox(); 
			label2 = new System.Windows.Forms.Label(); 
			listDatabases = new System.Windows.Forms.ComboBox(); 
			label3 = new System.Windows.Forms.Label(); 
			label4 = new System.Windows.Forms.Label(); 
			listTables = new System.Windows.Forms.ComboBox(); 
			groupBox1.SuspendLayout(); 
			this.SuspendLayout(); 
			// 
			// label1 
			// 
			label1.AutoSize = true; 
			label1.Location = new System.Drawing.Point(13, 10); 
			label1.Name = "label1"; 
			label1.Size = new System.Drawing.Size(73, 13); 
			label1.TabIndex = 0; 
			label1.Text = "Server Name:"; 
			// 
			// listServers 
			// 
			listServers.FormattingEnabled = true; 
			listServers.Location = new System.Drawing.Point(16, 27); 
			listServers.Name = "listServers"; 
			listServers.Size = new System.Drawing.Size(258, 21); 
			listServers.TabIndex = 1; 
			listServers.SelectedIndexChanged += new System.EventHandler(this.listServers_SelectedIndexChanged); 
			listServers.TextChanged += new System.EventHandler(this.listServers_SelectedIndexChanged); 
			listServers.DropDown += new System.EventHandler(this.listServers_DropDown); 
			// 
			// buttonRefresh 
			// 
			buttonRefresh.Location = new System.Drawing.Point(280, 25); 
			buttonRefresh.Name = "buttonRefresh"; 
			buttonRefresh.Size = new System.Drawing.Size(67, 23); 
			buttonRefresh.TabIndex = 2; 
			buttonRefresh.Text = "Refresh"; 
			buttonRefresh.UseVisualStyleBackColor = true; 
			buttonRefresh.Click += new System.EventHandler(this.buttonRefresh_Click); 
			// 
			// groupBox1 
			// 
			groupBox1.Controls.Add(this.labelPassword); 
			groupBox1.Controls.Add(this.textPassword); 
			groupBox1.Controls.Add(this.labelUserName); 
			groupBox1.Controls.Add(this.textUserName); 
			groupBox1.Controls.Add(this.radioSQL); 
			groupBox1.Controls.Add(this.radioWindows); 
			groupBox1.Location = new System.Drawing.Point(16, 98); 
			groupBox1.Name = "groupBox1"; 
			groupBox1.Size = new System.Drawing.Size(331, 161); 
			groupBox1.TabIndex = 5; 
			groupBox1.TabStop = false; 
			groupBox1.Text = "Log on to the server"; 
			// 
			// labelPassword 
			// 
			labelPassword.AutoSize = true; 
			labelPassword.Location = new System.Drawing.Point(51, 124); 
			labelPassword.Name = "labelPassword"; 
			labelPassword.Size = new System.Drawing.Size(57, 13); 
			labelPassword.TabIndex = 4; 
			labelPassword.Text = "Password:"; 
			// 
			// textPassword 
			// 
			textPassword.Location = new System.Drawing.Point(114, 121); 
			textPassword.Name = "textPassword"; 
			textPassword.PasswordChar = '*'; 
			textPassword.Size = new System.Drawing.Size(192, 21); 
			textPassword.TabIndex = 5; 
			// 
			// labelUserName 
			// 
			labelUserName.AutoSize = true; 
			labelUserName.Location = new System.Drawing.Point(46, 88); 
			labelUserName.Name = "labelUserName"; 
			labelUserName.Size = new System.Drawing.Size(62, 13); 
			labelUserName.TabIndex = 2; 
			labelUserName.Text = "User name:"; 
			// 
			// textUserName 
			// 
			textUserName.Location = new System.Drawing.Point(114, 85); 
			textUserName.Name = "textUserName"; 
			textUserName.Size = new System.Drawing.Size(192, 21); 
			textUserName.TabIndex = 3; 
			// 
			// radioSQL 
			// 
			radioSQL.AutoSize = true; 
			radioSQL.Location = new System.Drawing.Point(17, 53); 
			radioSQL.Name = "radioSQL"; 
			radioSQL.Size = new System.Drawing.Size(173, 17); 
			radioSQL.TabIndex = 1; 
			radioSQL.Text = "Use SQL Server Authentication"; 
			radioSQL.UseVisualStyleBackColor = true; 
			radioSQL.CheckedChanged += new System.EventHandler(this.radioSQL_CheckedChanged); 
			// 
			// radioWindows 
			// 
			radioWindows.AutoSize = true; 
			radioWindows.Checked = true; 
			radioWindows.Location = new System.Drawing.Point(17, 30); 
			radioWindows.Name = "radioWindows"; 
			radioWindows.Size = new System.Drawing.Size(162, 17); 
			radioWindows.TabIndex = 0; 
			radioWindows.TabStop = true; 
			radioWindows.Text = "Use Windows Authentication"; 
			radioWindows.UseVisualStyleBackColor = true; 
			radioWindows.CheckedChanged += new System.EventHandler(this.radioWindows_CheckedChanged); 
			// 
			// listLibraryList 
			// 
			listLibraryList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList; 
			listLibraryList.FormattingEnabled = true; 
			listLibraryList.Items.AddRange(new object[] { 
				"Named Pipes (Default) [DBNMPNTW]", 
				"Windows Sockets (TCP/IP) [DBMSSOCN]", 
				"Multiprotocol [DBMSRPCN]", 
				"NWLink SPX/IPX [BMSSPXN]", 
				"Apple Talk [DBMSADSN]", 
				"Banyan Vines [DBMSVINN]"}); 
			listLibraryList.Location = new System.Drawing.Point(16, 71); 
			listLibraryList.Name = "listLibraryList"; 
			listLibraryList.Size = new System.Drawing.Size(258, 21); 
			listLibraryList.TabIndex = 4; 
			// 
			// label2 
			// 
			label2.AutoSize = true; 
			label2.Location = new System.Drawing.Point(13, 54); 
			label2.Name = "label2"; 
			label2.Size = new System.Drawing.Size(87, 13); 
			label2.TabIndex = 3; 
			label2.Text = "Network Library:"; 
			// 
			// listDatabases 
			// 
			listDatabases.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList; 
			listDatabases.FormattingEnabled = true; 
			listDatabases.Location = new System.Drawing.Point(16, 287); 
			listDatabases.Name = "listDatabases"; 
			listDatabases.Size = new System.Drawing.Size(258, 21); 
			listDatabases.TabIndex = 7; 
			listDatabases.SelectedIndexChanged += new System.EventHandler(this.listDatabases_SelectedIndexChanged); 
			listDatabases.DropDown += new System.EventHandler(this.listDatabases_DropDown); 
			// 
			// label3 
			// 
			label3.AutoSize = true; 
			label3.Location = new System.Drawing.Point(13, 271); 
			label3.Name = "label3"; 
			label3.Size = new System.Drawing.Size(87, 13); 
			label3.TabIndex = 8; 
			label3.Text = "Database Name:"; 
			// 
			// label4 
			// 
			label4.AutoSize = true; 
			label4.Location = new System.Drawing.Point(13, 313); 
			label4.Name = "label4"; 
			label4.Size = new System.Drawing.Size(67, 13); 
			label4.TabIndex = 10; 
			label4.Text = "Table Name:";
			// 
			// listTables 
			// 
			listTables.FormattingEnabled = true; 
			listTables.Location = new System.Drawing.Point(16, 329); 
			listTables.Name = "listTables"; 
			listTables.Size = new System.Drawing.Size(258, 21); 
			listTables.TabIndex = 9; 
			// 
			// SqlServerConnectionView 
			// 
			this.Controls.Add(label4); 
			this.Controls.Add(listTables); 
			this.Controls.Add(label3); 
			this.Controls.Add(listDatabases); 
			this.Controls.Add(listLibraryList); 
			this.Controls.Add(label2); 
			this.Controls.Add(groupBox1); 
			this.Controls.Add(buttonRefresh); 
			this.Controls.Add(listServers); 
			this.Controls.Add(label1);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0))); 
			this.Name = "SqlServerConnectionView"; 
			this.Size = new System.Drawing.Size(366, 368); 
			groupBox1.ResumeLayout(false); 
			groupBox1.PerformLayout(); 
			this.ResumeLayout(false); 
			this.PerformLayout(); 
		}

		#region TheConnection Type Specific

		// A toggle only switches the login fields; what the user typed in them stays.
		private void radioWindows_CheckedChanged(object sender, System.EventArgs e)
		{	
			radioSQL_CheckedChanged(sender, e);
		}

		private void radioSQL_CheckedChanged(object sender, System.EventArgs e)
		{
			// The two radio buttons share one group box, so radioSQL.Checked alone decides the
			// state for either toggle.
			labelUserName.Enabled = labelPassword.Enabled = textUserName.Enabled = textPassword.Enabled = radioSQL.Checked;
		}

        public override void UpdateDisplay()
        {
            if (radioWindows.Checked)
            {
                labelUserName.Enabled = false;
                labelPassword.Enabled = false;
                textUserName.Enabled = false;
                textPassword.Enabled = false;
            }
            else
            {
                labelUserName.Enabled = true;
                labelPassword.Enabled = true;
                textUserName.Enabled = true;
                textPassword.Enabled = true;
            }

            // The login fields are enabled or disabled first, so a missing connection still leaves
            // them matching the selected radio button.
            if (TheConnection != null)
            {
                listServers.Text = TheConnection.ServerName;

                // This only ever switches to SQL authentication. Checking it raises
                // CheckedChanged, which enables the login fields.
                if (TheConnection.ConnectionType == SqlServerConnection.SqlServerConnectionType.SqlAuthentication)
                    radioSQL.Checked = true;

                textUserName.Text = TheConnection.UserName;
                textPassword.Text = TheConnection.Password;
            }

            base.UpdateDisplay();
        }		
		
		private void listServers_DropDown(object sender, System.EventArgs e)
		{
			// Discovery runs only while the list is empty; later drop-downs reuse it until Refresh
			// is clicked.
			if (listServers.Items.Count == 0)
			{
				try
				{
					this.Cursor = Cursors.WaitCursor;
					FindSqlServers();
				}
				finally
				{
					this.Cursor = Cursors.Default;
				}
			}
		}

		private void FindSqlServers()
		{
			try
			{
				listServers.Items.Clear();

				try
				{
					// If the key is missing, newkey is null and the call below throws; the empty
					// catch then still lets network discovery run.
					RegistryKey key = Registry.LocalMachine;
					RegistryKey newkey = key.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server");
					object retVal = newkey.GetValue("InstalledInstances");
					newkey.Close();

					if (retVal != null && retVal is string[])
					{
						foreach(string instanceName in (string[])retVal)
						{
							// The default instance is named by the machine alone, and a named
							// instance as machine\instance, so "SQLEXPRESS" on "PC1" becomes
							// "PC1\SQLEXPRESS".
							if (string.Compare("MSSQLSERVER", instanceName, true) == 0)
							{
								AddToServerList(Environment.MachineName);
							}
							else
							{
								AddToServerList(string.Format(@"{0}\{1}", Environment.MachineName, instanceName));
							}
						}
					}
				}
				catch {}

				foreach(string serverName in SqlServerDiscovery.GetServers())
				{
					AddToServerList(serverName);
				}
			}
			catch {}

			// A new server list makes any loaded databases and tables stale.
			listDatabases.Items.Clear();
			listTables.Items.Clear();
			listTables.Text = string.Empty;
		}

		protected void AddToServerList(string serverName)
		{
			// The new name goes in first, so when an existing item matches it ignoring case, the
			// new spelling wins. For example, items "B" and "a" plus "A" give "A" and "B".
			ArrayList addList = new ArrayList();
			addList.Add(serverName);

			foreach (string currentItem in listServers.Items)
			{
				bool listed = false;
				foreach (string currAdd in addList)
				{
					if (string.Compare(currentItem, currAdd, true) == 0)
					{
						listed = true;
						break;
					}
				}
				if (!listed) addList.Add(currentItem);
			}

			listServers.Items.Clear();
			
			// The list is rebuilt in sorted order instead of inserting in place.
			addList.Sort();

			foreach (string serverItem in addList)
				listServers.Items.Add(serverItem);
		}
		
		private void buttonRefresh_Click(object sender, System.EventArgs e)
		{
			try
			{
				this.Cursor = Cursors.WaitCursor;
				FindSqlServers();
			}
			finally
			{
				this.Cursor = Cursors.Default;
			}
		}

		public override SqlServerConnection GetConnection()
		{
			MsSqlServerConnection ssqlc = new MsSqlServerConnection();
            // Each call returns a new object, so the callers below each build their own connection
            // from whatever the fields hold at that moment.
            ssqlc.ConnectionPooling = true;

			ssqlc.ServerName = listServers.Text;
			// The user name and password are copied only for SQL authentication; with Windows
			// authentication they are left unset even if typed.
			if(radioSQL.Checked)
			{
				ssqlc.ConnectionType = SqlServerConnection.SqlServerConnectionType.SqlAuthentication;
				ssqlc.UserName = textUserName.Text;
				ssqlc.Password = textPassword.Text;
			}
			else
				ssqlc.ConnectionType = SqlServerConnection.SqlServerConnectionType.WindowsAuthentication;

			ssqlc.NetworkLibrary = NetworkLibList[listLibraryList.SelectedIndex];
			
			return ssqlc;
		}

		private void listDatabases_DropDown(object sender, System.EventArgs e)
		{
			// Databases are loaded only once per server and only when a server name is entered;
			// listServers_SelectedIndexChanged empties the list so that it reloads.
			if(listDatabases.Items.Count == 0 && listServers.Text != null && listServers.Text.Length > 0)
			{
				this.Cursor = Cursors.WaitCursor;

				try
				{
					SqlServerConnection ssc = GetConnection();

					foreach(SqlDatabase sqlDb in ssc.GetServer().Databases)
					{
						// System databases are left out of the list.
						if (!sqlDb.SystemObject)
							listDatabases.Items.Add(sqlDb.Name);
					}
				}
				catch(Exception ex) 
				{
					MessageBox.Show(this,ex.Message,this.Text,MessageBoxButtons.OK,MessageBoxIcon.Error);
				}
				finally
				{
					this.Cursor = Cursors.Default;
				}
			}
		}
		
		private void listDatabases_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if(listDatabases.SelectedIndex != -1 && listServers.Text != null && listServers.Text.Length > 0)
			{
				this.Cursor = Cursors.WaitCursor;

				try
				{
					// The tables are cleared before the query, so a failed load leaves the list
					// empty.
					listTables.Items.Clear();

					SqlServerConnection ssc = GetConnection();

					SqlDatabase sqlDb = 	ssc.GetServer().Databases[listDatabases.Text];
					foreach(SqlTable sqlTable in sqlDb.UserTables)
					{
						// Tables are added in UserTables order, which the Table property depends
						// on when it maps the selected index back to a table.
						listTables.Items.Add(sqlTable.GetQualifiedName(sqlTable.Name));
					}
				}
				catch(Exception ex) 
				{
					MessageBox.Show(this,ex.Message,this.Text,MessageBoxButtons.OK,MessageBoxIcon.Error);
				}
				finally
				{
					this.Cursor = Cursors.Default;
				}
			}
		}


		public override void SetServerName(string serverName)
		{
			// Setting Text raises TextChanged, which clears the database and table lists.
			listServers.Text = serverName;
		}

		#endregion

		#region Property Accessors

		public override string DatabaseName
		{
			get
			{
				return listDatabases.Text;
			}
		}

		public override SqlTable Table
		{
			get
			{
				try
				{
					SqlServerConnection ssc = GetConnection();
					SqlDatabase	sqlDb = ssc.GetServer().Databases[listDatabases.Text];
					// Only a selection made from the list gives a matching index. Text typed into
					// listTables affects TableName but not SelectedIndex.
					return sqlDb.UserTables[listTables.SelectedIndex] as SqlTable;
				}
				catch(System.ArgumentOutOfRangeException) {return null;}
				catch {throw;}
			}
		}

		public override string TableName
		{
			get
			{
				return listTables.Text;
			}
		}

		#endregion

		/// <summary>
		/// This handler is also wired to TextChanged, so typing in the server box empties both
		/// dependent lists.
		/// </summary>
		private void listServers_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			listDatabases.Items.Clear();
			listTables.Items.Clear();
		}

	}

}
