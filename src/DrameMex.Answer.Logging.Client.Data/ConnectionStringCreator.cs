using System.Data.SQLite;

namespace DrameMex.Answer.Logging.Client.Data
{
    public static class ConnectionStringCreator
    {
        public static string CreateConnectionStringFromDatabasePath(string databasePath)
        {
            return new SQLiteConnectionStringBuilder { DataSource = databasePath }.ConnectionString;
        }
    }
}
