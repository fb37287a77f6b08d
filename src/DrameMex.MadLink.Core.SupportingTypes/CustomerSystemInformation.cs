/*
 * A machine's description, sent as a WCF data contract under its property names.
 */
using System;
using System.Runtime.Serialization;

namespace DrameMex.MadLink.Core.SupportingTypes
{
    /// <summary>
    /// What a support desk reads about a customer's machine.
    /// </summary>
    [DataContract]
    public class CustomerSystemInformation
    {
        [DataMember]
        public Guid? MachineId { get; set; }

        [DataMember]
        public string MachineName { get; set; }

        [DataMember]
        public string OperatingSystem { get; set; }

        [DataMember]
        public int ProcessorCount { get; set; }

        /// <summary>
        /// SystemInformationSnooper writes the runtime name, ".NET Framework " or "Mono ", followed
        /// by Environment.Version.
        /// </summary>
        [DataMember]
        public string RuntimeVersion { get; set; }

        /// <summary>
        /// In bytes. SystemInformationSnooper leaves it null when the drive can't be read.
        /// </summary>
        [DataMember]
        public long? SystemDriveAvailableSpace { get; set; }

        /// <summary>
        /// Physical memory in bytes, or null when it couldn't be read.
        /// </summary>
        [DataMember]
        public long? TotalMemory { get; set; }

        [DataMember]
        public string UserName { get; set; }
    }
}
