/*
 * Provides a PostgreSQL-backed editable DataSet through Npgsql. DoFill loads the result of SqlText
 * and reads source schema. The base class then calls DoInsertRow, DoUpdateRow and DoDeleteRow to
 * write changes. These build parameterized SQL from columns_edit, CompareColumns and the owner and
 * table taken from ValidateSQL. After an insert or update, DoGetRowCurrentValues re-reads the row
 * through UniqueColumns before AcceptChanges marks it unchanged. Every write opens and disposes
 * its own connection from Database.
 */
using System;
using System.Data;
using System.Text;
using Npgsql;
using System.Text.RegularExpressions;
using Belverel.SQLTools.Common;
using System.ComponentModel;

namespace Belverel.SQLTools.Postgres 
{
	public class PostgresClientDataSet : Belverel.SQLTools.Common.DynamicDataSet 
	{
		/// <summary>
		/// Both constructors set PREFIX and POSTFIX to a double quote, so EscapeObject yields
		/// PostgreSQL quoted identifiers that keep the case of names such as Test.
		/// </summary>
		public PostgresClientDataSet() 
		{
			POSTFIX = "\"";
			PREFIX = "\"";
		}

		public PostgresClientDataSet(SqlDatabase database ) : base( database ) 
		{
			POSTFIX = "\"";
			PREFIX = "\"";
		}

		// Example: SELECT * FROM public."Test"

		protected override void DoFill( IDbConnection connection ) 
		{
			// Run the query...
			using( NpgsqlCommand command = new NpgsqlCommand( SqlText, (NpgsqlConnection)connection ) ) 
			{
				command.CommandTimeout = CommandTimeout;
				using( NpgsqlDataAdapter npgda = new NpgsqlDataAdapter( command ) ) 
				{
					// Schema and seeds are read only when the query returned at least one row;
					// FillSchema marks the key and auto-increment columns from the source table.
					if(npgda.Fill(this) > 0)
					{
						try 
						{
							npgda.FillSchema( this, SchemaType.Source );
							// Try to Set Auto Increment Seeds!
							foreach(DataTable dt in Tables) 
							{
								
								foreach(DataColumn dc in dt.Columns)
								{
									if(dc.AutoIncrement) 
									{
										// Seeding past the loaded maximum keeps new local rows
										// from clashing with loaded keys: a maximum of 10 with
										// step 1 gives seed 11.
										long max_column_value = Convert.ToInt64(dt.Compute( string.Format( "MAX({0})", dc.ColumnName ), string.Empty ));
										dc.AutoIncrementSeed = max_column_value + dc.AutoIncrementStep;
									}
								}
							}
						} 
						catch 
						{
							// A failure reading the schema or computing a seed does not fail the
							// fill; it leaves the set read-only.
							_readOnly = true;
						}
					}

					if(Tables.Count > 1) 
					{
						// We can only support 1 table! 
						_readOnly = true;
					}
				}
			}
		}

		/* 
			INSERT Row
		*/
		protected override void DoInsertRow( DataRow Row ) 
		{
			StringBuilder sqlb = new StringBuilder();
			// Values become named parameters :p1..:pN in the same order as columns_edit, so the
			// column list and the parameter list must be built from the same loop bounds.
			sqlb.AppendFormat( "INSERT INTO {0} (", EscapeObject( Owner, Table.TableName ) );
			for(int i = 0; i < columns_edit.Count; i++) 
			{
				sqlb.AppendFormat( "{0}", EscapeObject( (string)columns_edit[i] ) );
				if(i < columns_edit.Count - 1) 
				{
					sqlb.Append( ", " );
				}
			}

			sqlb.Append( ") VALUES (" );

			for(int i = 0; i < columns_edit.Count; i++) 
			{
				sqlb.AppendFormat( ":p{0}", i + 1 );
				if(i < columns_edit.Count - 1) 
				{
					sqlb.Append( ", " );
				}
			}

			sqlb.Append( ")" );
			// The Npgsql connection comes from Database for the named database and is disposed
			// when the insert ends.
			using( NpgsqlConnection connection = (NpgsqlConnection)Database.Connection.GetConnection( Database.Name ) ) 
			{
				using( NpgsqlCommand command = new NpgsqlCommand( sqlb.ToString(), connection ) ) 
				{
					command.CommandType = CommandType.Text;
					command.CommandTimeout = _commandTimeout;
					for(int i = 0; i < columns_edit.Count; i++) 
					{
						command.Parameters.AddWithValue( string.Format( "p{0}", i + 1 ), Row[(string)columns_edit[i], DataRowVersion.Current] );						
					}
					// A zero row count throws, so AcceptChanges below is skipped and the row keeps
					// its pending state.
					if(command.ExecuteNonQuery() == 0) 
						throw new Exception( "No rows updated!" );
				}
			}

			// Re-reading picks up values the server assigned, such as serial keys or defaults,
			// before the row is marked unchanged.
			DoGetRowCurrentValues( Row );
			Row.AcceptChanges();
		}

		protected override void DoDeleteRow( DataRow Row ) 
		{
			StringBuilder sqlb = new StringBuilder();

			sqlb.AppendFormat( "DELETE FROM {0} ", EscapeObject( Owner, Table.TableName ) );

			sqlb.Append( " WHERE " );

			for(int i = 0; i < CompareColumns.Count; i++) 
			{
				DataColumn dc = (DataColumn)CompareColumns[i];
				// A NULL loaded in a nullable column matches only NULL, since "= NULL" is never true.
				if(dc.AllowDBNull) 
					sqlb.AppendFormat( "({0} = {1} OR ({0} IS NULL AND {1} IS NULL))", EscapeObject( dc.ColumnName ), string.Format( ":p{0}", i + 1 ) );
				else
					sqlb.AppendFormat( "({0} = {1})", EscapeObject( dc.ColumnName ), string.Format( ":p{0}", i + 1 ) );


				if(i < CompareColumns.Count - 1) 
				{
					sqlb.Append( " AND " );
				}
			}
            
			// Execute Query
			using( NpgsqlConnection connection = (NpgsqlConnection)Database.Connection.GetConnection( Database.Name ) ) 
			{
				using( NpgsqlCommand command = new NpgsqlCommand( sqlb.ToString(), connection ) ) 
				{
					command.CommandType = CommandType.Text;
					command.CommandTimeout = _commandTimeout;
					for(int i = 0; i < CompareColumns.Count; i++) 
					{
						DataColumn dc = (DataColumn)CompareColumns[i];
						// Parameters take the Original values, so the delete targets the row as it
						// was loaded rather than as edited.
						command.Parameters.AddWithValue( string.Format( "p{0}", i + 1 ), GetColumnValue(Row[dc.ColumnName, DataRowVersion.Original]));
					}	
					if(command.ExecuteNonQuery() == 0) 
						throw new Exception( "No rows updated!" );
					Row.AcceptChanges();
				}
			}
		}

		protected override void DoUpdateRow( DataRow Row ) 
		{
			StringBuilder sqlb = new StringBuilder();

			sqlb.AppendFormat( "UPDATE {0} ", EscapeObject( Owner, Table.TableName ) ) ;
			sqlb.Append( "SET " );

			for(int i = 0; i < columns_edit.Count; i++) 
			{
				// SET parameters are numbered first and WHERE parameters continue after them. With
				// two edit columns and one compare column, this gives SET a = :p1, b = :p2 WHERE
				// (k = :p3).
				sqlb.AppendFormat( "{0} = {1}", EscapeObject( (string)columns_edit[i] ), string.Format( ":p{0}", (i + 1) ) );
				if(i < columns_edit.Count - 1) 
				{
					sqlb.Append( ", " );
				}
			}

			// Where Clause
			sqlb.Append( " WHERE " );

			for(int i = 0; i < CompareColumns.Count; i++) 
			{
				DataColumn dc = (DataColumn)CompareColumns[i];
				if(dc.AllowDBNull) 
					sqlb.AppendFormat( "({0} = {1} OR ({0} IS NULL AND {1} IS NULL))", EscapeObject( dc.ColumnName ), string.Format( ":p{0}", (i + columns_edit.Count) + 1 ) );
				else
					sqlb.AppendFormat( "({0} = {1})", EscapeObject( dc.ColumnName ), string.Format( ":p{0}", (i + columns_edit.Count) + 1 ) );

				if(i < CompareColumns.Count - 1) 
				{
					sqlb.Append( " AND " );
				}
			}

			using( NpgsqlConnection connection = (NpgsqlConnection)Database.Connection.GetConnection( Database.Name ) ) 
			{
				using( NpgsqlCommand command = new NpgsqlCommand( sqlb.ToString(), connection ) ) 
				{
					command.CommandType = CommandType.Text;
					command.CommandTimeout = _commandTimeout;
					// Add Columns
					for(int i = 0; i < columns_edit.Count; i++) 
					{
						// The parameters are added in the same numbering as the SQL text: :p1..:pN
						// for the new Current values, then :pN+1 onward for the Original values.
						command.Parameters.AddWithValue( string.Format( "p{0}", (i + 1) ), GetColumnValue(Row[(string)columns_edit[i], DataRowVersion.Current]));						
					}

					// Add Where vars
					for(int i = 0; i < CompareColumns.Count; i++) 
					{
						DataColumn dc = (DataColumn)CompareColumns[i];
						command.Parameters.AddWithValue( string.Format( "p{0}", (i + columns_edit.Count) + 1 ), 
							GetColumnValue(Row[dc.ColumnName, DataRowVersion.Original]));
					}
					// As for insert and delete, no matched row leaves the row pending.
					if(command.ExecuteNonQuery() == 0) 
						throw new Exception( "No rows updated!" );
				}
			}

			DoGetRowCurrentValues( Row );
			Row.AcceptChanges();
		}

        /// <summary>
        /// Decimal values are passed on as double; every other value, DBNull included, is returned
        /// unchanged.
        /// </summary>
        protected object GetColumnValue(object value)
        {
            if (value.GetType() == typeof(decimal))
                return Convert.ToDouble(value);
            return value;
        }

		protected override void DoGetRowCurrentValues(DataRow Row) 
		{
			// Without unique columns the row cannot be located again, so its values stay as they
			// are.
			if(!HasUniqueColumns) 
				return;

			// The dataLoading flag stays set while re-read values are written into Row, and
			// finally clears it even when the query fails.
			dataLoading = true;
			try
			{
				StringBuilder sqlb = new StringBuilder();

				sqlb.Append("SELECT ");
				for (int i = 0; i < Table.Columns.Count; i++)
				{
					sqlb.AppendFormat("{0}", EscapeObject(Table.Columns[i].ColumnName));
					if (i < Table.Columns.Count - 1)
					{
						sqlb.Append(", ");
					}
				}

				sqlb.AppendFormat(" FROM {0} WHERE ", EscapeObject(Owner, Table.TableName));

				for (int i = 0; i < UniqueColumns.Count; i++)
				{
					DataColumn dc = (DataColumn)UniqueColumns[i];
					sqlb.AppendFormat("{0} = {1}", EscapeObject(dc.ColumnName), string.Format(":p{0}", i + 1));
					if (i < UniqueColumns.Count - 1)
					{
						sqlb.Append(" AND ");
					}
				}

				using (NpgsqlConnection connection = (NpgsqlConnection)Database.Connection.GetConnection(Database.Name))
				{
					using (NpgsqlCommand command = new NpgsqlCommand(sqlb.ToString(), connection))
					{
						command.CommandType = CommandType.Text;
						command.CommandTimeout = _commandTimeout;
						for (int i = 0; i < UniqueColumns.Count; i++)
						{
							DataColumn dc = (DataColumn)UniqueColumns[i];
							// The lookup uses Current values, so after an update that changed a
							// unique column the row is found by its new value.
							command.Parameters.AddWithValue(string.Format("p{0}", i + 1), Row[dc.ColumnName, DataRowVersion.Current]);
						}

						using (NpgsqlDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SingleRow))
						{
							if (reader.HasRows)
							{
								reader.Read();
								foreach (DataColumn dc in Table.Columns)
								{
									// Read-only columns are skipped because DataRow rejects
									// assignments to them.
									if (!dc.ReadOnly)
										Row[dc.ColumnName] = reader[dc.ColumnName];
								}
							}
						}
					}
				}
			} 
			catch (Exception)
			{
				// This will fail with read only...
			}
			finally 
			{
				dataLoading = false;
			}
		}

		protected string EscapeObject( string owner, string name )
		{
			// Builds "owner"."name", e.g. public and Test give "public"."Test"; with no owner the
			// name stands alone and the search path finds it.
			if (owner.Length == 0)
				return EscapeObject(name);
			// The owner and the name are quoted separately, so a dot between them is a schema
			// separator and not part of one identifier.
			return string.Format("{0}{1}{2}.{3}{4}{5}", new object[] { PREFIX, owner, POSTFIX, PREFIX, name, POSTFIX});
		}

		protected override string EscapeObject( string name ) 
		{
			return string.Format("{0}{1}{2}", new object[] { PREFIX, name, POSTFIX });
		}

		/// <summary>
		/// Accepts only a SELECT ... FROM with no JOIN and returns the table name, setting
		/// _tableOwner when an owner is given. The patterns are tried in order: FROM
		/// "public"."Test" gives owner public and table Test. FROM public.test gives owner public
		/// and table test. FROM "Test" gives table Test with the owner left unchanged.
		/// </summary>
		protected override string ValidateSQL(string sql)
		{
			string sql_check = sql.ToUpper();
			int select = sql_check.IndexOf("SELECT ");
			int from = sql_check.IndexOf("FROM ");
			int join = sql_check.IndexOf("JOIN ");

			if (select > -1 && from > select && join == -1)
			{
				// Object FROM
				Regex re = new Regex(@"FROM[\s]+[\""]([ \w]+)[\""][.][\""]([ \w]+)[\""]", RegexOptions.Multiline | RegexOptions.IgnoreCase);
				Match m = re.Match(sql);
				if(m.Success)
				{
					_tableOwner = m.Result("$1");
					return m.Result( "$2" );
				}

				// Object FROM
				Regex re2 = new Regex(@"FROM[\s]+(\w+)[.](\w+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
				m = re2.Match(sql);
				if(m.Success)
				{
					_tableOwner = m.Result("$1");
					return m.Result( "$2" );
				}

				// Object FROM
				Regex re3 = new Regex(@"FROM [\""\t\r\n]*(\w+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
				m = re3.Match(sql);
				if(m.Success)
				{
					return m.Result( "$1" );
				}
			}

			// Any statement that fails the SELECT/FROM/JOIN check or matches none of the patterns
			// is rejected with the SQL text in the message.
			throw new Exception( string.Format("Incompatible SQL Statement\n\n{0}", sql) );
		}
	}
}
