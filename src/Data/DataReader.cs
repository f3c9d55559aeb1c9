/*
 * Wraps a SqlDataReader and forwards most reader members to it, adding strict typed getters on
 * top. Get<T> returns a column only when its CLR field type is exactly T, and throws on NULL
 * unless a default is supplied; GetNullable, GetEnum and TryGet build on it. Each instance helper
 * has a static twin that takes a raw SqlDataReader, and the instance forms delegate to those
 * twins. HasField caches the column names of the current result set, and NextResult clears that
 * cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Threading.Tasks;

namespace GarmeTor.Data
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets instances be used by reference across
    /// application-domain boundaries; IEnumerable is satisfied by the wrapped reader's enumerator.
    /// </summary>
    public class DataReader : System.MarshalByRefObject, IDisposable, IEnumerable
    {

        protected SqlDataReader _reader;
        public DataReader(SqlDataReader reader)
        {
            _reader = reader;
        }

        #region IDisposable Members

        public void Dispose()
        {
            // A second Dispose finds the reader already released.
            if (_reader != null)
                _reader.Dispose();
            // After this, members that dereference _reader throw NullReferenceException, while
            // Dispose itself can be called again.
            _reader = null;
        }

        #endregion

        /// <summary>
        /// The actual Recordset Object the DataReader is wrapping.  Should only be used in circumstances
        /// where DataReader does not provide the functionality you need.
        /// </summary>
        public SqlDataReader Reader
        {
            get
            {
                // Returns the same instance this wrapper uses, so reading or closing it directly
                // also moves or ends this wrapper's position.
                return _reader;
            }
        }

        #region IDataReader Members

        
        public int Depth
        {
            get
            {
                return _reader.Depth;
            }
        }

        public int FieldCount
        {
            get { return _reader.FieldCount; }
        }
        public bool HasRows
        {
            get { return _reader.HasRows; }
        }

        public bool IsClosed
        {
            get { return _reader.IsClosed; }
        }

        public int RecordsAffected
        {
            get { return _reader.RecordsAffected; }
        }

        public int VisibleFieldCount
        {
            get { return _reader.VisibleFieldCount; }
        }

        #endregion
        #region IDataReader Members

        public void Close()
        {
            _reader.Close();
        }

        public long GetBytes(int i, long dataIndex, byte[] buffer, int bufferIndex, int length)
        {
            return _reader.GetBytes(i, dataIndex, buffer, bufferIndex, length);
        }

        public long GetChars(int i, long dataIndex, char[] buffer, int bufferIndex, int length)
        {
            return _reader.GetChars(i, dataIndex, buffer, bufferIndex, length);
        }

        public string GetDataTypeName(int i)
        {
            return _reader.GetDataTypeName(i);
        }

        /// <summary>
        /// The instance getters read the wrapped reader's current row, so Read must already have
        /// returned true.
        /// </summary>
        public T Get<T>(int i)
        {
            return Get<T>(_reader, i);
        }

        public T Get<T>(int i, T defaultvalue)
        {
            return Get<T>(_reader, i, defaultvalue);
        }

        public T Get<T>(string field)
        {
            return Get<T>(_reader, field);
        }

        public T Get<T>(string field, T defaultvalue)
        {
            return Get<T>(_reader, field, defaultvalue);
        }

        /// <summary>
        /// The name lookup goes through GetOrdinal, which throws IndexOutOfRangeException for an
        /// unknown column; TryGet suits columns that may be absent.
        /// </summary>
        public static T Get<T>(SqlDataReader reader, string field)
        {
            return Get<T>(reader, reader.GetOrdinal(field));
        }

        public static T Get<T>(SqlDataReader reader, string field, T defaultvalue)
        {
            return Get<T>(reader, reader.GetOrdinal(field), defaultvalue);
        }

        /// <summary>
        /// No conversion is attempted, so the column's field type must equal T exactly. An int
        /// column read as long or as int? throws InvalidCastException, because typeof(int) differs
        /// from both; nullable columns need GetNullable instead. A NULL value throws
        /// SqlNullValueException before the type is checked.
        /// </summary>
        public static T Get<T>(SqlDataReader reader, int i)
        {
            if (!reader.IsDBNull(i))
            {
                if (reader.GetFieldType(i) == typeof(T))
                {
                    return (T)reader.GetValue(i);
                }
                throw new InvalidCastException();
            }
            else
            {
                throw new SqlNullValueException();
            }
        }

        /// <summary>
        /// The default replaces only NULL; a non-NULL value of another type still throws
        /// InvalidCastException.
        /// </summary>
        public static T Get<T>(SqlDataReader reader, int i, T defaultvalue)
        {
            if (!reader.IsDBNull(i))
            {
                if (reader.GetFieldType(i) == typeof(T))
                {
                    return (T)reader.GetValue(i);
                }
                throw new InvalidCastException();
            }
            else
            {
                return defaultvalue;
            }
        }

        public Nullable<T> GetNullable<T>(string field) where T : struct, IComparable
        {
            return GetNullable<T>(_reader, GetOrdinal(field));
        }

        public Nullable<T> GetNullable<T>(int i) where T : struct, IComparable
        {
            return GetNullable<T>(_reader, i);
        }

        public static Nullable<T> GetNullable<T>(SqlDataReader reader, string field) where T : struct, IComparable
        {
            return GetNullable<T>(reader, reader.GetOrdinal(field));
        }
        /// <summary>
        /// Checks for NULL first, so Get&lt;T&gt; is reached only for a present value, where the
        /// exact-type rule still applies: GetNullable&lt;int&gt; on a bigint column throws.
        /// </summary>
        public static Nullable<T> GetNullable<T>(SqlDataReader reader, int i) where T : struct, IComparable
        {
            if(!reader.IsDBNull(i))
            {
                return new Nullable<T>(DataReader.Get<T>(reader, i));
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Marks a particular field as an enum.  By default, it's assumed that the field comes back as an int, but you can
        /// pass in another type.  I did it this way to preserve backwards compatibility.
        /// </summary>
        public TEnum GetEnum<TEnum>(string field, TEnum defaultValue) where TEnum : struct, IConvertible
        {
            // These overloads with one type argument fix the column type to int, so an enum stored
            // in any other column type needs the two-argument form.
            return GetEnum<TEnum, int>(field, defaultValue);
        }
        
        /// <summary>
        /// Marks a particular field as an enum.  By default, it's assumed that the field comes back as an int, but you can
        /// pass in another type.  I did it this way to preserve backwards compatibility.
        /// </summary>
        public Nullable<TEnum> GetNullableEnum<TEnum>(string field) where TEnum : struct, IConvertible
        {
            return GetNullableEnum<TEnum, int>(field);
        }
        
        /// <summary>
        /// Marks a particular field as an enum.  By default, it's assumed that the field comes back as an int, but you can
        /// pass in another type.  I did it this way to preserve backwards compatibility.
        /// </summary>
        public TEnum GetEnum<TEnum>(string field) where TEnum : struct, IConvertible
        {
            return GetEnum<TEnum, int>(field);
        }

        /// <summary>
        /// Marks a particular field as an enum.  This version also takes in a default value to use if the value is NULL.
        /// </summary>
        public TEnum GetEnum<TEnum, TUnderlying>(string field, TEnum defaultValue)
            where TEnum : struct, IConvertible
            where TUnderlying : struct, IComparable
        {
            // The struct, IConvertible constraint also admits non-enum types such as int, so the
            // enum check has to run at call time.
            if (!typeof(TEnum).IsEnum)
            {
                throw new ArgumentException("TEnum must be an enumerated type");
            }
            // Checked by name before delegating, because the delegated overload reads the value
            // with Get and would throw SqlNullValueException on NULL.
            if (IsDBNull(field))
            {
                return defaultValue;
            }
            return GetEnum<TEnum, TUnderlying>(field);
        }

        /// <summary>
        /// Marks a particular field as an enum.  This version returns null as the default value.
        /// </summary>
        public Nullable<TEnum> GetNullableEnum<TEnum, TUnderlying>(string field)
            where TEnum : struct, IConvertible
            where TUnderlying : struct, IComparable
        {
            if (!typeof(TEnum).IsEnum)
            {
                throw new ArgumentException("TEnum must be an enumerated type");
            }
            if (IsDBNull(field))
            {
                return null;
            }
            // The TEnum result converts implicitly to Nullable<TEnum>.
            return GetEnum<TEnum, TUnderlying>(field);
        }

        /// <summary>
        /// Marks a particular field as an enum, and allows you to specify what it comes back as.  The default, No defaultValue
        /// version of this will throw an exception if the value can't be converted.
        /// </summary>
        /// <typeparam name="TEnum">The enumerated type to return as.</typeparam>
        /// <typeparam name="TUnderlying">The type that the value comes back as in the database.</typeparam>
        public TEnum GetEnum<TEnum, TUnderlying>(string field)
            where TEnum : struct, IConvertible
            where TUnderlying : struct, IComparable
        {
            if(!typeof(TEnum).IsEnum)
            {
                throw new ArgumentException("TEnum must be an enumerated type");
            }
            
            // TUnderlying must equal the column's CLR type for Get to succeed, and Enum.IsDefined
            // also rejects a value whose type differs from the enum's underlying type, so both
            // must agree. NULL throws here instead of producing a default.
            TUnderlying val = Get<TUnderlying>(_reader, field);
            Type enumType = typeof(TEnum);
            // Only named members pass: for an enum defining 1 and 2, a stored 3 throws, as does
            // any flags combination that has no member of its own.
            if (!Enum.IsDefined(enumType, val))
            {
                throw new Exception(string.Format("Value '{0}' is not defined in enumerated type {1}", val, enumType.Name));
            }
            return (TEnum)Enum.ToObject(enumType, val);
        }

        public object GetValue(int i)
        {
            return GetValue(_reader, i);
        }

        public object GetValue(int i, object defaultvalue)
        {
            return GetValue(_reader, i, defaultvalue);
        }

        public object GetValue(string field)
        {
            return GetValue(_reader, field);
        }

        public object GetValue(string field, object defaultvalue)
        {
            return GetValue(_reader, field, defaultvalue);
        }

        public static object GetValue(SqlDataReader reader, string field)
        {
            return GetValue(reader, reader.GetOrdinal(field));
        }

        public static object GetValue(SqlDataReader reader, string field, object defaultvalue)
        {
            return GetValue(reader, reader.GetOrdinal(field), defaultvalue);
        }

        /// <summary>
        /// Without a default, a NULL column comes back as DBNull.Value rather than null.
        /// </summary>
        public static object GetValue(SqlDataReader reader, int i)
        {
            return reader.GetValue(i);
        }

        /// <summary>
        /// Substitutes the default for NULL only; other values are returned boxed as read.
        /// </summary>
        public static object GetValue(SqlDataReader reader, int i, object defaultvalue)
        {
            if (!reader.IsDBNull(i))
            {
                return reader.GetValue(i);
            }
            else
            {
                return defaultvalue;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return _reader.GetEnumerator();
        }

        public Type GetFieldType(int i)
        {
            return _reader.GetFieldType(i);
        }

        public string GetName(int i)
        {
            return _reader.GetName(i);
        }

        public int GetOrdinal(string name)
        {
            return _reader.GetOrdinal(name);
        }

        public Type GetProviderSpecificFieldType(int i)
        {
            return _reader.GetProviderSpecificFieldType(i);
        }

        public object GetProviderSpecificValue(int i)
        {
            return _reader.GetProviderSpecificValue(i);
        }

        public int GetProviderSpecificValues(object[] values)
        {
            return _reader.GetProviderSpecificValues(values);
        }

        public DataTable GetSchemaTable()
        {
            return _reader.GetSchemaTable();
        }

        public int GetValues(object[] values)
        {
            return _reader.GetValues(values);
        }

        public bool IsDBNull(int i)
        {
            return _reader.IsDBNull(i);
        }

        public bool IsDBNull(string field)
        {
            return _reader.IsDBNull(_reader.GetOrdinal(field));
        }

        public bool NextResult()
        {
            // Each result set can have different columns, so the HasField cache is cleared here
            // and rebuilt on the next HasField call.
            FieldsSet = null;
            return _reader.NextResult();
        }

        public bool Read()
        {
            return _reader.Read();
        }

        /// <summary>
        /// Awaits the wrapped reader's ReadAsync and returns whether another row was loaded.
        /// </summary>
        public async Task<bool> ReadAsync()
        {
            return await _reader.ReadAsync();
        }

        /// <summary>
        /// Built lazily from the current result set's column names, storing a repeated name once.
        /// Lookups use the dictionary's default case-sensitive comparison, so HasField("id") is
        /// false for a column named ID even though GetOrdinal("id") would find it.
        /// </summary>
        private Dictionary<string, object> FieldsSet = null;
        public bool HasField(string field)
        {
            if (FieldsSet == null)
            {
                int fieldCount = _reader.FieldCount;
                FieldsSet = new Dictionary<string, object>(fieldCount);
                for (int i = 0; i < fieldCount; i++)
                {
                    string fieldName = _reader.GetName(i);
                    if (!FieldsSet.ContainsKey(fieldName))
                    {
                        FieldsSet.Add(fieldName, true);
                    }
                }
            }

            return FieldsSet.ContainsKey(field);
        }

        /// <summary>
        /// Scans the column names on every call without caching, using the same case-sensitive
        /// comparison as the instance version.
        /// </summary>
        public static bool HasField(SqlDataReader reader, string field)
        {
            var fieldCount = reader.FieldCount;
            for (int i = 0; i < fieldCount; i++)
            {
                if (reader.GetName(i) == field) { return true; }
            }
            return false;
        }

        public bool SafeToGet(string name)
        {
            // HasField is tested first, so IsDBNull, whose GetOrdinal lookup throws for an absent
            // column, runs only for columns that exist.
            if (HasField(name) && !IsDBNull(name))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public static bool SafeToGet(SqlDataReader reader, string name)
        {
            if (HasField(reader, name) && !reader.IsDBNull(reader.GetOrdinal(name)))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool TryGet<T>(string name, out T outputvalue)
        {
            return TryGet<T>(name, out outputvalue, default(T));
        }

        /// <summary>
        /// Returns false and leaves outputvalue at the default when the name is null, the column is
        /// absent or its value is NULL. It returns true only after a successful read; a type
        /// mismatch in Get&lt;T&gt; is not caught and propagates as InvalidCastException.
        /// </summary>
        public bool TryGet<T>(string name, out T outputvalue, T defaultvalue)
        {
            outputvalue = defaultvalue;
            if (name == null)
            {
                return false;
            }

            if (SafeToGet(name))
            {
                outputvalue = Get<T>(name);
                return true;
            }

            return false;
        }

        public static bool TryGet<T>(SqlDataReader reader, string name, out T outputvalue)
        {
            return TryGet<T>(reader, name, out outputvalue, default(T));
        }

        /// <summary>
        /// Same contract as the instance TryGet, but the presence check rescans the columns on each
        /// call.
        /// </summary>
        public static bool TryGet<T>(SqlDataReader reader, string name, out T outputvalue, T defaultvalue)
        {
            outputvalue = defaultvalue;
            if (name == null)
            {
                return false;
            }

            if (SafeToGet(reader, name))
            {
                outputvalue = Get<T>(reader, name);
                return true;
            }

            return false;
        }

        #endregion
    }
}
