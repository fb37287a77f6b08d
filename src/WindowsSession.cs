/*
 * Reports whether this process belongs to the physical console's active session. It compares the
 * session id read once at type initialization with the id the system reports on each call.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MadLinkDataUpdater
{
	public class WindowsSession
	{
		private static readonly int CurrentSessionId;
		
		[DllImport("kernel32.dll")]
		private static extern uint WTSGetActiveConsoleSessionId();
		
		static WindowsSession()
		{
			using (var currentProcess = Process.GetCurrentProcess())
			{
				CurrentSessionId = currentProcess.SessionId;
			}
		}

		public static bool IsActiveConsoleSession()
		{
			return CurrentSessionId == WTSGetActiveConsoleSessionId();
		}
	}
}
