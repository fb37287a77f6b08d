/*
 * Builds a CustomerSystemInformation in one call from the runtime environment, the logger's
 * machine id and the current user name. The drive-space and memory readers each catch any
 * exception, log it as an error and return null, so one failed probe leaves one null field instead
 * of ending the report. Both readers pick their method by platform. Windows uses the system
 * directory's drive and the kernel32 memory call; other systems use / and /proc/meminfo.
 */
using System;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DrameMex.MadLink.Client.Infrastructure.Services;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;
using DrameMex.MadLink.Core.SupportingTypes;

namespace DrameMex.SystemChecker
{
    /// <summary>
    /// Reads what a support desk wants to know about this machine.
    /// </summary>
    public class SystemInformationSnooper
    {
        /// <summary>
        /// Supplies MachineId and receives the error events of both readers.
        /// </summary>
        private readonly Logger _logger;

        public SystemInformationSnooper(Logger logger)
        {
            _logger = logger;
        }

        public CustomerSystemInformation GetSystemInformation()
        {
            return new CustomerSystemInformation
            {
                MachineId = _logger.MachineId,
                MachineName = Environment.MachineName,
                OperatingSystem = Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit"),
                ProcessorCount = Environment.ProcessorCount,
                RuntimeVersion = (Type.GetType("Mono.Runtime") == null ? ".NET Framework " : "Mono ") + Environment.Version,
                SystemDriveAvailableSpace = GetSystemDriveAvailableSpace(),
                TotalMemory = GetTotalMemory(),
                UserName = MadLinkProgramUninstaller.GetCurrentUserName()
            };
        }

        /// <summary>
        /// The free bytes of the drive that holds the system (/ outside Windows), or null when
        /// they can't be read.
        /// </summary>
        public long? GetSystemDriveAvailableSpace()
        {
            try
            {
                // On Windows the root of the system directory is its drive, so C:\Windows\system32
                // gives C:\.
                var systemDrive = Environment.OSVersion.Platform == PlatformID.Win32NT
                    ? Path.GetPathRoot(Environment.SystemDirectory)
                    : "/";
                // If DriveInfo can't map the path to a drive, it throws, and the catch turns that
                // into null.
                return new DriveInfo(systemDrive).AvailableFreeSpace;
            }
            catch (Exception ex)
            {
                _logger.WriteEvent("Failed to read the free space of the system drive.", ex, EventLevel.Error);
                return null;
            }
        }

        private long? GetTotalMemory()
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    var status = new MemoryStatusEx();
                    // A false return gives null without logging, because the call raises no
                    // exception.
                    return GlobalMemoryStatusEx(status) ? (long)status.TotalPhys : (long?)null;
                }

                // The line reads "MemTotal:       16318144 kB".
                var memTotal = File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
                // Splitting on spaces with empty entries removed turns "MemTotal:       16318144
                // kB" into MemTotal:, 16318144 and kB. Item 1 is the kB count, and 16318144 times
                // 1024 gives 16709779456 bytes. If no line starts with MemTotal:, First throws and
                // the result is null.
                return long.Parse(memTotal.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
            }
            catch (Exception ex)
            {
                _logger.WriteEvent("Failed to read the total memory.", ex, EventLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// The buffer is marshaled both ways, so the call fills the object's fields in place. The
        /// native BOOL result is marshaled to bool.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatusEx buffer);

        /// <summary>
        /// Sequential layout keeps the fields in declaration order to match the native
        /// MEMORYSTATUSEX structure. The fields must not be reordered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class MemoryStatusEx
        {
            /// <summary>
            /// The call requires this to hold the structure's size before it runs. Two uints and
            /// seven ulongs make 64 bytes.
            /// </summary>
            public uint Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx));
            public uint MemoryLoad;
            /// <summary>
            /// Physical memory in bytes; GetTotalMemory returns this value.
            /// </summary>
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }
    }
}
