/*
 * Drives periodic self-upgrade of the running program. A System.Timers.Timer calls
 * CheckForUpgrade, which first asks a remote service whether upgrading is allowed (skipped in test
 * mode) and then calls ProgramUpdater.AutoUpdate. The updater reports progress through four events
 * that are logged here. The installer-launched event is passed on to subscribers only on success,
 * while download and launch failures also show a balloon tip. After each update-info download,
 * whether it succeeded or failed, a background thread removes legacy ClickOnce installations once
 * per instance. The timer does not run until StartUpgradeTimer is called, and Dispose stops it.
 */
using System;
using System.Configuration;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Timers;
using static Torridex.CustomConfiguration.AssemblyMetadata;
using DrameMex.MadLink.Client.Infrastructure;
using DrameMex.MadLink.Client.Infrastructure.Services;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;
using DrameMex.MadLink.Core.SupportingTypes;
using DrameMex.ProgramUpdater;

namespace MadLinkDataUpdater
{
    public class MadLinkDataUpdaterInstaller : IDisposable
    {
        /// <summary>
        /// Set before the uninstall thread starts, so legacy ClickOnce removal is attempted at most
        /// once per instance even though the update-info event fires on every check.
        /// </summary>
        private bool _hasRunClickOnceUninstall;
        /// <summary>
        /// Guards CheckForUpgrade against overlapping calls, for example a timer tick arriving
        /// while an earlier AutoUpdate is still running.
        /// </summary>
        private bool _isCheckingForUpgrade;
        private readonly Logger _logger;
        private readonly ProgramUpdater _programUpdater;
        private readonly System.Timers.Timer _upgradeTimer;

        #region Constructors

        public MadLinkDataUpdaterInstaller(MainForm mainForm, Logger logger)
        {
            _logger = logger;
            _upgradeTimer = new System.Timers.Timer();
            _upgradeTimer.Elapsed += UpgradeTimer_Elapsed;
            // Starts from the configured default interval; UpdateInterval can change it later.
            _upgradeTimer.Interval = ProgramInstallConfiguration.UpdateCheckIntervalDefault.TotalMilliseconds;

            var softwareUpdateUrl = ConfigurationManager.AppSettings["SoftwareUpdateUrl"];

            // An empty URL is only logged; construction continues and the updater is still created
            // with that value.
            if (string.IsNullOrWhiteSpace(softwareUpdateUrl))
            {
                logger.WriteEvent("Failed to configure for updates. Download URL is empty.", EventLevel.Error);
            }

            _programUpdater = new ProgramUpdater(softwareUpdateUrl, null, Assembly.GetEntryAssembly());
            _programUpdater.SynchronizingObject = mainForm;
            _programUpdater.DownloadingUpdateInfo += ProgramUpdater_DownloadingUpdateInfo;
            _programUpdater.DownloadUpdateInfoCompleted += ProgramUpdater_DownloadUpdateInfoCompleted;
            _programUpdater.DownloadInstallerCompleted += ProgramUpdater_DownloadInstallerCompleted;
            _programUpdater.LaunchInstallerCompleted += ProgramUpdater_LaunchInstallerCompleted;
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised only when the updater reports a successful installer launch; failures are logged
        /// and shown to the user instead.
        /// </summary>
        public event EventHandler<UpdateEventArgs> LaunchInstallerCompleted;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the interval between program upgrade checks.
        /// </summary>
        public TimeSpan UpdateInterval
        {
            // The timer stores its interval as milliseconds in a double; for example, 30 minutes
            // round-trips as 1,800,000 ms.
            get { return TimeSpan.FromMilliseconds(_upgradeTimer.Interval); }
            set { _upgradeTimer.Interval = value.TotalMilliseconds; }
        }

        #endregion

        #region Methods

        private bool CanCheckForUpgrade()
        {
            // Test mode skips the service query entirely and always permits the check.
            if (ProgramTestOptions.IsTestMode) return true;

            // A new proxy is created and disposed for each check, so no channel is held between
            // timer ticks.
            using (var programUpdateServiceProxy = new ProgramUpdateServiceProxy())
            {
                try
                {
                    var isUpgradeAllowed =
                        programUpdateServiceProxy.ClientChannel.IsProgramUpdateAllowed(
                            EntryAssemblyMetadata.Guid);
                    _logger.WriteEvent(string.Format("Program upgrade is {0}.",
                        isUpgradeAllowed ? "available" : "not available at this time"));

                    return isUpgradeAllowed;
                }
                catch (Exception e)
                    when (e is CommunicationException || e is TimeoutException)
                {
                    // Communication and timeout errors get dedicated logging, but every failure,
                    // of either kind, counts as not allowed, so this round is simply skipped.
                    MadLinkUpdater.LogCommunicationException(_logger,
                        "Failed to check if program upgrade is allowed.", e);
                    return false;
                }
                catch (Exception e)
                {
                    _logger.WriteEvent("Failed to check if program upgrade is allowed.", e);
                    return false;
                }
            }
        }

        /// <summary>
        /// Checks if a MAD-Link program update is available.
        /// </summary>
        /// <remarks>
        /// If one is available, the program updater component will download and run,
        /// making this function synchronous.
        /// </remarks>
        public void CheckForUpgrade()
        {
            // Short-circuit evaluation means the service is only queried when no check is already
            // in progress.
            if (_isCheckingForUpgrade || !CanCheckForUpgrade()) return;
            _isCheckingForUpgrade = true;
            _programUpdater.AutoUpdate();
            _isCheckingForUpgrade = false;
        }

        public void Dispose()
        {
            // Stop disables the timer before its resources are released.
            _upgradeTimer.Stop();
            _upgradeTimer.Dispose();
        }

        public void StartUpgradeTimer()
        {
            // Setting Enabled has the same effect as Start; the first check happens one full
            // interval later, not immediately.
            _upgradeTimer.Enabled = true;
        }

        private void TryUninstallLegacyClickOnceVersions()
        {
            if (_hasRunClickOnceUninstall) return;
            _hasRunClickOnceUninstall = true;

            // Making a web request and being potentially slow, don't call this directly from main UI thread
            new Thread(() =>
            {
                // First removes the ClickOnce entry for this product under the entry assembly's
                // GUID.
                var uninstaller = new MadLinkProgramUninstaller(_logger);
                uninstaller.UninstallClickOnce(System.Windows.Forms.Application.ProductName, EntryAssemblyMetadata.Guid);

                // I sure would like to know why the main program exe has its own uninstall entry, and why there are 2!
                var installers = UninstallInfo.GetUserPrograms("MADLink.NET");

                // The second removal, under the fixed data-updater ID, happens only if some
                // program registered under that name is not a ClickOnce install.
                if (installers.Any(u => !u.IsClickOnceInstall))
                    // MadLinkDataUpdater GUID was originally offline installer GUID.
                    // But with upgrade to click-once, guid changed (which changed its registry install folder name).
                    uninstaller.UninstallClickOnce("MADLink.NET", MadLinkProgramUninstaller.DataUpdaterProgramId);
            }).Start();
        }

        #endregion

        #region Private Methods

        #region ProgramUpdater Events

        private void ProgramUpdater_DownloadingUpdateInfo(object sender, EventArgs e)
        {
            _logger.WriteEvent("Checking for program update...");
        }

        private void ProgramUpdater_DownloadUpdateInfoCompleted(object sender, UpdateEventArgs e)
        {
            // Logs one of three outcomes: up to date, a newer version with its number, or no
            // update found.
            if (e.Exception == null)
            {
                _logger.WriteEvent(e.ProgramUpdateInfo.IsUpToDate
                    ? "Program is up to date."
                    : e.ProgramUpdateInfo.HasUpdate
                        ? string.Format("Version {0} available.", e.ProgramUpdateInfo.UpdateVersion)
                        : "No program update found.");
            }
            else
            {
                _logger.WriteEvent("Failed to download program update info.", e.Exception);
            }

            // Runs after both success and failure, so the legacy cleanup starts on the first
            // completed check regardless of network errors.
            TryUninstallLegacyClickOnceVersions();
        }

        private void ProgramUpdater_DownloadInstallerCompleted(object sender, UpdateEventArgs e)
        {
            if (e.Exception == null)
            {
                _logger.WriteEvent(string.Format("Downloaded version {0}.", e.ProgramUpdateInfo.UpdateVersion));
            }
            else
            {
                _logger.WriteEvent("Failed to download program update.", e.Exception);

                // Download failures reach the user through the current context's balloon tip as
                // well as the log.
                MadLinkUpdater.CurrentContext.DisplayBalloonTipMessage("Failed to download program update.",
                    e.Exception, EventLevel.Error);
            }
        }

        private void ProgramUpdater_LaunchInstallerCompleted(object sender, UpdateEventArgs e)
        {
            if (e.Exception == null)
            {
                // The event is null-checked, so the launch completes quietly when nothing has
                // subscribed.
                LaunchInstallerCompleted?.Invoke(this, e);
            }
            else
            {
                _logger.WriteEvent("Failed to update program.", e.Exception);

                MadLinkUpdater.CurrentContext.DisplayBalloonTipMessage("Failed to update program.",
                    e.Exception, EventLevel.Error);
            }
        }

        #endregion

        #region Timer Events

        private void UpgradeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Because this runs as a timer callback, anything thrown by CheckForUpgrade is logged
            // here rather than propagated.
            try
            {
                CheckForUpgrade();
            }
            catch (Exception ex)
            {
                _logger.WriteEvent("CheckForUpgrade() call failed.", ex);
            }
        }

        #endregion

        #endregion
    }
}
