using System;
using System.Data.SQLite;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;

namespace DrameMex.MadLink.Client.Infrastructure.Repository
{
    /// <summary>
    /// The DownloadLog table: when each table was last downloaded, per account or user item group
    /// where the table is kept per account or group.
    /// </summary>
    public class DownloadLogRepository : BaseRepository
    {
        private const string WhereSql = " WHERE TableName = @table AND AccountNumber IS @accountNumber AND UserItemGroup IS @userItemGroup";

        /// <summary>
        /// Replaces the log row of the table, account and group, in the given transaction.
        /// </summary>
        public void SaveDownloadLogInfo(DownloadLogInfo logInfo, SQLiteTransaction transaction)
        {
            using var command = CreateCommand("DELETE FROM DownloadLog" + WhereSql + ";" +
                " INSERT INTO DownloadLog (TableName, AccountNumber, UserItemGroup, DateChanged) VALUES (@table, @accountNumber, @userItemGroup, @dateChanged)",
                transaction.Connection, logInfo.Table, logInfo.AccountNumber, logInfo.UserItemGroup);
            command.Transaction = transaction;
            command.Parameters.AddWithValue("@dateChanged", logInfo.DateChanged);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// The log row of the table, account and group, or null when the table has not been
        /// downloaded for them.
        /// </summary>
        public DownloadLogInfo SelectDownloadLogInfo(ClientMasterTable table, int? accountNumber, string userItemGroup)
        {
            using var connection = OpenConnection();
            using var command = CreateCommand("SELECT DateChanged FROM DownloadLog" + WhereSql, connection, table, accountNumber, userItemGroup);
            var dateChanged = command.ExecuteScalar();
            return dateChanged == null ? null : new DownloadLogInfo
            {
                Table = table,
                AccountNumber = accountNumber,
                UserItemGroup = userItemGroup,
                DateChanged = dateChanged is DBNull ? (DateTime?)null : Convert.ToDateTime(dateChanged)
            };
        }

        private static SQLiteCommand CreateCommand(string sql, SQLiteConnection connection, ClientMasterTable table, int? accountNumber, string userItemGroup)
        {
            var command = new SQLiteCommand(sql, connection);
            command.Parameters.AddWithValue("@table", table.ToString());
            command.Parameters.AddWithValue("@accountNumber", accountNumber);
            command.Parameters.AddWithValue("@userItemGroup", userItemGroup);
            return command;
        }
    }
}
