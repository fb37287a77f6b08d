using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DrameMex.MadLink.Core.SupportingTypes
{
    /// <summary>
    /// The rows of one table of the local database as the data updater service sends them: the
    /// column names, and each row's values in the same order.
    /// </summary>
    [DataContract]
    public class TableRows
    {
        [DataMember]
        public List<string> Columns { get; set; } = new List<string>();

        [DataMember]
        public List<List<string>> Rows { get; set; } = new List<List<string>>();
    }
}
