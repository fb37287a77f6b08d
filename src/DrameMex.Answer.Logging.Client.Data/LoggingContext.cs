using System;
using System.Collections.Generic;
using DrameMex.Answer.Logging.Client.Submission;

namespace DrameMex.Answer.Logging.Client.Data
{
    public class LoggingContext : IDisposable
    {
        public LoggingContext(string connectionString)
        {
        }

        public IEnumerable<SubmissionHistory> SubmissionHistory => throw new NotImplementedException();

        public void Dispose()
        {
        }
    }
}
