/*
 * Collects an import from the user and runs it on the UI thread. Browse reads the chosen file into
 * a CsvDataSource held by Global.TheActiveProject. The radio buttons swap which connection view
 * fills the target panel. Import builds an Import with either new columns or mappings to the
 * existing ones, then hands the four option boxes and the source table to ImportData, which
 * reports through UpdateProgress. Failures in any step end as message boxes.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Belverel.SQLImport.Connection;
using Belverel.SQLImport.Engine;
using Belverel.SQLTools.Common;

namespace Belverel.SQLImport
{
    /// <summary>
    /// The import window: a delimited source file, the target server, database and table on one of
    /// the two connection views, the import options and the Import button.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Read-only, so the path shown changes only when Browse loads a file.
        /// </summary>
        private readonly TextBox textFile = new TextBox { Location = new Point(12, 30), Size = new Size(290, 21), ReadOnly = true };
        private readonly RadioButton radioSqlServer = new RadioButton { Text = "SQL Server", Location = new Point(12, 60), AutoSize = true, Checked = true };
        private readonly RadioButton radioNativeClient = new RadioButton { Text = "SQL Server Native Client", Location = new Point(180, 60), AutoSize = true };
        private readonly Panel panelTarget = new Panel { Location = new Point(12, 85), Size = new Size(370, 370) };
        private readonly CheckBox checkCreate = new CheckBox { Text = "Create table", Location = new Point(12, 460), AutoSize = true };
        private readonly CheckBox checkDelete = new CheckBox { Text = "Delete existing data", Location = new Point(200, 460), AutoSize = true };
        private readonly CheckBox checkAppend = new CheckBox { Text = "Append data", Location = new Point(12, 484), AutoSize = true };
        private readonly CheckBox checkTransactional = new CheckBox { Text = "Transactional", Location = new Point(200, 484), AutoSize = true };
        private readonly ProgressBar progress = new ProgressBar { Location = new Point(12, 512), Size = new Size(370, 20) };
        /// <summary>
        /// The view now in panelTarget. It is replaced on every radio change and is set by the
        /// constructor, so it is never null once the form exists.
        /// </summary>
        private AnyConnection view;

        public MainForm()
        {
            Text = "Belverel SQL Import";
            ClientSize = new Size(394, 577);
            Font = new Font("Tahoma", 8.25F);
            var buttonBrowse = new Button { Text = "Browse...", Location = new Point(308, 28), Size = new Size(75, 23) };
            var buttonImport = new Button { Text = "Import", Location = new Point(307, 542), Size = new Size(75, 23) };
            buttonBrowse.Click += buttonBrowse_Click;
            buttonImport.Click += buttonImport_Click;
            // Only this radio is wired. CheckedChanged also fires when it is unchecked, so
            // choosing the native client still swaps the view.
            radioSqlServer.CheckedChanged += radioTarget_CheckedChanged;
            Controls.AddRange(new Control[] { new Label { Text = "Source file:", Location = new Point(12, 12), AutoSize = true }, textFile, buttonBrowse,
                radioSqlServer, radioNativeClient, panelTarget, checkCreate, checkDelete, checkAppend, checkTransactional, progress, buttonImport });
            // Puts the first view in place, because Checked was set to true before the handler was
            // attached and so raised no event.
            radioTarget_CheckedChanged(this, EventArgs.Empty);
        }

        private void radioTarget_CheckedChanged(object sender, EventArgs e)
        {
            // A fresh view replaces the old one, so the server and table chosen on the previous
            // view are not carried over.
            panelTarget.Controls.Clear();
            view = radioSqlServer.Checked ? (AnyConnection)new SqlServerConnectionView() : new SqlServerNativeConnectionView();
            panelTarget.Controls.Add(view);
        }

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog { Filter = "Delimited text (*.csv;*.txt)|*.csv;*.txt|All files (*.*)|*.*" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    // If CsvDataSource throws, the assignment and the path update are skipped and
                    // the previous source stays active.
                    Global.TheActiveProject.DataReader = new CsvDataSource(dialog.FileName);
                    textFile.Text = dialog.FileName;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// A new table takes a column for each source column; an existing table maps each of its
        /// columns to the source column of the same name.
        /// </summary>
        private void buttonImport_Click(object sender, EventArgs e)
        {
            try
            {
                DataSourceReader reader = Global.TheActiveProject.DataReader;
                if (reader == null)
                    throw new InvalidOperationException("Choose a source file first.");

                SqlServerConnection connection = view.GetConnection();
                Import import;
                // With Create table the columns come from the source file; otherwise the chosen
                // table's own columns are used.
                if (checkCreate.Checked)
                {
                    import = new Import(connection.GetServer().Databases[view.DatabaseName], "dbo", view.TableName);
                    foreach (DataColumn column in reader.Columns)
                        import.Add(Map.CreateSqlColumn(column), column.ColumnName);
                }
                else
                {
                    import = new Import(view.Table);
                    // Adds one mapping per table column, in column order. A column with no source
                    // column of the same name gets <Not Set>.
                    foreach (SqlColumn column in import.Columns)
                        import.Mappings.Add(reader.Columns.Contains(column.Name) ? column.Name : "<Not Set>");
                }

                // The check boxes go in as create, delete, append and transactional, in that
                // order.
                int rows = import.ImportData(connection, view.DatabaseName, checkCreate.Checked, checkDelete.Checked,
                    checkAppend.Checked, checkTransactional.Checked, reader.DataTable, UpdateProgress);
                MessageBox.Show(this, string.Format("{0} rows imported.", rows), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (ImportErrorException ex)
            {
                // Placed before the general catch so that the user sees the partial row count.
                MessageBox.Show(this, string.Format("{0}\n\n{1} rows were written before the error.", ex.Message, ex.Rows), Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void UpdateProgress(int total, int count)
        {
            // Maximum is set before Value because a Value above Maximum throws. With an old
            // maximum of 100, a total of 200 and a count of 150, setting Value first would fail.
            progress.Maximum = total;
            progress.Value = count;
            // Repaints at once, because the import holds the UI thread and normal painting would
            // wait until it ends.
            progress.Refresh();
        }
    }
}
