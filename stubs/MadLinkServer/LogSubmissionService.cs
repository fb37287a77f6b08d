// A stand-in for the maker's log submission service, which can't be had.
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using DrameMex.Answer.Logging;
using DrameMex.Answer.Logging.Submission;

namespace MadLinkServer
{
    public class LogSubmissionService : ServiceBase, ILogSubmissionService
    {
        public LogSubmissionService(Server server)
            : base(server)
        {
        }

        public List<LogEvent> SubmittedEvents { get; } = new List<LogEvent>();

        public ClientLogConfiguration GetClientLogConfiguration(Guid? machineId)
        {
            BeginCall(nameof(GetClientLogConfiguration), machineId);
            var element = Server.Data.Element("LogConfiguration");
            var configuration = new ClientLogConfiguration();
            if (element != null)
            {
                configuration.IsLoggingEnabled = (bool?)element.Attribute(nameof(ClientLogConfiguration.IsLoggingEnabled)) ?? configuration.IsLoggingEnabled;
                var eventLevel = (string)element.Attribute(nameof(ClientLogConfiguration.EventLevel));
                configuration.EventLevel = eventLevel == null ? configuration.EventLevel : (EventLevel)Enum.Parse(typeof(EventLevel), eventLevel);
            }

            return configuration;
        }

        public void SubmitLogEvents(List<LogEvent> logEvents)
        {
            BeginCall(nameof(SubmitLogEvents), $"{logEvents.Count} events");
            foreach (var logEvent in logEvents)
            {
                Console.WriteLine($"  {logEvent.EventDateUtc:u} {logEvent.EventLevel}: {logEvent.EventText}");
            }

            lock (SubmittedEvents)
            {
                SubmittedEvents.AddRange(logEvents);
            }
        }
    }
}
