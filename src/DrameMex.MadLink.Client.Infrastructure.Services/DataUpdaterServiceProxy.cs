using System;
using DrameMex.MadLink.Core.Interfaces;
using DrameMex.Wcf.Client;
using DrameMex.Wcf.Common;

namespace DrameMex.MadLink.Client.Infrastructure.Services
{
    /// <summary>
    /// Calls the service as a user: the user's logon goes with the header of every call.
    /// </summary>
    public class DataUpdaterServiceProxy : ServiceProxy<IDataUpdaterService>
    {
        public DataUpdaterServiceProxy(string loginEmailAddress, string passwordHash, Func<DrameMexWcfMessageHeader> createHeader)
            : base(() =>
            {
                var header = (createHeader ?? DrameMexWcfMessageHeader.CreateDefaultHeader)();
                header.UserName = loginEmailAddress;
                header.PasswordHash = passwordHash;
                return header;
            })
        {
        }
    }
}
