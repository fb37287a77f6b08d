using System.Runtime.Serialization;

namespace DrameMex.MadLink.Core.SupportingTypes
{
    /// <summary>
    /// A folder whose order files are imported for one account.
    /// </summary>
    [DataContract]
    public class ImportConfiguration
    {
        [DataMember]
        public int AccountNumber { get; set; }

        [DataMember]
        public string FolderPath { get; set; }
    }
}
