using System;
using System.Threading.Tasks;
using DrameMex.Answer.Logging.Submission;

namespace DrameMex.Answer.Logging.Client.Submission
{
    public class LogEventSubmitter : IDisposable
    {
        public event EventHandler<LogSubmissionEventArgs> BatchSubmissionCompleted;
        public event EventHandler<LogSubmissionEventArgs> BatchSubmissionFailed;
        public event EventHandler<LogSubmissionEventArgs> BatchSubmissionStarted;
        public event EventHandler<LogSubmissionEventArgs> ConfigurationUpdated;
        public event EventHandler<LogSubmissionEventArgs> ConfigurationUpdateFailed;
        public event EventHandler<LogSubmissionEventArgs> DatabaseWriteFailed;

        public ClientLogConfiguration Configuration { get; private set; }

        public bool IsEnabled { get; set; }

        public void Dispose()
        {
        }

        public void LoadConfiguration(ClientLogConfiguration configuration)
        {
            throw new NotImplementedException();
        }

        public void SubmitLogEvents()
        {
            throw new NotImplementedException();
        }

        public Task SubmitLogEventsAsync()
        {
            return Task.Run(SubmitLogEvents);
        }
    }
}
