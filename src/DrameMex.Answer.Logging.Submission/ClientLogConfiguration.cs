/*
 * The logging settings the service returns for a machine, sent as a data contract; a new instance
 * means logging is enabled at Informational level.
 */
using System.Diagnostics.Tracing;
using System.Runtime.Serialization;

namespace DrameMex.Answer.Logging.Submission
{
    [DataContract]
    public class ClientLogConfiguration
    {
        [DataMember]
        public EventLevel EventLevel { get; set; } = EventLevel.Informational;

        [DataMember]
        public bool IsLoggingEnabled { get; set; } = true;
    }
}
