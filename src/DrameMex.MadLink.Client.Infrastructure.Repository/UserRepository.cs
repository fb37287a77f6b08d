using System;
using System.Collections.Generic;
using System.Data.SQLite;
using DrameMex.MadLink.Client.Infrastructure.Interfaces;
using DrameMex.Wcf.Common;

namespace DrameMex.MadLink.Client.Infrastructure.Repository
{
    public class UserRepository : BaseRepository, IUserRepository
    {
        public void DeleteAllUserData(UserAccount user, SQLiteTransaction transaction = null)
        {
            throw new NotImplementedException();
        }

        public List<UserAccount> SelectStaleUsersByLoginDate(DateTime loggedOnBefore)
        {
            throw new NotImplementedException();
        }

        public List<UserAccount> SelectUsers()
        {
            throw new NotImplementedException();
        }

        public List<UserAccount> SelectUsersByLoginDate(DateTime loggedOnSince)
        {
            throw new NotImplementedException();
        }

        public void VacuumDatabase()
        {
            throw new NotImplementedException();
        }
    }
}
