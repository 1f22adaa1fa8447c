/*
 * Builds SQLite DDL text for a table index. The table-based constructor records the owning table.
 * ScriptCreate and ScriptDrop read that table along with the inherited key type, uniqueness,
 * primary-key flag and key columns to produce CREATE INDEX or drop statements, each passed through
 * AppendGo. Script just returns the create script.
 */
using System.Text;
using Belverel.SQLTools.Common;

namespace Belverel.SQLTools.SqLite
{
    public class SqLiteSqlIndex : SqlIndex
    {
        /// <summary>
        /// Stays null under the database-only constructor, so both scripts then have no statement
        /// body.
        /// </summary>
        protected SqlOwnerObject _Table;

        #region Constructors (2)

        public SqLiteSqlIndex(SqlDatabase database, SqlObjectCollection columns): base(database, columns)
        {
        }

        public SqLiteSqlIndex(SqlTable table, SqlObjectCollection columns, string name, string description, string keys) : base(table, columns, name, description, keys)
        {
            // Copies the table's database, id, owner and name so both the index and its table can
            // be qualified.
            _Table = new SqlOwnerObject(table.Database, table.Id, table.Owner, table.Name);
            this.KeyColumns = columns;
        }

        #endregion Constructors

        #region Methods (3)

        public override string Script()
        {
            return ScriptCreate();
        }

        public override string ScriptCreate()
        {
            StringBuilder script = new StringBuilder();

            // Only plain non-primary-key indexes are scripted here; any other key type yields an
            // empty body.
            if (this._Table != null && KeyType == SqlKeyType.Index && !PrimaryKey)
            {
                script.Append("CREATE");
                if (Unique)
                    script.Append(" UNIQUE");
                script.AppendFormat(" INDEX {0} ON {1} (", _Table.GetQualifiedName(Name), _Table.GetQualifiedName(_Table.Name));
                for (int loop = 0; loop < KeyColumns.Count; loop++)
                {
                    script.Append(_Table.EscapeObject(KeyColumns[loop].Name));
                    // Each key column is cast to SqlKeyColumn, so the collection must hold only
                    // that type.
                    if (((SqlKeyColumn) KeyColumns[loop]).Sort == SqlKeyColumn.SortOrder.Descending)
                        script.Append(" DESC");
                    // With three columns, commas follow only the first and second.
                    if (loop < KeyColumns.Count - 1)
                        script.Append(", ");
                }
                script.Append(")");
            }

            return AppendGo(script.ToString());
        }

        public override string ScriptDrop()
        {
            StringBuilder script = new StringBuilder();

            if (this._Table != null)
            {
                if (KeyType == SqlKeyType.Index)
                {
                    script.Append("DROP INDEX ");
                    script.AppendFormat("{0}\n", _Table.GetQualifiedName(Name));
                }
                else
                {
                    // Non-index keys are dropped as table constraints, with the name bracketed
                    // directly rather than escaped.
                    script.AppendFormat("ALTER TABLE {0} ", _Table.GetQualifiedName(_Table.Name));
                    script.AppendFormat("DROP CONSTRAINT [{0}]\n", Name);
                }
            }

            return AppendGo(script.ToString());
        }

        #endregion Methods
    }
}
