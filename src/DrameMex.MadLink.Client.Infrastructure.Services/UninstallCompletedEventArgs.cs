/*
 * Carries an uninstall's outcome to UninstallCompleted handlers: Error stays null when the
 * uninstall succeeded, and Version is null when no registry entry was found.
 */
using System;

namespace DrameMex.MadLink.Client.Infrastructure.Services
{
    public class UninstallCompletedEventArgs : EventArgs
    {
        public UninstallCompletedEventArgs(string programName, string version, Exception error)
        {
            ProgramName = programName;
            Version = version;
            Error = error;
        }

        public Exception Error { get; }

        public string ProgramName { get; }

        public string Version { get; }
    }
}
