using System;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;
using DrameMex.MadLink.Core.SupportingTypes;

namespace DrameMex.SystemChecker
{
    public class SystemInformationSnooper
    {
        private readonly Logger _logger;

        public SystemInformationSnooper(Logger logger)
        {
            _logger = logger;
        }

        public CustomerSystemInformation GetSystemInformation()
        {
            throw new NotImplementedException();
        }

        public long? GetSystemDriveAvailableSpace()
        {
            throw new NotImplementedException();
        }
    }
}
