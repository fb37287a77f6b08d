using System;
using System.Collections.Generic;
using System.Data.SQLite;
using DrameMex.Wcf.Common;

namespace DrameMex.MadLink.Client.Infrastructure.Interfaces
{
    /// <summary>
    /// The users of the MADLink.NET client in the local database.
    /// </summary>
    public interface IUserRepository
    {
        /// <summary>
        /// Deletes the user and the rows kept for that user, in the given transaction or in one of
        /// its own.
        /// </summary>
        void DeleteAllUserData(UserAccount user, SQLiteTransaction transaction = null);

        List<UserAccount> SelectStaleUsersByLoginDate(DateTime loggedOnBefore);

        List<UserAccount> SelectUsers();

        List<UserAccount> SelectUsersByLoginDate(DateTime loggedOnSince);
    }
}
