/*
 * A typed channel to the log submission service, built by the ServiceProxy base with a null
 * argument.
 */
using DrameMex.Answer.Logging.Submission;
using DrameMex.Wcf.Client;

namespace DrameMex.Answer.Logging.Client.Submission
{
    public class LogSubmissionServiceProxy : ServiceProxy<ILogSubmissionService>
    {
        public LogSubmissionServiceProxy()
            : base(null)
        {
        }
    }
}
