using System.Collections.Generic;
using System.Diagnostics;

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
            foreach (var process in Process.GetProcessesByName(processName))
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
    }
}
