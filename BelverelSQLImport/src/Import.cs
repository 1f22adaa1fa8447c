/*
 * Copies the rows of a DataTable into a SQL Server table over an OLE DB style connection, using a
 * column list held in a SqlTable and a parallel list of source column names. ImportData drives the
 * run: it optionally drops and recreates the target table, optionally deletes its rows, and turns
 * IDENTITY_INSERT on when identity values are copied. It then builds one parameterised INSERT and
 * runs it once per row. The private field that names the identity column is set by
 * HasIdentityColumn and read by IsValidColumn. That filter must give the same answer in
 * GetInsertStatement and in ImportData so that columns, placeholders and parameters line up.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.OleDb;
using System.Text;
using System.Windows.Forms;
using Belverel.SQLTools.Common;
using Belverel.SQLTools.MsSql;

namespace Belverel.SQLImport
{
	/// <summary>
	/// Holds the target table definition and, for each of its columns, the name of the source
	/// DataTable column that feeds it.
	/// </summary>
	public class Import
	{
		/// <summary>
		/// Marker mapping for a target column with no source; IsValidColumn leaves such columns out
		/// of the INSERT entirely.
		/// </summary>
		private const string NOTSET = "<Not Set>";
		/// <summary>
		/// Target table definition; its Columns are indexed in step with _mappings.
		/// </summary>
		private SqlTable _table = null;
		/// <summary>
		/// Source column names, one per target column at the same index; filled only through Add or
		/// the public Mappings property.
		/// </summary>
		private StringCollection _mappings = null;
		/// <summary>
		/// Name of the first identity column found by HasIdentityColumn; it stays null until that
		/// method finds one.
		/// </summary>
		private string _identityColumn = null;

		/// <summary>
		/// Lazily creates an empty MsSqlTable with no database when none was supplied, so Columns
		/// and Add always have a collection to work on.
		/// </summary>
		public SqlTable Table 
		{
			get
			{
				if (_table == null)
					_table = new MsSqlTable((SqlDatabase)null);
				return _table;
			}
		}

		public SqlObjectCollection Columns
		{
			get { return this.Table.Columns; }
		}

		/// <summary>
		/// Lazily created so Add and the index lookups in ImportData never see null; callers must
		/// keep its count equal to Columns.Count.
		/// </summary>
		public StringCollection Mappings
		{
			get
			{
				if (_mappings == null)
					_mappings = new StringCollection();
				return _mappings;
			}
		}

		public Import(SqlTable table)
		{
			_table = table;
		}

		/// <summary>
		/// Builds an empty table definition in the given database; -1 is passed through to
		/// MsSqlTable as given, and columns are added later with Add.
		/// </summary>
		public Import(SqlDatabase database, string owner, string tableName)
		{
			_table = new MsSqlTable(database,-1, owner, tableName);
		}

        /// <summary>
        /// Appends to both lists together, which keeps Mappings[i] paired with Columns[i].
        /// </summary>
        public void Add(SqlColumn column, string mapping)
        {
            Columns.Add(column);
            Mappings.Add(mapping);
        }

        /// <summary>
        /// Receives the total row count and the number of rows inserted so far.
        /// </summary>
        public delegate void UpdateProgress(int total, int count);

        /// <summary>
        /// Returns the number of rows inserted. On any failure it rolls back when transactional and
        /// rethrows as ImportErrorException carrying that count, so a caller can tell how far a
        /// non-transactional import got.
        /// </summary>
        public int ImportData(SqlServerConnection connectionDetails, string databaseName, bool createTable, bool deleteExistingData,
                              bool appendData, bool transactional, DataTable data, UpdateProgress progress)
        {
            int result = 0;
            IDbTransaction importTransaction = null;
            using (IDbConnection importConnection = connectionDetails.GetConnection(databaseName))
            {
                if (importConnection.State != ConnectionState.Open)
                {
                    importConnection.Open();
                }
                if (transactional)
                {
                    importTransaction = importConnection.BeginTransaction();
                }


                try
                {
                    // Ensures the active project's data reader has its data loaded before any rows
                    // are read.
                    if (!Global.TheActiveProject.DataReader.Loaded)
                    {
                        Global.TheActiveProject.DataReader.LoadData();
                    }
                    if (progress != null)
                        progress(data.Rows.Count, 0);

                    // Must run before CreateInsertCommand and the row loop, because IsValidColumn
                    // compares against the identity column name this stores.
                    SetIdentityColumn();

                    if (createTable)
                    {
                        CreateTable(importConnection, importTransaction);
                    }

                    if (deleteExistingData)
                    {
                        DeleteTableData(importConnection, importTransaction);
                    }

                    // When not appending, source values are written into the identity column, so
                    // SQL Server must allow explicit identity values for the session.
                    if (!appendData)
                    {
                        IdentityInsertOn(importConnection, importTransaction);
                    }

                    // The INSERT text is built once and reused for every row; only the parameter
                    // values change.
                    using (IDbCommand importCommand = CreateInsertCommand(importConnection, importTransaction, appendData))
                    {
                        bool isFirstRow = true;
                        int parameterIndex = 1;

                        foreach (DataRow row in data.Rows)
                        {
                            // On the first row the parameters are created in the same order as the
                            // "?" placeholders; OLE DB binds positional markers by order, and the
                            // @pN names exist only so later rows can find them.
                            if (isFirstRow)
                            {
                                parameterIndex = 1;
                                for (int parameterIterator = 0; parameterIterator < this.Table.Columns.Count; parameterIterator++)
                                {
                                    //Skip identity column

                                    SqlColumn col = (SqlColumn)this.Table.Columns[parameterIterator];
                                    if (IsValidColumn(appendData, col.Name, col.DataTypeName, Mappings[parameterIterator]))
                                    {
                                        // For example, with columns Id, Name and Code where Code
                                        // maps to NOTSET, only @p1 and @p2 are created, for Id and
                                        // Name.
                                        OleDbParameter parameter = new OleDbParameter(
                                            String.Format("@p{0}",parameterIndex),
                                            GetMappedValue(row, col.DataTypeName, Mappings[parameterIterator], col.Nullable));
                                        // The DbType comes from the same type-name table as the
                                        // value conversion, so the two must stay in agreement.
                                        parameter.DbType = GetCastObjectType(col.DataTypeName);
                                        importCommand.Parameters.Add(parameter);

                                        parameterIndex++;
                                    }
                                }
                                isFirstRow = false;
                            }
                            else
                            {
                                // Later rows reuse the existing parameters, found again by the
                                // same @pN numbering, and only have their values replaced.
                                parameterIndex = 1;
                                for (int parameterIterator = 0; parameterIterator < this.Table.Columns.Count; parameterIterator++)
                                {
                                    //Skip identity column

                                    SqlColumn col = (SqlColumn)this.Table.Columns[parameterIterator];
                                    // This filter must match the first-row pass exactly, or a
                                    // value would land in the wrong parameter.
                                    if (IsValidColumn(appendData, col.Name, col.DataTypeName, Mappings[parameterIterator]))
                                    {
                                        ((IDataParameter)importCommand.Parameters[String.Format("@p{0}", parameterIndex)]).Value = GetMappedValue(row, col.DataTypeName, Mappings[parameterIterator], col.Nullable);
                                        parameterIndex++;
                                    }
                                }
                            }
                            importCommand.ExecuteNonQuery();
                            result++;

                            // Reports every 100 rows; for 250 rows the callback gets 100, then
                            // 200, and the final call after the loop reports 250.
                            if ((result) % 100 == 0) {
                                if (progress != null)
                                    progress(data.Rows.Count, result);
                            }
                        }
                    }

                    // Restores normal identity generation once all rows are in, since only one
                    // table per session can have IDENTITY_INSERT on.
                    if (!appendData)
                    {
                        IdentityInsertOff(importConnection, importTransaction);
                    }

                    if (transactional && importTransaction != null)
                    {
                        importTransaction.Commit();
                    }
                    if (progress != null)
                        progress(data.Rows.Count, result);

                }
                catch (Exception error)
                {
                    // Undoes the drop, create, delete and inserts done so far when running in a
                    // transaction.
                    if (transactional && importTransaction != null)
                    {
                        importTransaction.Rollback();
                    }

                    throw new ImportErrorException(result, error.Message, error);
                }
            }

            return result;
        }

		/// <summary>
		/// Drops any existing table of the same name, creates it from the column definitions, then
		/// adds a primary key if any column is marked as one.
		/// </summary>
		private void CreateTable(IDbConnection connection, IDbTransaction transaction)
		{
			using (IDbCommand createTableDropCommand = connection.CreateCommand())
			{
				createTableDropCommand.Transaction = transaction;
				createTableDropCommand.CommandType = CommandType.Text;
				// A timeout of zero lets the command run without a time limit, which matters for
				// large tables.
				createTableDropCommand.CommandTimeout = 0;

				createTableDropCommand.CommandText = ScriptDrop(this.Table);
				createTableDropCommand.ExecuteNonQuery();
			}

			using (IDbCommand createTableCreateCommand = connection.CreateCommand())
			{
				createTableCreateCommand.Transaction = transaction;
				createTableCreateCommand.CommandType = CommandType.Text;
				createTableCreateCommand.CommandTimeout = 0;

				createTableCreateCommand.CommandText = ScriptCreate(this.Table);
				createTableCreateCommand.ExecuteNonQuery();
			}

			if (IsPrimaryKeyDefined(this.Table))
			{
				using (IDbCommand createPrimaryKeyCommand = connection.CreateCommand())
				{
					createPrimaryKeyCommand.Transaction = transaction;
					createPrimaryKeyCommand.CommandType = CommandType.Text;
					createPrimaryKeyCommand.CommandTimeout = 0;

					createPrimaryKeyCommand.CommandText = ScriptPrimaryKey(this.Table);
					createPrimaryKeyCommand.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Emits an IF EXISTS guard on sysobjects so the DROP runs only when a user table with that
		/// qualified name is present.
		/// </summary>
		private string ScriptDrop(SqlTable table)
		{
			System.Text.StringBuilder result = new System.Text.StringBuilder();

			result.AppendFormat("IF EXISTS (SELECT * FROM sysobjects WHERE id = object_id(N'{0}') AND OBJECTPROPERTY(id, N'IsUserTable') = 1)\r\n",
					table.GetQualifiedName(table.Name));

			result.AppendFormat("DROP TABLE {0}\r\n", table.GetQualifiedName(table.Name));

			return result.ToString();
		}

        /// <summary>
        /// Builds CREATE TABLE text, one line per column; for example an identity int column gives
        /// "[Id] int IDENTITY(1, 1) NOT NULL," and a variable-length one gives "[Name] varchar(50)
        /// NULL".
        /// </summary>
        public string ScriptCreate(SqlTable table)
		{
			System.Text.StringBuilder result = new System.Text.StringBuilder();
			result.AppendFormat("CREATE TABLE {0} (\r\n", table.GetQualifiedName(table.Name));

			for (int iterator = 0; iterator < table.Columns.Count; iterator++)
			{
				SqlColumn col = (SqlColumn)table.Columns[iterator];
				// Looks up the type in the table's database, so the table must have a database
				// with its type list loaded.
				SqlType type = (SqlType)table.Database.Types[col.DataTypeName];

				// Variable-length types get a length and precision/scale types get both values;
				// all other types get no size.
				if (type.Variable)
					result.AppendFormat("\t[{0}] {1}({2})", col.Name, col.DataTypeName, col.Length);
				else if (type.IsPrecisionScale)
					result.AppendFormat("\t[{0}] {1}({2}, {3})", col.Name, col.DataTypeName, col.Precision, col.Scale);
				else
					result.AppendFormat("\t[{0}] {1}", col.Name, col.DataTypeName);

				// Identity, default, rowguid and nullability are read from this.Columns by the
				// same index, so the table passed in must have the same columns in the same order.
				if (((SqlColumn)this.Columns[iterator]).Identity)
					result.AppendFormat(" IDENTITY({0}, {1})", ((SqlColumn)this.Columns[iterator]).Seed, ((SqlColumn)this.Columns[iterator]).Increment);
				
				if (((SqlColumn)this.Columns[iterator]).Default != null && ((SqlColumn)this.Columns[iterator]).Default.Default != null)
					result.AppendFormat(" DEFAULT({0})", ((SqlColumn)this.Columns[iterator]).Default.Default);

				if (((SqlColumn)this.Columns[iterator]).IsGuidColumn)
					result.Append(" ROWGUIDCOL");

				if (((SqlColumn)this.Columns[iterator]).Nullable)
					result.Append(" NULL");
				else
					result.Append(" NOT NULL");

				// No comma after the last column definition.
				if (iterator < this.Columns.Count - 1)
					result.Append(",");

				result.Append("\r\n");
			}
			result.Append(")\r\n");

			return result.ToString();
		}

		private string ScriptPrimaryKey(SqlTable table)
		{
			System.Text.StringBuilder result = new System.Text.StringBuilder();
			// The constraint is named PK_<table name>. Key columns appear in column order,
			// bracketed.
			result.AppendFormat("ALTER TABLE {0} ADD CONSTRAINT [PK_{1}] PRIMARY KEY CLUSTERED (", table.GetQualifiedName(table.Name), table.Name);

			// Only PrimaryKey columns go in; the method is called only after IsPrimaryKeyDefined,
			// so the list is never empty.
			bool setComma = false;
			foreach (SqlColumn col in this.Columns)
			{
				if (col.PrimaryKey)
				{
					if (setComma)
						result.Append(", ");

					result.AppendFormat("[{0}]", col.Name);
					setComma = true;
				}
			}
			result.Append(")");
			return result.ToString();
		}
		
		/// <summary>
		/// True as soon as any column is marked as a primary key.
		/// </summary>
		private bool IsPrimaryKeyDefined(SqlTable table)
		{
			foreach (SqlColumn col in table.Columns)
				if (col.PrimaryKey == true) return true;
			return false;
		}

		/// <summary>
		/// Removes every row from the target table but keeps its structure.
		/// </summary>
		private void DeleteTableData(IDbConnection connection, IDbTransaction transaction)
		{
			using (IDbCommand deleteTableCommand = connection.CreateCommand())
			{
				deleteTableCommand.Transaction = transaction;
				deleteTableCommand.CommandType = CommandType.Text;
				deleteTableCommand.CommandTimeout = 0;

				deleteTableCommand.CommandText = String.Format("DELETE FROM {0}", this.Table.GetQualifiedName(this.Table.Name));
				deleteTableCommand.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Does nothing for tables without an identity column, where SET IDENTITY_INSERT would
		/// fail.
		/// </summary>
		private void IdentityInsertOn(IDbConnection connection, IDbTransaction transaction)
		{
			if (HasIdentityColumn())
			{
				using (IDbCommand identityOnCommand = connection.CreateCommand())
				{
					identityOnCommand.Transaction = transaction;
					identityOnCommand.CommandType = CommandType.Text;
					identityOnCommand.CommandTimeout = 0;
					
					identityOnCommand.CommandText = String.Format("SET IDENTITY_INSERT {0} ON", this.Table.GetQualifiedName(this.Table.Name));
					identityOnCommand.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Mirror of IdentityInsertOn, with the same identity-column check.
		/// </summary>
		private void IdentityInsertOff(IDbConnection connection, IDbTransaction transaction)
		{
			if (HasIdentityColumn())
			{
				using (IDbCommand identityOffCommand = connection.CreateCommand())
				{
					identityOffCommand.Transaction = transaction;
					identityOffCommand.CommandType = CommandType.Text;
					identityOffCommand.CommandTimeout = 0;
					
					identityOffCommand.CommandText = String.Format("SET IDENTITY_INSERT {0} OFF", this.Table.GetQualifiedName(this.Table.Name));
					identityOffCommand.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Called for its side effect of recording the identity column name; the result is ignored.
		/// </summary>
		private void SetIdentityColumn()
		{
			HasIdentityColumn();
		}

        /// <summary>
        /// Stops at the first identity column, so only that name is recorded.
        /// </summary>
        private bool HasIdentityColumn()
        {
            foreach (SqlColumn col in this.Columns)
                if (col.Identity == true)
                {
                    _identityColumn = col.Name;
                    return true;
                }
            return false;
        }

        private delegate void DisplayError(Exception e);

		/// <summary>
		/// The caller owns the returned command and disposes it.
		/// </summary>
		private IDbCommand CreateInsertCommand(IDbConnection connection, IDbTransaction transaction, bool skipIdentity)
		{
			IDbCommand importCommand = connection.CreateCommand();

			importCommand.Transaction = transaction;
			importCommand.CommandType = CommandType.Text;
			importCommand.CommandTimeout = 0;

			importCommand.CommandText = GetInsertStatement(this.Table, skipIdentity);

			return importCommand;
		}

        /// <summary>
        /// The column list and the placeholder list go through the same IsValidColumn filter, so
        /// the nth bracketed column receives the nth "?".
        /// </summary>
        private string GetInsertStatement(SqlTable table, bool skipIdentity)
		{
			bool setComma = false;
			StringBuilder stringBuilder =  new StringBuilder();

			stringBuilder.AppendFormat("INSERT INTO {0} (", table.GetQualifiedName(table.Name));

			#region Column List
			setComma = false;
			for (int iterator = 0; iterator < table.Columns.Count; iterator++)
			{
				// With skipIdentity true the identity column is left out and SQL Server generates
				// its values.
				if (IsValidColumn(skipIdentity, table.Columns[iterator].Name, ((SqlColumn)table.Columns[iterator]).DataTypeName, Mappings[iterator]))
				{
					if (setComma)
						stringBuilder.Append(", ");
					stringBuilder.AppendFormat("[{0}]", table.Columns[iterator].Name);
					setComma = true;
				} 
			}
			#endregion

			stringBuilder.Append(") VALUES (");

			#region Column Parameters
			setComma = false;
			int parameterIndex = 1;
			for (int iterator = 0; iterator < table.Columns.Count; iterator++)
			{
				if (IsValidColumn(skipIdentity, table.Columns[iterator].Name, ((SqlColumn)table.Columns[iterator]).DataTypeName, Mappings[iterator]))
				{
					if (setComma)
						stringBuilder.Append(", ");
					stringBuilder.Append("?");
					setComma = true;
					parameterIndex++;
				} 
			}
			#endregion

			stringBuilder.Append(")");
			return stringBuilder.ToString();
		}

		/// <summary>
		/// An empty or NOTSET mapping gives the same result as a null source value; otherwise the
		/// mapping names the DataRow column to read.
		/// </summary>
		private object GetMappedValue(DataRow row, string dataType, string mapped, bool allowNull)
		{
			if (mapped == String.Empty)
				return GetCastObjectValue(null, dataType, allowNull);

			if (mapped == NOTSET)
				return GetCastObjectValue(null, dataType, allowNull);

			return GetCastObjectValue(row[mapped], dataType, allowNull);
		}

		/// <summary>
		/// Converts a source value to the CLR type for the SQL type name, which is matched
		/// case-insensitively; for example "int" with the value "42" gives the Int32 42.
		/// </summary>
		private object GetCastObjectValue(object value, string datatype, bool allowNull)
		{
			try
			{
				if (value == null)
				{
					if (allowNull)
						return DBNull.Value;
				}

				// A missing value in a NOT NULL column becomes an empty string rather than DBNull.
				if (value == null && !allowNull)
					return String.Empty;

				// Empty text, including that of a DBNull source value, counts as null for nullable
				// columns; in a NOT NULL column it goes on to conversion.
				if (value.ToString() == String.Empty)
				{
					if (allowNull)
						return DBNull.Value;
				}

				switch (datatype.ToLower())
				{
					case "varbinary":
					case "varbinary(max)":
					case "binary":
					case "image":
						// Binary columns take the value as is only when it is already a byte
						// array; anything else falls through to DBNull after the switch.
						if (value is byte[])
							return value;
						break;
					//Numeric Types
					case "tinyint":
						return Convert.ToByte(value);
					case "smallint":
						return Convert.ToInt16(value);
					case "int":
						return Convert.ToInt32(value);
					case "bigint":
						return Convert.ToInt64(value);
					case "bit":
						return Convert.ToBoolean(value);

					//Decimal Types
					case "money":
					case "smallmoney":
					case "numeric":
					case "decimal":
						return Convert.ToDecimal(value);

					//Float Types
					case "real":
						return Convert.ToSingle(value);
					case "float":
						return Convert.ToDouble(value);

					//Guid
					case "uniqueidentifier":
						return new Guid(value.ToString());

					//Date/Time
					case "smalldatetime":
					case "datetime":
						return Convert.ToDateTime(value);

					default:
						//String
						return Convert.ToString(value);
				}
				// Reached only by binary types whose value is not a byte array.
				return DBNull.Value;
			}
			catch
			{
				// Every conversion failure is reported with the offending text and target type
				// name, which hides the original exception.
				throw new DataTypeConversionException(value.ToString(), datatype);
			}
		}

		/// <summary>
		/// Mirrors the cases in GetCastObjectValue; any unlisted type name is sent as a string.
		/// </summary>
		private DbType GetCastObjectType(string datatype)
		{
			switch (datatype.ToLower())
			{
				case "varbinary":
				case "varbinary(max)":
				case "binary":
				case "image":
					return DbType.Binary;

				//Numeric Types
				case "tinyint":
					return DbType.Byte;
				case "smallint":
					return DbType.Int16;
				case "int":
					return DbType.Int32;
				case "bigint":
					return DbType.Int64;
				case "bit":
					return DbType.Boolean;
				//Decimal Types
				case "money":
				case "smallmoney":
				case "numeric":
				case "decimal":
					return DbType.Decimal;
				//Float Types
				case "real":
					return DbType.Single;
				case "float":
					return DbType.Double;
				//Guid
				case "uniqueidentifier":
					return DbType.Guid;
				//Date/Time
				case "smalldatetime":
				case "datetime":
					return DbType.DateTime;
				default:
					//String
					return DbType.String;
			}
		}

		/// <summary>
		/// A column takes part in the INSERT unless it is the identity column while skipping, a
		/// timestamp column, or unmapped; the timestamp check compares the type name exactly, in
		/// lower case.
		/// </summary>
		private bool IsValidColumn(bool skipIdentity, string columnName, string datatypename, string mappedName)
		{
			if (skipIdentity && columnName == _identityColumn) // Skip if identity column and append flag is true
				return false;

			// Also skip timestamp columns
			if (datatypename == "timestamp")
				return false;

			// An empty mapping still passes and inserts a null or empty value.
			if (mappedName == NOTSET) 
				return false;

			return true;
		}
	}
}
