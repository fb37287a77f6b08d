/*
 * Turns order files dropped into watched folders into orders sent to the MADLink service. There is
 * one folder for each import configuration the service returns for each user in the local
 * database. LoadImportConfigurations creates a watcher per folder, queues the files already there,
 * and swaps the new watchers in under a lock it shares with Dispose. Every file goes to
 * ImportFile, which skips a path already being imported, parses the lines, submits the order with
 * the user's credentials and moves the file into an Imported subfolder. Import failures are
 * logged, and the file stays where it is.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DrameMex.MadLink.Client.Infrastructure.Interfaces;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes.Import;
using DrameMex.MadLink.Core.SupportingTypes;
using DrameMex.Wcf.Common;

namespace DrameMex.MadLink.Client.Infrastructure.Services
{
    /// <summary>
    /// Watches the folders of the users' import configurations and sends each order file that
    /// appears there to the MADLink service as an order for the configuration's account.
    /// </summary>
    public class AutoOrderImporter : IDisposable
    {
        private const string ImportedFolderName = "Imported";
        private const int ReadAttempts = 5;

        /// <summary>
        /// Holds the paths whose import is running; it is shared by watcher and pool threads and
        /// guarded by locking the set itself.
        /// </summary>
        private readonly HashSet<string> _filesInProgress = new HashSet<string>();
        private bool _isDisposed;
        private readonly Logger _logger;
        private readonly IUserRepository _userRepository;
        private List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();
        private readonly object _watchersLock = new object();

        public AutoOrderImporter(Logger logger, IUserRepository userRepository)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _userRepository = userRepository ?? throw new ArgumentNullException(nameof(userRepository));
        }

        public void Dispose()
        {
            lock (_watchersLock)
            {
                _isDisposed = true;
                _watchers.ForEach(watcher => watcher.Dispose());
                _watchers.Clear();
            }
        }

        /// <summary>
        /// Replaces the watched folders with those the service now gives for each local user. The
        /// files already in a folder are imported too, so a file left by a failed import is tried
        /// again here.
        /// </summary>
        public void LoadImportConfigurations()
        {
            List<UserAccount> users;
            try
            {
                // Without the user list nothing is reloaded, and the current watchers stay in
                // place.
                users = _userRepository.SelectUsers();
            }
            catch (Exception ex)
            {
                _logger.WriteEvent("Failed to read the users whose orders are imported.", ex);
                return;
            }

            var watchers = new List<FileSystemWatcher>();
            foreach (var user in users)
            {
                try
                {
                    // A user whose configurations fail to load is logged and skipped, and the
                    // other users' folders are still watched.
                    using var proxy = CreateProxy(user);
                    foreach (var configuration in proxy.ClientChannel.GetImportConfigurations(user.UserId))
                    {
                        // CreateDirectory creates a missing folder and returns it in either case,
                        // so the watcher gets the folder's full path.
                        var watcher = new FileSystemWatcher(Directory.CreateDirectory(configuration.FolderPath).FullName);
                        // Each handler keeps the user and configuration of its own pass through
                        // the loop.
                        watcher.Created += (s, e) => ImportFile(e.FullPath, user, configuration);
                        watcher.Renamed += (s, e) => ImportFile(e.FullPath, user, configuration);
                        watcher.EnableRaisingEvents = true;
                        watchers.Add(watcher);
                        foreach (var path in Directory.GetFiles(watcher.Path))
                        {
                            // Existing files are imported on the pool, so loading does not wait
                            // for their imports. A file the new watcher also reports reaches
                            // ImportFile twice, and ImportFile handles the repeat.
                            ThreadPool.QueueUserWorkItem(_ => ImportFile(path, user, configuration));
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.WriteEvent($"Failed to load the import configurations of {user}.", ex);
                }
            }

            lock (_watchersLock)
            {
                // Dispose ran while the folders were loading, so the new watchers are disposed
                // instead of installed.
                if (_isDisposed)
                {
                    watchers.ForEach(watcher => watcher.Dispose());
                    throw new ObjectDisposedException(nameof(AutoOrderImporter));
                }

                // The old watchers are stopped only after the new ones are already raising events,
                // so folders in both sets are watched without a gap.
                _watchers.ForEach(watcher => watcher.Dispose());
                _watchers = watchers;
            }
        }

        /// <summary>
        /// Reads an order file: one line per item, the item number and the quantity separated by a
        /// comma. Blank lines are skipped.
        /// </summary>
        private static List<OrderLine> ReadOrderLines(string path)
        {
            var orderLines = new List<OrderLine>();
            var lines = ReadAllLines(path);
            for (var i = 0; i < lines.Length; i++)
            {
                if (lines[i].Trim().Length == 0)
                {
                    continue;
                }

                // A line such as "A100, 3" splits into two fields; "A100" or "A100,3,1" does not,
                // and either one fails the whole file.
                var fields = lines[i].Split(',');
                var itemNumber = fields[0].Trim();
                if (fields.Length != 2 || itemNumber.Length == 0)
                {
                    throw new InvalidImportException($"{path}, line {i + 1}: expected an item number and a quantity separated by a comma.");
                }

                // Trimming also strips the '\r' that Split('\n') leaves on CRLF lines, so "A100,
                // 3\r" gives 3. Zero, negative and non-numeric quantities are rejected.
                if (!int.TryParse(fields[1].Trim(), out var quantity) || quantity <= 0)
                {
                    throw new InvalidImportException($"{path}, line {i + 1}: the quantity \"{fields[1].Trim()}\" is not a whole number above zero.");
                }

                orderLines.Add(new OrderLine { ItemNumber = itemNumber, Quantity = quantity });
            }

            // An empty file read on the last attempt arrives as one blank line and fails here.
            if (orderLines.Count == 0)
            {
                throw new InvalidImportException($"{path}: the file has no order lines.");
            }

            return orderLines;
        }

        /// <summary>
        /// A file still being written is either locked by its writer or still empty, so it is read
        /// again a few times before it is taken as it is.
        /// </summary>
        private static string[] ReadAllLines(string path)
        {
            // There are up to five attempts, 200 ms apart, which is 0.8 s of waiting in all; an
            // IOException on the fifth attempt reaches ImportFile.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    // FileShare.None makes the open fail with an IOException while any other
                    // handle is open on the file.
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None);
                    using var reader = new StreamReader(stream);
                    var text = reader.ReadToEnd();
                    if (text.Length > 0 || attempt == ReadAttempts)
                    {
                        return text.Split('\n');
                    }
                }
                catch (IOException) when (attempt < ReadAttempts)
                {
                }

                Thread.Sleep(200);
            }
        }

        private static MadLinkServiceProxy CreateProxy(UserAccount user)
        {
            // The header callback marks each call with the user's id and login address.
            return new MadLinkServiceProxy(user.LoginEmailAddress, user.PasswordHash, () =>
            {
                var header = DrameMexWcfMessageHeader.CreateDefaultHeader();
                header.UserId = user.UserId;
                header.UserName = user.LoginEmailAddress;
                return header;
            });
        }

        private void ImportFile(string path, UserAccount user, ImportConfiguration configuration)
        {
            // The watcher and a reload can both hand over the same file; only the first imports it.
            lock (_filesInProgress)
            {
                if (!_filesInProgress.Add(path))
                {
                    return;
                }
            }

            try
            {
                // The file may be gone because an earlier import moved it. A watcher also reports
                // the Imported folder when that folder is created, and File.Exists is false for
                // both.
                if (!File.Exists(path))
                {
                    return;
                }

                var order = new Order { AccountNumber = configuration.AccountNumber, FileName = Path.GetFileName(path), Lines = ReadOrderLines(path) };
                int orderNumber;
                using (var proxy = CreateProxy(user))
                {
                    orderNumber = proxy.ClientChannel.SubmitOrder(order);
                }

                _logger.WriteEvent($"Imported order: {orderNumber} ({order.FileName})");
                var importedFolder = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(path), ImportedFolderName)).FullName;
                // For example, order 52 read from a.csv becomes Imported\52_a.csv. The watcher
                // does not look into subfolders, so the moved file is not picked up again.
                File.Move(path, Path.Combine(importedFolder, $"{orderNumber}_{order.FileName}"));
            }
            catch (Exception ex)
            {
                _logger.WriteEvent($"Failed to import the order file {Path.GetFileName(path)}.", ex);
            }
            finally
            {
                lock (_filesInProgress)
                {
                    // The path is removed in every case, so a later event for the same path can
                    // import it.
                    _filesInProgress.Remove(path);
                }
            }
        }
    }
}
