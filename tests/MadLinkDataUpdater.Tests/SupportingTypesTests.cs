/*
 * Tests four helpers on their own: when TimedAction becomes due, SingleInstance's file lock, the
 * settings provider's round trip through a file and MachineIdHandler's stored id.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using DrameMex.ClickOnce.SingleInstance;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;
using Torridex.CustomConfiguration;
using Xunit;

namespace MadLinkDataUpdater.Tests
{
    public class SupportingTypesTests
    {
        /// <summary>
        /// Reading DataPath runs TestEnvironment's static set-up, so the data folder points at the
        /// temporary folder before any helper touches it.
        /// </summary>
        public SupportingTypesTests()
        {
            Assert.NotNull(TestEnvironment.DataPath);
        }

        [Fact]
        public void TimedAction_IsDueAfterFirstRunIntervalThenAfterInterval()
        {
            var runs = 0;
            // A one-hour first-run interval keeps the action from being due; with zero it is due
            // at once.
            var action = new TimedAction { ActionCallback = () => runs++, FirstRunInterval = TimeSpan.FromHours(1), Interval = TimeSpan.Zero };
            Assert.False(action.IsTimeToRun);

            action.FirstRunInterval = TimeSpan.Zero;
            Assert.True(action.IsTimeToRun);
            action.RunActionCallback();
            Assert.Equal(1, runs);
            Assert.NotNull(action.LastRunTime);

            // After a run, only Interval counts, and a null Interval is expected to mean it is
            // never due again.
            action.Interval = TimeSpan.FromHours(1);
            Assert.False(action.IsTimeToRun);
            action.Interval = null;
            Assert.False(action.IsTimeToRun);
        }

        [Fact]
        public void SingleInstance_DoesNotRunWhileAnotherProcessHoldsTheLock()
        {
            var lockFilePath = Path.Combine(Path.GetTempPath(), AssemblyMetadata.EntryAssemblyMetadata.Guid + ".lock");
            // The Python child takes an exclusive fcntl lock on one byte of the lock file named
            // after the entry assembly's GUID, prints "locked" and waits for a line on stdin.
            var script = $"import fcntl,sys,time\nf=open('{lockFilePath}','a+')\nfcntl.lockf(f,fcntl.LOCK_EX,1,0)\nprint('locked',flush=True)\nsys.stdin.readline()";
            using var holder = Process.Start(new ProcessStartInfo("python3", $"-c \"{script}\"") { RedirectStandardOutput = true, RedirectStandardInput = true, UseShellExecute = false });
            // Waiting for "locked" makes sure the lock is held before SingleInstance tries it.
            Assert.Equal("locked", holder.StandardOutput.ReadLine());

            var hasRun = false;
            new SingleInstance(() => hasRun = true).Run();
            Assert.False(hasRun);

            // The newline lets the child exit, and its exit releases the lock.
            holder.StandardInput.WriteLine();
            holder.WaitForExit();
            new SingleInstance(() => hasRun = true).Run();
            Assert.True(hasRun);
        }

        [Fact]
        public void CustomFileSettingsProvider_KeepsASavedSettingForTheNextRead()
        {
            var path = Path.Combine(TestEnvironment.DataPath, "settings", "user.config");
            // The default "100" is a string because the setting is serialized as a string and
            // parsed to int on read.
            var property = new SettingsProperty("EventLogInfoListMaxCount") { PropertyType = typeof(int), DefaultValue = "100", SerializeAs = SettingsSerializeAs.String };
            var properties = new SettingsPropertyCollection { property };

            var provider = new CustomFileSettingsProvider { SettingsFilePath = path };
            var values = provider.GetPropertyValues(null, properties);
            Assert.Equal(100, values["EventLogInfoListMaxCount"].PropertyValue);
            values["EventLogInfoListMaxCount"].PropertyValue = 40;
            provider.SetPropertyValues(null, values);

            // A fresh provider rereads the file, so 40 shows the value was written to disk.
            var reread = new CustomFileSettingsProvider { SettingsFilePath = path }.GetPropertyValues(null, properties);
            Assert.Equal(40, reread["EventLogInfoListMaxCount"].PropertyValue);
        }

        [Fact]
        public void MachineIdHandler_KeepsTheIdUntilANewOneIsCreated()
        {
            var machineId = new MachineIdHandler().GetMachineId();
            Assert.NotNull(machineId);
            Assert.Equal(machineId, new MachineIdHandler().GetMachineId());

            // CreateMachineId must give a new id that later GetMachineId calls return.
            var newMachineId = new MachineIdHandler(new Logger()) { AllowThrowingExceptions = false }.CreateMachineId();
            Assert.NotEqual(machineId, newMachineId);
            Assert.Equal(newMachineId, new MachineIdHandler().GetMachineId());
        }
    }
}
