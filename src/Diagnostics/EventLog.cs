/*
 * Writes entries to the Windows event log under one source name held by each instance. Every
 * instance method passes through Event to the static CreateEvent, which calls
 * System.Diagnostics.EventLog.WriteEntry and discards any exception it throws, so a failed write
 * never reaches the caller. The params overloads first build the message with String.Format, which
 * runs outside that try block.
 */
using System;
using System.Diagnostics;

namespace GarmeTor.Diagnostics
{
    public class EventLog
    {
        private string sourceName;

        /// <summary>
        /// Every later write uses this source, so null is rejected here; an empty string is not
        /// checked.
        /// </summary>
        public EventLog(string _source)
        {
            if (_source == null)
                throw new ArgumentNullException("source");

            sourceName = _source;
        }

        public static void CreateEvent(string source, EventLogEntryType type, string logString)
        {
            // A write can fail for reasons outside the caller's control, and the caller is never
            // told.
            try
            {
                System.Diagnostics.EventLog.WriteEntry(source, logString, type);
            }
            catch (Exception)
            {
                //I don't think we really want to tell the user collectly of an event log event fails...maybe not?
            }
        }

        public static void CreateEvent(string source, EventLogEntryType type, string logString, params object[] parameters)
        {
            // Formatting happens before the guarded write, so a bad format, such as "{0} {1}" with
            // one parameter, throws a FormatException to the caller.
            CreateEvent(source, type, String.Format(logString, parameters));
        }

        public void Event(EventLogEntryType type, string logString)
        {
            CreateEvent(sourceName, type, logString);
        }

        public void Event(EventLogEntryType type, string logString, params object[] parameters)
        {
            Event(type, String.Format(logString, parameters));
        }

        public void ErrorEvent(string logString)
        {
            Event(EventLogEntryType.Error, logString);
        }

        public void WarningEvent(string logString)
        {
            Event(EventLogEntryType.Warning, logString);
        }

        public void InformationEvent(string logString)
        {
            Event(EventLogEntryType.Information, logString);
        }

        /// <summary>
        /// SuccessEvent and FailureEvent use the audit entry types rather than Information and
        /// Error.
        /// </summary>
        public void SuccessEvent(string logString)
        {
            Event(EventLogEntryType.SuccessAudit, logString);
        }

        public void FailureEvent(string logString)
        {
            Event(EventLogEntryType.FailureAudit, logString);
        }

        public void ErrorEvent(string logString, params object[] parameters)
        {
            Event(EventLogEntryType.Error, logString, parameters);
        }

        public void WarningEvent(string logString, params object[] parameters)
        {
            Event(EventLogEntryType.Warning, logString, parameters);
        }

        public void InformationEvent(string logString, params object[] parameters)
        {
            Event(EventLogEntryType.Information, logString, parameters);
        }

        public void SuccessEvent(string logString, params object[] parameters)
        {
            Event(EventLogEntryType.SuccessAudit, logString, parameters);
        }

        public void FailureEvent(string logString, params object[] parameters)
        {
            Event(EventLogEntryType.FailureAudit, logString, parameters);
        }
    }
}
