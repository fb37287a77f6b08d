/*
 * Runs as a tray-icon application context that keeps a desktop install current in the background.
 * On startup a worker thread saves system information, loads logging settings, runs a first status
 * check, and starts the upgrade, status, download and auto-import timers. Each status check can
 * come from the timer, the startup thread or the main form. It confirms disk space, validates the
 * machine ID, deletes users not seen for a week, and pulls the server's install configuration and
 * applies its intervals. It then may uninstall the companion client program or this one. Logged
 * SQLite and import exceptions become balloon tips posted to the window thread, and exit hides the
 * icon after optionally submitting logs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Reflection;
using System.Security;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Torridex.CustomConfiguration;
using DrameMex.Answer.Logging.Client.Submission;
using DrameMex.MadLink.Client.Infrastructure.Interfaces;
using DrameMex.MadLink.Client.Infrastructure.Repository;
using DrameMex.MadLink.Client.Infrastructure.Services;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes.Import;
using DrameMex.MadLink.Core.SupportingTypes;
using DrameMex.MadLink.Core.SupportingTypes.Faults;
using DrameMex.ProgramUpdater;
using DrameMex.SystemChecker;
using DrameMex.WindowsControls;
using DrameMex.Wcf.Client;

namespace MadLinkDataUpdater
{
    /// <summary>
    /// Owns the tray icon, the main form and the background services for the life of the message
    /// loop; disposing it disposes each of them.
    /// </summary>
    public class MadLinkUpdater : ApplicationContext
    {
        private IContainer _components;
        private NotifyIcon _notifyIcon;

        private readonly AutoOrderImporter _autoOrderImporter;
        /// <summary>
        /// Counts communication failures across every instance and thread;
        /// LogCommunicationException raises it with Interlocked so concurrent callers never lose a
        /// count.
        /// </summary>
        private static Int32 _communicationExceptionCount;
        /// <summary>
        /// Guards _isCheckingProgramStatus so only one status check runs at a time, since the
        /// timer's Elapsed handler, the startup thread and the main form can all call in on
        /// different threads.
        /// </summary>
        private readonly object _isCheckingProgramStatusLock = new object();
        /// <summary>
        /// Length of the removal countdown once no users remain; also quoted in the log message
        /// when the countdown expires.
        /// </summary>
        private readonly TimeSpan _noUsersLeftTimeout = TimeSpan.FromDays(14);
        private readonly object _programStatusCheckedOnLock = new object();

        /// <summary>
        /// Process names searched in the current session when the client program must be closed,
        /// either for its uninstall or for a machine ID change.
        /// </summary>
        private readonly String[] MadLinkProcessNames = { "MadLink", "MADLinkCompact" };
        private readonly DataDownloader _dataDownloader;
        /// <summary>
        /// Starts false and is set only when ValidateMachineId returns true, so a failed or
        /// unreachable check is repeated on every status check.
        /// </summary>
        private Boolean _hasValidMachineId;
        private readonly MadLinkDataUpdaterInstaller _installer;
        private Boolean _isCheckingProgramStatus;
        /// <summary>
        /// Most recent logon among the users deleted as stale in the current check; null when none
        /// were stale or the query failed. CheckSelfUninstallStatus reads it to date the countdown,
        /// so DeleteStaleUsers must run first.
        /// </summary>
        private DateTime? _lastUserLogonDate;
        private readonly Logger _logger;
        private readonly MainForm _mainForm;
        private readonly System.Timers.Timer _programConfigurationUpdateTimer;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first unforced check is never skipped as too recent.
        /// </summary>
        private DateTime _programStatusCheckedOn;
        /// <summary>
        /// Users whose last logon is before today minus this many days are treated as stale and
        /// deleted.
        /// </summary>
        private const Int32 UserLoginMaxDays = 7;
        /// <summary>
        /// Used by DisplayBalloonTipMessage to post every balloon, whatever thread raises it.
        /// </summary>
        private readonly SynchronizationContext _synchronizationContext;
        private readonly SystemInformationUpdater _systemInformationUpdater;
        private readonly IUserRepository _userRepository;
        public const String MadLinkProgramName = "MADLink.NET";
        private static readonly Guid MadLinkProgramId = MadLinkProgramUninstaller.MadLinkProgramId;

        /// <summary>
        /// Wiring order matters: the form exists before the synchronization context is captured,
        /// the icon and installer exist before the startup thread runs, and InitializeStartup comes
        /// last because its worker thread uses every service built here.
        /// </summary>
        public MadLinkUpdater(Logger logger)
        {
            // Published first so static callers can reach this instance even while construction
            // continues.
            CurrentContext = this;

            _mainForm = new MainForm(logger);
            // The main form's creation installs the window thread's context that balloons go through.
            _synchronizationContext = SynchronizationContext.Current;
            _mainForm.CheckStatusCallback = CheckProgramStatusFromMainForm;
            _logger = logger;
            // Every exception the logger records is passed to CollectLoggedException, which
            // decides whether the user sees it.
            _logger.CollectExceptionCallback = CollectLoggedException;

            InitializeComponent();

            _installer = new MadLinkDataUpdaterInstaller(_mainForm, logger);
            _installer.LaunchInstallerCompleted += Installer_LaunchInstallerCompleted;
            _mainForm.CheckForUpgradeCallback = _installer.CheckForUpgrade;
            _userRepository = new UserRepository();
            _systemInformationUpdater = new SystemInformationUpdater(logger);
            _dataDownloader = new DataDownloader(logger, _userRepository);
            // The timer starts at the default interval; CheckProgramStatus later replaces it with
            // the server's StatusCheckInterval.
            var checkInterval = ProgramInstallConfiguration.UpdateCheckIntervalDefault;
            _programConfigurationUpdateTimer = new System.Timers.Timer(checkInterval.TotalMilliseconds);
            _programConfigurationUpdateTimer.Elapsed += ProgramConfigurationUpdateTimer_Elapsed;
            _autoOrderImporter = new AutoOrderImporter(logger, _userRepository);
            LogEventSubmitter = new LogEventSubmitter();
            // Batch progress and failures of log submission are only written to the local log.
            LogEventSubmitter.BatchSubmissionStarted += (o, e) => logger.WriteEvent(e.Message);
            LogEventSubmitter.BatchSubmissionCompleted += (o, e) => logger.WriteEvent(e.Message);
            LogEventSubmitter.BatchSubmissionFailed += (o, e) => logger.WriteEvent(e.Message);
            LogEventSubmitter.ConfigurationUpdated += LogEventSubmitter_ConfigurationUpdated;
            LogEventSubmitter.ConfigurationUpdateFailed += LogEventSubmitter_ConfigurationUpdateFailed;
            LogEventSubmitter.DatabaseWriteFailed += LogEventSubmitter_DatabaseWriteFailed;
            // Enabled before any server configuration arrives; LoadLogEventSubmitterConfiguration
            // replaces its settings later on the startup thread.
            LogEventSubmitter.IsEnabled = true;

            InitializeStartup();
        }

        public static MadLinkUpdater? CurrentContext { get; private set; }

        public LogEventSubmitter LogEventSubmitter { get; }

        /// <summary>
        /// Skips an unforced call made within one timer interval of the last completed check, and
        /// any call made while another check is running; forced calls skip only the second test.
        /// </summary>
        private void CheckProgramStatus(Boolean isCheckForced = false)
        {
            if (!isCheckForced)
            {
                var now = DateTime.Now;
                var timeSinceLastCheck = now.Subtract(_programStatusCheckedOn);

                // Example: with a 300000 ms interval and a check that finished 240000 ms ago,
                // 240000 <= 300000, so the call returns without doing anything.
                if (timeSinceLastCheck.TotalMilliseconds <= _programConfigurationUpdateTimer.Interval)
                {
                    //We checked the status too recently.
                    return;
                }
            }

            // The test and the set happen under one lock, so two threads cannot both see false and
            // both start a check.
            lock (_isCheckingProgramStatusLock)
            {
                if (_isCheckingProgramStatus)
                {
                    return;
                }

                _isCheckingProgramStatus = true;
            }

            // The flag is cleared even when a step throws, so later checks still run.
            try
            {
                _logger.WriteEvent("Updating config and checking status.");

                // Runs first because it ends the process when the system drive is too full to go
                // on.
                EnsureHardDriveSpace();

                if (!_hasValidMachineId)
                {
                    _hasValidMachineId = ValidateMachineId();
                }

                // Must precede CheckSelfUninstallStatus, which reads the _lastUserLogonDate this
                // sets.
                DeleteStaleUsers();

                // Never null: on a server failure it returns a default configuration carrying only
                // the user, machine and program identity.
                var configuration = GetProgramConfiguration();
                // Values are written only when they differ; assigning a System.Timers.Timer
                // Interval restarts its countdown, so leaving an unchanged value alone keeps the
                // timer on schedule.
                if (_installer.UpdateInterval != configuration.UpdateCheckInterval)
                {
                    _installer.UpdateInterval = configuration.UpdateCheckInterval;
                }

                if (TimeSpan.FromMilliseconds(_programConfigurationUpdateTimer.Interval) != configuration.StatusCheckInterval)
                {
                    _programConfigurationUpdateTimer.Interval = configuration.StatusCheckInterval.TotalMilliseconds;
                }

                // The client program is checked before this program, because a self-uninstall ends
                // the process.
                CheckMadLinkUninstallStatus();
                CheckSelfUninstallStatus(configuration);
            }
            finally
            {
                lock (_isCheckingProgramStatusLock)
                {
                    _isCheckingProgramStatus = false;
                }
            }

            // Reached only when no step threw, so a failed check keeps the old timestamp and the
            // next unforced call is not held back.
            lock (_programStatusCheckedOnLock)
            {
                _programStatusCheckedOn = DateTime.Now;
            }
        }

        /// <summary>
        /// Called by the main form on user request: forces a status check past the recency test,
        /// then reloads the auto-import and logging configurations.
        /// </summary>
        private void CheckProgramStatusFromMainForm()
        {
            CheckProgramStatus(true);
            _autoOrderImporter.LoadImportConfigurations();
            LoadLogEventSubmitterConfiguration();
        }

        /// <summary>
        /// Uninstalls the client program when its server configuration asks for it immediately or
        /// its uninstall date is today or earlier; an unreachable server yields null and nothing
        /// happens.
        /// </summary>
        private void CheckMadLinkUninstallStatus()
        {
            var madLinkClientConfiguration = GetMadLinkClientProgramConfiguration();
            if (madLinkClientConfiguration == null)
            {
                return;
            }

            var isUninstallRequired = madLinkClientConfiguration.IsImmediateUninstallRequired == true;
            if (!isUninstallRequired)
            {
                // Example: an UninstallOn of tomorrow returns here, while one of today or
                // yesterday falls through to the uninstall. A null date never triggers it without
                // the immediate flag.
                var uninstallOn = madLinkClientConfiguration.UninstallOn?.Date;
                if (!uninstallOn.HasValue || uninstallOn.Value > DateTime.Today)
                {
                    //No uninstall required.
                    return;
                }
            }

            _logger.WriteEvent("Uninstalling MADLink.NET: " + madLinkClientConfiguration.UninstallReason, EventLevel.Warning);
            UninstallMadLinkClient(madLinkClientConfiguration.UninstallReason);
            // Blocks the calling thread for five seconds before the self-uninstall check
            // continues.
            Task.Delay(TimeSpan.FromSeconds(5)).Wait();
        }

        /// <summary>
        /// Decides whether this program removes itself. The immediate flag wins outright. Otherwise
        /// an empty local user store starts or completes a dated countdown saved on the server, and
        /// any remaining user clears it.
        /// </summary>
        private void CheckSelfUninstallStatus(ProgramInstallConfiguration configuration)
        {
            // if the immediate flag is set, the uninstall regardless of if there are users or not
            var isUninstallRequired = configuration.IsImmediateUninstallRequired == true;
            if (isUninstallRequired)
            {
                _logger.WriteEvent("Starting " + Application.ProductName + " uninstall because IsImmediateUninstallRequired flag was set: " + configuration.UninstallReason, EventLevel.Warning);
                UninstallSelf();
                return;
            }

            int userCount;
            try
            {
                // A failed user query returns without touching the countdown, so a database error
                // neither starts nor cancels removal.
                userCount = _userRepository.SelectUsers().Count;
            }
            catch (Exception ex)
            {
                _logger.WriteEvent("Failed to check for remaining user accounts.", ex, EventLevel.Error);
                return;
            }

            if (userCount == 0)
            {

                // A saved date means a countdown is already running; removal happens once that
                // date is today or past.
                if (configuration.UninstallOn != null)
                {
                    if (configuration.UninstallOn.Value.Date > DateTime.Today)
                    {
                        //No uninstall required.
                        return;
                    }

                    _logger.WriteEvent("Starting " + Application.ProductName + " uninstall because there have been no" +
                                       $" valid users for {_noUsersLeftTimeout.TotalDays} days.");
                    UninstallSelf();
                    return;
                }

                //Start countdown before uninstalling.
                configuration.UninstallReason = "No more users on the machine.";
                // Example: if the most recent stale user last logged on 20 days ago, the date is 6
                // days ago. The next lines raise it to today, so removal follows on the next
                // check. With no such date the countdown runs 14 days from today.
                configuration.UninstallOn = (_lastUserLogonDate ?? DateTime.Today).Date.Add(_noUsersLeftTimeout).Date;
                if (configuration.UninstallOn < DateTime.Today)
                {
                    configuration.UninstallOn = DateTime.Today;
                }

                // The countdown exists only once the server accepts it; a failed save logs its own
                // error, and the next check sees no date and tries again.
                if (SaveProgramConfiguration(configuration))
                {
                    _logger.WriteEvent(
                        $"No more users on this machine. Program will be removed on {configuration.UninstallOn:d}.");
                }
            }
            else
            {
                //Reset the self-uninstall timer.
                if (!configuration.UninstallOn.HasValue)
                {
                    //No self-uninstall check needed.
                    return;
                }

                // Clearing and saving the date stops the countdown; a failed save leaves it on the
                // server until a later check succeeds.
                configuration.UninstallOn = null;
                if (SaveProgramConfiguration(configuration))
                {
                    _logger.WriteEvent("Program removal countdown stopped because a user has logged in.");
                }
            }
        }

        /// <summary>
        /// Deletes local data for every user whose last logon is older than UserLoginMaxDays, and
        /// records the newest logon among them.
        /// </summary>
        private void DeleteStaleUsers()
        {
            List<DrameMex.Wcf.Common.UserAccount> staleUsers;
            try
            {
                // Cleared first so a failed query leaves no date from an earlier check.
                _lastUserLogonDate = null;
                staleUsers = _userRepository.SelectStaleUsersByLoginDate(DateTime.Today.AddDays(-UserLoginMaxDays));
                // Sorting by LastLogonDate and taking the last item gives the latest date; an
                // empty list gives null.
                var mostRecent = staleUsers.OrderBy(u => u.LastLogonDate).LastOrDefault();
                _lastUserLogonDate = mostRecent?.LastLogonDate;
            }
            catch (Exception ex)
            {
                _logger.WriteEvent("Failed to check for stale user accounts.", ex, EventLevel.Error);
                return;
            }

            // Walks backwards so RemoveAt does not shift items still to be visited. A user whose
            // deletion throws is logged and kept in the list while the rest continue.
            for (var i = staleUsers.Count - 1; i >= 0; i--)
            {
                var user = staleUsers[i];
                try
                {
                    _logger.WriteEvent($"User has not logged in since {user.LastLogonDate:d}. Deleting local record: {user}.");
                    _userRepository.DeleteAllUserData(user);
                    staleUsers.RemoveAt(i);
                }
                catch (Exception ex)
                {
                    _logger.WriteEvent($"Failed to delete local user: {user}", ex, EventLevel.Error);
                }
            }
        }

        /// <summary>Revert to showing user messages for SQLite errors.</summary>
        /// <remarks>By default, SQlite exceptions are not displayed to the user.
        /// Some integration exceptions should be shown though,
        /// such as when the disk is full.</remarks>
        public void CollectLoggedException(String message, Exception exception, EventLevel eventLevel)
        {
            // Only SQLite and InvalidImportException exceptions reach the user; any other logged
            // exception stays in the log alone.
            if (exception is SQLiteException sqlException)
            {
                if (sqlException.ResultCode == System.Data.SQLite.SQLiteErrorCode.Locked ||
                    sqlException.ResultCode == System.Data.SQLite.SQLiteErrorCode.Busy)
                {
                    //Not urgent. These are not actionable by the user.
                    return;
                }

                // Full, IoErr and Corrupt replace the logged message with advice; any other SQLite
                // code keeps the caller's message, and the exception text is appended either way.
                if (sqlException.ResultCode == System.Data.SQLite.SQLiteErrorCode.Full)
                {
                    message = "The database or disk is full. You may need to compact the database or free up disk space.";
                }
                else if (sqlException.ResultCode == System.Data.SQLite.SQLiteErrorCode.IoErr)
                {
                    message = "The database encountered an I/O error. You may need to recreate the database.";
                }
                else if (sqlException.ResultCode == System.Data.SQLite.SQLiteErrorCode.Corrupt)
                {
                    message = "The database is corrupt. Call support to recreate it.";
                }
                
                DisplayBalloonTipMessage(message, exception, eventLevel);
            }
            else if (exception is InvalidImportException importException)
            {
                // Show the exception immediately so that any import errors are obvious to the user,
                // and not just emailed to the devs, where they may miss it.
                DisplayBalloonTipMessage(message, importException, eventLevel);
            }
        }

        /// <summary>
        /// Maps Warning to a warning icon and Error to an error icon, and every other level shows
        /// as information. A null message shows only the exception text. Otherwise the message and
        /// the exception text are joined by a blank line, e.g. "Sync failed", a blank line, then
        /// "disk I/O error".
        /// </summary>
        public void DisplayBalloonTipMessage(String message, Exception exception, EventLevel eventLevel = EventLevel.Error)
        {
            var tooltipIcon = ToolTipIcon.Info;
            switch (eventLevel)
            {
                case EventLevel.Warning:
                    tooltipIcon = ToolTipIcon.Warning;
                    break;
                case EventLevel.Error:
                    tooltipIcon = ToolTipIcon.Error;
                    break;
            }

            message = message == null ? exception.Message : $"{message}{Environment.NewLine}{Environment.NewLine}{exception.Message}";
            DisplayBalloonTipMessage(message, tooltipIcon);
        }

        /// <summary>
        /// Posting returns at once without waiting for the balloon, so callers on worker threads
        /// are not blocked.
        /// </summary>
        public void DisplayBalloonTipMessage(String message, ToolTipIcon toolTipIcon = ToolTipIcon.Info)
        {
            // Shown on the window thread whichever thread reports, so Mono paints and closes it.
            _synchronizationContext.Post(state => _notifyIcon.ShowBalloonTip((Int32) TimeSpan.FromSeconds(10).TotalMilliseconds,
                Application.ProductName, message, toolTipIcon), null);
        }

        /// <summary>
        /// Disposes the container first, which owns the main form, tray icon and context menu, then
        /// each background service and the log submitter. The services are disposed whether
        /// disposing is true or false; only the container depends on the flag.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (disposing && _components != null) _components.Dispose();
            _autoOrderImporter.Dispose();
            _dataDownloader.Dispose();
            _programConfigurationUpdateTimer.Dispose();
            _systemInformationUpdater.Dispose();
            _installer.Dispose();
            LogEventSubmitter.Dispose();

            base.Dispose(disposing);
        }

        /// <summary>
        /// When UpdateLocalDatabase returns false, the user gets a warning balloon asking them to
        /// wait.
        /// </summary>
        public void DownloadData()
        {
            if (_dataDownloader.UpdateLocalDatabase() == false)
            {
                DisplayBalloonTipMessage("Please wait for current download to finish.", ToolTipIcon.Warning);
            }
        }

        /// <summary>
        /// Ends the whole process when free space on the system drive is not above the limit, after
        /// a message box that closes itself after one minute.
        /// </summary>
        private void EnsureHardDriveSpace()
        {
            const Int32 megaByte = 1000000;
            long requiredFreeSpaceMb = 200;
            long? freeSpaceMb = new SystemInformationSnooper(_logger).GetSystemDriveAvailableSpace();

            // The limit is 200 × 1000000 = 200000000. A null result from the snooper compares
            // false, so it also leads to the exit.
            if (freeSpaceMb > requiredFreeSpaceMb * megaByte)
            {
                return;
            }

            TimedMessageBox.Show($"Your system drive has less than {requiredFreeSpaceMb} MB of free space.{Environment.NewLine}" +
                                 $"{Environment.NewLine}" +
                                 $"{ Application.ProductName} cannot function and will now exit.",
                Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error,
                TimeSpan.FromMinutes(1));

            Environment.Exit(0);
        }

        /// <summary>
        /// Common exit path: detaches the logger callbacks, optionally submits pending log events,
        /// then ends the message loop.
        /// </summary>
        private void Exit(Boolean submitLog)
        {
            // Detached first so exceptions logged during shutdown no longer produce balloons
            // through CollectLoggedException.
            _logger.CollectExceptionCallback = null;
            _logger.CollectEventInfoCallback = null;

            if (submitLog)
            {
                try
                {
                    // A submission failure is logged and does not stop the exit.
                    LogEventSubmitter.SubmitLogEvents();
                }
                catch (Exception ex)
                {
                    _logger.WriteEvent("Failed to submit log on exit.", ex, EventLevel.Error);
                }
            }

            ExitThreadCore();
        }

        /// <summary>
        /// Hides the tray icon before the message loop ends so it does not remain in the
        /// notification area.
        /// </summary>
        protected override void ExitThreadCore()
        {
            HideNotifyIcon();

            base.ExitThreadCore();
        }

        /// <summary>
        /// No is the default button and the dialog can be cancelled; only Yes exits, and that path
        /// submits logs first.
        /// </summary>
        public void ExitWithPrompt()
        {
            const String instruction = "Are you sure you want to exit?";
            const String content = "This will stop updating pricing and quantity on hand, auto-importing, and submitting error logs!";
            TaskDialogResult result = TaskDialog.Show(_mainForm, new TaskDialogOptions
            {
                AllowDialogCancellation = true,
                MainInstruction = instruction,
                Content = content,
                CommonButtons = TaskDialogCommonButtons.YesNo,
                DefaultButton = TaskDialogDefaultButton.No,
                MainIcon = TaskDialogIcon.Warning,
            });

            if (result == TaskDialogResult.Yes)
            {
                Exit(true);
            }
        }

        /// <summary>
        /// Looks up the client program's install record by putting its program ID into the same
        /// user and machine search. Connection and timeout failures log as informational and others
        /// as errors, and both return null.
        /// </summary>
        private ProgramInstallConfiguration? GetMadLinkClientProgramConfiguration()
        {
            try
            {
                return GetProgramConfiguration(new ProgramInstallConfiguration
                {
                    InstalledAsUserName = MadLinkProgramUninstaller.GetCurrentUserName(),
                    MachineId = _logger.MachineId,
                    ProgramId = MadLinkProgramId
                });
            }
            catch (Exception ex) when (ex is CommunicationException or TimeoutException)
            {
                _logger.WriteEvent(
                    "Failed to get MADLink.NET program configuration to check for uninstall.", ex,
                    EventLevel.Informational);
                return null;
            }
            catch (Exception ex)
            {
                _logger.WriteEvent("Failed to get MADLink.NET program configuration to check for uninstall.", ex,
                    EventLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// Asks the server for this program's install record. On any failure or a null reply it
        /// builds a default record with the search's user, machine and program ID, so callers
        /// always get an object.
        /// </summary>
        private ProgramInstallConfiguration GetProgramConfiguration()
        {
            ProgramInstallConfiguration? configuration = null;
            var search = new ProgramInstallConfiguration
            {
                InstalledAsUserName = MadLinkProgramUninstaller.GetCurrentUserName(),
                MachineId = _logger.MachineId,
                ProgramId = AssemblyMetadata.EntryAssemblyMetadata.Guid
            };

            try
            {
                configuration = GetProgramConfiguration(search);
            }
            catch (Exception ex) when (ex is CommunicationException or TimeoutException)
            {
                _logger.WriteEvent("Failed to get program configuration.", ex, EventLevel.Informational);
            }
            catch (Exception ex)
            {
                _logger.WriteEvent("Failed to get program configuration.", ex, EventLevel.Error);
            }

            if (configuration != null)
            {
                return configuration;
            }

            //Return a default configuration when we cannot contact the server.
            configuration = new ProgramInstallConfiguration();
            configuration.InstalledAsUserName = search.InstalledAsUserName;
            configuration.MachineId = search.MachineId;
            configuration.ProgramId = search.ProgramId;

            return configuration;
        }

        /// <summary>
        /// Opens a fresh service proxy per call and disposes it when the call returns or throws;
        /// exceptions go to the caller.
        /// </summary>
        private static ProgramInstallConfiguration GetProgramConfiguration(ProgramInstallConfiguration search)
        {
            using var client = new ProgramUpdateServiceProxy();
            return client.ClientChannel.GetProgramInstallConfiguration(search);
        }
  
        /// <summary>
        /// Re-enters itself through Invoke when called off the form's thread, so the icon changes
        /// on the thread that owns it. Any exception, such as from an already disposed form, is
        /// swallowed so exiting carries on.
        /// </summary>
        private void HideNotifyIcon()
        {
            try
            {
                if (_mainForm.InvokeRequired)
                {
                    _mainForm.Invoke(new Action(HideNotifyIcon));
                }
                else
                {
                    _notifyIcon.Visible = false;
                }
            }
                // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }
        }

        /// <summary>
        /// Adding the main form and icon to _components ties their disposal to Dispose. A left
        /// click toggles the form through NotifyIcon_MouseClick, while the context menu offers only
        /// the prompted exit.
        /// </summary>
        private void InitializeComponent()
        {
            _components = new Container();
            _components.Add(_mainForm);
            _notifyIcon = new NotifyIcon(_components);
            _notifyIcon.Text = $"{Application.ProductName} {Application.ProductVersion}";
            _notifyIcon.Icon = Properties.Resources.Red_Chain_link;
            _notifyIcon.Visible = true;
            _notifyIcon.MouseClick += NotifyIcon_MouseClick;

            var exitMenuItem = new ToolStripMenuItem();
            exitMenuItem.Text = "E&xit";
            exitMenuItem.Click += (o, e) => ExitWithPrompt();

            var contextMenu = new ContextMenuStrip(_components);
            contextMenu.SuspendLayout();
            contextMenu.Items.AddRange(new ToolStripItem[] { exitMenuItem });
            contextMenu.ResumeLayout(false);
            _notifyIcon.ContextMenuStrip = contextMenu;
        }

        /// <summary>
        /// Records the start time, then runs the rest of startup on a new thread so server calls do
        /// not hold up the message loop.
        /// </summary>
        private void InitializeStartup()
        {
            UpdateProgramStartTime();

            //Save system info before performing any processes that might throw unhandled exceptions.
            var thread = new Thread(() =>
            {
                // Logging settings load before the first status check, and the timers start only
                // after that check and the upgrade check finish. An ObjectDisposedException ends
                // the thread quietly; other exceptions are not caught here.
                try
                {
                    _systemInformationUpdater.SaveCustomerSystemInformation();
                    LoadLogEventSubmitterConfiguration();
                    CheckProgramStatus();
                    _installer.CheckForUpgrade();
                    _installer.StartUpgradeTimer();
                    _programConfigurationUpdateTimer.Start();
                    _dataDownloader.StartDataDownloadTimer();
                    _autoOrderImporter.LoadImportConfigurations();
                }
                catch (ObjectDisposedException)
                {
                }
            });

            thread.Start();
        }

        /// <summary>
        /// Kills every process in the current session with either name, showing a balloon before
        /// each. A failed kill is logged and the loop moves on, and each process object is disposed
        /// either way.
        /// </summary>
        private void KillMadLinkClients()
        {
            foreach (var name in MadLinkProcessNames)
            {
                foreach (var process in ProcessHelper.GetSessionProcessesByName(name))
                {
                    try
                    {
                        DisplayBalloonTipMessage("Closing MADLink.NET to uninstall it.");
                        process.Kill();
                    }
                    catch (Exception ex)
                    {
                        _logger.WriteEvent($"Failed to kill process: {process.ProcessName}", ex,
                            EventLevel.Error);
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
            }
        }
        /// <summary>
        /// Pulls the machine's logging configuration from the server, and a null reply keeps the
        /// current settings. Connection and timeout failures log as informational, anything else as
        /// an error.
        /// </summary>
        private void LoadLogEventSubmitterConfiguration()
        {
            try
            {
                using var client = new LogSubmissionServiceProxy();
                var configuration = client.ClientChannel.GetClientLogConfiguration(_logger.MachineId);
                if (configuration != null)
                {
                    LogEventSubmitter.LoadConfiguration(configuration);
                }
            }
            catch (Exception ex)
            {
                var level = ex is CommunicationException or TimeoutException
                    ? EventLevel.Informational
                    : EventLevel.Error;
                _logger.WriteEvent("Failed to get logging configuration.", ex, level);
            }
        }

        /// <summary>
        /// Blocked machines log at informational level without counting. Every other failure raises
        /// the shared counter and is logged as an error only on every fiftieth count, e.g. 50 and
        /// 100, so a long outage does not flood error reports.
        /// </summary>
        public static void LogCommunicationException(Logger logger, String message, Exception ex)
        {
            var faultException = ex as FaultException<MadLinkFault>;
            if (faultException?.Detail.IsMachineBlocked == true)
            {
                logger.WriteEvent($"Server access is blocked: {message}", ex, EventLevel.Informational);
                return;
            }

            var count = Interlocked.Increment(ref _communicationExceptionCount);
            var logAsError = count % 50 == 0;
            // Example: count 1 gives "(1 communication error)" and count 2 gives "(2 communication
            // errors)".
            var errorMessage = $"{message} ({count} communication error{(count == 1 ? null : "s")})";
            logger.WriteEvent(errorMessage, ex, logAsError ? EventLevel.Error : EventLevel.Informational);
        }

        /// <summary>
        /// Returns true only when the save call returns without throwing; connection and timeout
        /// failures log as informational, others as errors.
        /// </summary>
        private Boolean SaveProgramConfiguration(ProgramInstallConfiguration configuration)
        {
            try
            {
                using var client = new ProgramUpdateServiceProxy();
                client.ClientChannel.SaveProgramInstallConfiguration(configuration);
                return true;
            }
            catch (Exception ex) when (ex is CommunicationException or TimeoutException)
            {
                _logger.WriteEvent("Failed to save program configuration.", ex, EventLevel.Informational);
                return false;
            }
            catch (Exception ex)
            {
                _logger.WriteEvent("Failed to save program configuration.", ex, EventLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Closes running client processes first, then uninstalls. The completion handler acts only
        /// on success and marshals its balloon and message box onto the form's thread. A null
        /// reason is reported as a server request.
        /// </summary>
        private void UninstallMadLinkClient(String? reason)
        {
            KillMadLinkClients();

            var uninstaller = new MadLinkProgramUninstaller(_logger);
            uninstaller.UninstallCompleted += (s, e) =>
            {
                if (e.Error == null)
                {
                    Action action = () =>
                    {
                        var message = $"Uninstalled {e.ProgramName} {e.Version}: {reason ?? "The server requested it."}";
                        DisplayBalloonTipMessage(message, ToolTipIcon.Info);
                        TimedMessageBox.Show(message, Application.ProductName, MessageBoxButtons.OK,
                            MessageBoxIcon.Information, TimeSpan.FromMinutes(1));
                    };

                    if (_mainForm.InvokeRequired)
                        _mainForm.BeginInvoke(action);
                    else
                        action();
                }
            };
            uninstaller.Uninstall(MadLinkProgramName, MadLinkProgramId, null, null);
        }

        /// <summary>
        /// Stops the downloader and importer, uninstalls this program, then ends the process at
        /// once, so ExitThreadCore and log submission never run.
        /// </summary>
        private void UninstallSelf()
        {
            _dataDownloader.Dispose();
            _autoOrderImporter.Dispose();

            var uninstaller = new MadLinkProgramUninstaller(_logger);
            uninstaller.Uninstall(Application.ProductName, AssemblyMetadata.EntryAssemblyMetadata.Guid, null, null);
            Environment.Exit(0);
        }

        /// <summary>
        /// Builds the last-run record from the program start time, which is null when unset, and
        /// hands the server call to ThreadStarter with a failure message.
        /// </summary>
        private void UpdateProgramStartTime()
        {
            //Save the last program run time off the main thread.
            //This is not terribly urgent, but it might cause a delay if it runs during startup.
            Action work = () =>
            {
                var program = new CustomerInstalledSoftware
                {
                    InstalledAsUserName = MadLinkProgramUninstaller.GetCurrentUserName(),
                    LastRunOnUtc = ProgramTestOptions.ProgramStartTime?.ToUniversalTime(),
                    MachineId = _logger.MachineId,
                    Name = AssemblyMetadata.EntryAssemblyMetadata.Product,
                    ProgramId = AssemblyMetadata.EntryAssemblyMetadata.Guid
                };

                using var client = new ProgramUpdateServiceProxy();
                client.ClientChannel.UpdateLastRunTime(program);
            };
            var starter = new ThreadStarter(_logger);
            starter.StartThreadWithRetries(work, "Failed to save last program start time.");
        }

        /// <summary>
        /// Returns true when the server says the current ID is fine or a replacement was created.
        /// It returns false on any server failure or when no new ID can be made, so the check
        /// repeats next time.
        /// </summary>
        private Boolean ValidateMachineId()
        {
            try
            {
                using var client = new ProgramUpdateServiceProxy();
                var isNewMachineIdRequired = client.ClientChannel.IsNewMachineIdRequired(_logger.MachineId);
                if (!isNewMachineIdRequired)
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is CommunicationException or TimeoutException)
            {
                _logger.WriteEvent("Failed to check if new MachineId is required.", ex, EventLevel.Informational);
                return false;
            }
            catch (Exception ex)
            {
                _logger.WriteEvent("Failed to check if new MachineId is required.", ex, EventLevel.Error);
                return false;
            }

            var previousMachineId = _logger.MachineId;
            var newMachineId = new MachineIdHandler(_logger) { AllowThrowingExceptions = false }.CreateMachineId();
            if (newMachineId == null)
            {
                _logger.WriteEvent($"Failed to create new MachineId. {previousMachineId} will be used until it can be replaced.",
                    EventLevel.Error);
                return false;
            }

            _logger.WriteEvent($"MachineId {previousMachineId} will be replaced with {newMachineId}.", EventLevel.Warning);

            // The new ID goes to the logger and is saved with the system information before the
            // client program is closed.
            _logger.MachineId = newMachineId.Value;
            _systemInformationUpdater.SaveCustomerSystemInformation();

            DisplayBalloonTipMessage("Closing MADLink.NET to update this machine's Id.");
            KillMadLinkClients();

            return true;
        }

        /// <summary>
        /// Once the installer has been launched, this program exits without submitting logs.
        /// </summary>
        private void Installer_LaunchInstallerCompleted(Object? sender, DrameMex.ProgramUpdater.UpdateEventArgs e)
        {
            Exit(false);
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread, so this check can overlap others and relies on
        /// CheckProgramStatus's lock.
        /// </summary>
        private void ProgramConfigurationUpdateTimer_Elapsed(Object? sender, System.Timers.ElapsedEventArgs e)
        {
            CheckProgramStatus();
        }

        /// <summary>
        /// Applies the server's enable flag and level to the logger before writing the message, so
        /// the message itself passes the new filter.
        /// </summary>
        private void LogEventSubmitter_ConfigurationUpdated(Object? sender, LogSubmissionEventArgs e)
        {
            var submitter = (LogEventSubmitter)sender;
            _logger.IsEnabled = submitter.Configuration.IsLoggingEnabled;
            _logger.EventLevel = submitter.Configuration.EventLevel;
            _logger.WriteEvent(e.Message);
        }

        /// <summary>
        /// Connection and timeout failures log as informational, others as errors.
        /// </summary>
        private void LogEventSubmitter_ConfigurationUpdateFailed(Object? sender, LogSubmissionEventArgs e)
        {
            var level = e.Exception is CommunicationException or TimeoutException
                ? EventLevel.Informational
                : EventLevel.Error;
            _logger.WriteEvent($"Failed to update logging configuration: {e.Exception.Message}", e.Exception, level);
        }

        /// <summary>
        /// Exits without submitting logs, since the logging database cannot be written.
        /// </summary>
        private void LogEventSubmitter_DatabaseWriteFailed(Object? sender, LogSubmissionEventArgs e)
        {
            DisplayBalloonTipMessage("Exiting: logging database is not writable.\r\n\r\nCall support to fix this.", ToolTipIcon.Error);
            Exit(false);
        }

        /// <summary>
        /// Only left clicks toggle the form. A minimized form is restored to normal first so
        /// showing it brings it up at full size, and a newly shown form is activated.
        /// </summary>
        private void NotifyIcon_MouseClick(Object? sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            if (_mainForm.WindowState == FormWindowState.Minimized)
            {
                _mainForm.WindowState = FormWindowState.Normal;
            }

            _mainForm.Visible = !_mainForm.Visible;

            if (_mainForm.Visible)
            {
                _mainForm.Activate();
            }
        }
    }
}
