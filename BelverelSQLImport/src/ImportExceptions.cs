using System;

namespace Belverel.SQLImport
{
    /// <summary>
    /// An import that stopped; Rows is the number of rows written before the error.
    /// </summary>
    public class ImportErrorException : Exception
    {
        public int Rows { get; }

        public ImportErrorException(int rows, string message, Exception inner) : base(message, inner)
        {
            Rows = rows;
        }
    }

    /// <summary>
    /// A source value that does not convert to its target column's type.
    /// </summary>
    public class DataTypeConversionException : Exception
    {
        public DataTypeConversionException(string value, string dataType)
            : base(string.Format("The value '{0}' cannot be converted to {1}.", value, dataType))
        {
        }
    }
}
