/*
 * Runs one SQL text, given as a task parameter, on a connection chosen by the Database parameter,
 * once the base action has succeeded.
 */
using System;
using System.Text;
using System.Data.SqlClient;
using System.Data;

namespace Belverel.Backup
{
    [TaskAttribute("ExecuteSQL")]
    public class ExecuteSQL : SqlTaskAction
    {
        public ExecuteSQL()
            : base()
        {
        }

        /// <summary>
        /// Returns 0 whether or not base.Execute succeeded; SQL errors propagate to the caller as
        /// exceptions.
        /// </summary>
        public override int Execute(Task task)
        {
            string dataBase = String.Empty;
            string SQL = String.Empty;
            int commandTimeout = 300;

            if (base.Execute(task) == 0)
            {
                NV nvParam = task.FindParameter("CommandTimeout");
                if (nvParam != null)
                    commandTimeout = nvParam.GetInt32();

                nvParam = task.FindParameter("Database");
                if (nvParam != null)
                    dataBase = nvParam.GetString();

                // Unlike BackupDatabase, the text is not passed through ExpandControlCommands, and
                // neither Database nor SQL is required; both default to empty strings.
                nvParam = task.FindParameter("SQL");
                if (nvParam != null)
                    SQL = nvParam.GetString();

                try
                {
                    using (SqlConnection conn = (SqlConnection)GetConnection(dataBase))
                    {
                        using (SqlCommand cmd = new SqlCommand(SQL, conn))
                        {
                            // In seconds; 300 unless CommandTimeout is given.
                            cmd.CommandTimeout = commandTimeout;
                            cmd.CommandType = CommandType.Text;
                            cmd.ExecuteNonQuery();
                        }
                        conn.Close();
                    }
                }
                catch
                {
                    throw;
                }
            }
            return 0;
        }
    }
}
