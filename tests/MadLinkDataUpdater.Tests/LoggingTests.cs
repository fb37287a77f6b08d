using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using DrameMex.Answer.Logging;
using DrameMex.Answer.Logging.Client.Data;
using DrameMex.Answer.Logging.Client.Submission;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;
using MadLinkDataUpdater.Properties;
using Xunit;

namespace MadLinkDataUpdater.Tests
{
    public class LoggingTests
    {
        public LoggingTests()
        {
            Assert.NotNull(TestEnvironment.DataPath);
        }

        /// <summary>
        /// A new GUID folder for each call keeps this logger's database apart from every other one.
        /// </summary>
        private static Logger CreateLogger() => new Logger(Path.Combine(TestEnvironment.DataPath, Guid.NewGuid().ToString("N"), "Log.sqlite"));

        private static List<LogEvent> SelectUnsent(ILogWriter logWriter)
        {
            using var context = new LoggingContext(ConnectionStringCreator.CreateConnectionStringFromDatabasePath(logWriter.LogFilePath));
            // Reads at most 1000 unsent events, more than any test here writes.
            return context.SelectUnsubmittedLogEvents(1000);
        }

        private static LoggingContext OpenAsSubmissionHistoryFormDoes(ILogWriter logWriter) =>
            new LoggingContext(ConnectionStringCreator.CreateConnectionStringFromDatabasePath(logWriter.LogFilePath));

        [Fact]
        public void MainForm_ListsLoggedEventsNewestFirst_CappedBySetting()
        {
            var maxCount = Settings.Default.EventLogInfoListMaxCount;
            // The cap is 20 while 26 events get written, so six have to be left out of the list.
            Settings.Default.EventLogInfoListMaxCount = 20;
            try
            {
                var logger = new Logger();
                using var form = new MainForm(logger);
                for (var i = 0; i < 25; i++)
                {
                    logger.WriteEvent($"Event {i}");
                }

                form.Show();
                // Logged after the form is shown, so the list must take in new events while it is
                // open.
                logger.WriteEvent("Shown", EventLevel.Warning);
                var grid = form.Controls.OfType<DataGridView>().Single();
                var texts = grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["EventText"].FormattedValue).ToList();
                Assert.Equal(20, texts.Count);
                // Newest first: "Shown", then Event 24 down to Event 6 make up the 20 rows.
                Assert.Equal(new[] { "Shown", "Event 24", "Event 23" }, texts.Take(3));
                // Event 5 is the newest event that falls past the cap.
                Assert.DoesNotContain("Event 5", texts);
                Assert.Equal("20 events", form.Controls.OfType<StatusStrip>().Single().Items[0].Text);
                // The cap limits only the list; every event is still stored unsent.
                Assert.Contains(SelectUnsent(logger), e => e.EventText == "Event 0");
            }
            finally
            {
                Settings.Default.EventLogInfoListMaxCount = maxCount;
            }
        }

        [Fact]
        public void Logger_KeepsOnlyEventsAtTheConfiguredLevel_AndWritesTheEventLog()
        {
            // A unique source name keeps the entries read back to this run.
            var source = "LoggingTests" + Guid.NewGuid().ToString("N");
            EventLog.CreateEventSource(source, "Application");
            var logger = new Logger("Application", source) { MachineId = Guid.NewGuid() };
            var kept = new List<string>();
            logger.CollectEventInfoCallback = e => kept.Add(e.EventText);
            // Events below Warning must be dropped.
            logger.EventLevel = EventLevel.Warning;

            // The level given when none is passed is below Warning, so this event is dropped.
            logger.WriteEvent("informational");
            logger.WriteEvent("warning", EventLevel.Warning);
            // An event written with an exception is kept at Error level and stores the exception's
            // stack trace.
            logger.WriteEvent("error", new InvalidOperationException("broken"));
            logger.IsEnabled = false;
            // A disabled logger drops even errors.
            logger.WriteEvent("disabled", new InvalidOperationException("broken"));

            Assert.Equal(new[] { "warning", "error" }, kept);
            // The default log database is shared with other tests' loggers.
            var stored = SelectUnsent(logger).Where(e => e.MachineId == logger.MachineId).ToList();
            // The database keeps the same two events as the callback, in the same order.
            Assert.Equal(new[] { "warning", "error" }, stored.Select(e => e.EventText));
            Assert.Equal(EventLevel.Error, stored[1].EventLevel);
            Assert.Contains("broken", stored[1].StackTrace);
            Assert.Equal(logger.MachineId, stored[1].MachineId);

            using var eventLog = new EventLog("Application");
            var entries = eventLog.Entries.Cast<EventLogEntry>().Where(e => e.Source == source).ToList();
            // The event log gets the same two events, written as Warning and Error entries.
            Assert.Equal(new[] { "Warning", "Error" }, entries.Select(e => e.EntryType.ToString()));
            Assert.Contains("broken", entries[1].Message);
            // Deletes the source again so that the Application log does not keep it.
            EventLog.DeleteEventSource(source);
        }

        [Fact]
        public void Submitter_SendsUnsentEventsOnce_AndRecordsTheSubmissionHistory()
        {
            // An empty server data set is enough for log submission.
            using var server = new StandInServer(new XElement("MadLinkServer"));
            var logger = CreateLogger();
            logger.WriteEvent("first");
            logger.WriteEvent("second", new InvalidOperationException("broken"));
            // Read before submitting, so the history dates can be compared with the events' own
            // dates.
            var unsent = SelectUnsent(logger);
            using var submitter = new LogEventSubmitter();
            var messages = new List<string>();
            submitter.BatchSubmissionStarted += (o, e) => messages.Add(e.Message);
            submitter.BatchSubmissionCompleted += (o, e) => messages.Add(e.Message);

            submitter.SubmitLogEvents();
            // The second call finds nothing unsent and must raise no events, so the messages hold
            // a single start and completion pair.
            submitter.SubmitLogEvents();

            Assert.Equal(new[] { "Submitting 2 log events.", "Submitted 2 log events." }, messages);
            Assert.Equal(new[] { "first", "second" }, server.Server.LogSubmissionService.SubmittedEvents.Select(e => e.EventText));
            // Events that were sent are no longer unsent.
            Assert.Empty(SelectUnsent(logger));
            using (var form = new SubmissionHistoryForm(logger))
            {
                form.Show();
                var grid = (DataGridView)form.Controls.Find("gridSubmissionHistory", true).Single();
                // The history grid fills later, so messages are pumped up to 100 times at 20 ms
                // until a row shows.
                for (var i = 0; i < 100 && grid.RowCount == 0; i++, Thread.Sleep(20))
                {
                    Application.DoEvents();
                }

                // A single history row for the one batch, counting two events.
                Assert.Equal("2", Assert.Single(grid.Rows.Cast<DataGridViewRow>()).Cells["SubmittedEventCount"].FormattedValue);
            }

            using var context = OpenAsSubmissionHistoryFormDoes(logger);
            var history = Assert.Single(context.SubmissionHistory);
            Assert.Equal(unsent[0].EventDateUtc, history.EarliestSubmittedEventDateUtc);
            // The history records the dates of the earliest and the latest event sent.
            Assert.Equal(unsent[1].EventDateUtc, history.LatestSubmittedEventDateUtc);
            // The submission date must come back from the database as UTC.
            Assert.Equal(DateTimeKind.Utc, history.SubmissionDateUtc.Kind);
        }

        [Fact]
        public void Submitter_ReportsServiceAndDatabaseFailures()
        {
            // Starting and then disposing the server leaves the endpoints pointed at a port where
            // nothing listens.
            new StandInServer(new XElement("MadLinkServer")).Dispose();
            var logger = CreateLogger();
            logger.WriteEvent("kept for later");
            using var submitter = new LogEventSubmitter();
            LogSubmissionEventArgs failed = null, databaseFailed = null;
            submitter.BatchSubmissionFailed += (o, e) => failed = e;
            submitter.DatabaseWriteFailed += (o, e) => databaseFailed = e;

            submitter.SubmitLogEvents();

            // The failure message counts the one event the batch could not send.
            Assert.StartsWith("Failed to submit 1 log events:", failed.Message);
            // A failed submission leaves the event unsent for a later run.
            Assert.Equal("kept for later", Assert.Single(SelectUnsent(logger)).EventText);
            using (var context = OpenAsSubmissionHistoryFormDoes(logger))
            {
                Assert.Empty(context.SubmissionHistory);
            }

            // A service failure must not raise DatabaseWriteFailed.
            Assert.Null(databaseFailed);
            var unwritable = CreateLogger();
            // A directory where the log file belongs keeps SQLite from opening the database.
            Directory.CreateDirectory(unwritable.LogFilePath);
            var logged = 0;
            unwritable.CollectEventInfoCallback = e => logged++;
            unwritable.WriteEvent("not stored");
            // The callback still runs when the event cannot be stored.
            Assert.Equal(1, logged);

            submitter.SubmitLogEvents();

            // With that unopenable log file in place, the next submission run must raise
            // DatabaseWriteFailed carrying a SQLiteException.
            Assert.IsType<SQLiteException>(databaseFailed.Exception);
        }
    }
}
