using System;
using System.Diagnostics.Tracing;
using System.Runtime.Serialization;

namespace DrameMex.Answer.Logging
{
    /// <summary>
    /// One logged event, as the main window lists it and the log submission service receives it.
    /// </summary>
    [DataContract]
    public class LogEvent
    {
        public DateTime EventDateLocal => EventDateUtc.ToLocalTime();

        [DataMember]
        public DateTime EventDateUtc { get; set; }

        [DataMember]
        public EventLevel EventLevel { get; set; }

        [DataMember]
        public string EventText { get; set; }

        /// <summary>
        /// The local log database's row id; zero until the event is stored.
        /// </summary>
        [DataMember]
        public long Id { get; set; }

        [DataMember]
        public Guid? MachineId { get; set; }

        /// <summary>
        /// The error detail: the exception's type, message and stack trace, inner exceptions
        /// included; null for an event without an exception.
        /// </summary>
        [DataMember]
        public string StackTrace { get; set; }
    }
}
