using System;
using System.Collections.Generic;
using System.ServiceModel;
using DrameMex.MadLink.Core.SupportingTypes.Faults;

namespace DrameMex.Answer.Logging.Submission
{
    /// <summary>
    /// The log submission service: a machine's logging configuration, and the events it submits.
    /// </summary>
    [ServiceContract]
    public interface ILogSubmissionService
    {
        [OperationContract]
        [FaultContract(typeof(MadLinkFault))]
        ClientLogConfiguration GetClientLogConfiguration(Guid? machineId);

        [OperationContract]
        [FaultContract(typeof(MadLinkFault))]
        void SubmitLogEvents(List<LogEvent> logEvents);
    }
}
