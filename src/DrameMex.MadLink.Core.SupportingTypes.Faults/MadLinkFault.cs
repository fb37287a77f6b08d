using System.Runtime.Serialization;

namespace DrameMex.MadLink.Core.SupportingTypes.Faults
{
    /// <summary>
    /// The detail of a fault from the maker's services.
    /// </summary>
    [DataContract]
    public class MadLinkFault
    {
        [DataMember]
        public bool IsMachineBlocked { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
