/*
 * One order line, an item number kept as text and a quantity, sent over WCF.
 */
using System.Runtime.Serialization;

namespace DrameMex.MadLink.Core.SupportingTypes
{
    [DataContract]
    public class OrderLine
    {
        [DataMember]
        public string ItemNumber { get; set; }

        [DataMember]
        public int Quantity { get; set; }
    }
}
