using System;
using System.Collections;
using System.Data;
using System.Text.RegularExpressions;

namespace Belverel.SQLTools.Common
{
    /// <summary>
    /// Result of a query. For a single-table SELECT the rows can be edited, and each added, changed
    /// or deleted row is written back through the provider's DoInsertRow, DoUpdateRow and DoDeleteRow.
    /// </summary>
    public abstract class DynamicDataSet : DataSet
    {
        protected string PREFIX = "[";
        protected string POSTFIX = "]";
        protected bool _readOnly;
        protected int _commandTimeout = 30;
        protected string _tableOwner = string.Empty;
        protected bool dataLoading;
        protected ArrayList columns_edit = new ArrayList();
        protected ArrayList CompareColumns = new ArrayList();
        protected ArrayList UniqueColumns = new ArrayList();

        public SqlDatabase Database { get; }
        public string SqlText { get; protected set; }
        public DataTable Table { get; protected set; }
        public string Owner => _tableOwner;
        public bool ReadOnly => _readOnly;
        protected bool HasUniqueColumns => UniqueColumns.Count > 0;

        public int CommandTimeout
        {
            get { return _commandTimeout; }
            set { _commandTimeout = value; }
        }

        protected DynamicDataSet() { }

        protected DynamicDataSet(SqlDatabase database)
        {
            Database = database;
        }

        /// <summary>
        /// Runs the query on an open connection. A statement that ValidateSQL refuses still runs,
        /// but its result is read-only.
        /// </summary>
        public void Execute(IDbConnection connection, string sql)
        {
            SqlText = sql;
            string tableName = null;
            try
            {
                tableName = ValidateSQL(sql);
            }
            catch
            {
                _readOnly = true;
            }

            dataLoading = true;
            try
            {
                DoFill(connection);
            }
            finally
            {
                dataLoading = false;
            }

            if (Tables.Count == 0 || _readOnly)
                return;

            Table = Tables[0];
            Table.TableName = tableName;
            foreach (DataColumn dc in Table.PrimaryKey)
                UniqueColumns.Add(dc);
            foreach (DataColumn dc in Table.Columns)
            {
                if (!dc.AutoIncrement && !dc.ReadOnly)
                    columns_edit.Add(dc.ColumnName);
                if (!HasUniqueColumns)
                    CompareColumns.Add(dc);
            }
            if (HasUniqueColumns)
                CompareColumns.AddRange(UniqueColumns);

            Table.RowChanged += OnRowChanged;
            Table.RowDeleted += OnRowChanged;
        }

        private void OnRowChanged(object sender, DataRowChangeEventArgs e)
        {
            if (dataLoading)
                return;

            // DataTable swallows what its row event handlers throw, so a failed write is left on
            // the row as its RowError, where the caller and a bound grid read it.
            try
            {
                switch (e.Action)
                {
                    case DataRowAction.Add:
                        DoInsertRow(e.Row);
                        break;
                    case DataRowAction.Change:
                        DoUpdateRow(e.Row);
                        break;
                    case DataRowAction.Delete:
                        DoDeleteRow(e.Row);
                        break;
                }
                e.Row.RowError = string.Empty;
            }
            catch (Exception ex)
            {
                e.Row.RowError = ex.Message;
            }
        }

        protected abstract void DoFill(IDbConnection connection);
        protected abstract void DoInsertRow(DataRow Row);
        protected abstract void DoUpdateRow(DataRow Row);
        protected abstract void DoDeleteRow(DataRow Row);
        protected abstract void DoGetRowCurrentValues(DataRow Row);

        protected virtual string EscapeObject(string name)
        {
            return PREFIX + name + POSTFIX;
        }

        /// <summary>
        /// Returns the table that a single-table SELECT reads, and throws for any other statement.
        /// </summary>
        protected virtual string ValidateSQL(string sql)
        {
            var m = Regex.Match(sql, @"^\s*SELECT\s.+?\sFROM\s+[\[`""]?(\w+)[\]`""]?\s*(WHERE\s.*|ORDER\s.*)?;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success || Regex.IsMatch(sql, @"\bJOIN\b", RegexOptions.IgnoreCase))
                throw new Exception(string.Format("Incompatible SQL Statement\n\n{0}", sql));
            return m.Groups[1].Value;
        }
    }
}
