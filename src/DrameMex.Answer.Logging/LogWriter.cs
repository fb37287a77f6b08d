using System;
using System.Diagnostics.Tracing;

namespace DrameMex.Answer.Logging
{
    /// <summary>
    /// Keeps logged events in a local SQLite database for submission. The last writer created is
    /// the Default one.
    /// </summary>
    public class LogWriter : ILogWriter
    {
        public LogWriter(string logFilePath)
        {
            LogFilePath = logFilePath;
            Default = this;
        }

        public static LogWriter Default { get; private set; }

        /// <summary>
        /// Events less severe than this level are not kept.
        /// </summary>
        public EventLevel EventLevel { get; set; } = EventLevel.Informational;

        public bool IsEnabled { get; set; } = true;

        public string LogFilePath { get; }

        /// <summary>
        /// Makes the event and keeps it; null when the event is not kept.
        /// </summary>
        protected LogEvent WriteLogEvent(string eventText, Exception exception, EventLevel eventLevel, Guid? machineId)
        {
            if (!IsEnabled || eventLevel > EventLevel)
            {
                return null;
            }

            var logEvent = new LogEvent
            {
                EventDateUtc = DateTime.UtcNow,
                EventLevel = eventLevel,
                EventText = eventText,
                MachineId = machineId,
                StackTrace = exception?.ToString()
            };
            return logEvent;
        }
    }
}
