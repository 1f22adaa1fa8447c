/*
 * Turns a DataColumn read from a source into an MsSqlColumn. It chooses the SQL Server type and
 * length from the column's .NET type name, and it copies the column's name, nullability and
 * auto-increment setting.
 */
using System;
using Belverel.SQLTools.Common;
using System.Data;
using Belverel.SQLTools.MsSql;

namespace Belverel.SQLImport
{
    class Map
    {
        public static SqlColumn CreateSqlColumn(DataColumn dc)
        {
            SqlColumn sc = new MsSqlColumn(null);
            sc.Name = dc.ColumnName;

            // Type.Name has no namespace, so after lowering System.Int32 gives "int32" and a byte
            // array gives "byte[]".
            switch (dc.DataType.Name.ToLower().ToString())
            {
                case "byte[]":
                case "byte []":
                    sc.DataTypeName = "image";
                    // For fixed-size types, Length is set to a fixed value per type, such as 8 for
                    // bigint and 4 for int. It does not come from the DataColumn.
                    sc.Length = 16;
                    break;
                case "byte":
                case "int8":
                    sc.DataTypeName = "tinyint";
                    sc.Length = 1;
                    break;
                case "int16":
                    sc.DataTypeName = "smallint";
                    sc.Length = 2;
                    break;
                case "int64":
                    sc.DataTypeName = "bigint";
                    sc.Length = 8;
                    break;
                case "boolean":
                case "bool":
                    sc.DataTypeName = "bit";
                    sc.Length = 1;
                    break;
                case "decimal":
                    sc.DataTypeName = "decimal";
                    // Precision 38 is the SQL Server maximum, scripted as decimal(38, 0); no scale
                    // is set here.
                    sc.Length = 38;
                    sc.Precision = 38;
                    break;
                case "double":
                    sc.DataTypeName = "float";
                    sc.Length = 8;
                    break;
                case "single":
                    sc.DataTypeName = "real";
                    sc.Length = 4;
                    break;
                case "guid":
                    sc.DataTypeName = "uniqueidentifier";
                    sc.Length = 16;
                    break;
                case "datetime":
                    sc.DataTypeName = "datetime";
                    sc.Length = 8;
                    break;
                case "int32":
                case "int":
                    sc.DataTypeName = "int";
                    sc.Length = 4;
                    break;
                // Strings and any type name not listed above end up here, and the choice depends
                // on MaxLength. MaxLength 50 gives nvarchar with length 50. MaxLength -1 (no
                // limit) or 300 gives ntext.
                default:
                    if ((dc.MaxLength == -1) || (dc.MaxLength > 255))
                    {
                        sc.DataTypeName = "ntext";
                        sc.Length = 16;
                    }
                    else
                    {
                        sc.DataTypeName = "nvarchar";
                        sc.Length = dc.MaxLength;
                    }
                    break;

            }

            // These two values are copied as the DataColumn holds them; for a column filled by
            // FillSchema they come from the source.
            sc.Nullable = dc.AllowDBNull;
            sc.Identity = dc.AutoIncrement;

            return sc;
        }

    }
}
