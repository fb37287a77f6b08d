/*
 * Tests how the updater's status check handles free disk space, stale local users, the uninstall
 * countdown, the server's timer intervals and a due uninstall of MADLink.NET. Each test starts a
 * StandInServer and an UpdaterRun, shapes the local User table with SetUsers, calls CheckStatus
 * and then checks the saved uninstall date, the logged events, the registry or the timers.
 * GetSavedUninstallDate reads the countdown back from the server, so a test sees what the check
 * stored rather than in-memory state.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using DrameMex.MadLink.Client.Infrastructure;
using DrameMex.MadLink.Client.Infrastructure.Repository;
using DrameMex.MadLink.Client.Infrastructure.Services;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;
using DrameMex.MadLink.Core.SupportingTypes;
using DrameMex.SystemChecker;
using DrameMex.WindowsControls;
using Microsoft.Win32;
using Torridex.CustomConfiguration;
using Xunit;

namespace MadLinkDataUpdater.Tests
{
    public class StatusCheckTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty folder under
        /// the test data path.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.DataPath, Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public void LowSpaceCheck_ReadsTheSystemDrive_AndItsMessageBoxClosesItself()
        {
            // With -B1 and --output=avail, df prints a header line and then the free bytes of the
            // root filesystem, so element 1 of the split output is the number.
            var df = Process.Start(new ProcessStartInfo("df", "-B1 --output=avail /") { RedirectStandardOutput = true, UseShellExecute = false });
            var available = long.Parse(df.StandardOutput.ReadToEnd().Split('\n')[1]);
            // A 1% band allows for free space changing between the df read and the snooper's read.
            Assert.InRange(new SystemInformationSnooper(new Logger()).GetSystemDriveAvailableSpace().Value, available * 0.99, available * 1.01);

            var stopwatch = Stopwatch.StartNew();
            // The test expects Cancel when the box closes by its timeout, with at least the 300 ms
            // timeout elapsed and up to 5 s allowed for a slow start.
            Assert.Equal(DialogResult.Cancel, TimedMessageBox.Show("Low", "Low space", MessageBoxButtons.OK, MessageBoxIcon.Error, TimeSpan.FromMilliseconds(300)));
            Assert.InRange(stopwatch.ElapsedMilliseconds, 300, 5000);
        }

        [Fact]
        public void Check_DeletesStaleUsers_CountsDownFromTheLastLogon_StopsOnALogon_AndNotWhenUsersCannotBeCounted()
        {
            using var server = new StandInServer(new XElement("MadLinkServer"));
            using var run = StartWithUsers();
            // Logons 8 and 10 days ago give today + 6 for the removal date, which fits a 14-day
            // span from the newest logon (8 + 6 = 14).
            SetUsers(8, 10);
            run.CheckStatus();
            Assert.Empty(new UserRepository().SelectUsers());
            Assert.Equal(DateTime.Today.AddDays(6), GetSavedUninstallDate(run));
            Assert.True(run.HasEvent($"No more users on this machine. Program will be removed on {DateTime.Today.AddDays(6):d}."));

            // A logon today must clear the saved date and log that the countdown stopped.
            SetUsers(0);
            run.CheckStatus();
            Assert.Null(GetSavedUninstallDate(run));
            Assert.True(run.HasEvent("Program removal countdown stopped because a user has logged in."));

            // An unknown connection-string name makes the user lookup fail; the name is restored
            // before asserting so later database reads work.
            BaseRepository.SetConnectionStringName("NoSuchConnection");
            run.CheckStatus();
            BaseRepository.SetConnectionStringName("MadLinkConnection");
            Assert.True(run.HasEvent("Failed to check for remaining user accounts."));
            Assert.Null(GetSavedUninstallDate(run));

            // A logon 30 days ago would put the date 16 days in the past, yet today is expected,
            // so an overdue countdown is saved as today.
            SetUsers(30);
            run.CheckStatus();
            Assert.Equal(DateTime.Today, GetSavedUninstallDate(run));
        }

        [Fact]
        public void Check_RunsAgainAfterAStepThrew()
        {
            using var server = new StandInServer(new XElement("MadLinkServer"));
            using var run = StartWithUsers();
            var collect = run.Logger.CollectEventInfoCallback;
            // The wrapped callback throws only for the check's opening event, so CheckStatus fails
            // at its first step and the exception reaches the test.
            run.Logger.CollectEventInfoCallback = e => collect(e.EventText == "Updating config and checking status." ? throw new IOException() : e);
            Assert.Throws<IOException>(() => run.CheckStatus());

            run.Logger.CollectEventInfoCallback = collect;
            SetUsers(8);
            // With the callback restored, a stale user being deleted shows that the earlier
            // failure does not block later checks.
            run.CheckStatus();
            Assert.Empty(new UserRepository().SelectUsers());
        }

        [Fact]
        public void Check_AppliesTheServersIntervals_ButATimerCheckSoonAfterAnotherIsSkipped()
        {
            using var server = new StandInServer(new XElement("MadLinkServer"));
            using var run = StartWithUsers();
            server.Server.Data.Add(new XElement("ProgramInstallConfiguration", new XAttribute("ProgramId", AssemblyMetadata.EntryAssemblyMetadata.Guid),
                new XAttribute("UpdateCheckInterval", "00:30:00"), new XAttribute("StatusCheckInterval", "00:20:00")));
            // The installer is taken from the run by field name so its UpdateInterval can be read
            // without a public accessor.
            var installer = run.GetField<MadLinkDataUpdaterInstaller>("_installer");

            // Calling the private timer handler with null arguments imitates a tick right after
            // start-up; the interval staying at 4 hours shows the check was skipped.
            typeof(MadLinkUpdater).GetMethod("ProgramConfigurationUpdateTimer_Elapsed", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(run.Updater, new object[] { null, null });
            Assert.Equal(TimeSpan.FromHours(4), installer.UpdateInterval);

            // A direct check is not skipped and applies the server's values: 30 minutes for
            // updates and 20 minutes, 1,200,000 ms, for the status timer.
            run.CheckStatus();
            Assert.Equal(TimeSpan.FromMinutes(30), installer.UpdateInterval);
            Assert.Equal(TimeSpan.FromMinutes(20).TotalMilliseconds, run.GetField<System.Timers.Timer>("_programConfigurationUpdateTimer").Interval);
        }

        [Fact]
        public void Check_UninstallsMadLinkWhenItsDateIsReached_AndLogsAMissingUninstallEntry()
        {
            using var server = new StandInServer(new XElement("MadLinkServer"));
            using var run = StartWithUsers();
            var marker = Path.Combine(_folder, "uninstalled");
            // The "B" format writes the program GUID in braces, as the key name under the
            // Uninstall path.
            var keyName = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + MadLinkProgramUninstaller.MadLinkProgramId.ToString("B");
            using (var key = Registry.CurrentUser.CreateSubKey(keyName))
            {
                key.SetValue("DisplayName", "MADLink.NET");
                key.SetValue("DisplayVersion", "9.9");
                // The uninstall command only creates the marker file, so the test can see that the
                // command ran.
                key.SetValue("UninstallString", $"touch \"{marker}\"");
            }

            // A copy of sleep named MadLink gives a running process with that name for 30 seconds;
            // the uninstall must end it within 5 seconds.
            File.Copy("/bin/sleep", Path.Combine(_folder, "MadLink"));
            using var client = Process.Start(Path.Combine(_folder, "MadLink"), "30");
            string message = null;
            // This Windows Forms timer ticks every 50 ms on the UI thread, so it can close the
            // modal message box that would otherwise block CheckStatus.
            using var timer = new Timer { Interval = 50, Enabled = true };
            timer.Tick += (o, e) =>
            {
                // The timed message box is the one modal form.
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                // The ??= keeps the first message box's text; later ticks only close forms.
                message ??= form?.Controls[0].Controls.OfType<Label>().Single().Text;
                form?.Close();
            };
            try
            {
                // UninstallOn set to today makes the uninstall due on this check.
                server.Server.Data.Add(new XElement("ProgramInstallConfiguration", new XAttribute("ProgramId", MadLinkProgramUninstaller.MadLinkProgramId),
                    new XAttribute("UninstallOn", DateTime.Today), new XAttribute("UninstallReason", "Contract ended.")));
                run.CheckStatus();
                Assert.True(File.Exists(marker) && client.WaitForExit(5000));
                Assert.Equal("Uninstalled MADLink.NET 9.9: Contract ended.", message);

                // Without the uninstall entry, the next due uninstall must log its failure.
                Registry.CurrentUser.DeleteSubKeyTree(keyName);
                run.CheckStatus();
                Assert.True(run.HasEvent("Failed to uninstall MADLink.NET."));
            }
            finally
            {
                // Passing false stops a second delete from throwing when the key is already gone.
                Registry.CurrentUser.DeleteSubKeyTree(keyName, false);
            }
        }

        /// <summary>
        /// Asks the server for the install configuration of this user, machine and program and
        /// returns its UninstallOn, or null when there is no configuration.
        /// </summary>
        private static DateTime? GetSavedUninstallDate(UpdaterRun run)
        {
            using var proxy = new ProgramUpdateServiceProxy();
            return proxy.ClientChannel.GetProgramInstallConfiguration(new ProgramInstallConfiguration
            {
                InstalledAsUserName = MadLinkProgramUninstaller.GetCurrentUserName(),
                MachineId = run.MachineId,
                ProgramId = AssemblyMetadata.EntryAssemblyMetadata.Guid
            })?.UninstallOn;
        }

        // One user per number of days since its last logon.
        private static void SetUsers(params int[] daysSinceLogon)
        {
            // Creates the local database first, so the User table exists before the raw SQL below.
            new LocalDatabaseBuilder("MadLinkConnection", new Logger()).EnsureDatabase();
            using var connection = new SQLiteConnection(System.Configuration.ConfigurationManager.ConnectionStrings["MadLinkConnection"].ConnectionString);
            connection.Open();
            // Clears every user, so each call replaces the whole set.
            new SQLiteCommand("DELETE FROM \"User\"", connection).ExecuteNonQuery();
            foreach (var days in daysSinceLogon)
            {
                var command = new SQLiteCommand("INSERT INTO \"User\" (LoginEmailAddress, LastLogonDate) VALUES ('user@example.com', @date)", connection);
                // Dates are whole days before today at midnight, so SetUsers(8) means a logon 8
                // days ago.
                command.Parameters.AddWithValue("@date", DateTime.Today.AddDays(-days));
                command.ExecuteNonQuery();
            }
        }

        private static UpdaterRun StartWithUsers()
        {
            // One user logged on today keeps the start-up check from starting a countdown before
            // the test does.
            SetUsers(0);
            var run = new UpdaterRun();
            Assert.True(run.WaitForStartup());
            return run;
        }
    }
}
