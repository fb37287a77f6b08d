using System;
using DrameMex.MadLink.Client.Infrastructure.Interfaces;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;

namespace DrameMex.MadLink.Client.Infrastructure.Services
{
    public class AutoOrderImporter : IDisposable
    {
        private readonly Logger _logger;
        private readonly IUserRepository _userRepository;

        public AutoOrderImporter(Logger logger, IUserRepository userRepository)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _userRepository = userRepository ?? throw new ArgumentNullException(nameof(userRepository));
        }

        public void Dispose()
        {
        }

        public void LoadImportConfigurations()
        {
        }
    }
}
