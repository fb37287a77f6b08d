/*
 * Moves the unsent events in the default LogWriter's database to the log submission service, in
 * batches of up to 100, either on demand or from an hourly timer. Each timer tick first asks the
 * service for this machine's logging configuration and then submits. A lock lets only one
 * submission run at a time. Failures are reported through the events: a stored LogWriter write
 * failure or any database error as DatabaseWriteFailed, a failed service call as
 * BatchSubmissionFailed, and a failed refresh as ConfigurationUpdateFailed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DrameMex.Answer.Logging.Client.Data;
using DrameMex.Answer.Logging.Submission;
using DrameMex.Wcf.Common;

namespace DrameMex.Answer.Logging.Client.Submission
{
    /// <summary>
    /// Sends the unsent events of LogWriter.Default's database to the log submission service in
    /// batches. While enabled, a timer refreshes the logging configuration and then submits.
    /// </summary>
    public class LogEventSubmitter : IDisposable
    {
        private const int BatchSize = 100;
        private static readonly TimeSpan SubmissionInterval = TimeSpan.FromHours(1);
        private readonly object _submissionLock = new object();
        private readonly Timer _timer;
        private bool _isEnabled;

        public LogEventSubmitter()
        {
            // The timer is created without a due time, so it does not fire until IsEnabled is set
            // to true.
            _timer = new Timer(Timer_Elapsed);
        }

        public event EventHandler<LogSubmissionEventArgs> BatchSubmissionCompleted;
        public event EventHandler<LogSubmissionEventArgs> BatchSubmissionFailed;
        public event EventHandler<LogSubmissionEventArgs> BatchSubmissionStarted;
        public event EventHandler<LogSubmissionEventArgs> ConfigurationUpdated;
        public event EventHandler<LogSubmissionEventArgs> ConfigurationUpdateFailed;
        public event EventHandler<LogSubmissionEventArgs> DatabaseWriteFailed;

        public ClientLogConfiguration Configuration { get; private set; }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                var interval = value ? SubmissionInterval : Timeout.InfiniteTimeSpan;
                // Setting true restarts the count, so the first tick comes one hour later and then
                // hourly; setting false stops the ticks. Ticks run on the thread pool.
                _timer.Change(interval, interval);
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }

        public void LoadConfiguration(ClientLogConfiguration configuration)
        {
            Configuration = configuration;
            ConfigurationUpdated?.Invoke(this, new LogSubmissionEventArgs(
                $"Logging configuration updated: logging {(configuration.IsLoggingEnabled ? "enabled" : "disabled")}, event level {configuration.EventLevel}."));
        }

        /// <summary>
        /// Sends the unsent events now. A submission already running is waited for, so none runs
        /// twice at once.
        /// </summary>
        public void SubmitLogEvents()
        {
            lock (_submissionLock)
            {
                var logWriter = LogWriter.Default;
                // A write failure stored by the LogWriter is reported instead of submitting, and
                // runs are skipped until a later write succeeds and clears it.
                if (logWriter.DatabaseWriteException != null)
                {
                    OnDatabaseWriteFailed(logWriter.DatabaseWriteException);
                    return;
                }

                try
                {
                    using var context = new LoggingContext(ConnectionStringCreator.CreateConnectionStringFromDatabasePath(logWriter.LogFilePath));
                    while (true)
                    {
                        // With 250 unsent events the loop sends 100, 100 and then 50, and stops
                        // after the short batch; with exactly 200 it stops when the third select
                        // comes back empty.
                        var batch = context.SelectUnsubmittedLogEvents(BatchSize);
                        // A failed batch is not recorded, so the same events are selected again on
                        // the next run.
                        if (batch.Count == 0 || !TrySubmitBatch(batch))
                        {
                            return;
                        }

                        context.AddSubmission(batch);
                        BatchSubmissionCompleted?.Invoke(this, new LogSubmissionEventArgs($"Submitted {batch.Count} log events."));
                        // Only a full batch may leave more behind. Events logged meanwhile, such
                        // as the submission messages, wait for the next submission.
                        if (batch.Count < BatchSize)
                        {
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from opening, reading or recording in the database ends up
                    // here and is reported as a write failure.
                    OnDatabaseWriteFailed(ex);
                }
            }
        }

        public Task SubmitLogEventsAsync()
        {
            // The task runs on the thread pool and waits for the same lock as a timer tick.
            return Task.Run(SubmitLogEvents);
        }

        private void OnDatabaseWriteFailed(Exception exception)
        {
            DatabaseWriteFailed?.Invoke(this, new LogSubmissionEventArgs($"Failed to write the log database: {exception.Message}", exception));
        }

        private void RefreshConfiguration()
        {
            try
            {
                using var proxy = new LogSubmissionServiceProxy();
                // When no machine id callback is set, null is sent as the machine id.
                var configuration = proxy.ClientChannel.GetClientLogConfiguration(DrameMexWcfMessageHeader.GetMachineIdCallback?.Invoke());
                // A null reply keeps the current configuration.
                if (configuration != null)
                {
                    LoadConfiguration(configuration);
                }
            }
            catch (Exception ex)
            {
                ConfigurationUpdateFailed?.Invoke(this, new LogSubmissionEventArgs("Failed to update logging configuration.", ex));
            }
        }

        private void Timer_Elapsed(object state)
        {
            // A failed refresh is only reported, and the submission still runs afterwards.
            RefreshConfiguration();
            SubmitLogEvents();
        }

        /// <summary>
        /// A batch that fails stays unsent for the next submission.
        /// </summary>
        private bool TrySubmitBatch(List<LogEvent> batch)
        {
            BatchSubmissionStarted?.Invoke(this, new LogSubmissionEventArgs($"Submitting {batch.Count} log events."));
            try
            {
                using var proxy = new LogSubmissionServiceProxy();
                proxy.ClientChannel.SubmitLogEvents(batch);
                return true;
            }
            catch (Exception ex)
            {
                BatchSubmissionFailed?.Invoke(this, new LogSubmissionEventArgs($"Failed to submit {batch.Count} log events: {ex.Message}", ex));
                return false;
            }
        }
    }
}
