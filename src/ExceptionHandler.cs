/*
 * Process-wide static log writer. InitLogFile must run first: it creates a LogFile beside the
 * given type's assembly, named after the assembly plus an optional "_suffix", and trims it when it
 * exceeds the size limit (3 KB by default). Writes lock on the LogFile, and the level overload
 * filters by LogLevel; LogAndTruncate also rechecks the file size every 1000 calls.
 */
using System;
using System.Reflection;
using System.IO;

namespace GarmeTor
{
	public static class ExceptionHandler
	{
		internal static LogFile _logFile;
		internal static int truncateIfLargerThanSize = 3 * 1024;
		internal static LogLevel _logLevel;
		internal static long logsSinceTruncationCheck = 0;

		public static LogLevel LogLevel { get { return _logLevel; } set { _logLevel = value; } }

		public static void InitLogFile(Type type, string suffix = null)
		{
			if (suffix == null) suffix = "";
			if (!string.IsNullOrEmpty(suffix)) suffix = "_" + suffix;
			_logFile = new LogFile(Path.Combine(Path.GetDirectoryName(Assembly.GetAssembly(type).Location), string.Format("{0}{1}.log", Assembly.GetAssembly(type).GetName().Name, suffix)));
			try
			{
				_logFile.TruncateIfLargerThan(truncateIfLargerThanSize);
			}
			catch (Exception e)
			{
				// The failure is logged to the file that could not be truncated.
				Log("Failed to truncate log file\r\n{0}", e);
			}
		}
		public static void InitLogFile(Type type, int truncateIfLargerThanSize, string suffix = null)
		{
			ExceptionHandler.truncateIfLargerThanSize = truncateIfLargerThanSize;
			InitLogFile(type, suffix);
		}
		public static void Log(LogLevel logLevel, string msg, params object[] args)
		{
			// A message is written when its level is at or below the configured level.
			if (logLevel <= _logLevel)
				Log(msg, args);
		}
		public static void Log(string msg, params object[] args)
		{
			try
			{
				lock (_logFile) _logFile.LogLine(msg, args);
			}
			catch (Exception) { }
		}
		public static void LogAndTruncate(LogLevel logLevel, string msg, params object[] args)
		{
			Log(logLevel, msg, args);
			lock (_logFile)
			{
				// The counter is shared by all callers under the lock, so the size check runs once
				// per 1000 calls rather than on every write.
				if (++logsSinceTruncationCheck >= 1000)
				{
					_logFile.TruncateIfLargerThan(truncateIfLargerThanSize);
					logsSinceTruncationCheck = 0;
				}
			}
		}
	}
}
