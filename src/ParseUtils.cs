using System;
using System.Reflection;

namespace GarmeTor
{
	/// <summary>
	/// A collection of several functions for parsing logic.
	/// </summary>
	public static class ParseUtils
	{
		/// <summary>
		/// Parses a string into a Guid.  If the parse cannot be completed, it is the same as passing in Guid.Empty.
		/// </summary>
		public static bool GuidTryParse(string s, out Guid result)
		{
			// Uses a try/catch around the Guid constructor; any format error, or null, gives
			// Guid.Empty and false.
			try
			{
				result = new Guid(s);
				return true;
			}
			catch (Exception)
			{
				result = Guid.Empty;
				return false;
			}
		}

        // A convenient method for parsing strings into enums.
        public static bool TryParseEnum<T>(string value, out T ans)
            where T : struct, IConvertible
        {
            // IsDefined accepts only exact, case-sensitive member names or numeric strings that
            // match a defined value; combined flag strings such as "A, B" are rejected.
            bool parsed = (value != null && Enum.IsDefined(typeof(T), value));
            ans = parsed ? (T)Enum.Parse(typeof(T), value) : default(T);
            return parsed;
        }
                                

        /// <summary>
        /// Forcefully convert a value to an enum.  If this value is NOT defined in the enumeration, this will throw an OverflowException.
        /// </summary>
        /// <typeparam name="T">The enumeration to output to.  Will throw an ArgumentException if this is not an enum.</typeparam>
        /// <param name="value">The value to convert to an enumeration type.  Can either be an actual enum, the numeric value represented
        /// as an int, or the string representation of the enum value.</param>
        /// <returns></returns>
        public static T ParseEnum<T>(object value) where T : struct
        {
            object ans;
            ParseEnum<T>(value, true, out ans);
            return (T)ans;
        }

        /// <summary>
        /// Forcefully convert a value to an enum.  If this value is NOT defined in the enumeration, return the DEFAULT value as specified.
        /// </summary>
        /// <typeparam name="T">The enumeration to output to.  Will throw an ArgumentException if this is not an enum.</typeparam>
        /// <param name="value">The value to convert to an enumeration type.  Can either be an actual enum, the numeric value represented
        /// as an int, or the string representation of the enum value.</param>
        /// <returns></returns>
        public static T ParseEnum<T>(object value, T defaultValue) where T : struct
        {
            object ans;
            bool bSuccess = ParseEnum<T>(value, false, out ans);
            if (!bSuccess) {
                return defaultValue;
            }

            return (T)ans;
        }

        /// <summary>
        /// Shared worker for both public overloads; the flag decides whether an undefined value
        /// throws or returns false.
        /// </summary>
        private static bool ParseEnum<T>(object value, bool exceptionIfUndefined, out object ans) where T : struct
        {
            Type t = typeof(T);
            if (t.IsEnum) {
                if (value is string) {
                    // Parsing is case-sensitive. A string that names no member throws
                    // ArgumentException only when exceptionIfUndefined is set; otherwise it
                    // counts as undefined.
                    try {
                        ans = Enum.Parse(t, (string)value, false);
                    }
                    catch (ArgumentException) when (!exceptionIfUndefined) {
                        ans = null;
                        return false;
                    }
                }
                else {
                    // A number is converted even if no member has that value; for example 7 with
                    // members 0 and 1 gives an enum holding 7, which the IsDefined check below
                    // rejects.
                    ans = Enum.ToObject(t, value);
                }

                if (Enum.IsDefined(t, ans)) {
                    return true;
                }
                else if (exceptionIfUndefined) {
                    throw new OverflowException("ParseEnum<" + t.Name + ">() cannot interpret value '" + value.ToString() + "' because it is not present in this enumeration.");
                }
                else {
                    return false;
                }
            }
            
            // Reached only when T is not an enum, whatever value was passed.
            throw new ArgumentException("ParseEnum<" + t.Name + ">() is invalid because '" + t.Name + "' is not an enum type.", "T");
        }
	}
}
