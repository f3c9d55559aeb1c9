// Part of the SQL Server stand-in: how values pass between T-SQL types and SQLite storage. Dates are
// kept as 'yyyy-MM-dd HH:mm:ss.fff' text, uniqueidentifiers as upper-case text, bits as 0 or 1.
using System;
using System.Globalization;

namespace GarmeTor.StandIns.SqlServer
{
    /// <summary>
    /// Maps T-SQL type names to a small set of families and moves values between them and SQLite.
    /// ToSqlite flattens .NET values for storage, and Coerce, with ToDateTime and ToText, turns
    /// stored values back into a family's .NET type.
    /// </summary>
    public static class SqlValues
    {
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// The family a T-SQL type name belongs to: tinyint, smallint, int, bigint, bit, float, real,
        /// decimal, datetime, uniqueidentifier, varbinary or nvarchar.
        /// </summary>
        public static string Kind(string sqlType)
        {
            string type = (sqlType ?? "").Trim().ToLowerInvariant();
            int paren = type.IndexOf('(');
            if (paren >= 0) type = type.Substring(0, paren).Trim();
            switch (type)
            {
                case "tinyint": case "smallint": case "bigint": case "bit": case "float": case "real": case "uniqueidentifier":
                    return type;
                case "int": case "integer":
                    return "int";
                case "double": return "float";
                case "decimal": case "numeric": case "money": case "smallmoney":
                    return "decimal";
                case "datetime": case "datetime2": case "date": case "smalldatetime": case "datetimeoffset":
                    return "datetime";
                case "varbinary": case "binary": case "image": case "rowversion": case "timestamp": case "blob":
                    return "varbinary";
                default:
                    return "nvarchar";
            }
        }

        /// <summary>
        /// The value as SQLite stores it.
        /// </summary>
        public static object ToSqlite(object value)
        {
            if (value == null) return DBNull.Value;
            if (value is DateTime) return ((DateTime)value).ToString(DateFormat, CultureInfo.InvariantCulture);
            if (value is Guid) return ((Guid)value).ToString().ToUpperInvariant();
            if (value is bool) return (bool)value ? 1L : 0L;
            // Decimals are stored as double, so digits beyond double precision are rounded, unlike
            // SQL Server's exact decimal.
            if (value is decimal) return (double)(decimal)value;
            if (value is TimeSpan) return value.ToString();
            return value;
        }

        /// <summary>
        /// A value read from SQLite or computed, as the given T-SQL type family holds it.
        /// </summary>
        public static object Coerce(object value, string kind)
        {
            if (value == null || value is DBNull) return null;
            var invariant = CultureInfo.InvariantCulture;
            switch (kind)
            {
                case "tinyint": return Convert.ToByte(value, invariant);
                case "smallint": return Convert.ToInt16(value, invariant);
                case "int": return Convert.ToInt32(value, invariant);
                case "bigint": return Convert.ToInt64(value, invariant);
                case "bit": return value is string ? (object)((string)value != "0" && !((string)value).Equals("false", StringComparison.OrdinalIgnoreCase)) : Convert.ToInt64(value, invariant) != 0;
                case "float": return Convert.ToDouble(value, invariant);
                case "real": return Convert.ToSingle(value, invariant);
                case "decimal": return Convert.ToDecimal(value, invariant);
                case "datetime": return ToDateTime(value);
                case "uniqueidentifier": return value is Guid ? value : new Guid(value.ToString());
                case "varbinary": return value is byte[] ? value : System.Text.Encoding.Unicode.GetBytes(ToText(value));
                default: return ToText(value);
            }
        }

        public static DateTime ToDateTime(object value)
        {
            if (value is DateTime) return (DateTime)value;
            return DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
        }

        public static string ToText(object value)
        {
            if (value is DateTime) return ((DateTime)value).ToString(DateFormat, CultureInfo.InvariantCulture);
            if (value is byte[]) return System.Text.Encoding.Unicode.GetString((byte[])value);
            if (value is bool) return (bool)value ? "1" : "0";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
