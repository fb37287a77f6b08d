using System;
using System.IO;
using Torridex.CustomConfiguration;

namespace DrameMex.MadLink.Client.Infrastructure.SupportingTypes
{
    /// <summary>
    /// The machine id, kept in a file under the company's common application data folder so that
    /// every user and program of the company on this machine shares it.
    /// </summary>
    public class MachineIdHandler
    {
        private readonly Logger _logger;

        public MachineIdHandler()
        {
        }

        public MachineIdHandler(Logger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// When false, a failure is logged and gives null instead of a throw.
        /// </summary>
        public bool AllowThrowingExceptions { get; set; } = true;

        private static string MachineIdFilePath => Path.Combine(AssemblyMetadata.EntryAssemblyMetadata.CompanyCommonApplicationDataPath, "MachineId.txt");

        public Guid? CreateMachineId()
        {
            return Run(WriteNewMachineId, "Failed to create a new machine id.");
        }

        public Guid? GetMachineId()
        {
            return Run(() => File.Exists(MachineIdFilePath) && Guid.TryParse(File.ReadAllText(MachineIdFilePath).Trim(), out var machineId)
                ? machineId
                : WriteNewMachineId(), "Failed to read the machine id.");
        }

        private Guid? Run(Func<Guid> action, string failureMessage)
        {
            try
            {
                return action();
            }
            catch (Exception ex)
            {
                if (AllowThrowingExceptions)
                {
                    throw new InvalidOperationException(failureMessage, ex);
                }

                _logger?.WriteEvent(failureMessage, ex);
                return null;
            }
        }

        private static Guid WriteNewMachineId()
        {
            var machineId = Guid.NewGuid();
            Directory.CreateDirectory(Path.GetDirectoryName(MachineIdFilePath));
            File.WriteAllText(MachineIdFilePath, machineId.ToString());
            return machineId;
        }
    }
}
