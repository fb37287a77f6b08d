using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using DrameMex.MadLink.Client.Infrastructure.Repository;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;
using DrameMex.MadLink.Core.SupportingTypes;
using DrameMex.Wcf.Common;

namespace DrameMex.MadLink.Client.Infrastructure.Services
{
    /// <summary>
    /// Downloads the tables of the local database from the data updater service with the user's
    /// logon, and writes them to the local database.
    /// </summary>
    public class DataDownloaderService : BaseRepository
    {
        private const string ItemSearchSql = "INSERT INTO ItemSearch (ItemId, SearchText)" +
            " SELECT Item.ItemId, Item.Description || ifnull(' ' || group_concat(ScanCode.ScanCode, ' '), '')" +
            " FROM Item LEFT JOIN ScanCode ON ScanCode.ItemId = Item.ItemId GROUP BY Item.ItemId";

        private readonly UserAccount _user;

        /// <summary>
        /// For UpdateItemSearchData only, which needs no service.
        /// </summary>
        public DataDownloaderService()
        {
        }

        public DataDownloaderService(UserAccount user)
        {
            _user = user ?? throw new ArgumentNullException(nameof(user));
        }

        public void UpdateAccountQuantityOnHand(IProgress<string> progress) => Download("AccountQuantityOnHand", ClientMasterTable.QuantityOnHand, progress);

        public void UpdateCosts(int accountNumber, IProgress<string> progress) => Download("Cost", ClientMasterTable.Cost, progress, accountNumber);

        public void UpdateDrugFamilyList(IProgress<string> progress) => Download("DrugFamily", ClientMasterTable.DrugFamily, progress);

        public void UpdateDrugRestrictionList(IProgress<string> progress) => Download("DrugFamilyRestriction", ClientMasterTable.DrugFamilyRestriction, progress);

        public void UpdateHistoryPurchaseSummaryItems(int accountNumber, IProgress<string> progress) => Download("HistoryPurchaseSummary", ClientMasterTable.HistoryPurchaseSummary, progress, accountNumber);

        public void UpdateItemQuantityOnHand(IProgress<string> progress) => Download("ItemQuantityOnHand", ClientMasterTable.QuantityOnHand, progress);

        public void UpdateItems(IProgress<string> progress) => Download("Item", ClientMasterTable.Item, progress);

        /// <summary>
        /// Rebuilds the ItemSearch table from the local Item and ScanCode tables: each item's
        /// description followed by its scan codes.
        /// </summary>
        public void UpdateItemSearchData(IProgress<string> progress)
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            using (var delete = new SQLiteCommand("DELETE FROM ItemSearch", connection, transaction))
            {
                delete.ExecuteNonQuery();
            }

            using var insert = new SQLiteCommand(ItemSearchSql, connection, transaction);
            var count = insert.ExecuteNonQuery();
            transaction.Commit();
            progress.Report($"Built {count} ItemSearch rows.");
        }

        public void UpdateScanCodes(IProgress<string> progress) => Download("ScanCode", ClientMasterTable.ScanCode, progress);

        public void UpdateUserItems(string userItemGroup, IProgress<string> progress) => Download("UserItem", ClientMasterTable.UserItem, progress, userItemGroup: userItemGroup);

        /// <summary>
        /// Adds or replaces the Cost rows that changed since that date for the accounts of those
        /// users.
        /// </summary>
        public void UpdateWebPortalCosts(List<int> userIds, DateTime changedSince, IProgress<string> progress)
        {
            using var proxy = CreateProxy();
            SaveRows("Cost", proxy.ClientChannel.GetWebPortalCostChanges(userIds, changedSince), false, null, null, null, progress);
        }

        public void UpdateWeCareSearchItems(IProgress<string> progress) => Download("WeCareSearchItem", null, progress);

        private DataUpdaterServiceProxy CreateProxy()
        {
            return new DataUpdaterServiceProxy(_user.LoginEmailAddress, _user.PasswordHash, () =>
            {
                var header = DrameMexWcfMessageHeader.CreateDefaultHeader();
                header.UserId = _user.UserId;
                header.UserName = _user.LoginEmailAddress;
                return header;
            });
        }

        /// <summary>
        /// Replaces the table's rows, those of the account or user item group when one is given,
        /// with the rows the service sends, and logs the download when the table is logged.
        /// </summary>
        private void Download(string tableName, ClientMasterTable? logTable, IProgress<string> progress, int? accountNumber = null, string userItemGroup = null)
        {
            TableRows rows;
            using (var proxy = CreateProxy())
            {
                rows = proxy.ClientChannel.GetTableRows(tableName, accountNumber, userItemGroup);
            }

            var scopeColumn = accountNumber.HasValue ? "AccountNumber" : userItemGroup != null ? "UserItemGroup" : null;
            var logInfo = logTable.HasValue
                ? new DownloadLogInfo { Table = logTable.Value, AccountNumber = accountNumber, UserItemGroup = userItemGroup, DateChanged = DateTime.Now }
                : null;
            SaveRows(tableName, rows, true, scopeColumn, (object)accountNumber ?? userItemGroup, logInfo, progress);
        }

        /// <summary>
        /// Writes the rows in one transaction, replacing rows of the same key. With isReplace the
        /// table's rows are deleted first: those whose scope column holds the scope value when a
        /// scope column is given, and that value is then written to each new row.
        /// </summary>
        private static void SaveRows(string tableName, TableRows rows, bool isReplace, string scopeColumn, object scopeValue, DownloadLogInfo logInfo, IProgress<string> progress)
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

            // Table and column names can't be parameters: only the table's own columns are taken.
            var knownColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var command = new SQLiteCommand($"PRAGMA table_info(\"{tableName}\")", connection, transaction))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    knownColumns.Add(reader.GetString(1));
                }
            }

            var unknownColumn = rows.Columns.FirstOrDefault(column => !knownColumns.Contains(column) || string.Equals(column, scopeColumn, StringComparison.OrdinalIgnoreCase));
            if (unknownColumn != null)
            {
                throw new InvalidDataException($"The service sent the column \"{unknownColumn}\", which the {tableName} table does not take.");
            }

            var columns = scopeColumn == null ? rows.Columns : rows.Columns.Concat(new[] { scopeColumn }).ToList();
            if (isReplace)
            {
                var whereSql = scopeColumn == null ? null : $" WHERE {scopeColumn} = @scope";
                using var delete = new SQLiteCommand($"DELETE FROM \"{tableName}\"{whereSql}", connection, transaction);
                delete.Parameters.AddWithValue("@scope", scopeValue);
                delete.ExecuteNonQuery();
            }

            using (var insert = new SQLiteCommand($"INSERT OR REPLACE INTO \"{tableName}\" ({string.Join(", ", columns)})" +
                $" VALUES ({string.Join(", ", columns.Select((column, i) => "@p" + i))})", connection, transaction))
            {
                foreach (var row in rows.Rows)
                {
                    insert.Parameters.Clear();
                    for (var i = 0; i < columns.Count; i++)
                    {
                        insert.Parameters.AddWithValue("@p" + i, i < rows.Columns.Count ? row[i] : scopeValue);
                    }

                    insert.ExecuteNonQuery();
                }
            }

            if (logInfo != null)
            {
                new DownloadLogRepository().SaveDownloadLogInfo(logInfo, transaction);
            }

            transaction.Commit();
            progress.Report($"Downloaded {rows.Rows.Count} {tableName} rows{(scopeValue == null ? null : " for " + scopeValue)}.");
        }
    }
}
