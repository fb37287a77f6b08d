/*
 * Keeps one SQLite connection to the local log database open for the life of the instance. The
 * constructor creates the folder and both tables, so a new file is usable at once. InsertLogEvent
 * stores events with a null SubmissionHistoryId. SelectUnsubmittedLogEvents reads those events
 * back by ascending Id, and AddSubmission records a history row and points the batch's events at
 * it in one transaction. Every write goes through Execute, and callers dispose the context to
 * close the connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics.Tracing;
using System.IO;
using DrameMex.Answer.Logging.Client.Submission;

namespace DrameMex.Answer.Logging.Client.Data
{
    /// <summary>
    /// The local log database: the logged events, each unsent until a submission references it,
    /// and the history of submissions. The folder, file and tables are created when missing.
    /// </summary>
    public class LoggingContext : IDisposable
    {
        /// <summary>
        /// Both statements run as one command, and IF NOT EXISTS lets it run on every open. A
        /// LogEvent row with a null SubmissionHistoryId is unsent.
        /// </summary>
        private const string CreateTablesSql =
            "CREATE TABLE IF NOT EXISTS SubmissionHistory (Id INTEGER PRIMARY KEY AUTOINCREMENT, SubmissionDateUtc DATETIME NOT NULL, " +
            "EarliestSubmittedEventDateUtc DATETIME NOT NULL, LatestSubmittedEventDateUtc DATETIME NOT NULL, SubmittedEventCount INTEGER NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS LogEvent (Id INTEGER PRIMARY KEY AUTOINCREMENT, EventDateUtc DATETIME NOT NULL, EventLevel INTEGER NOT NULL, " +
            "EventText TEXT, StackTrace TEXT, MachineId GUID, SubmissionHistoryId INTEGER REFERENCES SubmissionHistory (Id));";

        private readonly SQLiteConnection _connection;

        public LoggingContext(string connectionString)
        {
            // The path is read back from the connection string so that its folder can be created
            // before SQLite opens the file.
            var databasePath = new SQLiteConnectionStringBuilder(connectionString).DataSource;
            // GetFullPath resolves a bare file name against the current folder, so
            // GetDirectoryName has a folder to return; CreateDirectory does nothing when the
            // folder exists.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath)));
            _connection = new SQLiteConnection(connectionString);
            _connection.Open();
            Execute(CreateTablesSql);
        }

        public IEnumerable<SubmissionHistory> SubmissionHistory
        {
            get
            {
                var list = new List<SubmissionHistory>();
                // There is no ORDER BY, so rows come in whatever order SQLite returns them.
                using var command = new SQLiteCommand("SELECT SubmissionDateUtc, EarliestSubmittedEventDateUtc, LatestSubmittedEventDateUtc, SubmittedEventCount FROM SubmissionHistory", _connection);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    list.Add(new SubmissionHistory
                    {
                        SubmissionDateUtc = reader.GetDateTime(0),
                        EarliestSubmittedEventDateUtc = reader.GetDateTime(1),
                        LatestSubmittedEventDateUtc = reader.GetDateTime(2),
                        SubmittedEventCount = reader.GetInt32(3)
                    });
                }

                // All rows are read before the reader is disposed, so the caller can enumerate the
                // result after the query ends.
                return list;
            }
        }

        /// <summary>
        /// Records a submission of the given events, the oldest unsent ones, and marks them sent.
        /// </summary>
        public void AddSubmission(List<LogEvent> logEvents)
        {
            // Disposing without Commit rolls back, so a failed UPDATE also drops the history row
            // and the events stay unsent. The list must hold at least one event, because its first
            // and last elements are read.
            using var transaction = _connection.BeginTransaction();
            Execute("INSERT INTO SubmissionHistory (SubmissionDateUtc, EarliestSubmittedEventDateUtc, LatestSubmittedEventDateUtc, SubmittedEventCount) VALUES (@submissionDate, @earliest, @latest, @count)",
                ("@submissionDate", DateTime.UtcNow),
                ("@earliest", logEvents[0].EventDateUtc),
                ("@latest", logEvents[logEvents.Count - 1].EventDateUtc),
                ("@count", logEvents.Count));
            // Ids only grow, so the unsent events up to the batch's last id are the batch.
            Execute("UPDATE LogEvent SET SubmissionHistoryId = @historyId WHERE SubmissionHistoryId IS NULL AND Id <= @lastId",
                ("@historyId", _connection.LastInsertRowId),
                ("@lastId", logEvents[logEvents.Count - 1].Id));
            transaction.Commit();
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        public void InsertLogEvent(LogEvent logEvent)
        {
            Execute("INSERT INTO LogEvent (EventDateUtc, EventLevel, EventText, StackTrace, MachineId) VALUES (@date, @level, @text, @stackTrace, @machineId)",
                ("@date", logEvent.EventDateUtc),
                ("@level", (int)logEvent.EventLevel),
                ("@text", logEvent.EventText),
                ("@stackTrace", logEvent.StackTrace),
                ("@machineId", logEvent.MachineId));
            // The row id is copied back so that the caller's event carries the Id that
            // AddSubmission later compares against.
            logEvent.Id = _connection.LastInsertRowId;
        }

        /// <summary>
        /// The oldest unsent events, at most maxCount of them, oldest first.
        /// </summary>
        public List<LogEvent> SelectUnsubmittedLogEvents(int maxCount)
        {
            var list = new List<LogEvent>();
            // Ids grow with each insert, so ORDER BY Id gives insertion order. For example, with
            // 250 unsent rows and a maxCount of 100, the rows with the 100 lowest ids come back.
            using var command = new SQLiteCommand("SELECT Id, EventDateUtc, EventLevel, EventText, StackTrace, MachineId FROM LogEvent WHERE SubmissionHistoryId IS NULL ORDER BY Id LIMIT @maxCount", _connection);
            command.Parameters.AddWithValue("@maxCount", maxCount);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new LogEvent
                {
                    Id = reader.GetInt64(0),
                    EventDateUtc = reader.GetDateTime(1),
                    EventLevel = (EventLevel)reader.GetInt32(2),
                    EventText = reader.IsDBNull(3) ? null : reader.GetString(3),
                    StackTrace = reader.IsDBNull(4) ? null : reader.GetString(4),
                    MachineId = reader.IsDBNull(5) ? null : reader.GetGuid(5)
                });
            }

            return list;
        }

        private void Execute(string sql, params (string Name, object Value)[] parameters)
        {
            using var command = new SQLiteCommand(sql, _connection);
            foreach (var parameter in parameters)
            {
                // A null value becomes DBNull, so a missing text, stack trace or machine id is
                // stored as SQL NULL.
                command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
            }

            command.ExecuteNonQuery();
        }
    }
}
