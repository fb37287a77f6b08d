/*
 * Tests the upgrade path of MadLinkDataUpdaterInstaller and ProgramUpdater against a StandInServer
 * serving XML built by CreateData. CreateInstaller points the SoftwareUpdateUrl setting at the
 * server, sets private fields by reflection through Member and routes each logged event into _log
 * with its thread id. The tests check the logged texts and the thread that raised them, so the
 * assertions depend on the order and thread of logging.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;
using DrameMex.ProgramUpdater;
using Torridex.CustomConfiguration;
using Xunit;

namespace MadLinkDataUpdater.Tests
{
    public class UpgradeTests
    {
        /// <summary>
        /// A concurrent queue, because events are logged from timer and background threads as well
        /// as the test thread.
        /// </summary>
        private readonly ConcurrentQueue<(string Text, int ThreadId)> _log = new ConcurrentQueue<(string, int)>();

        public UpgradeTests()
        {
            Assert.NotNull(TestEnvironment.DataPath);
            // Mono's WCF holds pool threads for each of the stand-in's hosts; timers need more.
            ThreadPool.SetMinThreads(32, 32);
        }

        private IEnumerable<string> LogTexts => _log.Select(e => e.Text);

        /// <summary>
        /// CreateData(false, "99.1") gives a ProgramUpdate with IsAllowed='false' and a release
        /// 99.1 with SampleInstaller.exe; without a version no ProgramRelease is added.
        /// </summary>
        private static XElement CreateData(bool isAllowed, string version = null, string installer = "SampleInstaller.exe") => XElement.Parse(
            $"<MadLinkServer><ProgramUpdate ProgramId='{AssemblyMetadata.EntryAssemblyMetadata.Guid}' IsAllowed='{isAllowed.ToString().ToLower()}'/>" +
            (version == null ? null : $"<ProgramRelease Name='MadLinkDataUpdater' Version='{version}' Installer='{installer}'/>") + "</MadLinkServer>");

        /// <summary>
        /// Reads a non-public field, static or instance, or else a non-public instance property; a
        /// Type target reaches statics. A value is written to the field only when it is not null.
        /// </summary>
        private static object Member(object target, string name, object value = null)
        {
            var type = target as Type ?? target.GetType();
            var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            if (value != null) field.SetValue(target, value);
            return field?.GetValue(target) ?? type.GetProperty(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        private MadLinkDataUpdaterInstaller CreateInstaller(StandInServer server, EventHandler<UpdateEventArgs> launched = null, bool hasHandle = true)
        {
            // Mono builds AppSettings anew from the loaded section at each read: the section is changed.
            var configuration = (Configuration)Member(Member(typeof(ConfigurationManager), "configSystem"), "Configuration");
            // Every installer reads its update file from the running server.
            configuration.AppSettings.Settings["SoftwareUpdateUrl"].Value = new Uri(server.Server.BaseAddress, "update/MadLinkDataUpdater.xml").ToString();
            // A log database in a fresh folder keeps each installer's events apart.
            var logger = new Logger(Path.Combine(TestEnvironment.DataPath, Guid.NewGuid().ToString("N"), "Log.sqlite"));
            var form = new MainForm(logger);
            // Reading Handle creates the window; with hasHandle false the check short-circuits and
            // the form stays without a handle.
            Assert.True(!hasHandle || form.Handle != IntPtr.Zero);
            var installer = new MadLinkDataUpdaterInstaller(form, logger);
            // The test runner's domain has no entry assembly; and no legacy uninstall from a test.
            Member(Member(installer, "_programUpdater"), "_assembly", typeof(Program).Assembly);
            Member(installer, "_hasRunClickOnceUninstall", true);
            logger.CollectEventInfoCallback = e => _log.Enqueue((e.EventText, Thread.CurrentThread.ManagedThreadId));
            // The default handler throws, so an unexpected launch fails the test.
            installer.LaunchInstallerCompleted += launched ?? ((o, e) => throw new InvalidOperationException("launched"));
            return installer;
        }

        [Fact]
        public void CheckForUpgrade_DownloadsAndStartsANewerInstaller_OnlyWhenAllowed()
        {
            UpdateEventArgs launch = null;
            using (var server = new StandInServer(CreateData(false, "99.1")))
            {
                var installer = CreateInstaller(server, (o, e) => launch = e);
                installer.CheckForUpgrade();
                // While the upgrade is not allowed, the check logs only this line and downloads
                // nothing.
                Assert.Equal(new[] { "Program upgrade is not available at this time." }, LogTexts);
                server.Server.Data.Element("ProgramUpdate").SetAttributeValue("IsAllowed", true);
                installer.CheckForUpgrade();
            }

            Assert.Contains("Version 99.1 available.", LogTexts);
            Assert.Contains("Downloaded version 99.1.", LogTexts);
            var ranLog = Path.ChangeExtension(launch.ProgramUpdateInfo.InstallerPath, ".log");
            // The sample installer writes a .log beside itself; the test polls up to 100 × 100 ms,
            // about 10 s.
            for (var i = 0; i < 100 && !File.Exists(ranLog); i++) Thread.Sleep(100);
            Assert.Contains("SampleInstaller ran", File.ReadAllText(ranLog));
        }

        [Fact]
        public void CheckForUpgrade_FromAnotherThread_BeforeTheMainFormHasAHandle_RaisesLaunchOnTheFormsThread()
        {
            // As the start-up thread and the upgrade timer call it before the window is first shown.
            int? launchThreadId = null;
            using (var server = new StandInServer(CreateData(true, "99.3")))
            {
                var installer = CreateInstaller(server, (o, e) => launchThreadId = Thread.CurrentThread.ManagedThreadId, false);
                new Thread(installer.CheckForUpgrade) { IsBackground = true }.Start();
                // Pumps messages for up to 500 × 20 ms, about 10 s, so a launch posted to this
                // thread can run.
                for (var i = 0; i < 500 && launchThreadId == null; i++, Thread.Sleep(20))
                {
                    Application.DoEvents();
                }
            }

            Assert.Equal(Thread.CurrentThread.ManagedThreadId, launchThreadId);
        }

        [Fact]
        public void CheckForUpgrade_FailedInstallerDownload_ShowsBalloonAndStops()
        {
            // MadLinkUpdater can't be built in a test yet; the balloon needs only its NotifyIcon.
            var updater = (MadLinkUpdater)FormatterServices.GetUninitializedObject(typeof(MadLinkUpdater));
            GC.SuppressFinalize(updater);
            var notifyIcon = new NotifyIcon();
            var balloons = 0;
            notifyIcon.BalloonTipShown += (o, e) => balloons++;
            Member(updater, "_notifyIcon", notifyIcon);
            Member(updater, "_synchronizationContext", new WindowsFormsSynchronizationContext());
            // Setting the static CurrentContext lets the installer's failure path find this
            // updater and its NotifyIcon.
            typeof(MadLinkUpdater).GetProperty(nameof(MadLinkUpdater.CurrentContext)).SetValue(null, updater);

            // Missing.exe is named in the release but not served, so the installer download fails.
            using (var server = new StandInServer(CreateData(true, "99.2", "Missing.exe")))
            {
                CreateInstaller(server).CheckForUpgrade();
            }

            Assert.Equal("Failed to download program update.", LogTexts.Last());
            Assert.True(UpdaterRun.WaitUntil(() => balloons == 1));
        }

        [Fact]
        public void UpgradeTimer_UpToDate_RaisesTheEventsOnTheFormsThread()
        {
            // Advertising the assembly's own version makes the check find the program up to date.
            using (var server = new StandInServer(CreateData(true, typeof(Program).Assembly.GetName().Version.ToString())))
            using (var installer = CreateInstaller(server))
            {
                installer.UpdateInterval = TimeSpan.FromMilliseconds(200);
                installer.StartUpgradeTimer();
                for (var i = 0; i < 100 && !LogTexts.Contains("Program is up to date."); i++, Thread.Sleep(20))
                {
                    // Stopped once the first check is under way, so that no later one outlives the test.
                    if (LogTexts.Any()) installer.Dispose();
                    Application.DoEvents();
                }
            }

            // The up-to-date event must be logged on the test's thread, where the forms run.
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, _log.First(e => e.Text == "Program is up to date.").ThreadId);
        }

        [Fact]
        public void AutoUpdate_ReportsAFailedStepInItsEventOnly_AndComparesVersions()
        {
            using (var server = new StandInServer(CreateData(true)))
            {
                var events = new List<string>();
                var updater = new ProgramUpdater(new Uri(server.Server.BaseAddress, "update/MadLinkDataUpdater.xml").ToString(), null, typeof(Program).Assembly);
                updater.DownloadUpdateInfoCompleted += (o, e) => events.Add(e.Exception?.GetType().Name ?? $"{e.ProgramUpdateInfo.HasUpdate} {e.ProgramUpdateInfo.IsUpToDate}");
                updater.DownloadInstallerCompleted += (o, e) => events.Add("installer");
                // With no ProgramRelease in the data, the first call is expected to report a
                // WebException through its event instead of throwing, and the installer event is
                // never raised.
                updater.AutoUpdate();
                // A release of 0.9 is expected to give HasUpdate false and IsUpToDate true.
                server.Server.Data.Add(CreateData(true, "0.9").Elements());
                updater.AutoUpdate();
                Assert.Equal(new[] { "WebException", "False True" }, events);
            }
        }

        [Fact]
        public void GetSessionProcessesByName_FindsAProgramThatMonoRuns()
        {
            // So newinstall's Program.TryKillPreviousVersion finds the copy already running.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 lets the system pick a free port, which is read and released for
            // the child to use.
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var startInfo = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MadLinkServer.exe"),
                $"MadLinkServer.xml {port}") { UseShellExecute = false, RedirectStandardInput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
            using (var child = Process.Start(startInfo))
            {
                var found = false;
                // Polls up to 50 × 100 ms, about 5 s, for the child to appear by name.
                for (var i = 0; i < 50 && !found; i++, Thread.Sleep(100))
                {
                    found = ProcessHelper.GetSessionProcessesByName("MadLinkServer").Any(p => p.Id == child.Id);
                }

                // The child is killed before the assertion so it does not outlive a failed test.
                child.Kill();
                Assert.True(found);
            }
        }
    }
}
