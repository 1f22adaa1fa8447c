using System.Collections;

namespace Belverel.SQLTools.Common
{
    /// <summary>
    /// Base of every database object: its database, id, name and the quoting used to script it.
    /// </summary>
    public class SqlObject
    {
        public enum SqlObjectType { Unknown, Database, Table, UserTable, SystemTable, View, Function, Column, Index, Type, Default }

        public string PREFIX = "[";
        public string POSTFIX = "]";

        public SqlDatabase Database { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public SqlObjectType Type { get; set; }
        public bool SystemObject { get; set; }

        /// <summary>
        /// True for types written with a length, such as varchar(50).
        /// </summary>
        public virtual bool Variable { get; set; }

        public SqlObject(SqlDatabase database)
        {
            Database = database;
        }

        public SqlObject(SqlDatabase database, int id, string name, SqlObjectType type) : this(database)
        {
            Id = id;
            Name = name;
            Type = type;
        }

        public virtual string EscapeObject(string name)
        {
            return PREFIX + name + POSTFIX;
        }

        public virtual string GetQualifiedName(string name)
        {
            return EscapeObject(name);
        }

        /// <summary>
        /// Ends a script with the batch separator that ExecuteSql splits on.
        /// </summary>
        public string AppendGo(string script)
        {
            return script + "\r\nGO\r\n";
        }

        public virtual string Script() { return string.Empty; }
        public virtual string ScriptCreate() { return Script(); }
        public virtual string ScriptDrop() { return string.Empty; }
        public virtual bool Drop() { return false; }
        public virtual void Refresh() { }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// An object that belongs to a schema, such as a table or a view.
    /// </summary>
    public class SqlOwnerObject : SqlObject
    {
        public string Owner { get; set; }

        public SqlOwnerObject(SqlDatabase database) : base(database) { }

        public SqlOwnerObject(SqlDatabase database, int id, string owner, string name) : this(database, id, owner, name, SqlObjectType.Unknown) { }

        public SqlOwnerObject(SqlDatabase database, int id, string owner, string name, SqlObjectType type) : base(database, id, name, type)
        {
            Owner = owner;
        }

        /// <summary>
        /// "owner"."name", or just "name" when there is no owner.
        /// </summary>
        public override string GetQualifiedName(string name)
        {
            return string.IsNullOrEmpty(Owner) ? EscapeObject(name) : EscapeObject(Owner) + "." + EscapeObject(name);
        }
    }

    public class SqlObjectCollection : ArrayList
    {
        public new SqlObject this[int index]
        {
            get { return (SqlObject)base[index]; }
            set { base[index] = value; }
        }

        /// <summary>
        /// The object of that name, ignoring case, or null.
        /// </summary>
        public SqlObject this[string name]
        {
            get
            {
                foreach (SqlObject obj in this)
                    if (string.Compare(obj.Name, name, true) == 0)
                        return obj;
                return null;
            }
        }

        public SqlObjectCollection this[SqlObject.SqlObjectType type]
        {
            get
            {
                var objs = new SqlObjectCollection();
                foreach (SqlObject obj in this)
                    if (obj.Type == type)
                        objs.Add(obj);
                return objs;
            }
        }
    }

    public class SqlObjectSorter : IComparer
    {
        public int Compare(object x, object y)
        {
            return string.Compare(((SqlObject)x).Name, ((SqlObject)y).Name, true);
        }
    }

    public class SqlObjectIdSorter : IComparer
    {
        public int Compare(object x, object y)
        {
            return ((SqlObject)x).Id.CompareTo(((SqlObject)y).Id);
        }
    }
}
