/*
 * Appends text to one log file, optionally prefixing each entry with a local timestamp and, if
 * enabled, process and thread ids. Write and WriteLine first shrink the file when a size cap is
 * set. They then open the file, append and close it on each call, under a lock on the instance.
 * Log and LogLine build the prefix and format any arguments before passing the text to them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace GarmeTor
{
	public class LogFile
	{
		protected string _logFileName;
		protected bool _includeProcessThreadId;
		/// <summary>
		/// A value of -1 means no cap. Any other value is a limit in whole KB, checked before every
		/// write.
		/// </summary>
		protected int _maxFileInKBs;

		public LogFile( string logFileName )
		{
			_logFileName = logFileName;
			_includeProcessThreadId = false;
			_maxFileInKBs = -1;
		}

		public LogFile( string logFileName, int maxFileInKBs )
		{
			_logFileName = logFileName;
			_includeProcessThreadId = false;
			_maxFileInKBs = maxFileInKBs;
		}

		public LogFile( string logFileName, bool includeProcessThreadId )
		{
			_logFileName = logFileName;
			_includeProcessThreadId = includeProcessThreadId;
			_maxFileInKBs = -1;
		}

		public LogFile( string logFileName, bool includeProcessThreadId, int maxFileInKBs )
		{
			_logFileName = logFileName;
			_includeProcessThreadId = includeProcessThreadId;
			_maxFileInKBs = maxFileInKBs;
		}
		protected virtual string CalculateLogEntryPrefix()
		{
			DateTime now = DateTime.Now;
			if ( _includeProcessThreadId )
			{
				// Ids are written as lowercase hex padded to at least four digits; a pid of 300
				// becomes 0x012c.
				return string.Format( "[{0:yyyy-MM-dd HH:mm:ss.fffffff} (pid=0x{1:x4},tid=0x{2:x4})] ", now, Process.GetCurrentProcess().Id, Thread.CurrentThread.ManagedThreadId );
			}
			else
			{
				return string.Format( "[{0:yyyy-MM-dd HH:mm:ss.fffffff}] ", now );
			}
		}

		public void Write( string text )
		{
			if ( _maxFileInKBs != -1 )
			{
				// enforce the max file size.
				TruncateIfLargerThan( _maxFileInKBs );
			}
			lock ( this )
			{
				// Appending creates the file if it is absent, and opening it per call leaves
				// nothing open between writes.
				using ( StreamWriter logfile = new StreamWriter( _logFileName, true ) )
				{
					logfile.Write( text );
				}
			}
		}

		public void Log( string logText )
		{
			Write( CalculateLogEntryPrefix() + logText );
		}

		public void Log( string logText, params object[] parameters )
		{
			Log( string.Format( logText, parameters ) );
		}

		public void WriteLine( string text )
		{
			if ( _maxFileInKBs != -1 )
			{
				// enforce the max file size.
				TruncateIfLargerThan( _maxFileInKBs );
			}
			lock ( this )
			{
				using ( StreamWriter logfile = new StreamWriter( _logFileName, true ) )
				{
					logfile.WriteLine( text );
				}
			}
		}

		public void LogLine( string logText )
		{
			WriteLine( CalculateLogEntryPrefix() + logText );
		}

		public void LogLine( string logText, params object[] parameters )
		{
			LogLine( string.Format( logText, parameters ) );
		}

		/// <summary>
		/// squeeze the file to a smaller size. This function keeps the last part of the file and discards the beginning part.
		/// </summary>
		/// <param name="maxSizeInKB">new size of the file in KB</param>
		public void TruncateIfLargerThan( int maxSizeInKB )
		{
			if ( !File.Exists( _logFileName ) )
				return;
			FileInfo fileInfo = new FileInfo( _logFileName );
			// Integer division floors the size, so a 10,750-byte file counts as 10 KB and is left
			// alone under a cap of 10.
			if ( ( fileInfo.Length / 1024 ) > maxSizeInKB )
			{
				lock ( this )
				{
					FileStream sourceFile = new FileStream( _logFileName, FileMode.Open, FileAccess.Read );
					// Only half the cap is kept, leaving room to grow before the next truncation;
					// a cap of 10 keeps the last 5120 bytes, which may begin mid-line.
					int requiredSize = maxSizeInKB * 1024 / 2;		// store half of the new file size.
					byte[] lastPartOfFile = new byte[requiredSize];
					using ( sourceFile )
					{
						sourceFile.Seek( -requiredSize, SeekOrigin.End );
						sourceFile.Read( lastPartOfFile, 0, requiredSize );
					}
					sourceFile.Close();
					// Truncate empties the file before the saved tail is written back.
					FileStream destFile = new FileStream( _logFileName, FileMode.Truncate, FileAccess.Write );
					using ( destFile )
					{
						destFile.Write( lastPartOfFile, 0, requiredSize );
					}
					destFile.Close();
				}
			}
		}
	}
}
