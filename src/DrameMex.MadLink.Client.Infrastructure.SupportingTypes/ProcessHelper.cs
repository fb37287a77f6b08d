using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DrameMex.MadLink.Client.Infrastructure.SupportingTypes
{
    public static class ProcessHelper
    {
        /// <summary>
        /// The processes of that name in this process's session. The caller disposes them.
        /// </summary>
        public static IEnumerable<Process> GetSessionProcessesByName(string processName)
        {
            int sessionId;
            using (var currentProcess = Process.GetCurrentProcess())
            {
                sessionId = currentProcess.SessionId;
            }

            var result = new List<Process>();
            foreach (var process in GetProcessesByName(processName))
            {
                if (process.SessionId == sessionId)
                {
                    result.Add(process);
                }
                else
                {
                    process.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Mono names another process that it runs "mono", not by its program, so elsewhere than
        /// on Windows a process is also matched by the program on its command line.
        /// </summary>
        private static IEnumerable<Process> GetProcessesByName(string processName)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return Process.GetProcessesByName(processName);
            }

            var result = new List<Process>();
            foreach (var process in Process.GetProcesses())
            {
                if (GetProgramName(process) == processName)
                {
                    result.Add(process);
                }
                else
                {
                    process.Dispose();
                }
            }

            return result;
        }

        private static string GetProgramName(Process process)
        {
            try
            {
                var arguments = File.ReadAllText($"/proc/{process.Id}/cmdline").Split('\0');
                var program = arguments.Skip(1).FirstOrDefault(a => !a.StartsWith("-"));
                return Path.GetFileName(arguments[0]).StartsWith("mono") && program != null
                    ? Path.GetFileNameWithoutExtension(program)
                    : process.ProcessName;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
            {
                // The process has exited meanwhile.
                return null;
            }
        }
    }
}
