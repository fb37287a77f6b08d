/*
 * One order, with its account, file name and lines, sent as a WCF data contract. A new order
 * starts with an empty line list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DrameMex.MadLink.Core.SupportingTypes
{
    [DataContract]
    public class Order
    {
        [DataMember]
        public int AccountNumber { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public List<OrderLine> Lines { get; set; } = new List<OrderLine>();
    }
}
