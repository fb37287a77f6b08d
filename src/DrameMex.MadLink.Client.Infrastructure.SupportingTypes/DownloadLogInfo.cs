using System;

namespace DrameMex.MadLink.Client.Infrastructure.SupportingTypes
{
    /// <summary>
    /// When a table was last downloaded, for an account or user item group where it is kept per
    /// account or group.
    /// </summary>
    public class DownloadLogInfo
    {
        public int? AccountNumber { get; set; }

        public DateTime? DateChanged { get; set; }

        public ClientMasterTable Table { get; set; }

        public string UserItemGroup { get; set; }
    }
}
