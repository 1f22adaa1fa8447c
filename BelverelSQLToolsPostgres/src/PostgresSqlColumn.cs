/*
 * A PostgreSQL column, built like the base column but with double quotes as its PREFIX and
 * POSTFIX.
 */
using Belverel.SQLTools.Common;

namespace Belverel.SQLTools.Postgres
{
    public class PostgresSqlColumn : SqlColumn
    {
        public PostgresSqlColumn(SqlDatabase database, int id, string name, string datatypename, int nullable, int length, bool identity)
            : base(database, id, name, datatypename, nullable, length, identity)
        {
            POSTFIX = "\"";
            PREFIX = "\"";
        }
    }
}
