// A stand-in for the maker's MADLink service, which can't be had.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Xml.Linq;
using DrameMex.MadLink.Core.Interfaces;
using DrameMex.MadLink.Core.SupportingTypes;
using DrameMex.MadLink.Core.SupportingTypes.Faults;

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

        /// <summary>
        /// The orders that clients submitted; an order's number is its place in this list.
        /// </summary>
        public List<Order> Orders { get; } = new List<Order>();

        /// <summary>
        /// The ImportConfiguration elements of the data file for the user of that id.
        /// </summary>
        public List<ImportConfiguration> GetImportConfigurations(int? userId)
        {
            BeginCall(nameof(GetImportConfigurations), userId);
            GetLoggedOnUser();
            return Server.Data.Elements("ImportConfiguration").Where(c => (int?)c.Attribute("UserId") == userId)
                .Select(c => new ImportConfiguration { FolderPath = (string)c.Attribute("FolderPath"), AccountNumber = (int)c.Attribute("AccountNumber") }).ToList();
        }

        /// <summary>
        /// Keeps and prints the order, which must be for an account of the logged-on user.
        /// </summary>
        public int SubmitOrder(Order order)
        {
            BeginCall(nameof(SubmitOrder), $"{order.FileName} for account {order.AccountNumber}");
            if (!GetLoggedOnUser().Elements("Account").Any(a => (int?)a.Attribute("AccountNumber") == order.AccountNumber))
            {
                throw new FaultException<MadLinkFault>(new MadLinkFault { Message = "Not an account of this user." }, "Not an account of this user.");
            }

            foreach (var line in order.Lines)
            {
                Console.WriteLine($"  {line.ItemNumber} x {line.Quantity}");
            }

            lock (Orders)
            {
                Orders.Add(order);
                return Orders.Count;
            }
        }
    }
}
