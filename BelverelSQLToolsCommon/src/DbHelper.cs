/*
 * Both GetValue overloads look up the column by name and pass its value to Convert, which turns
 * null or DBNull into the default and converts anything else with ChangeType.
 */
using System;
using System.Data;

namespace Belverel.SQLTools.Common
{
    /// <summary>
    /// Reads a field as T, giving the default for a missing column or a NULL.
    /// </summary>
    public static class DbHelper
    {
        public static T GetValue<T>(IDataRecord record, string name, T defaultValue)
        {
            // The first field whose name matches, ignoring case, is used.
            for (int i = 0; i < record.FieldCount; i++)
                if (string.Compare(record.GetName(i), name, true) == 0)
                    return Convert(record[i], defaultValue);
            return defaultValue;
        }

        public static T GetValue<T>(DataRow row, string name, T defaultValue)
        {
            return row.Table.Columns.Contains(name) ? Convert(row[name], defaultValue) : defaultValue;
        }

        private static T Convert<T>(object value, T defaultValue)
        {
            if (value == null || value is DBNull)
                return defaultValue;
            // A value that cannot become T, such as the text abc for int, throws instead of giving
            // the default.
            return (T)System.Convert.ChangeType(value, typeof(T));
        }
    }
}
