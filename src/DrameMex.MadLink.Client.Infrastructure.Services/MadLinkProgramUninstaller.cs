using System;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Linq;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;
using DrameMex.ProgramUpdater;
using Microsoft.Win32;

namespace DrameMex.MadLink.Client.Infrastructure.Services
{
    /// <summary>
    /// Runs the uninstall command that a program's installer left in the registry, and waits for
    /// it.
    /// </summary>
    public class MadLinkProgramUninstaller
    {
        private readonly Logger _logger;

        public MadLinkProgramUninstaller(Logger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public event EventHandler<UninstallCompletedEventArgs> UninstallCompleted;

        public static Guid DataUpdaterProgramId { get; } = new Guid("6d1f4e0b-93a2-4c57-8b1e-2f0c7a9d4e61");

        public static Guid MadLinkProgramId { get; } = new Guid("b3c8a2d4-5e7f-4a19-9c6d-8e2f1a0b7c35");

        public static string GetCurrentUserName()
        {
            return $@"{Environment.UserDomainName}\{Environment.UserName}";
        }

        /// <summary>
        /// Finds the entry under HKCU, then HKLM, by the key named after the program id or else by
        /// its display name, runs its UninstallString (plus uninstallArguments) and raises
        /// UninstallCompleted on this thread when it has ended.
        /// </summary>
        public void Uninstall(string programName, Guid programId, string uninstallArguments, string workingDirectory)
        {
            var keyName = programId.ToString("B");
            var entry = new[] { Registry.CurrentUser, Registry.LocalMachine }
                .Select(UninstallInfo.GetPrograms)
                .Select(p => p.FirstOrDefault(e => string.Equals(e.KeyName, keyName, StringComparison.OrdinalIgnoreCase))
                             ?? p.FirstOrDefault(e => string.Equals(e.DisplayName, programName, StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(e => e != null);

            Exception error = null;
            try
            {
                if (entry?.UninstallString == null)
                {
                    throw new InvalidOperationException($"No uninstall entry found for {programName} {keyName}.");
                }

                _logger.WriteEvent($"Uninstalling {entry.DisplayName} {entry.DisplayVersion}.");
                RunUninstallString(entry.UninstallString, uninstallArguments, workingDirectory);
            }
            catch (Exception ex)
            {
                error = ex;
                _logger.WriteEvent($"Failed to uninstall {programName}.", ex, EventLevel.Error);
            }

            UninstallCompleted?.Invoke(this, new UninstallCompletedEventArgs(entry?.DisplayName ?? programName, entry?.DisplayVersion, error));
        }

        /// <summary>
        /// Runs the uninstall of each of the current user's ClickOnce entries of that name.
        /// </summary>
        public void UninstallClickOnce(string programName, Guid programId)
        {
            foreach (var entry in UninstallInfo.GetUserPrograms(programName).Where(e => e.IsClickOnceInstall))
            {
                try
                {
                    _logger.WriteEvent($"Uninstalling ClickOnce install of {programName} {entry.DisplayVersion}.");
                    RunUninstallString(entry.UninstallString, null, null);
                }
                catch (Exception ex)
                {
                    _logger.WriteEvent($"Failed to uninstall ClickOnce install of {programName} {programId:B}.", ex, EventLevel.Error);
                }
            }
        }

        /// <summary>
        /// The program is the command's first word, or its first quoted part; the rest are its
        /// arguments. A failed start or an exit code other than 0 throws.
        /// </summary>
        private static void RunUninstallString(string uninstallString, string uninstallArguments, string workingDirectory)
        {
            var command = uninstallString.Trim();
            var fileNameEnd = command.StartsWith("\"") ? command.IndexOf('"', 1) : command.IndexOf(' ');
            if (fileNameEnd < 0)
            {
                fileNameEnd = command.Length;
            }

            var fileName = command.Substring(0, fileNameEnd).Trim('"');
            var arguments = (command.Substring(Math.Min(fileNameEnd + 1, command.Length)) + " " + uninstallArguments).Trim();
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = workingDirectory ?? string.Empty
            });
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"{uninstallString} exited with code {process.ExitCode}.");
            }
        }
    }
}
