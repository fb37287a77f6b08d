using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using DrameMex.MadLink.Client.Infrastructure;
using DrameMex.MadLink.Client.Infrastructure.Repository;
using DrameMex.MadLink.Client.Infrastructure.Services;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes.Import;
using Xunit;

namespace MadLinkDataUpdater.Tests
{
    public class ImportTests
    {
        /// <summary>
        /// Concurrent queues, because the callbacks that fill them can run on the importer's
        /// threads.
        /// </summary>
        private readonly ConcurrentQueue<string> _events = new ConcurrentQueue<string>();
        private readonly ConcurrentQueue<Exception> _exceptions = new ConcurrentQueue<Exception>();
        /// <summary>
        /// A GUID in the name keeps each test's folder apart from every other test's.
        /// </summary>
        private readonly string _folder = Path.Combine(TestEnvironment.DataPath, "orders-" + Guid.NewGuid().ToString("N"));
        private readonly Logger _logger = new Logger();

        public ImportTests()
        {
            // The connection string name is set before the database is built and before any
            // repository is used.
            BaseRepository.SetConnectionStringName("MadLinkConnection");
            new LocalDatabaseBuilder("MadLinkConnection", _logger).EnsureDatabase();
            using var connection = new SQLiteConnection(ConfigurationManager.ConnectionStrings["MadLinkConnection"].ConnectionString);
            connection.Open();
            // Clears the User table and inserts user 1 with the same values as the server data in
            // CreateData.
            using var command = new SQLiteCommand("DELETE FROM \"User\"; INSERT INTO \"User\" (UserId, LoginEmailAddress, PasswordHash) VALUES (1, 'user@example.com', 'hash')", connection);
            command.ExecuteNonQuery();
            _logger.CollectEventInfoCallback = logEvent => _events.Enqueue(logEvent.EventText);
            _logger.CollectExceptionCallback = (message, exception, level) => _exceptions.Enqueue(exception);
        }

        /// <summary>
        /// User 1 owns account 42, and the import configuration ties that user and account to the
        /// given folder.
        /// </summary>
        private static XElement CreateData(string folder) => new XElement("MadLinkServer",
            new XElement("User", new XAttribute("UserId", 1), new XAttribute("LoginEmailAddress", "user@example.com"), new XAttribute("PasswordHash", "hash"),
                new XElement("Account", new XAttribute("AccountNumber", 42))),
            new XElement("ImportConfiguration", new XAttribute("UserId", 1), new XAttribute("FolderPath", folder), new XAttribute("AccountNumber", 42)));

        /// <summary>
        /// Polls up to 50 times at 100 ms, about five seconds, then checks once more so that the
        /// assertion gives the final answer.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 50 && !condition(); i++)
            {
                Thread.Sleep(100);
            }

            Assert.True(condition());
        }

        [Fact]
        public void OrderFileDroppedIntoTheFolder_IsSubmittedLoggedAndMovedAway()
        {
            using var server = new StandInServer(CreateData(_folder));
            using var importer = new AutoOrderImporter(_logger, new UserRepository());
            // The folder is never created in this test, so writing into it next relies on the
            // importer having made it.
            importer.LoadImportConfigurations();

            // The blank line and the spaces around " 67890 " check that empty lines are skipped
            // and fields are trimmed: the order must be 12345x2 and 67890x1.
            File.WriteAllText(Path.Combine(_folder, "order.csv"), "12345,2\r\n\r\n 67890 , 1\r\n");
            WaitFor(() => _events.Any(e => e.StartsWith("Imported order:")));

            // The message holds the order number the server returned, 1, and the file name.
            Assert.Equal("Imported order: 1 (order.csv)", _events.Single(e => e.StartsWith("Imported order:")));
            var order = Assert.Single(server.Server.MadLinkService.Orders);
            Assert.Equal("42: 12345x2 67890x1", order.AccountNumber + ":" + string.Concat(order.Lines.Select(l => $" {l.ItemNumber}x{l.Quantity}")));
            // The file moved to Imported with the order number as a prefix, and no other file is
            // left anywhere under the folder.
            Assert.Equal(new[] { Path.Combine(_folder, "Imported", "1_order.csv") }, Directory.GetFiles(_folder, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void BadOrderFiles_AreLoggedAsInvalidImportsNamingFileAndLine_AndStayWhereTheyWere()
        {
            // The files exist before the importer starts, so they must be picked up when the
            // configuration loads, not only on a later change.
            Directory.CreateDirectory(_folder);
            File.WriteAllText(Path.Combine(_folder, "quantity.csv"), "12345,2\n12345,two\n");
            File.WriteAllText(Path.Combine(_folder, "item.csv"), " ,2\n");
            File.WriteAllText(Path.Combine(_folder, "empty.csv"), "");

            using var server = new StandInServer(CreateData(_folder));
            using var importer = new AutoOrderImporter(_logger, new UserRepository());
            importer.LoadImportConfigurations();
            WaitFor(() => _exceptions.Count == 3);

            // Strips the folder prefix and sorts, because the three files may fail in any order.
            var messages = _exceptions.Select(e => Assert.IsType<InvalidImportException>(e).Message.Replace(_folder + Path.DirectorySeparatorChar, "")).OrderBy(m => m).ToList();
            // Only the text up to the first colon is compared: the file name, plus the line number
            // where there is one.
            Assert.Equal(new[] { "empty.csv:", "item.csv, line 1:", "quantity.csv, line 2:" }, messages.Select(m => m.Substring(0, m.IndexOf(':') + 1)));
            // GetFiles looks only at the top folder here, so all three files must still be there.
            Assert.Equal(3, Directory.GetFiles(_folder).Length);
            // No order is sent, not even from quantity.csv's valid first line.
            Assert.Empty(server.Server.MadLinkService.Orders);
        }

        [Fact]
        public void Reload_WatchesTheChangedFolderInstead()
        {
            var oldFolder = Path.Combine(_folder, "old");
            var newFolder = Path.Combine(_folder, "new");
            using var server = new StandInServer(CreateData(oldFolder));
            using var importer = new AutoOrderImporter(_logger, new UserRepository());
            importer.LoadImportConfigurations();

            server.Server.Data.Element("ImportConfiguration").SetAttributeValue("FolderPath", newFolder);
            importer.LoadImportConfigurations();
            // The new folder is not created here, so the reload must have made it.
            File.WriteAllText(Path.Combine(newFolder, "new.csv"), "12345,1");
            WaitFor(() => _events.Any(e => e.StartsWith("Imported order:")));

            // A watcher left on the old folder would take this file within the time the new
            // folder's import took.
            File.WriteAllText(Path.Combine(oldFolder, "old.csv"), "12345,1");
            // Gives any watcher still on the old folder half a second to take the file.
            Thread.Sleep(500);

            Assert.Equal("Imported order: 1 (new.csv)", _events.Single(e => e.StartsWith("Imported order:")));
            // The old file is still there, so nothing imported it.
            Assert.True(File.Exists(Path.Combine(oldFolder, "old.csv")));
        }
    }
}
