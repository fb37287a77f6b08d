using System;
using System.Diagnostics.Tracing;
using DrameMex.Answer.Logging.Client.Data;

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
        /// Why the last event could not be stored in the log database; null once one is stored.
        /// LogEventSubmitter reports it as DatabaseWriteFailed.
        /// </summary>
        public Exception DatabaseWriteException { get; private set; }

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

            try
            {
                using (var context = new LoggingContext(ConnectionStringCreator.CreateConnectionStringFromDatabasePath(LogFilePath)))
                {
                    context.InsertLogEvent(logEvent);
                }

                DatabaseWriteException = null;
            }
            catch (Exception ex)
            {
                // The program logs from everywhere, so a database that can't be written must not
                // break the caller: the failure is kept for the submitter to report.
                DatabaseWriteException = ex;
            }

            return logEvent;
        }
    }
}
