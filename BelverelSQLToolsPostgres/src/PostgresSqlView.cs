using Belverel.SQLTools.Common;
using System;
using System.Linq;
using System.Text;

namespace Belverel.SQLTools.Postgres
{
    /// <summary>
    /// Data View.
    /// </summary>
    public class PostgresSqlView : SqlView
    {
        /// <summary>
        /// Columns are never loaded here; the value is whatever was assigned and may be null.
        /// </summary>
        public override SqlObjectCollection Columns
        {
            get
            {
                return _Columns;
            }
            set => _Columns = value;
        }
        
        /// <summary>
        /// Used for XML Serialization.
        /// </summary>
        /// <param name="database"></param>
        public PostgresSqlView(SqlDatabase database) : base(database)
        {
            // Views quote identifiers with double quotes at both ends, the same as tables.
            POSTFIX = "\"";
            PREFIX = "\"";
        }

        /// <summary>
        /// Creates Data View Object.
        /// </summary>
        /// <param name="database"></param>
        /// <param name="owner"></param>
        /// <param name="name"></param>
        /// <param name="type"></param>
        public PostgresSqlView(SqlDatabase database, string owner, string name, SqlObject.SqlObjectType type) : base(database, -1, owner, name, type)
        {
            // Views built this way carry id -1, so they are not tied to an object id read from the
            // server.
            POSTFIX = "\"";
            PREFIX = "\"";
        }

        /// <summary>
        /// Creates Data View Object.
        /// </summary>
        /// <param name="database"></param>
        /// <param name="id"></param>
        /// <param name="owner"></param>
        /// <param name="name"></param>
        public PostgresSqlView(SqlDatabase database, int id, string owner, string name) : base(database, id, owner, name)
        {
            POSTFIX = "\"";
            PREFIX = "\"";
        }

        /// <summary>
        /// Creates Data View Object.
        /// </summary>
        /// <param name="database"></param>
        /// <param name="id"></param>
        /// <param name="owner"></param>
        /// <param name="name"></param>
        /// <param name="type"></param>
        public PostgresSqlView(SqlDatabase database, int id, string owner, string name, SqlObject.SqlObjectType type) : base(database, id, owner, name, type)
        {
            POSTFIX = "\"";
            PREFIX = "\"";
        }

        /// <summary>
        /// Nothing view-specific is cached, so refresh is left wholly to the base class.
        /// </summary>
        public override void Refresh()
        {
            base.Refresh();
        }

        /// <summary>
        /// Drops this View from the Database.
        /// </summary>
        /// <returns></returns>
        public override bool Drop()
        {
            // View drop is not run from here and always reports false.
            return false;
        }

        /// <summary>
        /// Script this View.
        /// </summary>
        /// <returns></returns>
        public override string Script()
        {
            // Always returns an empty string.
            StringBuilder sql = new StringBuilder();

            return sql.ToString();
        }
    }

}
