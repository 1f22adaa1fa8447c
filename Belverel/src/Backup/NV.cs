/*
 * A named task parameter. The value is kept as text with the name of its type, and the Get
 * methods convert it on each call. Internal values are made at run time and not saved; Encrypt
 * marks a value that is saved protected.
 */
using System;

namespace Belverel.Backup
{
    public class NV
    {
        private string _Name = null;
        private string _Value = null;
        private string _Type = "String";
        private bool _Encrypt = false;
        private bool _Internal = false;

        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        public string Value
        {
            get { return _Value; }
            set { _Value = value; }
        }

        public string Type
        {
            get { return _Type; }
            set { _Type = value; }
        }

        public bool Encrypt
        {
            get { return _Encrypt; }
            set { _Encrypt = value; }
        }

        public bool Internal
        {
            get { return _Internal; }
            set { _Internal = value; }
        }

        public NV() { }

        public NV(string name, string value, bool isInternal)
        {
            Name = name;
            Value = value;
            Internal = isInternal;
        }

        public NV(string name, int value, bool isInternal) : this(name, value.ToString(), isInternal)
        {
            Type = "Int32";
        }

        public NV(string name, bool value, bool isInternal) : this(name, value.ToString(), isInternal)
        {
            Type = "Boolean";
        }

        public string GetString()
        {
            return Value;
        }

        public int GetInt32()
        {
            return Convert.ToInt32(Value);
        }

        public bool GetBoolean()
        {
            return Convert.ToBoolean(Value);
        }
    }
}
