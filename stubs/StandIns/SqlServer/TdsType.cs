// Part of the SQL Server stand-in: the TDS type descriptions (TYPE_INFO) and the values that travel
// with them, read from RPC parameters and bulk-load rows and written into results and OUTPUT values.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

namespace GarmeTor.StandIns.SqlServer
{
    public class TdsType
    {
        public const byte IntN = 0x26, BitN = 0x68, FloatN = 0x6D, MoneyN = 0x6E, DateTimeN = 0x6F, Guid = 0x24,
            DecimalN = 0x6A, NumericN = 0x6C, DateN = 0x28, TimeN = 0x29, DateTime2N = 0x2A, DateTimeOffsetN = 0x2B,
            BigVarBinary = 0xA5, BigVarChar = 0xA7, BigBinary = 0xAD, BigChar = 0xAF, NVarChar = 0xE7, NChar = 0xEF,
            Image = 0x22, Text = 0x23, NText = 0x63, Xml = 0xF1, Null = 0x1F,
            Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Int4 = 0x38, Int8 = 0x7F, Float4 = 0x3B, Float8 = 0x3E, DateTime = 0x3D,
            SmallDateTime = 0x3A, Money = 0x3C, SmallMoney = 0x7A;

        /// <summary>Latin1_General_CI_AS, the collation the stand-in reports for every string.</summary>
        public static readonly byte[] DefaultCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly DateTime Base1900 = new DateTime(1900, 1, 1);
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public byte Code;
        public int Length;
        public byte Precision, Scale;
        public byte[] Collation;

        public bool IsPlp { get { return Code == Xml || (Length == 0xFFFF && IsUShortLength); } }
        bool IsUShortLength { get { return Code == BigVarBinary || Code == BigVarChar || Code == BigBinary || Code == BigChar || Code == NVarChar || Code == NChar; } }
        bool IsLongLength { get { return Code == Image || Code == Text || Code == NText; } }
        bool IsCharacter { get { return Code == BigVarChar || Code == BigChar || Code == NVarChar || Code == NChar || Code == Text || Code == NText; } }
        bool IsUnicode { get { return Code == NVarChar || Code == NChar || Code == NText || Code == Xml; } }

        static int FixedLength(byte code)
        {
            switch (code)
            {
                case Null: return 0;
                case Int1: case Bit: return 1;
                case Int2: return 2;
                case Int4: case Float4: case SmallDateTime: case SmallMoney: return 4;
                case Int8: case Float8: case DateTime: case Money: return 8;
                default: return -1;
            }
        }

        public static TdsType Read(BinaryReader reader, bool inColumnMetadata)
        {
            var type = new TdsType { Code = reader.ReadByte() };
            int fixedLength = FixedLength(type.Code);
            if (fixedLength >= 0)
            {
                type.Length = fixedLength;
                return type;
            }
            switch (type.Code)
            {
                case IntN: case BitN: case FloatN: case MoneyN: case DateTimeN: case Guid:
                    type.Length = reader.ReadByte();
                    break;
                case DecimalN: case NumericN:
                    type.Length = reader.ReadByte();
                    type.Precision = reader.ReadByte();
                    type.Scale = reader.ReadByte();
                    break;
                case DateN:
                    break;
                case TimeN: case DateTime2N: case DateTimeOffsetN:
                    type.Scale = reader.ReadByte();
                    break;
                case Xml:
                    // The schema collection names are read and dropped, so typed XML is handled as
                    // untyped; SQL Server validates typed XML against that collection.
                    if (reader.ReadByte() != 0)
                    {
                        ReadBVarChar(reader);
                        ReadBVarChar(reader);
                        reader.ReadBytes(reader.ReadUInt16() * 2);
                    }
                    break;
                // Types without a case here throw, such as sql_variant or user-defined and table
                // types, whereas SQL Server accepts them as parameters and columns.
                default:
                    if (type.IsUShortLength)
                        type.Length = reader.ReadUInt16();
                    else if (type.IsLongLength)
                        type.Length = reader.ReadInt32();
                    else
                        throw new InvalidDataException(string.Format("TDS type 0x{0:X2} is not supported by the stand-in", type.Code));
                    if (type.IsCharacter)
                        type.Collation = reader.ReadBytes(5);
                    if (type.IsLongLength && inColumnMetadata)
                    {
                        int parts = reader.ReadByte();
                        for (int i = 0; i < parts; i++)
                            reader.ReadBytes(reader.ReadUInt16() * 2);
                    }
                    break;
            }
            return type;
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(Code);
            if (FixedLength(Code) >= 0)
                return;
            switch (Code)
            {
                case IntN: case BitN: case FloatN: case MoneyN: case DateTimeN: case Guid:
                    writer.Write((byte)Length);
                    break;
                case DecimalN: case NumericN:
                    writer.Write((byte)Length);
                    writer.Write(Precision);
                    writer.Write(Scale);
                    break;
                case DateN:
                    break;
                case TimeN: case DateTime2N: case DateTimeOffsetN:
                    writer.Write(Scale);
                    break;
                case Xml:
                    // Always writes that no schema collection follows, so typed XML comes back as
                    // untyped xml.
                    writer.Write((byte)0);
                    break;
                default:
                    // Text, ntext and image can be read but not written, whereas SQL Server
                    // returns them in results.
                    if (IsLongLength)
                        throw new InvalidDataException("The stand-in does not write text, ntext or image values");
                    writer.Write((ushort)Length);
                    if (IsCharacter)
                        writer.Write(Collation ?? DefaultCollation);
                    break;
            }
        }

        public static string ReadBVarChar(BinaryReader reader)
        {
            return Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
        }

        /// <summary>
        /// Reads a value of this type; null stands for SQL NULL.
        /// </summary>
        public object ReadValue(BinaryReader reader)
        {
            byte[] data;
            int fixedLength = FixedLength(Code);
            if (fixedLength >= 0)
                data = reader.ReadBytes(fixedLength);
            else if (IsPlp)
                data = ReadPlp(reader);
            else if (IsUShortLength)
            {
                int length = reader.ReadUInt16();
                data = length == 0xFFFF ? null : reader.ReadBytes(length);
            }
            else if (IsLongLength)
            {
                int length = reader.ReadInt32();
                data = length < 0 ? null : reader.ReadBytes(length);
            }
            else
            {
                int length = reader.ReadByte();
                data = length == 0 ? null : reader.ReadBytes(length);
            }
            return data == null || Code == Null ? null : Decode(data);
        }

        static byte[] ReadPlp(BinaryReader reader)
        {
            ulong total = reader.ReadUInt64();
            if (total == ulong.MaxValue)
                return null;
            var data = new MemoryStream();
            int chunk;
            while ((chunk = reader.ReadInt32()) > 0)
                data.Write(reader.ReadBytes(chunk), 0, chunk);
            return data.ToArray();
        }

        object Decode(byte[] data)
        {
            switch (Code)
            {
                case Int1: case Int2: case Int4: case Int8: case IntN:
                    switch (data.Length)
                    {
                        case 1: return data[0];
                        case 2: return BitConverter.ToInt16(data, 0);
                        case 4: return BitConverter.ToInt32(data, 0);
                        default: return BitConverter.ToInt64(data, 0);
                    }
                case Bit: case BitN:
                    return data[0] != 0;
                case Float4: case Float8: case FloatN:
                    return data.Length == 4 ? (object)BitConverter.ToSingle(data, 0) : BitConverter.ToDouble(data, 0);
                case Money: case SmallMoney: case MoneyN:
                    long cents = data.Length == 4 ? BitConverter.ToInt32(data, 0) : ((long)BitConverter.ToInt32(data, 0) << 32) | BitConverter.ToUInt32(data, 4);
                    return cents / 10000m;
                case DateTime: case SmallDateTime: case DateTimeN:
                    if (data.Length == 4)
                        return Base1900.AddDays(BitConverter.ToUInt16(data, 0)).AddMinutes(BitConverter.ToUInt16(data, 2));
                    return Base1900.AddDays(BitConverter.ToInt32(data, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(data, 4) * 10 / 3.0));
                case DecimalN: case NumericN:
                    var magnitude = new BigInteger(data.Skip(1).Concat(new byte[] { 0 }).ToArray());
                    decimal value = (decimal)magnitude / (decimal)BigInteger.Pow(10, Scale);
                    return data[0] == 1 ? value : -value;
                case DateN:
                    return new DateTime(1, 1, 1).AddDays(data[0] | data[1] << 8 | data[2] << 16);
                case DateTime2N: case DateTimeOffsetN: case TimeN:
                {
                    int timeLength = Scale <= 2 ? 3 : Scale <= 4 ? 4 : 5;
                    long units = 0;
                    for (int i = timeLength - 1; i >= 0; i--)
                        units = units << 8 | data[i];
                    var time = TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - Scale));
                    if (Code == TimeN)
                        return time;
                    var date = new DateTime(1, 1, 1).AddDays(data[timeLength] | data[timeLength + 1] << 8 | data[timeLength + 2] << 16).Add(time);
                    // A datetimeoffset comes back as a DateTime of local time, which is the stored
                    // UTC value plus the offset, and the offset itself is dropped; SqlClient reads
                    // it as a DateTimeOffset.
                    return Code == DateTime2N ? date : date.AddMinutes(BitConverter.ToInt16(data, timeLength + 3));
                }
                case Guid:
                    return new System.Guid(data);
                case BigVarBinary: case BigBinary: case Image:
                    return data;
                default:
                    if (IsUnicode)
                    {
                        string text = Encoding.Unicode.GetString(data);
                        return text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text;
                    }
                    return Latin1.GetString(data);
            }
        }

        /// <summary>
        /// Writes a value of this type; null or DBNull writes SQL NULL.
        /// </summary>
        public void WriteValue(BinaryWriter writer, object value)
        {
            bool isNull = value == null || value is DBNull;
            if (IsPlp)
            {
                if (isNull)
                {
                    writer.Write(ulong.MaxValue);
                    return;
                }
                byte[] plp = Encode(value);
                writer.Write((ulong)plp.Length);
                if (plp.Length > 0)
                {
                    writer.Write(plp.Length);
                    writer.Write(plp);
                }
                writer.Write(0);
                return;
            }
            byte[] data = isNull ? null : Encode(value);
            if (FixedLength(Code) >= 0)
                writer.Write(data ?? new byte[FixedLength(Code)]);
            else if (IsUShortLength)
            {
                writer.Write(isNull ? (ushort)0xFFFF : (ushort)data.Length);
                if (!isNull) writer.Write(data);
            }
            else
            {
                writer.Write(isNull ? (byte)0 : (byte)data.Length);
                if (!isNull) writer.Write(data);
            }
        }

        byte[] Encode(object value)
        {
            var invariant = CultureInfo.InvariantCulture;
            switch (Code)
            {
                case Int1: case Int2: case Int4: case Int8: case IntN:
                    long number = Convert.ToInt64(value, invariant);
                    return BitConverter.GetBytes(number).Take(Length).ToArray();
                case Bit: case BitN:
                    return new[] { Convert.ToBoolean(value, invariant) ? (byte)1 : (byte)0 };
                case Float4: case Float8: case FloatN:
                    return Length == 4 ? BitConverter.GetBytes(Convert.ToSingle(value, invariant)) : BitConverter.GetBytes(Convert.ToDouble(value, invariant));
                case Money: case SmallMoney: case MoneyN:
                {
                    long cents = (long)Math.Round(Convert.ToDecimal(value, invariant) * 10000m);
                    if (Length == 4)
                        return BitConverter.GetBytes((int)cents);
                    return BitConverter.GetBytes((int)(cents >> 32)).Concat(BitConverter.GetBytes((uint)cents)).ToArray();
                }
                case DateTime: case SmallDateTime: case DateTimeN:
                {
                    System.DateTime date = SqlValues.ToDateTime(value);
                    int days = (int)(date.Date - Base1900).TotalDays;
                    if (Length == 4)
                        return BitConverter.GetBytes((ushort)days).Concat(BitConverter.GetBytes((ushort)date.TimeOfDay.TotalMinutes)).ToArray();
                    var ticks = (uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3);
                    return BitConverter.GetBytes(days).Concat(BitConverter.GetBytes(ticks)).ToArray();
                }
                case DecimalN: case NumericN:
                {
                    decimal number2 = Math.Round(Convert.ToDecimal(value, invariant), Scale);
                    var magnitude = BigInteger.Abs(new BigInteger(number2 * (decimal)Math.Pow(10, Scale)));
                    byte[] bytes = magnitude.ToByteArray();
                    var result = new byte[Length];
                    result[0] = number2 < 0 ? (byte)0 : (byte)1;
                    Array.Copy(bytes, 0, result, 1, Math.Min(bytes.Length, Length - 1));
                    return result;
                }
                case DateN:
                {
                    int days = (int)(SqlValues.ToDateTime(value).Date - new System.DateTime(1, 1, 1)).TotalDays;
                    return new[] { (byte)days, (byte)(days >> 8), (byte)(days >> 16) };
                }
                case DateTime2N:
                {
                    System.DateTime date = SqlValues.ToDateTime(value);
                    int timeLength = Scale <= 2 ? 3 : Scale <= 4 ? 4 : 5;
                    long units = date.TimeOfDay.Ticks / (long)Math.Pow(10, 7 - Scale);
                    int days = (int)(date.Date - new System.DateTime(1, 1, 1)).TotalDays;
                    return BitConverter.GetBytes(units).Take(timeLength).Concat(new[] { (byte)days, (byte)(days >> 8), (byte)(days >> 16) }).ToArray();
                }
                case Guid:
                    return (value is System.Guid ? (System.Guid)value : new System.Guid(value.ToString())).ToByteArray();
                case BigVarBinary: case BigBinary: case Image:
                    return value is byte[] ? (byte[])value : Encoding.Unicode.GetBytes(SqlValues.ToText(value));
                // Time and datetimeoffset values reach this default and throw, though SQL Server
                // returns both types as results and OUTPUT values.
                default:
                    if (IsUnicode)
                        return Encoding.Unicode.GetBytes(SqlValues.ToText(value));
                    if (IsCharacter)
                        return Latin1.GetBytes(SqlValues.ToText(value));
                    throw new InvalidDataException(string.Format("TDS type 0x{0:X2} is not supported by the stand-in", Code));
            }
        }

        /// <summary>
        /// The T-SQL name of this type, as sp_executesql declarations and INSERT BULK write it.
        /// </summary>
        public override string ToString()
        {
            // Names carry no length or max, and related types share one name: char becomes
            // varchar, nchar becomes nvarchar, smallmoney becomes money, smalldatetime becomes
            // datetime and numeric becomes decimal; time and datetimeoffset fall through to
            // varchar.
            switch (Code)
            {
                case IntN: case Int1: case Int2: case Int4: case Int8:
                    return Length == 1 ? "tinyint" : Length == 2 ? "smallint" : Length == 8 ? "bigint" : "int";
                case BitN: case Bit: return "bit";
                case FloatN: case Float4: case Float8: return Length == 4 ? "real" : "float";
                case MoneyN: case Money: case SmallMoney: return "money";
                case DateTimeN: case DateTime: case SmallDateTime: return "datetime";
                case DecimalN: case NumericN: return string.Format("decimal({0},{1})", Precision, Scale);
                case DateN: return "date";
                case DateTime2N: return "datetime2";
                case Guid: return "uniqueidentifier";
                case Xml: return "xml";
                case BigVarBinary: case BigBinary: case Image: return "varbinary";
                default: return IsUnicode ? "nvarchar" : "varchar";
            }
        }

        /// <summary>
        /// The type a result column gets for the given T-SQL type name.
        /// </summary>
        public static TdsType ForColumn(string sqlType, bool isLong)
        {
            switch (SqlValues.Kind(sqlType))
            {
                case "tinyint": return new TdsType { Code = IntN, Length = 1 };
                case "smallint": return new TdsType { Code = IntN, Length = 2 };
                case "int": return new TdsType { Code = IntN, Length = 4 };
                case "bigint": return new TdsType { Code = IntN, Length = 8 };
                case "bit": return new TdsType { Code = BitN, Length = 1 };
                case "float": return new TdsType { Code = FloatN, Length = 8 };
                case "real": return new TdsType { Code = FloatN, Length = 4 };
                // Every decimal column is reported as decimal(38,4) whatever its declared
                // precision and scale, and every type name without a case here becomes nvarchar.
                case "decimal": return new TdsType { Code = DecimalN, Length = 17, Precision = 38, Scale = 4 };
                case "datetime": return new TdsType { Code = DateTimeN, Length = 8 };
                case "uniqueidentifier": return new TdsType { Code = Guid, Length = 16 };
                case "varbinary": return new TdsType { Code = BigVarBinary, Length = isLong ? 0xFFFF : 8000 };
                default: return new TdsType { Code = NVarChar, Length = isLong ? 0xFFFF : 8000, Collation = DefaultCollation };
            }
        }
    }
}
