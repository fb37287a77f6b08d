// A stand-in for the maker's data updater service, which can't be had.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using DrameMex.MadLink.Core.Interfaces;
using DrameMex.MadLink.Core.SupportingTypes;

namespace MadLinkServer
{
    public class DataUpdaterService : ServiceBase, IDataUpdaterService
    {
        public DataUpdaterService(Server server)
            : base(server)
        {
        }

        public bool CanDownloadData(Guid? machineId)
        {
            BeginCall(nameof(CanDownloadData), machineId);
            GetLoggedOnUser();
            return (bool?)FindMachine(machineId)?.Attribute("CanDownloadData") ?? true;
        }

        /// <summary>
        /// The rows of the data file's Table element of that name, account number and user item
        /// group.
        /// </summary>
        public TableRows GetTableRows(string tableName, int? accountNumber, string userItemGroup)
        {
            BeginCall(nameof(GetTableRows), $"{tableName} {accountNumber} {userItemGroup}");
            GetLoggedOnUser();
            var table = Server.Data.Elements("Table").FirstOrDefault(t => (string)t.Attribute("Name") == tableName &&
                (int?)t.Attribute("AccountNumber") == accountNumber && (string)t.Attribute("UserItemGroup") == userItemGroup);
            return ReadRows(table);
        }

        /// <summary>
        /// The rows of the data file's WebPortalCost table whose AccountNumber is an account of
        /// those users and whose ChangedOn is since that date, without the ChangedOn column.
        /// </summary>
        public TableRows GetWebPortalCostChanges(List<int> userIds, DateTime changedSince)
        {
            BeginCall(nameof(GetWebPortalCostChanges), $"users {string.Join(", ", userIds)} since {changedSince}");
            GetLoggedOnUser();
            var accountNumbers = Server.Data.Elements("User").Where(u => userIds.Contains((int)u.Attribute("UserId"))).Elements("Account")
                .Select(a => (string)a.Attribute("AccountNumber")).ToList();
            var rows = ReadRows(Server.Data.Elements("Table").FirstOrDefault(t => (string)t.Attribute("Name") == "WebPortalCost"));
            var accountColumn = rows.Columns.IndexOf("AccountNumber");
            var changedOnColumn = rows.Columns.IndexOf("ChangedOn");
            if (changedOnColumn >= 0)
            {
                rows.Rows = rows.Rows.Where(r => accountNumbers.Contains(r[accountColumn]) && DateTime.Parse(r[changedOnColumn], CultureInfo.InvariantCulture) >= changedSince).ToList();
                rows.Columns.RemoveAt(changedOnColumn);
                rows.Rows.ForEach(r => r.RemoveAt(changedOnColumn));
            }

            return rows;
        }

        protected static TableRows ReadRows(XElement table)
        {
            var rows = new TableRows();
            if (table != null)
            {
                rows.Columns = ((string)table.Element("Columns") ?? string.Empty).Split('|').ToList();
                rows.Rows = table.Elements("Row").Select(r => r.Value.Split('|').ToList()).ToList();
            }

            return rows;
        }
    }
}
