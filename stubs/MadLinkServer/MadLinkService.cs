// A stand-in for the maker's MADLink service, which can't be had.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DrameMex.MadLink.Core.Interfaces;
using DrameMex.MadLink.Core.SupportingTypes;

namespace MadLinkServer
{
    public class MadLinkService : ServiceBase, IMadLinkService
    {
        public MadLinkService(Server server)
            : base(server)
        {
        }

        /// <summary>
        /// The accounts that the data file lists under the user of that id.
        /// </summary>
        public List<Account> GetAccountList(int? userId)
        {
            BeginCall(nameof(GetAccountList), userId);
            GetLoggedOnUser();
            return Server.Data.Elements("User").Where(u => (int?)u.Attribute("UserId") == userId).Elements("Account")
                .Select(a => new Account { AccountNumber = (int?)a.Attribute("AccountNumber"), Name = (string)a.Attribute("Name") }).ToList();
        }

        public List<ImportConfiguration> GetImportConfigurations(int? userId)
        {
            throw new NotImplementedException();
        }

        public int SubmitOrder(Order order)
        {
            throw new NotImplementedException();
        }
    }
}
