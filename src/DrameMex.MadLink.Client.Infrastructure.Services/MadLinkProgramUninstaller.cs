using System;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;

namespace DrameMex.MadLink.Client.Infrastructure.Services
{
    public class MadLinkProgramUninstaller
    {
        private readonly Logger _logger;

        public MadLinkProgramUninstaller(Logger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public event EventHandler<UninstallCompletedEventArgs> UninstallCompleted;

        public static Guid DataUpdaterProgramId { get; } = new Guid("6d1f4e0b-93a2-4c57-8b1e-2f0c7a9d4e61");

        public static Guid MadLinkProgramId { get; } = new Guid("b3c8a2d4-5e7f-4a19-9c6d-8e2f1a0b7c35");

        public static string GetCurrentUserName()
        {
            return $@"{Environment.UserDomainName}\{Environment.UserName}";
        }

        public void Uninstall(string programName, Guid programId, string uninstallArguments, string workingDirectory)
        {
            throw new NotImplementedException();
        }

        public void UninstallClickOnce(string programName, Guid programId)
        {
            throw new NotImplementedException();
        }
    }
}
