/*
 * Makes sure the SQLite database and every table in the fixed list exist. EnsureDatabase reads the
 * named connection string from the app config and resolves a |DataDirectory| placeholder in its
 * data source. It creates the folder that the resolved path points into, then runs CREATE TABLE IF
 * NOT EXISTS for each definition in turn on one open connection. A second call on an existing
 * database leaves its tables and rows untouched. GetDataLibraryVersion is a separate static helper
 * and shares no state with it.
 */
using System;
using System.Configuration;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;

namespace DrameMex.MadLink.Client.Infrastructure
{
    /// <summary>
    /// Creates the local database of MADLink.NET, and each table the program reads or writes, when
    /// they are missing.
    /// </summary>
    public class LocalDatabaseBuilder
    {
        /// <summary>
        /// Each entry follows "CREATE TABLE IF NOT EXISTS " verbatim, so it must be a valid table
        /// name plus column list. Editing an entry changes no table already present in an existing
        /// database file. The double quotes make SQLite read User as a plain identifier.
        /// </summary>
        private static readonly string[] TableDefinitions =
        {
            "\"User\" (UserId INTEGER PRIMARY KEY, LoginEmailAddress TEXT NOT NULL, PasswordHash TEXT, UserItemGroup TEXT, LastLogonDate DATETIME)",
            "DownloadLog (TableName TEXT NOT NULL, AccountNumber INTEGER, UserItemGroup TEXT, DateChanged DATETIME)",
            "Item (ItemId INTEGER PRIMARY KEY, Description TEXT, DrugFamilyId INTEGER)",
            "ScanCode (ScanCode TEXT PRIMARY KEY, ItemId INTEGER)",
            "ItemSearch (ItemId INTEGER PRIMARY KEY, SearchText TEXT)",
            "DrugFamily (DrugFamilyId INTEGER PRIMARY KEY, Name TEXT)",
            "DrugFamilyRestriction (DrugFamilyId INTEGER, Restriction TEXT)",
            "Cost (AccountNumber INTEGER NOT NULL, ItemId INTEGER NOT NULL, UnitCost NUMERIC, PRIMARY KEY (AccountNumber, ItemId))",
            "HistoryPurchaseSummary (AccountNumber INTEGER NOT NULL, ItemId INTEGER, Quantity INTEGER, LastPurchaseDate DATETIME)",
            "UserItem (UserItemGroup TEXT NOT NULL, ItemId INTEGER)",
            "AccountQuantityOnHand (AccountNumber INTEGER NOT NULL, ItemId INTEGER, Quantity INTEGER)",
            "ItemQuantityOnHand (ItemId INTEGER PRIMARY KEY, Quantity INTEGER)",
            "WeCareSearchItem (ItemId INTEGER PRIMARY KEY, Description TEXT)"
        };

        /// <summary>
        /// The name of an entry in the app config's connectionStrings section, looked up again on
        /// every EnsureDatabase call.
        /// </summary>
        private readonly string _connectionStringName;
        private readonly Logger _logger;

        public LocalDatabaseBuilder(string connectionStringName, Logger logger)
        {
            _connectionStringName = connectionStringName;
            _logger = logger;
        }

        /// <summary>
        /// The version of the loaded assembly of that name.
        /// </summary>
        public static string GetDataLibraryVersion(string assemblyName)
        {
            // Throws when no assembly of that name can be loaded.
            return Assembly.Load(assemblyName).GetName().Version.ToString();
        }

        public void EnsureDatabase()
        {
            // If the config has no entry of that name, the indexer returns null, and this line
            // throws before anything is created.
            var connectionString = ConfigurationManager.ConnectionStrings[_connectionStringName].ConnectionString;
            // For example, |DataDirectory|local.db becomes C:\App\local.db when no DataDirectory
            // value is set and the base folder is C:\App\.
            var dataSource = new SQLiteConnectionStringBuilder(connectionString).DataSource
                .Replace("|DataDirectory|", AppDomain.CurrentDomain.GetData("DataDirectory") as string ?? AppDomain.CurrentDomain.BaseDirectory);
            // SQLite creates a missing database file but not missing folders. CreateDirectory does
            // nothing when the folder already exists. The resolved path is used only for this
            // step; the connection below gets the unchanged string.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dataSource)));

            using var connection = new SQLiteConnection(connectionString);
            // Opening creates an empty database file when none exists.
            connection.Open();
            foreach (var tableDefinition in TableDefinitions)
            {
                using var command = new SQLiteCommand("CREATE TABLE IF NOT EXISTS " + tableDefinition, connection);
                command.ExecuteNonQuery();
            }
        }
    }
}
