/*
 * Turns a PostgreSQL index or key definition into model objects and back into DDL text. The table
 * constructor parses the description text into the Unique flag and the key columns, then keeps the
 * table. Both script methods build text only when that table is set; otherwise they pass an empty
 * string to AppendGo. KeyType chooses between a CREATE INDEX statement and an ALTER TABLE
 * constraint.
 */
using System;
using System.Text;
using Belverel.SQLTools.Common;
namespace Belverel.SQLTools.Postgres
{
	public class PostgresSqlIndex : SqlIndex
	{
		/// <summary>
		/// Stays null after the database-only constructor, so both scripts come out empty.
		/// </summary>
		protected SqlOwnerObject _Table;
		public PostgresSqlIndex(SqlDatabase database, SqlObjectCollection columns) : base(database, columns)
		{
		}
		public PostgresSqlIndex(SqlTable table, SqlObjectCollection columns, string name, string description, string keys) : base(table, columns, name, description, keys)
		{
			// Parse runs before _Table is assigned, so overrides of Parse cannot rely on the
			// table.
			this.Parse(columns, description, keys);
			this._Table = table;
		}
		protected virtual void Parse(SqlObjectCollection columns, string description, string keys)
		{
			if (!string.IsNullOrEmpty(description))
			{
				// Case-insensitive substring test on the whole description.
				this.Unique = (description.IndexOf("CREATE UNIQUE INDEX", StringComparison.OrdinalIgnoreCase) > -1);
				// Only the text between the first "(" and the first ")" is read; CREATE UNIQUE
				// INDEX ix ON t ("a", b) yields columns a and b.
				int open = description.IndexOf("(");
				int close = description.IndexOf(")");
				// The test open > 0 also skips a "(" at position zero.
				if (open > 0 && close > open)
				{
					string[] columnNames = description.Substring(open + 1, close - open - 1).Split(',');
					foreach (string columnName in columnNames)
					{
						// Double quotes are stripped, so ScriptCreate writes these names unquoted.
						string name = columnName.Replace("\"", string.Empty).Trim();
						base.KeyColumns.Add(new SqlKeyColumn(base.Database, -1, name, null, 0, -1));
					}
				}
			}
		}
		public override string ScriptCreate()
		{
			StringBuilder stringBuilder = new StringBuilder();
			if (this._Table != null)
			{
				if (base.KeyType == SqlIndex.SqlKeyType.KEY)
				{
					stringBuilder.Append("CREATE ");
					if (base.Unique)
					{
						stringBuilder.Append("UNIQUE ");
					}
					stringBuilder.AppendFormat("INDEX {0} ON {1} ", this.Name, this._Table.GetQualifiedName(this._Table.Name));
					stringBuilder.Append("(");
					bool separate = false;
					foreach (SqlKeyColumn keyColumn in base.KeyColumns)
					{
						if (separate)
						{
							stringBuilder.Append(", ");
						}
						stringBuilder.Append(keyColumn.Name);
						// Any sort order other than None is written as DESC.
						if (keyColumn.Sort != SqlKeyColumn.SortOrder.None)
						{
							stringBuilder.Append(" DESC");
						}
						separate = true;
					}
					stringBuilder.Append(") ");
				}
				else
				{
					stringBuilder.AppendFormat("ALTER TABLE {0} ", this._Table.GetQualifiedName(this._Table.Name));
					stringBuilder.AppendFormat("ADD CONSTRAINT {0} ", this.Name);
					// PRIMARY KEY wins when both flags are set; with neither flag set, only the
					// column list follows the constraint name.
					if (base.PrimaryKey)
					{
						stringBuilder.Append("PRIMARY KEY ");
					}
					else if (base.Unique)
					{
						stringBuilder.Append("UNIQUE ");
					}
					stringBuilder.Append("(");
					bool separate = false;
					foreach (SqlKeyColumn keyColumn in base.KeyColumns)
					{
						if (separate)
						{
							stringBuilder.Append(", ");
						}
						stringBuilder.Append(keyColumn.Name);
						if (keyColumn.Sort != SqlKeyColumn.SortOrder.None)
						{
							stringBuilder.Append(" DESC");
						}
						separate = true;
					}
					stringBuilder.Append(") ");
				}
			}
			return this.AppendGo(stringBuilder.ToString());
		}
		public override string ScriptDrop()
		{
			StringBuilder stringBuilder = new StringBuilder();
			if (this._Table != null)
			{
				// Owner and index name are double-quoted here, unlike the names written by
				// ScriptCreate.
				stringBuilder.AppendFormat("DROP INDEX \"{0}\".\"{1}\"", this._Table.Owner, this.Name);
			}
			return this.AppendGo(stringBuilder.ToString());
		}
	}
}
