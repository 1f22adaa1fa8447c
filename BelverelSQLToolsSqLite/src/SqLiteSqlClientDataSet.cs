/*
 * Loads query results into a DataSet through the SQLite ADO.NET provider and writes single-row
 * edits back as INSERT, UPDATE and DELETE statements. Those statements are built from the base
 * class's column lists: columns_edit for the values written, CompareColumns for matching the
 * stored row, and UniqueColumns for re-reading it. Each write opens its own connection from
 * Database.Connection, binds values as positional parameters and throws when no row is affected.
 * Otherwise it accepts the row, re-reading it from the database first for inserts and updates.
 * DoFill decides whether the set stays editable: a schema failure or more than one result table
 * marks it read-only.
 */
using Belverel.SQLTools.Common;
using System;
using System.Data;
using System.Data.SQLite;
using System.Text;

namespace Belverel.SQLTools.SqLite
{
    /// <summary>
    /// SqLiteSqlClientDataSet
    /// </summary>
    public class SqLiteSqlClientDataSet : DynamicDataSet
    {
        /// <summary>
        /// SqLiteSqlClientDataSet
        /// </summary>
        public SqLiteSqlClientDataSet()
            : base()
        {
            // Backticks are an identifier quote that SQLite accepts; both constructors set them
            // the same way.
            POSTFIX = "`";
            PREFIX = "`";
        }

        /// <summary>
        /// SqlClientDataSet
        /// </summary>
        /// <param name="database"></param>
        public SqLiteSqlClientDataSet(SqlDatabase database)
            : base(database)
        {
            POSTFIX = "`";
            PREFIX = "`";
        }

        /// <summary>
        /// DoFill
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>        
        protected override void DoFill(IDbConnection connection)
        {
            // The connection must be a SQLiteConnection; the cast throws InvalidCastException for
            // any other IDbConnection.
            using (var command = new SQLiteCommand(SqlText, (SQLiteConnection)connection))
            {
                command.CommandTimeout = CommandTimeout;
                using (var adapter = new SQLiteDataAdapter(command))
                {
                    // Fill returns the number of rows added, so schema loading and seed adjustment
                    // run only when at least one row came back; an empty result keeps the seeds
                    // Fill produced.
                    if (adapter.Fill(this) > 0)
                    {
                        try
                        {
                            // FillSchema with SchemaType.Source brings in the source's key,
                            // read-only and AutoIncrement settings, which the loop below depends
                            // on.
                            adapter.FillSchema(this, SchemaType.Source);
                           
                            // Set the seed of autoincrement columns based on the MAX value of the column
                            foreach (DataTable DataTable in this.Tables)
                            {
                                foreach (DataColumn col in DataTable.Columns)
                                {
                                    if (col.AutoIncrement)
                                    {
                                        // Seeding past the loaded maximum keeps new in-memory rows
                                        // from reusing a loaded key: with MAX 41 and step 1 the
                                        // next added row gets 42. A column holding only NULLs
                                        // gives DBNull here, Convert throws, and the catch marks
                                        // the set read-only.
                                        long max = Convert.ToInt64(DataTable.Compute(string.Format("MAX({0})", col.ColumnName), string.Empty));
                                        col.AutoIncrementSeed = max + col.AutoIncrementStep;
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // Any failure while reading schema or seeding leaves the loaded data
                            // in place but disables editing.
                            _readOnly = true;
                        }
                    }
                    
                    // A query returning several result sets fills several tables, while the write
                    // methods work against the single Table, so editing is switched off.
                    if (this.Tables.Count > 1)
                    {
                        _readOnly = true;
                    }                    
                }
            }
        }

        /// <summary>
        /// DoInsertRow
        /// </summary>
        /// <param name="Row"></param>
        /// <returns></returns>        
        protected override void DoInsertRow(DataRow Row)
        {
            // For edit columns A and B this builds INSERT INTO t (A, B) VALUES (?, ?), with every
            // table and column name passed through EscapeObject; the separator checks keep a
            // trailing comma out of both lists.
            StringBuilder iColumns = new StringBuilder();

            iColumns.AppendFormat("INSERT INTO {0} (", EscapeObject(Table.TableName));

            for (int iCols = 0; iCols < columns_edit.Count; iCols++)
            {
                iColumns.AppendFormat("{0}", EscapeObject((string)columns_edit[iCols]));

                if (iCols < columns_edit.Count - 1)
                    iColumns.Append(", ");
            }

            iColumns.Append(") VALUES (");

            for (int iCols = 0; iCols < columns_edit.Count; iCols++)
            {
                // Placeholders are positional: values bind in the order the parameters are added
                // below.
                iColumns.Append("?");

                if (iCols < columns_edit.Count - 1)
                    iColumns.Append(", ");
            }

            iColumns.Append(")");

            using (var sqlConn = (SQLiteConnection)Database.Connection.GetConnection(Database.Name))
            {
                using (var sqlCmd = new SQLiteCommand(iColumns.ToString(), sqlConn))
                {
                    sqlCmd.CommandType = CommandType.Text;
                    sqlCmd.CommandTimeout = _commandTimeout;

                    for (int iCols = 0; iCols < columns_edit.Count; iCols++)
                    {
                        // Values come from the row's Current version; parameter i+1 pairs with the
                        // i-th placeholder, so @p1 goes with A and @p2 with B.
                        sqlCmd.Parameters.AddWithValue(string.Format("@p{0}", iCols + 1), Row[(string)columns_edit[iCols], DataRowVersion.Current]);
                    }                    
 
                    // Throwing here skips both the re-read and AcceptChanges, so the row stays in
                    // the Added state for the caller to handle.
                    if (sqlCmd.ExecuteNonQuery() == 0)
                    {
                        throw new Exception("No rows updated!");
                    }
                }
            }

            // Re-reading before AcceptChanges matters: the copied values mark the row modified,
            // and accepting afterwards makes them its new original values, which later UPDATE and
            // DELETE statements match against.
            DoGetRowCurrentValues(Row);

            Row.AcceptChanges();            
        }

        /// <summary>
        /// DoDeleteRow
        /// </summary>
        /// <param name="Row"></param>
        /// <returns></returns>        
        protected override void DoDeleteRow(DataRow Row)
        {
            // For compare columns Id (non-null) and Note (nullable) the text becomes DELETE FROM t
            // WHERE (Id = ?) AND (Note IS ?), with names escaped.
            StringBuilder iColumns = new StringBuilder();

            iColumns.AppendFormat("DELETE FROM {0} ", EscapeObject(Table.TableName));

            iColumns.Append(" WHERE ");
            for (int iCols = 0; iCols < CompareColumns.Count; iCols++)
            {
                DataColumn dataColumn = (DataColumn)CompareColumns[iCols];

                // "= ?" never matches NULL, so nullable columns compare with IS, which matches a
                // NULL only to a NULL.
                if (dataColumn.AllowDBNull) // Need to check for NULL Values
                    iColumns.AppendFormat("({0} IS ?)", EscapeObject(dataColumn.ColumnName));
                else
                    iColumns.AppendFormat("({0} = ?)", EscapeObject(dataColumn.ColumnName));

                if (iCols < CompareColumns.Count - 1)
                    iColumns.Append(" AND ");
            }

            using (var sqlConn = (SQLiteConnection)Database.Connection.GetConnection(Database.Name))
            {
                using (var sqlCmd = new SQLiteCommand(iColumns.ToString(), sqlConn))
                {
                    sqlCmd.CommandType = CommandType.Text;
                    sqlCmd.CommandTimeout = _commandTimeout;

                    for (int iCols = 0; iCols < CompareColumns.Count; iCols++)
                    {
                        DataColumn dataColumn = (DataColumn)CompareColumns[iCols];
                        // A deleted DataRow has no Current version to read, so matching uses the
                        // Original values, passed through GetColumnValue so decimals bind as
                        // doubles, as on the update path.
                        sqlCmd.Parameters.AddWithValue(string.Format("@p{0}", iCols + 1), GetColumnValue(Row[dataColumn.ColumnName, DataRowVersion.Original]));
                    }
                    
                    if (sqlCmd.ExecuteNonQuery() == 0)
                    {
                        throw new Exception("No rows updated!");
                    }
                }
            }

            // AcceptChanges on a deleted row removes it from its DataTable, and this happens only
            // after the database delete affected a row.
            Row.AcceptChanges();            
        }

        /// <summary>
        /// DoUpdateRow
        /// </summary>
        /// <param name="Row"></param>
        /// <returns></returns>        
        protected override void DoUpdateRow(DataRow Row)
        {
            // SET lists every edit column and WHERE every compare column, so a row changes only if
            // its stored values still equal the Original values held since load or the last
            // accept; a row changed or deleted in the database matches nothing and the exception
            // below fires.
            StringBuilder iColumns = new StringBuilder();

            iColumns.AppendFormat("UPDATE {0} ", EscapeObject(Table.TableName));
            iColumns.Append("SET ");

            for (int iCols = 0; iCols < columns_edit.Count; iCols++)
            {
                iColumns.AppendFormat("{0} = ?", EscapeObject((string)columns_edit[iCols]));

                if (iCols < columns_edit.Count - 1)
                    iColumns.Append(", ");
            }

            iColumns.Append(" WHERE ");
            for (int iCols = 0; iCols < CompareColumns.Count; iCols++)
            {
                DataColumn dataColumn = (DataColumn)CompareColumns[iCols];

                if (dataColumn.AllowDBNull) // Need to check for NULL Values
                    iColumns.AppendFormat("({0} IS ?)", EscapeObject(dataColumn.ColumnName));
                else
                    iColumns.AppendFormat("({0} = ?)", EscapeObject(dataColumn.ColumnName));

                if (iCols < CompareColumns.Count - 1)
                    iColumns.Append(" AND ");
            }

            using (var sqlConn = (SQLiteConnection)Database.Connection.GetConnection(Database.Name))
            {
                using (var sqlCmd = new SQLiteCommand(iColumns.ToString(), sqlConn))
                {
                    sqlCmd.CommandType = CommandType.Text;
                    sqlCmd.CommandTimeout = _commandTimeout;

                    for (int iCols = 0; iCols < columns_edit.Count; iCols++)
                    {
                        sqlCmd.Parameters.AddWithValue(string.Format("@p{0}", iCols + 1), GetColumnValue(Row[(string)columns_edit[iCols], DataRowVersion.Current]));
                    }

                    for (int iCols = 0; iCols < CompareColumns.Count; iCols++)
                    {
                        DataColumn dataColumn = (DataColumn)CompareColumns[iCols];
                        // WHERE parameters continue the numbering after the SET ones: with two
                        // edit columns and one compare column, SET binds @p1 and @p2 and WHERE
                        // binds @p3, keeping bind order equal to placeholder order in the text.
                        sqlCmd.Parameters.AddWithValue(string.Format("@p{0}", iCols + columns_edit.Count + 1), GetColumnValue(Row[dataColumn.ColumnName, DataRowVersion.Original]));
                    }
                    
                    // As for insert and delete, no matched row leaves the row pending.
                    if (sqlCmd.ExecuteNonQuery() == 0)
                    {
                        throw new Exception("No rows updated!");
                    }
                }
            }

            // As for insert, the re-read runs before AcceptChanges so the refreshed values become
            // the row's originals.
            DoGetRowCurrentValues(Row);

            Row.AcceptChanges();            
        }

        /// <summary>
        /// GetColumnValue
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        protected object GetColumnValue(object value)
        {
            // Only decimal is converted, to double, so 12.50m binds as 12.5 and digits beyond
            // double precision are lost; every other value, DBNull included, passes through
            // unchanged.
            if(value is decimal)
            {
                return Convert.ToDouble(value);
            }
            return value;
        }

        /// <summary>
        /// DoGetRowCurrentValues
        /// </summary>
        /// <param name="Row"></param>
        /// <returns></returns>        
        protected override void DoGetRowCurrentValues(DataRow Row)
        {
            // Without unique columns there is no way to pick the row out again, so nothing is
            // re-read.
            if (!HasUniqueColumns)
                return;

            // dataLoading stays true while values are copied into Row, and the finally block
            // resets it on every exit path, including swallowed failures.
            dataLoading = true;

            try
            {
                StringBuilder iColumns = new StringBuilder();

                iColumns.Append("SELECT ");
                for (int iCols = 0; iCols < Table.Columns.Count; iCols++)
                {
                    iColumns.AppendFormat("{0}", EscapeObject(Table.Columns[iCols].ColumnName));

                    if (iCols < Table.Columns.Count - 1)
                        iColumns.Append(", ");
                }
                iColumns.AppendFormat(" FROM {0} WHERE ", EscapeObject(Table.TableName));
                // The WHERE uses = for each unique column, so a unique column whose Current value
                // is NULL matches no row and the row keeps its in-memory values.
                for (int iCols = 0; iCols < UniqueColumns.Count; iCols++)
                {
                    DataColumn dataColumn = (DataColumn)UniqueColumns[iCols];

                    iColumns.AppendFormat("{0} = ?", EscapeObject(dataColumn.ColumnName));

                    if (iCols < UniqueColumns.Count - 1)
                        iColumns.Append(" AND ");
                }

                using (var sqlConn = (SQLiteConnection)Database.Connection.GetConnection(Database.Name))
                {
                    using (var sqlCmd = new SQLiteCommand(iColumns.ToString(), sqlConn))
                    {
                        sqlCmd.CommandType = CommandType.Text;
                        sqlCmd.CommandTimeout = _commandTimeout;
                        for (int iCols = 0; iCols < UniqueColumns.Count; iCols++)
                        {
                            DataColumn dataColumn = (DataColumn)UniqueColumns[iCols];
                            sqlCmd.Parameters.AddWithValue(string.Format("@p{0}", iCols + 1), Row[dataColumn.ColumnName, DataRowVersion.Current]);
                        }

                        // SingleRow limits the reader to the first match; when nothing matches,
                        // HasRows is false and Row is left untouched.
                        using (SQLiteDataReader iReader = sqlCmd.ExecuteReader(CommandBehavior.SingleRow))
                        {
                            if (iReader.HasRows)
                            {
                                iReader.Read();

                                foreach (DataColumn dataColumn in Table.Columns)
                                {
                                    // Read-only columns are skipped because assigning them on a
                                    // DataRow throws; writable ones take whatever the database now
                                    // holds, such as defaults it filled in.
                                    if (!dataColumn.ReadOnly)
                                    {
                                        Row[dataColumn.ColumnName] = iReader[dataColumn.ColumnName];
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Allow not updating the current values
            }
            finally
            {
                dataLoading = false;
            }
        }
    }
}
