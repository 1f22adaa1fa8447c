/*
 * A WinForms panel that lets the user pick a SQL Server instance, an authentication mode, a
 * database and a table, and turns those choices into a connection object. Server names come from
 * the local registry plus network discovery and are merged case-insensitively and sorted.
 * Databases and tables are loaded lazily, when their drop-downs open or a database is chosen, each
 * query building a fresh connection through GetConnection. Any change to the server text clears
 * both dependent lists so they are queried again.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Belverel.SQLTools.Common;
using Microsoft.Win32;
using Belverel.SQLTools.MsSql;

namespace Belverel.SQLImport.Connection
{
	internal class SqlServerNativeConnectionView : Belverel.SQLImport.Connection.AnyConnection
    {
        protected System.Windows.Forms.Label label1;
        protected System.Windows.Forms.ComboBox listServers;
        protected System.Windows.Forms.Button buttonRefresh;
        protected System.Windows.Forms.GroupBox groupBox1;
        protected System.Windows.Forms.Label labelPassword;
        protected System.Windows.Forms.TextBox textPassword;
        protected System.Windows.Forms.Label labelUserName;
        protected System.Windows.Forms.TextBox textUserName;
        protected System.Windows.Forms.RadioButton radioSQL;
        protected System.Windows.Forms.Label label4;
        private System.Windows.Forms.ComboBox listTables;
        protected System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox listDatabases;
        protected System.Windows.Forms.RadioButton radioWindows;

        /// <summary>
        /// listDatabases is a DropDownList, so this text is either one of the loaded database names
        /// or empty.
        /// </summary>
        public override string DatabaseName { get { return this.listDatabases.Text; } }

        public override SqlTable Table
        {
            get
            {
                try
                {
                    SqlServerConnection conn = GetConnection();
                    SqlDatabase db = conn.GetServer().Databases[listDatabases.Text];
                    // The index lines up only because listDatabases_SelectedIndexChanged fills
                    // listTables in UserTables enumeration order; a typed table name leaves
                    // SelectedIndex at -1.
                    return db.UserTables[listTables.SelectedIndex] as SqlTable;
                }
                catch (ArgumentOutOfRangeException)
                {
                    // An index outside the table collection, such as -1 for no selection, yields
                    // null rather than an error.
                    return null;
                }
                catch
                {
                    throw;
                }
            }
        }

		public SqlServerNativeConnectionView()
		{
			InitializeComponent();
			// UpdateDisplay reads controls that InitializeComponent creates, so this order must
			// stay.
			this.TheConnectionType = ConnectionType.SQLServerNativeClient;
			UpdateDisplay();
		}

		public SqlServerNativeConnectionView(SqlServerConnection connection)
			: base(connection)
		{
			// base(connection) has already stored the connection, so UpdateDisplay can copy its
			// settings into the controls.
			InitializeComponent();
			this.TheConnectionType = ConnectionType.SQLServerNativeClient;
			UpdateDisplay();
		}
		
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		protected void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.listServers = new System.Windows.Forms.ComboBox();
			this.buttonRefresh = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.labelPassword = new System.Windows.Forms.Label();
			this.textPassword = new System.Windows.Forms.TextBox();
			this.labelUserName = new System.Windows.Forms.Label();
			this.textUserName = new System.Windows.Forms.TextBox();
			this.radioSQL = new System.Windows.Forms.RadioButton();
			this.radioWindows = new System.Windows.Forms.RadioButton();
			this.label4 = new System.Windows.Forms.Label();
			this.listTables = new System.Windows.Forms.ComboBox();
			this.label3 = new System.Windows.Forms.Label();
			this.listDatabases = new System.Windows.Forms.ComboBox();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(13, 10);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(73, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Server Name:";
			// 
			// listServers
			// 
			this.listServers.FormattingEnabled = true;
			this.listServers.Location = new System.Drawing.Point(16, 27);
			this.listServers.Name = "listServers";
			this.listServers.Size = new System.Drawing.Size(258, 21);
			this.listServers.TabIndex = 1;
			this.listServers.SelectedIndexChanged += new System.EventHandler(this.listServers_SelectedIndexChanged);
			this.listServers.TextChanged += new System.EventHandler(this.listServers_SelectedIndexChanged);
            this.listServers.DropDown += new System.EventHandler(this.listServers_DropDown);
			// 
			// buttonRefresh
			// 
			this.buttonRefresh.Location = new System.Drawing.Point(280, 25);
			this.buttonRefresh.Name = "buttonRefresh";
			this.buttonRefresh.Size = new System.Drawing.Size(67, 23);
			this.buttonRefresh.TabIndex = 2;
			this.buttonRefresh.Text = "Refresh";
			this.buttonRefresh.UseVisualStyleBackColor = true;
			this.buttonRefresh.Click += new System.EventHandler(this.buttonRefresh_Click);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.labelPassword);
			this.groupBox1.Controls.Add(this.textPassword);
			this.groupBox1.Controls.Add(this.labelUserName);
			this.groupBox1.Controls.Add(this.textUserName);
			this.groupBox1.Controls.Add(this.radioSQL);
			this.groupBox1.Controls.Add(this.radioWindows);
			this.groupBox1.Location = new System.Drawing.Point(16, 64);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(331, 161);
			this.groupBox1.TabIndex = 3;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Log on to the server";
			// 
			// labelPassword
			// 
			this.labelPassword.AutoSize = true;
			this.labelPassword.Location = new System.Drawing.Point(51, 124);
			this.labelPassword.Name = "labelPassword";
			this.labelPassword.Size = new System.Drawing.Size(57, 13);
			this.labelPassword.TabIndex = 5;
			this.labelPassword.Text = "Password:";
			// 
			// textPassword
			// 
			this.textPassword.Location = new System.Drawing.Point(114, 121);
			this.textPassword.Name = "textPassword";
			this.textPassword.PasswordChar = '*';
			this.textPassword.Size = new System.Drawing.Size(192, 21);
			this.textPassword.TabIndex = 4;
			// 
			// labelUserName
			// 
			this.labelUserName.AutoSize = true;
			this.labelUserName.Location = new System.Drawing.Point(46, 88);
			this.labelUserName.Name = "labelUserName";
			this.labelUserName.Size = new System.Drawing.Size(62, 13);
			this.labelUserName.TabIndex = 3;
			this.labelUserName.Text = "User name:";
			// 
			// textUserName
			// 
			this.textUserName.Location = new System.Drawing.Point(114, 85);
			this.textUserName.Name = "textUserName";
			this.textUserName.Size = new System.Drawing.Size(192, 21);
			this.textUserName.TabIndex = 2;
			// 
			// radioSQL
			// 
			this.radioSQL.AutoSize = true;
			this.radioSQL.Location = new System.Drawing.Point(17, 53);
			this.radioSQL.Name = "radioSQL";
			this.radioSQL.Size = new System.Drawing.Size(173, 17);
			this.radioSQL.TabIndex = 1;
			this.radioSQL.Text = "Use SQL Server Authentication";
			this.radioSQL.UseVisualStyleBackColor = true;
			this.radioSQL.CheckedChanged += new System.EventHandler(this.radioSQL_CheckedChanged);
			// 
			// radioWindows
			// 
			this.radioWindows.AutoSize = true;
			this.radioWindows.Checked = true;
			this.radioWindows.Location = new System.Drawing.Point(17, 30);
			this.radioWindows.Name = "radioWindows";
			this.radioWindows.Size = new System.Drawing.Size(162, 17);
			this.radioWindows.TabIndex = 0;
			this.radioWindows.TabStop = true;
			this.radioWindows.Text = "Use Windows Authentication";
			this.radioWindows.UseVisualStyleBackColor = true;
			this.radioWindows.CheckedChanged += new System.EventHandler(this.radioWindows_CheckedChanged);
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(13, 280);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(67, 13);
			this.label4.TabIndex = 14;
			this.label4.Text = "Table Name:";
			// 
			// listTables
			// 
			this.listTables.FormattingEnabled = true;
			this.listTables.Location = new System.Drawing.Point(16, 296);
			this.listTables.Name = "listTables";
			this.listTables.Size = new System.Drawing.Size(258, 21);
			this.listTables.TabIndex = 13;
			// 
			// label3
			// 
			this.label3.AutoSize = true;
			this.label3.Location = new System.Drawing.Point(13, 238);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(87, 13);
			this.label3.TabIndex = 12;
			this.label3.Text = "Database Name:";
			// 
			// listDatabases
			// 
            this.listDatabases.DropDownStyle = ComboBoxStyle.DropDownList;
			this.listDatabases.FormattingEnabled = true;
			this.listDatabases.Location = new System.Drawing.Point(16, 254);
			this.listDatabases.Name = "listDatabases";
			this.listDatabases.Size = new System.Drawing.Size(258, 21);
			this.listDatabases.TabIndex = 11;
			this.listDatabases.SelectedIndexChanged += new System.EventHandler(this.listDatabases_SelectedIndexChanged);
			this.listDatabases.DropDown += new System.EventHandler(this.listDatabases_DropDown);
			// 
			// SqlServerNativeConnectionView
			// 
			this.Controls.Add(this.label4);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.listTables);
			this.Controls.Add(this.buttonRefresh);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.listDatabases);
			this.Controls.Add(this.listServers);
			this.Controls.Add(this.label1);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.Name = "SqlServerNativeConnectionView";
            this.Size = new System.Drawing.Size(366, 329);
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		// A toggle only switches the login fields; what the user typed in them stays.
		private void radioWindows_CheckedChanged(object sender, System.EventArgs e)
		{
			radioSQL_CheckedChanged(sender, e);
		}

		private void radioSQL_CheckedChanged(object sender, System.EventArgs e)
		{
			// Both radio handlers land here, and the fields simply follow radioSQL.Checked,
			// whichever button raised the event.
			labelUserName.Enabled = labelPassword.Enabled = textUserName.Enabled = textPassword.Enabled = radioSQL.Checked;
		}

		public override void UpdateDisplay()
		{
			// The login fields are set explicitly here because the constructors run this before
			// any CheckedChanged event has fired.
			if (radioWindows.Checked == true)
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

			if (this.TheConnection != null)
			{
                // Setting Text raises TextChanged, which runs listServers_SelectedIndexChanged and
                // clears the database and table lists.
                listServers.Text = this.TheConnection.ServerName;
            
				// Checking radioSQL raises CheckedChanged, which enables the login fields.
				if (this.TheConnection.ConnectionType == SqlServerConnection.SqlServerConnectionType.SqlServerAuthentication)
				{
					this.radioSQL.Checked = true;
				}
                                
				// Credentials are copied whatever the mode; under Windows authentication they sit
				// in disabled fields.
				this.textUserName.Text = this.TheConnection.UserName;
				this.textPassword.Text = this.TheConnection.Password;
			}

			base.UpdateDisplay();
		}

        private void listServers_DropDown(object sender, System.EventArgs e)
        {
            // The scan runs only while the list is empty, so it happens on the first open; the
            // Refresh button forces a new one.
            if (this.listServers.Items.Count == 0)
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
                    RegistryKey LocalMachine = Registry.LocalMachine;
                    // OpenSubKey returns null when the key is missing, and that and any other
                    // registry failure are swallowed so network discovery below still runs.
                    RegistryKey instDir = LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server");
                    object installedInstances = instDir.GetValue("InstalledInstances");
                    instDir.Close();
                    if (installedInstances != null)
                        if (installedInstances is string[])
                            foreach (string instance in ((string[]) installedInstances))
                            {
                                // The default instance is addressed by machine name alone, named
                                // ones as machine\instance; for example, instance SQLEXPRESS on
                                // machine PC1 becomes PC1\SQLEXPRESS.
                                if (String.Compare("MSSQLSERVER", instance, true) == 0)
                                    AddToServerList(Environment.MachineName);
                                else
                                    AddToServerList(Environment.MachineName + "\\" + instance);
                            }
                }
                catch
                {
                }

                // Discovered names go through AddToServerList, so a server already found in the
                // registry is not listed twice.
                foreach (string _server in SqlServerDiscovery.GetServers())
                    this.AddToServerList(_server);
            }
            catch
            {
            }

            // Whatever was loaded for a previous server is dropped, forcing the database list to
            // be queried again.
            listDatabases.Items.Clear();
            listTables.Items.Clear();
            listTables.Text = String.Empty;
        }

        protected void AddToServerList(string serverName)
        {
            // The new name goes in first, then each existing item whose name matches nothing
            // already gathered, ignoring case. With the list holding pc1, adding PC1 keeps PC1 and
            // drops pc1; duplicates already in the list collapse too.
            ArrayList addList = new ArrayList();
            addList.Add(serverName);
            foreach (string currentItem in listServers.Items)
            {
                bool listed = false;
                foreach (string currAdd in addList)
                {
                    if (String.Compare(currentItem, currAdd, true) == 0)
                    {
                        listed = true;
                        break;
                    }
                }
                if (!listed)
                {
                    addList.Add(currentItem);
                }
            }
            listServers.Items.Clear();
            // The merged list is sorted with ArrayList's default comparer before the combo box is
            // refilled.
            addList.Sort();
            foreach (string serverItem in addList)
            {
                this.listServers.Items.Add(serverItem);
            }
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
			// A new connection is built on every call, so each database or table query reflects
			// the controls' current values.
			MsSqlServerConnection sqlConn = new MsSqlNativeClientServerConnection();
			sqlConn.ConnectionPooling = true;
			sqlConn.ServerName = this.listServers.Text;

			//Set switch to Windows or SQL Authentication
			if (this.radioSQL.Checked == true)
			{
				// User name and password are set only for SQL Server authentication; Windows
				// authentication leaves them unset.
				sqlConn.ConnectionType = SqlServerConnection.SqlServerConnectionType.SqlServerAuthentication;
				sqlConn.UserName = this.textUserName.Text;
				sqlConn.Password = this.textPassword.Text;
			}
			else
			{
				sqlConn.ConnectionType = SqlServerConnection.SqlServerConnectionType.WindowsAuthentication;
			}

			return sqlConn;
		}

		private void listDatabases_DropDown(object sender, System.EventArgs e)
		{
			// Databases load once per server, when the list is empty and a server name is present;
			// system databases are skipped, and errors are shown in a message box instead of being
			// thrown.
			if ((this.listDatabases.Items.Count == 0) && (this.listServers.Text != null) && (this.listServers.Text.Length > 0))
			{

				this.Cursor = Cursors.WaitCursor;
				try
				{
					SqlServerConnection sqlConn = GetConnection();

					foreach (SqlDatabase db in sqlConn.GetServer().Databases)
					{
						if (!db.SystemObject)
                        {
                            this.listDatabases.Items.Add(db.Name);
                        }
					}
				}
				catch (Exception ex)
				{
					System.Windows.Forms.MessageBox.Show(this, ex.Message, this.Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
				}
				finally
				{
					this.Cursor = Cursors.Default;
				}
			}
		}

		private void listDatabases_SelectedIndexChanged(object sender, System.EventArgs e)
		{
            // Tables are reloaded on every database change, shown as qualified names, and in the
            // order the Table property relies on.
            if ((this.listDatabases.SelectedIndex != -1) && (this.listServers.Text != null) && (this.listServers.Text.Length > 0))
            {
                this.Cursor = Cursors.WaitCursor;

                try
                {
                    listTables.Items.Clear();
                    SqlServerConnection sqlConn = GetConnection();
                    SqlDatabase sqldatabase = sqlConn.GetServer().Databases[this.listDatabases.Text];

                    foreach (SqlTable tb in sqldatabase.UserTables)
                    {
                        this.listTables.Items.Add(tb.GetQualifiedName(tb.Name));
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show(this, ex.Message, this.Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                }
                finally
                {
                    this.Cursor = Cursors.Default;
                }
            }
		}

		public override void SetServerName(string serverName)
		{
			// Setting the text raises TextChanged, so the database and table lists are cleared as
			// well.
			this.listServers.Text = serverName;
		}

		public override string TableName
		{
			get
			{
				// Returns whatever the combo shows, which may be typed text rather than a loaded
				// table.
				return this.listTables.Text;
			}
		}

		/// <summary>
		/// This handler is wired to both SelectedIndexChanged and TextChanged, so every keystroke
		/// in the server box clears the lists.
		/// </summary>
		private void listServers_SelectedIndexChanged(object sender, System.EventArgs e)
		{
            // Lists for the old server are cleared so the next drop-down queries the newly
            // selected or typed one.
            listDatabases.Items.Clear();
            listTables.Items.Clear();
        }
    }
}
