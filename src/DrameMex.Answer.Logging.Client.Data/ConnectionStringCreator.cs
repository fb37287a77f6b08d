using System;
using System.Data.SQLite;

namespace DrameMex.Answer.Logging.Client.Data
{
    public static class ConnectionStringCreator
    {
        /// <summary>
        /// Dates are kept and read back as UTC.
        /// </summary>
        public static string CreateConnectionStringFromDatabasePath(string databasePath)
        {
            return new SQLiteConnectionStringBuilder { DataSource = databasePath, DateTimeKind = DateTimeKind.Utc }.ConnectionString;
        }
    }
}
