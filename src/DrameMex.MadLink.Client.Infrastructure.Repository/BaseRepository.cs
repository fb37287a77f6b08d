/*
 * Keeps the name of a connection string from the application configuration and opens new
 * connections with it. The name is static, so setting it once applies to every repository.
 */
using System.Configuration;
using System.Data.SQLite;

namespace DrameMex.MadLink.Client.Infrastructure.Repository
{
    /// <summary>
    /// Opens connections to the local database named by the connection string.
    /// </summary>
    public class BaseRepository
    {
        public static string ConnectionStringName { get; private set; }

        public static void SetConnectionStringName(string connectionStringName)
        {
            ConnectionStringName = connectionStringName;
        }

        /// <summary>
        /// The caller owns the open connection and must dispose it; SetConnectionStringName must
        /// have run first.
        /// </summary>
        protected static SQLiteConnection OpenConnection()
        {
            var connection = new SQLiteConnection(ConfigurationManager.ConnectionStrings[ConnectionStringName].ConnectionString);
            connection.Open();
            return connection;
        }
    }
}
