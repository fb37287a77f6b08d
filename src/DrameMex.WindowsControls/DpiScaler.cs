using System;
using System.Runtime.InteropServices;

namespace DrameMex.WindowsControls
{
    public static class DpiScaler
    {
        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        private static extern bool SetProcessDPIAwareNative();

        /// <summary>
        /// Makes the process DPI aware on Windows; other systems have no such call.
        /// </summary>
        public static void SetProcessDPIAware()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                SetProcessDPIAwareNative();
            }
        }
    }
}
