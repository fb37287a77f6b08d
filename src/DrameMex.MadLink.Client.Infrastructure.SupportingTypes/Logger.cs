using System;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using DrameMex.Answer.Logging;
using Torridex.CustomConfiguration;

namespace DrameMex.MadLink.Client.Infrastructure.SupportingTypes
{
    /// <summary>
    /// The program's log. Each kept event goes to the log database, to the event log when a log
    /// name and source are given, and to the callbacks.
    /// </summary>
    public class Logger : LogWriter
    {
        private readonly string _eventLogName;
        private readonly string _eventSource;

        public Logger()
            : base(GetDefaultLogFilePath())
        {
        }

        /// <summary>
        /// A logger on another log database; the tests give each one its own.
        /// </summary>
        internal Logger(string logFilePath)
            : base(logFilePath)
        {
        }

        public Logger(string logName, string source)
            : this()
        {
            _eventLogName = logName;
            _eventSource = source;
        }

        public Action<LogEvent> CollectEventInfoCallback { get; set; }

        public Action<string, Exception, EventLevel> CollectExceptionCallback { get; set; }

        public Guid? MachineId { get; set; }

        public void WriteEvent(string eventText)
        {
            WriteEvent(eventText, null, EventLevel.Informational);
        }

        public void WriteEvent(string eventText, EventLevel eventLevel)
        {
            WriteEvent(eventText, null, eventLevel);
        }

        public void WriteEvent(string eventText, Exception exception)
        {
            WriteEvent(eventText, exception, EventLevel.Error);
        }

        public void WriteEvent(string eventText, Exception exception, EventLevel eventLevel)
        {
            var logEvent = WriteLogEvent(eventText, exception, eventLevel, MachineId);
            if (logEvent == null)
            {
                return;
            }

            if (_eventSource != null)
            {
                WriteEventLogEntry(logEvent);
            }

            CollectEventInfoCallback?.Invoke(logEvent);
            if (exception != null)
            {
                CollectExceptionCallback?.Invoke(eventText, exception, eventLevel);
            }
        }

        private void WriteEventLogEntry(LogEvent logEvent)
        {
            var entryType = logEvent.EventLevel switch
            {
                EventLevel.Critical or EventLevel.Error => EventLogEntryType.Error,
                EventLevel.Warning => EventLogEntryType.Warning,
                _ => EventLogEntryType.Information
            };
            var message = logEvent.StackTrace == null
                ? logEvent.EventText
                : $"{logEvent.EventText}{Environment.NewLine}{Environment.NewLine}{logEvent.StackTrace}";
            try
            {
                using var eventLog = new EventLog(_eventLogName) { Source = _eventSource };
                eventLog.WriteEntry(message, entryType);
            }
            catch (Exception)
            {
                // The event is in the log database already; a missing source or a full event log
                // must not break the caller.
            }
        }

        private static string GetDefaultLogFilePath()
        {
            var metadata = AssemblyMetadata.EntryAssemblyMetadata;
            return Path.Combine(metadata.CompanyCommonApplicationDataPath, metadata.Product, "Log.sqlite");
        }
    }
}
