// A stand-in for the maker's program update service, which can't be had.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DrameMex.MadLink.Core.Interfaces;
using DrameMex.MadLink.Core.SupportingTypes;

namespace MadLinkServer
{
    public class ProgramUpdateService : ServiceBase, IProgramUpdateService
    {
        private readonly Dictionary<string, ProgramInstallConfiguration> _configurations = new Dictionary<string, ProgramInstallConfiguration>();

        public ProgramUpdateService(Server server)
            : base(server)
        {
        }

        public Dictionary<Guid, CustomerInstalledSoftware> LastRuns { get; } = new Dictionary<Guid, CustomerInstalledSoftware>();

        public Dictionary<Guid, CustomerSystemInformation> SystemInformation { get; } = new Dictionary<Guid, CustomerSystemInformation>();

        public MadLinkUpdaterServiceConfiguration GetMadLinkUpdaterServiceConfiguration(Guid? machineId)
        {
            BeginCall(nameof(GetMadLinkUpdaterServiceConfiguration));
            var element = Server.Data.Element("UpdaterConfiguration");
            if (element == null)
            {
                return null;
            }

            return new MadLinkUpdaterServiceConfiguration
            {
                CostQohUpdateInterval = ReadTimeSpan(element, nameof(MadLinkUpdaterServiceConfiguration.CostQohUpdateInterval)),
                DrugRestrictionUpdateInterval = ReadTimeSpan(element, nameof(MadLinkUpdaterServiceConfiguration.DrugRestrictionUpdateInterval)),
                MasterTableUpdateInterval = ReadTimeSpan(element, nameof(MadLinkUpdaterServiceConfiguration.MasterTableUpdateInterval)),
                QuantityOnHandUpdateInterval = ReadTimeSpan(element, nameof(MadLinkUpdaterServiceConfiguration.QuantityOnHandUpdateInterval)),
                UserItemUpdateInterval = ReadTimeSpan(element, nameof(MadLinkUpdaterServiceConfiguration.UserItemUpdateInterval)),
                WebPortalCostUpdateInterval = ReadTimeSpan(element, nameof(MadLinkUpdaterServiceConfiguration.WebPortalCostUpdateInterval)),
                WeCareItemUpdateInterval = ReadTimeSpan(element, nameof(MadLinkUpdaterServiceConfiguration.WeCareItemUpdateInterval))
            };
        }

        /// <summary>
        /// What a client saved for that machine, program and user; else the data file's preset for
        /// the program; else null.
        /// </summary>
        public ProgramInstallConfiguration GetProgramInstallConfiguration(ProgramInstallConfiguration search)
        {
            BeginCall(nameof(GetProgramInstallConfiguration), search.ProgramId);
            lock (_configurations)
            {
                if (_configurations.TryGetValue(GetKey(search), out var saved))
                {
                    return saved;
                }
            }

            var preset = Server.Data.Elements("ProgramInstallConfiguration").FirstOrDefault(e => (Guid?)e.Attribute("ProgramId") == search.ProgramId);
            if (preset == null)
            {
                return null;
            }

            var configuration = new ProgramInstallConfiguration
            {
                InstalledAsUserName = search.InstalledAsUserName,
                IsImmediateUninstallRequired = (bool?)preset.Attribute(nameof(ProgramInstallConfiguration.IsImmediateUninstallRequired)),
                MachineId = search.MachineId,
                ProgramId = search.ProgramId,
                UninstallOn = (DateTime?)preset.Attribute(nameof(ProgramInstallConfiguration.UninstallOn)),
                UninstallReason = (string)preset.Attribute(nameof(ProgramInstallConfiguration.UninstallReason))
            };
            configuration.StatusCheckInterval = ReadTimeSpan(preset, nameof(ProgramInstallConfiguration.StatusCheckInterval)) ?? configuration.StatusCheckInterval;
            configuration.UpdateCheckInterval = ReadTimeSpan(preset, nameof(ProgramInstallConfiguration.UpdateCheckInterval)) ?? configuration.UpdateCheckInterval;
            return configuration;
        }

        public bool IsNewMachineIdRequired(Guid? machineId)
        {
            BeginCall(nameof(IsNewMachineIdRequired), machineId);
            return (bool?)FindMachine(machineId)?.Attribute("IsNewMachineIdRequired") == true;
        }

        public bool IsProgramUpdateAllowed(Guid programId)
        {
            BeginCall(nameof(IsProgramUpdateAllowed), programId);
            return (bool?)Server.Data.Elements("ProgramUpdate").FirstOrDefault(e => (Guid?)e.Attribute("ProgramId") == programId)?.Attribute("IsAllowed") == true;
        }

        public void SaveCustomerSystemInformation(CustomerSystemInformation systemInformation)
        {
            BeginCall(nameof(SaveCustomerSystemInformation), $"{systemInformation.MachineId} {systemInformation.MachineName}, {systemInformation.UserName}, {systemInformation.OperatingSystem}, " +
                $"{systemInformation.RuntimeVersion}, {systemInformation.ProcessorCount} processors, {systemInformation.TotalMemory} bytes memory, {systemInformation.SystemDriveAvailableSpace} bytes free");
            lock (SystemInformation)
            {
                SystemInformation[systemInformation.MachineId ?? Guid.Empty] = systemInformation;
            }
        }

        public void SaveProgramInstallConfiguration(ProgramInstallConfiguration configuration)
        {
            BeginCall(nameof(SaveProgramInstallConfiguration), $"{configuration.ProgramId} uninstall on {configuration.UninstallOn:d}: {configuration.UninstallReason}");
            lock (_configurations)
            {
                _configurations[GetKey(configuration)] = configuration;
            }
        }

        public void UpdateLastRunTime(CustomerInstalledSoftware program)
        {
            BeginCall(nameof(UpdateLastRunTime), $"{program.Name} {program.ProgramId} run by {program.InstalledAsUserName} at {program.LastRunOnUtc:u}");
            lock (LastRuns)
            {
                LastRuns[program.MachineId ?? Guid.Empty] = program;
            }
        }

        private static string GetKey(ProgramInstallConfiguration configuration)
        {
            return $"{configuration.MachineId}|{configuration.ProgramId}|{configuration.InstalledAsUserName}".ToLowerInvariant();
        }

        private static TimeSpan? ReadTimeSpan(XElement element, string name)
        {
            var attribute = element.Attribute(name);
            return attribute == null ? (TimeSpan?)null : TimeSpan.Parse(attribute.Value);
        }
    }
}
