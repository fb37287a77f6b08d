using System;
using DrameMex.MadLink.Client.Infrastructure.SupportingTypes;

namespace DrameMex.MadLink.Client.Infrastructure
{
    public class LocalDatabaseBuilder
    {
        private readonly string _connectionStringName;
        private readonly Logger _logger;

        public LocalDatabaseBuilder(string connectionStringName, Logger logger)
        {
            _connectionStringName = connectionStringName;
            _logger = logger;
        }

        public static string GetDataLibraryVersion(string assemblyName)
        {
            throw new NotImplementedException();
        }

        public void EnsureDatabase()
        {
            throw new NotImplementedException();
        }
    }
}
