/*
 * Carries the message for one of the submitter's events, plus the exception when that event
 * reports a failure.
 */
using System;

namespace DrameMex.Answer.Logging.Client.Submission
{
    public class LogSubmissionEventArgs : EventArgs
    {
        public LogSubmissionEventArgs(string message, Exception exception = null)
        {
            Message = message;
            Exception = exception;
        }

        public Exception Exception { get; }

        public string Message { get; }
    }
}
