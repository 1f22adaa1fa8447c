/*
 * Postgres data type entry; IsPrecisionScale marks only decimal and numeric as taking precision
 * and scale.
 */
using Belverel.SQLTools.Common;

namespace Belverel.SQLTools.Postgres
{
    public class PostgresSqlType : SqlType
    {
        public override bool IsPrecisionScale
        {
            get
            {
                // The comparison ignores case, so "NUMERIC" counts and "int4" does not.
                if (string.Compare(Name, "decimal", true) == 0)
                    return true;

                if (string.Compare(Name, "numeric", true) == 0)
                    return true;

                return false;
            }
        }

        public PostgresSqlType(SqlDatabase database) : base(database)
        {

        }

        public PostgresSqlType(SqlDatabase database, string name, int length, bool variable, bool allowNull) : base(database, -1, name, length, variable, allowNull)
        {

        }
    }
}
