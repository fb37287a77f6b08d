using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using DrameMex.MadLink.Client.Infrastructure.Repository;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes.Import;
using DrameMex.Wcf.Common;
using Xunit;

namespace MadLinkDataUpdater.Tests
{
    public class StartupTests
    {
        /// <summary>
        /// Makes sure the test environment is set up before any test runs.
        /// </summary>
        public StartupTests() => Assert.NotNull(TestEnvironment.DataPath);

        [Fact]
        public void Start_SavesSystemInformationAndLastRunTime_AndReplacesAMachineIdTheServerAsksToReplace()
        {
            var machineId = Guid.NewGuid();
            using var server = new StandInServer(new XElement("MadLinkServer",
                new XElement("Machine", new XAttribute("MachineId", machineId), new XAttribute("IsNewMachineIdRequired", true))));
            using var run = new UpdaterRun(machineId);
            var service = server.Server.ProgramUpdateService;
            // Waits until the run has a new id, the server has system information under that new
            // id, and it has a last run time under the old one.
            Assert.True(UpdaterRun.WaitUntil(() => run.MachineId != machineId && service.SystemInformation.ContainsKey(run.MachineId) && service.LastRuns.ContainsKey(machineId)));
            // The old id must also have system information stored, or this lookup throws.
            var information = service.SystemInformation[machineId];
            Assert.True(information.MachineName == Environment.MachineName && information.TotalMemory > 0 && information.SystemDriveAvailableSpace > 0);
            // The log names both the old id and the new one.
            Assert.True(run.HasEvent($"MachineId {machineId} will be replaced with {run.MachineId}."));
        }

        [Fact]
        public void CreateLogger_TakesTheLoggingConfigurationFromTheServer()
        {
            using var server = new StandInServer(new XElement("MadLinkServer", new XElement("LogConfiguration", new XAttribute("EventLevel", "Warning"))));
            // CreateLogger is private and static, so it is called through reflection.
            var logger = (Logger)typeof(Program).GetMethod("CreateLogger", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            // The server's Warning level reaches the logger only after a delay, so it is polled.
            Assert.True(UpdaterRun.WaitUntil(() => logger.EventLevel == EventLevel.Warning));
        }

        [Fact]
        public void Start_WithTheServerStopped_LogsCommunicationErrorsAndGoesOn()
        {
            new StandInServer(new XElement("MadLinkServer")).Dispose();
            using var run = new UpdaterRun();
            // The open parenthesis requires detail in parentheses after the message.
            Assert.True(UpdaterRun.WaitUntil(() => run.HasEvent("Failed to check if program upgrade is allowed. (")));
            Assert.True(run.HasEvent("Failed to get program configuration."));
        }

        [Fact]
        public void AnImportErrorLoggedOnAnotherThread_ShowsABalloonThatClosesItself()
        {
            new StandInServer(new XElement("MadLinkServer")).Dispose();
            using var run = new UpdaterRun();
            // Logs from a thread with no message loop, so the balloon has to be shown from
            // elsewhere.
            var import = new Thread(() => run.Logger.WriteEvent("Failed to import the order file bad.txt.", new InvalidImportException("bad.txt, line 1: no item"), EventLevel.Error));
            import.Start();
            import.Join();
            // Mono's balloon is a form of its own, closed by a timer of the thread that made it.
            Func<bool> isBalloonOpen = () => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "BalloonWindow");
            Assert.True(UpdaterRun.WaitUntil(isBalloonOpen));
            // The balloon must close by itself within the wait.
            Assert.True(UpdaterRun.WaitUntil(() => !isBalloonOpen()));
        }
    }

    /// <summary>
    /// MadLinkUpdater started as Program starts it, and what it logs.
    /// </summary>
    internal sealed class UpdaterRun : IDisposable
    {
        /// <summary>
        /// Concurrent, because events can be logged from other threads.
        /// </summary>
        private readonly ConcurrentQueue<string> _events = new ConcurrentQueue<string>();

        public UpdaterRun(Guid? machineId = null)
        {
            // Uses the given machine id, or a new one when none is given.
            Logger = new Logger { MachineId = machineId ?? Guid.NewGuid() };
            // Every service call's header takes the machine id from this logger, so it follows any
            // replacement.
            DrameMexWcfMessageHeader.GetMachineIdCallback = () => Logger.MachineId;
            BaseRepository.SetConnectionStringName("MadLinkConnection");
            // Created before the next assignment, so the queue callback replaces any callback the
            // updater sets.
            Updater = new MadLinkUpdater(Logger);
            // The main form's list would marshal each event to this thread.
            Logger.CollectEventInfoCallback = e => _events.Enqueue(e.EventText);
        }

        public Logger Logger { get; }

        /// <summary>
        /// The constructor always sets MachineId; the updater can replace it, as the first test
        /// shows.
        /// </summary>
        public Guid MachineId => Logger.MachineId.Value;

        public MadLinkUpdater Updater { get; }

        /// <summary>
        /// Help > Check Program Status.
        /// </summary>
        public void CheckStatus()
        {
            // Reaches the updater's private main form through reflection and runs its status check
            // callback.
            GetField<MainForm>("_mainForm").CheckStatusCallback();
        }

        public void Dispose()
        {
            WaitForStartup(); // so that it ends against this test's stand-in
            // Mono's NotifyIcon does not join the container that MadLinkUpdater disposes.
            GetField<NotifyIcon>("_notifyIcon").Dispose();
            // The notify icon is disposed first, then the updater.
            Updater.Dispose();
        }

        /// <summary>
        /// Reads only instance fields declared on MadLinkUpdater, non-public ones included.
        /// </summary>
        public T GetField<T>(string name) => (T)typeof(MadLinkUpdater).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Updater);

        public bool HasEvent(string start) => _events.Any(e => e.StartsWith(start));

        /// <summary>
        /// Startup is done once either outcome of the upgrade check has been logged.
        /// </summary>
        public bool WaitForStartup() => WaitUntil(() => HasEvent("Program upgrade is") || HasEvent("Failed to check if program upgrade is allowed."));

        /// <summary>
        /// Polls for at most 15 seconds, pumping messages and sleeping 20 ms between checks, and
        /// returns the result of a last check.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition() && stopwatch.Elapsed < TimeSpan.FromSeconds(15))
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }

            return condition();
        }
    }
}
