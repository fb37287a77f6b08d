using System;
using System.Runtime.Serialization;

namespace DrameMex.MadLink.Core.SupportingTypes
{
    /// <summary>
    /// How one program is installed on one machine for one user, as the program update service
    /// keeps it. A new instance carries the default intervals, which are used when the server
    /// can't be reached.
    /// </summary>
    [DataContract]
    public class ProgramInstallConfiguration
    {
        public static TimeSpan UpdateCheckIntervalDefault { get; } = TimeSpan.FromHours(4);

        public static TimeSpan StatusCheckIntervalDefault { get; } = TimeSpan.FromHours(1);

        [DataMember]
        public string InstalledAsUserName { get; set; }

        [DataMember]
        public bool? IsImmediateUninstallRequired { get; set; }

        [DataMember]
        public Guid? MachineId { get; set; }

        [DataMember]
        public Guid ProgramId { get; set; }

        [DataMember]
        public TimeSpan StatusCheckInterval { get; set; } = StatusCheckIntervalDefault;

        [DataMember]
        public DateTime? UninstallOn { get; set; }

        [DataMember]
        public string UninstallReason { get; set; }

        [DataMember]
        public TimeSpan UpdateCheckInterval { get; set; } = UpdateCheckIntervalDefault;
    }
}
