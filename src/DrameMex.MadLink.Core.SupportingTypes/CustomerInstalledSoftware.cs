/*
 * Describes one program installed on one machine, sent as a WCF data contract. ProgramId is always
 * present, while the machine id and the last run time may be null.
 */
using System;
using System.Runtime.Serialization;

namespace DrameMex.MadLink.Core.SupportingTypes
{
    [DataContract]
    public class CustomerInstalledSoftware
    {
        [DataMember]
        public string InstalledAsUserName { get; set; }

        [DataMember]
        public DateTime? LastRunOnUtc { get; set; }

        [DataMember]
        public Guid? MachineId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public Guid ProgramId { get; set; }
    }
}
