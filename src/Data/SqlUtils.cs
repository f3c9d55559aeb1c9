using System;
using System.Data;
using System.Data.SqlClient;

namespace GarmeTor.Data
{
	public static class SqlUtils
	{
		/// <summary>
		/// Wraps the sql in a TRY/CATCH block that raises the caught error again, with its
		/// message, severity and state.
		/// </summary>
		public static string WrapInTryCatch(string sql)
		{
			return "BEGIN TRY\r\n" +
				sql + "\r\n" +
				"END TRY\r\n" +
				"BEGIN CATCH\r\n" +
				"DECLARE @ErrorMessage NVARCHAR(4000), @ErrorSeverity INT, @ErrorState INT\r\n" +
				"SELECT @ErrorMessage = ERROR_MESSAGE(), @ErrorSeverity = ERROR_SEVERITY(), @ErrorState = ERROR_STATE()\r\n" +
				"RAISERROR(@ErrorMessage, @ErrorSeverity, @ErrorState)\r\n" +
				"END CATCH\r\n";
		}

		/// <summary>
		/// The length of a parameter value as SqlParameter.Size counts it: characters of a string
		/// or char array, bytes of a byte array, and 0 for anything else.
		/// </summary>
		public static int SqlParamValueLength(object value)
		{
			if (value is string)
				return ((string)value).Length;
			if (value is char[])
				return ((char[])value).Length;
			if (value is byte[])
				return ((byte[])value).Length;
			return 0;
		}

		/// <summary>
		/// A parameter holding the date, or DBNull when there is none.
		/// </summary>
		public static SqlParameter GetNullableSqlParameter(string name, DateTime? value)
		{
			return new SqlParameter(name, SqlDbType.DateTime) { Value = value.HasValue ? (object)value.Value : DBNull.Value };
		}
	}
}
