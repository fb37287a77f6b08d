using System;
using System.Diagnostics;

namespace DrameMex.MadLink.Client.Infrastructure.SupportingTypes
{
    public static class ProgramTestOptions
    {
        /// <summary>
        /// When this process started, in local time.
        /// </summary>
        public static DateTime? ProgramStartTime { get; } = GetProcessStartTime();

        /// <summary>
        /// Set by a test run, never by the program itself.
        /// </summary>
        public static bool IsTestMode { get; internal set; }

        private static DateTime? GetProcessStartTime()
        {
            try
            {
                using var process = Process.GetCurrentProcess();
                return process.StartTime;
            }
            catch
            {
                return null;
            }
        }
    }
}
