/*
 * Holds one row of the SubmissionHistory table as LoggingContext reads it. Each Local property
 * converts its stored UTC date with ToLocalTime every time it is read.
 */
using System;

namespace DrameMex.Answer.Logging.Client.Submission
{
    /// <summary>
    /// One submission of logged events to the log submission service.
    /// </summary>
    public class SubmissionHistory
    {
        public DateTime EarliestSubmittedEventDateLocal => EarliestSubmittedEventDateUtc.ToLocalTime();

        public DateTime EarliestSubmittedEventDateUtc { get; set; }

        public DateTime LatestSubmittedEventDateLocal => LatestSubmittedEventDateUtc.ToLocalTime();

        public DateTime LatestSubmittedEventDateUtc { get; set; }

        public DateTime SubmissionDateLocal => SubmissionDateUtc.ToLocalTime();

        public DateTime SubmissionDateUtc { get; set; }

        public int SubmittedEventCount { get; set; }
    }
}
