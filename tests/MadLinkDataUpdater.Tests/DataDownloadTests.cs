using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using DrameMex.MadLink.Client.Infrastructure.Repository;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;
using DrameMex.Wcf.Common;
using Microsoft.Win32;
using Xunit;

namespace MadLinkDataUpdater.Tests
{
    public class DataDownloadTests
    {
        /// <summary>
        /// The eleven local tables that the full download followed by timed actions 1 to 5 must
        /// leave non-empty.
        /// </summary>
        private static readonly string[] Tables = { "Item", "ScanCode", "ItemSearch", "DrugFamily", "DrugFamilyRestriction", "Cost",
            "HistoryPurchaseSummary", "UserItem", "AccountQuantityOnHand", "ItemQuantityOnHand", "WeCareSearchItem" };

        /// <summary>
        /// Gets the text of every logged event through the callback set in the constructor; the
        /// assertions match these texts exactly.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// The "N" Guid folder is new for each test instance, so each test logs into its own new
        /// log database.
        /// </summary>
        private readonly Logger _logger = new Logger(Path.Combine(TestEnvironment.DataPath, Guid.NewGuid().ToString("N"), "Log.sqlite"));
        private readonly XElement _data = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MadLinkServer.xml"));

        public DataDownloadTests()
        {
            Assert.NotNull(TestEnvironment.DataPath);
            // This is the same connection string name that Execute uses, so the repositories and
            // the test's own SQL reach one database.
            BaseRepository.SetConnectionStringName("MadLinkConnection");
            var databasePath = Path.Combine((string)AppDomain.CurrentDomain.GetData("DataDirectory"), "MADLink.sqlite");
            // Deleting the old file means no rows are left over from an earlier test.
            if (File.Exists(databasePath))
            {
                File.Delete(databasePath);
            }

            _logger.MachineId = Guid.NewGuid();
            _logger.CollectEventInfoCallback = e => _log.Add(e.EventText);
            DrameMexWcfMessageHeader.GetMachineIdCallback = () => _logger.MachineId;
        }

        [Fact]
        public void DownloadAllData_ThenTheTimedActions_FillEveryTable()
        {
            _data.Elements("Table").First(t => (string)t.Attribute("Name") == "WebPortalCost").Element("Row").Value = $"42|1001|11.95|{DateTime.Now.AddHours(-1):s}";
            using var server = new StandInServer(_data);
            using var downloader = CreateDownloader(1);

            Assert.True(downloader.UpdateLocalDatabase());
            Assert.Contains("Downloaded 3 Item rows.", _log);
            Assert.Equal(5L, Execute("SELECT count(*) FROM Cost"));
            Assert.Equal("Amoxicillin 500 mg capsules, 100 0300000010011", Execute("SELECT SearchText FROM ItemSearch WHERE ItemId = 1001"));

            // Runs the timed actions at places 1 to 5 in the private list at once, in that order;
            // place 0 is run by another test.
            RunTimedActions(downloader, 1, 2, 3, 4, 5);
            Assert.All(Tables, table => Assert.NotEqual(0L, Execute($"SELECT count(*) FROM {table}")));
            // The web portal's cost changes since a day before the first run.
            Assert.Equal(11.95m, Execute("SELECT UnitCost FROM Cost WHERE AccountNumber = 42 AND ItemId = 1001"));
            Assert.Equal(2.99m, Execute("SELECT UnitCost FROM Cost WHERE AccountNumber = 42 AND ItemId = 1002"));

            // Marks a download as still running, so UpdateLocalDatabase must refuse with false and
            // log the wait message.
            typeof(DataDownloader).GetField("_isDownloading", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(downloader, true);
            Assert.False(downloader.UpdateLocalDatabase());
            Assert.Contains("Wait for current download to finish.", _log);
        }

        [Fact]
        public void DownloadAllData_StopsWhenTheServiceDoesNotAllowDownloads()
        {
            _data.Add(new XElement("Machine", new XAttribute("MachineId", _logger.MachineId), new XAttribute("CanDownloadData", false)));
            using var server = new StandInServer(_data);
            using var downloader = CreateDownloader(1);

            downloader.UpdateLocalDatabase();
            Assert.Contains("Item download is not allowed at this time.", _log);
            Assert.Equal(0L, Execute("SELECT count(*) FROM Item"));
        }

        [Fact]
        public void DownloadAllData_DeletesAUserWhoseLogonIsRefused()
        {
            using var server = new StandInServer(_data);
            using var downloader = CreateDownloader(1);
            server.Server.Data.Element("User").SetAttributeValue("PasswordHash", "changed");

            downloader.UpdateLocalDatabase();
            Assert.Contains(_log, line => line.EndsWith("Local user will be deleted."));
            Assert.Equal(0L, Execute("SELECT count(*) FROM \"User\""));
        }

        [Fact]
        public void TimedUpdate_SkipsTablesUpToDate_DownloadsASharedAccountOnce_AndGoesOnPastAFailedTable()
        {
            // User 2 holds account 43; the Assert.Single below requires that account's Cost rows
            // to be downloaded only once in the run.
            _data.Add(new XElement("User", new XAttribute("UserId", 2), new XAttribute("LoginEmailAddress", "annex@example.com"),
                new XAttribute("PasswordHash", "hash2"), new XElement("Account", new XAttribute("AccountNumber", 43))));
            // Gives DrugFamily a bogus column so that its update fails. The test then expects the
            // failure to be logged, no DownloadLog entry for DrugFamily, and the later tables to
            // be filled all the same.
            _data.Elements("Table").First(t => (string)t.Attribute("Name") == "DrugFamily").Element("Columns").Value = "DrugFamilyId|Bogus";
            _data.Element("UpdaterConfiguration").SetAttributeValue("MasterTableUpdateInterval", "00:01:00");
            using var server = new StandInServer(_data);
            using var downloader = CreateDownloader(1, 2);
            var repository = new DownloadLogRepository();
            // Seeds the last download times: Item 5 minutes ago, ScanCode 25 hours ago and Cost
            // for account 42 11 hours ago. The assertions expect only ScanCode to be downloaded
            // again.
            Execute("INSERT INTO DownloadLog (TableName, AccountNumber, DateChanged) VALUES ('Item', NULL, @p0), ('ScanCode', NULL, @p1), ('Cost', 42, @p2)",
                DateTime.Now.AddMinutes(-5), DateTime.Now.AddHours(-25), DateTime.Now.AddHours(-11));

            RunTimedActions(downloader, 0);
            Assert.Contains(_log, line => line.StartsWith("Item table already up to date"));
            Assert.Contains("Downloaded 3 ScanCode rows.", _log);
            Assert.Contains(_log, line => line.StartsWith("Cost table for 00042 already up to date"));
            Assert.Single(_log, "Downloaded 2 Cost rows for 43.");
            Assert.Contains("Failed to update the DrugFamily table.", _log);
            Assert.Null(repository.SelectDownloadLogInfo(ClientMasterTable.DrugFamily, null, null));
            Assert.Equal(3L, Execute("SELECT count(*) FROM HistoryPurchaseSummary"));
            Assert.True(repository.SelectDownloadLogInfo(ClientMasterTable.Cost, 43, null).DateChanged > DateTime.Now.AddMinutes(-1));

            // The configuration refresh shortens the master tables' interval to a minute.
            typeof(DataDownloader).GetMethod("ConfigurationUpdateTimer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(downloader, new[] { new System.Timers.Timer(10000), null });
            // Clearing the log leaves only the second run's events for the next assertion.
            _log.Clear();
            // Item's entry is now 5 minutes old, which is more than the one-minute interval, so
            // Item is downloaded again.
            RunTimedActions(downloader, 0);
            Assert.Contains("Downloaded 3 Item rows.", _log);
        }

        [Fact]
        public void SessionSwitch_ALockKeepsTheTimerTicking_AndAnUnlockDownloadsUnlessADownloadRuns()
        {
            using var server = new StandInServer(_data);
            using var downloader = CreateDownloader(1);
            // Kept so the test can check that the download timer stays enabled through lock and
            // unlock.
            var timer = (System.Timers.Timer)typeof(DataDownloader).GetField("_dataDownloadTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(downloader);
            void Invoke(string method, object sender, EventArgs e) => typeof(DataDownloader).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(downloader, new[] { sender, e });
            void Switch(SessionSwitchReason reason) => Invoke("SystemEvents_SessionSwitch", null, new SessionSwitchEventArgs(reason));

            Switch(SessionSwitchReason.SessionLock);
            // A timer tick while the session is locked must not leave the timer disabled.
            Invoke("DataDownloadTimer_Elapsed", timer, null);
            Assert.True(timer.Enabled);

            // The user unlocks while Download All Data runs.
            var unlocked = false;
            // Switches to unlock when the first Item rows are logged, in the middle of the
            // download. The flag allows only one such switch, and the single ItemSearch build then
            // shows the unlock started no second download.
            _logger.CollectEventInfoCallback = e =>
            {
                _log.Add(e.EventText);
                if (e.EventText == "Downloaded 3 Item rows." && !unlocked)
                {
                    unlocked = true;
                    Switch(SessionSwitchReason.SessionUnlock);
                }
            };
            Assert.True(downloader.UpdateLocalDatabase());
            Assert.Single(_log, "Built 3 ItemSearch rows.");

            // With no download running, an unlock does start one, so ItemSearch is built a second
            // time.
            Switch(SessionSwitchReason.SessionUnlock);
            Assert.Equal(2, _log.Count(line => line == "Built 3 ItemSearch rows."));
            Assert.True(timer.Enabled);
        }

        private DataDownloader CreateDownloader(params int[] userIds)
        {
            // Progress reports are logged at once rather than on the thread pool.
            SynchronizationContext.SetSynchronizationContext(new InlineSynchronizationContext());
            // Each requested user is copied into the local User table with the same logon, hash
            // and item group. LastLogonDate is userId minutes ago, so user 1 logged on 1 minute
            // ago and user 2 logged on 2 minutes ago.
            var downloader = new DataDownloader(_logger, new UserRepository());
            foreach (var userId in userIds)
            {
                var user = _data.Elements("User").Single(u => (int)u.Attribute("UserId") == userId);
                Execute("INSERT INTO \"User\" (UserId, LoginEmailAddress, PasswordHash, UserItemGroup, LastLogonDate) VALUES (@p0, @p1, @p2, @p3, @p4)", userId,
                    (string)user.Attribute("LoginEmailAddress"), (string)user.Attribute("PasswordHash"), (string)user.Attribute("UserItemGroup"), DateTime.Now.AddMinutes(-userId));
            }

            return downloader;
        }

        /// <summary>
        /// Calls each chosen action's callback straight away, in the order given, instead of
        /// waiting for its timer; an index past the list's end throws.
        /// </summary>
        private static void RunTimedActions(DataDownloader downloader, params int[] indexes)
        {
            var timedActions = (List<TimedAction>)typeof(DataDownloader).GetField("_timedActions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(downloader);
            foreach (var index in indexes)
            {
                timedActions[index].RunActionCallback();
            }
        }

        private static object Execute(string sql, params object[] values)
        {
            using var connection = new SQLiteConnection(ConfigurationManager.ConnectionStrings["MadLinkConnection"].ConnectionString);
            connection.Open();
            using var command = new SQLiteCommand(sql, connection);
            for (var i = 0; i < values.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, values[i]);
            }

            return command.ExecuteScalar();
        }

        /// <summary>
        /// Post runs the callback at once on the calling thread instead of queueing it, so progress
        /// events reach _log before the call that raised them returns.
        /// </summary>
        private class InlineSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => d(state);
        }
    }
}
