/*
 * Reads and deletes rows of the local User table through connections opened by BaseRepository. The
 * three select methods share one column list and one reader helper, and differ only in their date
 * filter. DeleteAllUserData runs either inside a caller's transaction, using that transaction's
 * connection, or in a connection and transaction of its own, which it commits.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using DrameMex.MadLink.Client.Infrastructure.Interfaces;
using DrameMex.Wcf.Common;

namespace DrameMex.MadLink.Client.Infrastructure.Repository
{
    /// <summary>
    /// The User table, which MADLink.NET fills when a user logs on.
    /// </summary>
    public class UserRepository : BaseRepository, IUserRepository
    {
        /// <summary>
        /// The reader helper reads these columns by position, 0 to 4, so their order here matters.
        /// </summary>
        private const string SelectUserSql = "SELECT UserId, LoginEmailAddress, PasswordHash, UserItemGroup, LastLogonDate FROM \"User\"";

        public void DeleteAllUserData(UserAccount user, SQLiteTransaction transaction = null)
        {
            // A connection and a transaction are opened only when the caller passes none.
            // Otherwise both stay null, and the caller's transaction is used and left for the
            // caller to commit.
            using var connection = transaction == null ? OpenConnection() : null;
            using var ownTransaction = transaction == null ? connection.BeginTransaction() : null;
            var activeTransaction = transaction ?? ownTransaction;
            using (var command = new SQLiteCommand("DELETE FROM \"User\" WHERE UserId = @userId", activeTransaction.Connection, activeTransaction))
            {
                command.Parameters.AddWithValue("@userId", user.UserId);
                command.ExecuteNonQuery();
            }

            ownTransaction?.Commit();
        }

        public List<UserAccount> SelectStaleUsersByLoginDate(DateTime loggedOnBefore)
        {
            // A user whose LastLogonDate is null matches neither this filter nor the one in
            // SelectUsersByLoginDate, because a comparison with NULL is never true.
            return SelectUsers(SelectUserSql + " WHERE LastLogonDate < @date", loggedOnBefore);
        }

        public List<UserAccount> SelectUsers()
        {
            // @date is still bound, as NULL, but this SQL has no placeholder that uses it.
            return SelectUsers(SelectUserSql, null);
        }

        public List<UserAccount> SelectUsersByLoginDate(DateTime loggedOnSince)
        {
            return SelectUsers(SelectUserSql + " WHERE LastLogonDate >= @date", loggedOnSince);
        }

        public void VacuumDatabase()
        {
            using var connection = OpenConnection();
            using var command = new SQLiteCommand("VACUUM", connection);
            // VACUUM rebuilds the database file and gives back the space freed by deleted rows.
            command.ExecuteNonQuery();
        }

        private static List<UserAccount> SelectUsers(string sql, DateTime? date)
        {
            using var connection = OpenConnection();
            using var command = new SQLiteCommand(sql, connection);
            command.Parameters.AddWithValue("@date", date);
            using var reader = command.ExecuteReader();
            var users = new List<UserAccount>();
            while (reader.Read())
            {
                users.Add(new UserAccount
                {
                    UserId = reader.IsDBNull(0) ? (int?)null : Convert.ToInt32(reader.GetValue(0)),
                    LoginEmailAddress = reader.IsDBNull(1) ? null : reader.GetString(1),
                    PasswordHash = reader.IsDBNull(2) ? null : reader.GetString(2),
                    UserItemGroup = reader.IsDBNull(3) ? null : reader.GetString(3),
                    LastLogonDate = reader.IsDBNull(4) ? (DateTime?)null : reader.GetDateTime(4)
                });
            }

            return users;
        }
    }
}
