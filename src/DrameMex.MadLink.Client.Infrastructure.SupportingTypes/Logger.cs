using System;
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

            CollectEventInfoCallback?.Invoke(logEvent);
            if (exception != null)
            {
                CollectExceptionCallback?.Invoke(eventText, exception, eventLevel);
            }
        }

        private static string GetDefaultLogFilePath()
        {
            var metadata = AssemblyMetadata.EntryAssemblyMetadata;
            return Path.Combine(metadata.CompanyCommonApplicationDataPath, metadata.Product, "Log.sqlite");
        }
    }
}
