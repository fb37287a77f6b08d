/*
 * An account's number, which may be null, and its name, sent as a WCF data contract.
 */
using System.Runtime.Serialization;

namespace DrameMex.MadLink.Core.SupportingTypes
{
    [DataContract]
    public class Account
    {
        [DataMember]
        public int? AccountNumber { get; set; }

        [DataMember]
        public string Name { get; set; }
    }
}
