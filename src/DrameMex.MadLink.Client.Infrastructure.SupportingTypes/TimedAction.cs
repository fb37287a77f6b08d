using System;

namespace DrameMex.MadLink.Client.Infrastructure.SupportingTypes
{
    /// <summary>
    /// An action that is due FirstRunInterval after it is created, then Interval after its last
    /// run. A null Interval runs it only once.
    /// </summary>
    public class TimedAction
    {
        private readonly DateTime _createdOn = DateTime.Now;

        public Action ActionCallback { get; set; }

        public TimeSpan FirstRunInterval { get; set; }

        public TimeSpan? Interval { get; set; }

        public DateTime? LastRunTime { get; private set; }

        public bool IsTimeToRun
        {
            get
            {
                if (LastRunTime == null)
                {
                    return DateTime.Now >= _createdOn.Add(FirstRunInterval);
                }

                return Interval.HasValue && DateTime.Now >= LastRunTime.Value.Add(Interval.Value);
            }
        }

        public void RunActionCallback()
        {
            // Set when the callback ends, so the callback still sees the time of the run before.
            var startTime = DateTime.Now;
            ActionCallback?.Invoke();
            LastRunTime = startTime;
        }
    }
}
