using System;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;

namespace DrameMex.MadLink.Client.Infrastructure.Repository
{
    public class DownloadLogRepository : BaseRepository
    {
        public DownloadLogInfo SelectDownloadLogInfo(ClientMasterTable table, int? accountNumber, string userItemGroup)
        {
            throw new NotImplementedException();
        }
    }
}
