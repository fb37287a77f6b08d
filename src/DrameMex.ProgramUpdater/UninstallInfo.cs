using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace DrameMex.ProgramUpdater
{
    /// <summary>
    /// One program's entry under Software\Microsoft\Windows\CurrentVersion\Uninstall.
    /// </summary>
    public class UninstallInfo
    {
        private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        public string DisplayName { get; set; }

        public string DisplayVersion { get; set; }

        /// <summary>
        /// ClickOnce entries are removed by dfshim.dll, which rundll32 runs.
        /// </summary>
        public bool IsClickOnceInstall => UninstallString?.IndexOf("dfshim", StringComparison.OrdinalIgnoreCase) >= 0;

        public string KeyName { get; set; }

        public string UninstallString { get; set; }

        /// <summary>
        /// The current user's entries of that display name.
        /// </summary>
        public static IEnumerable<UninstallInfo> GetUserPrograms(string displayName)
        {
            return GetPrograms(Registry.CurrentUser)
                .Where(p => string.Equals(p.DisplayName, displayName, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>
        /// Every entry under that hive; none when the hive has no uninstall key.
        /// </summary>
        public static List<UninstallInfo> GetPrograms(RegistryKey hive)
        {
            var programs = new List<UninstallInfo>();
            using var uninstallKey = hive.OpenSubKey(UninstallKeyPath);
            if (uninstallKey == null)
            {
                return programs;
            }

            foreach (var keyName in uninstallKey.GetSubKeyNames())
            {
                using var key = uninstallKey.OpenSubKey(keyName);
                if (key == null)
                {
                    continue;
                }

                programs.Add(new UninstallInfo
                {
                    DisplayName = key.GetValue("DisplayName") as string,
                    DisplayVersion = key.GetValue("DisplayVersion") as string,
                    KeyName = keyName,
                    UninstallString = key.GetValue("UninstallString") as string
                });
            }

            return programs;
        }
    }
}
