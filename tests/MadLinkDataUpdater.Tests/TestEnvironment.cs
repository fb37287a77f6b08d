using System;
using System.IO;
using Torridex.CustomConfiguration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MadLinkDataUpdater.Tests
{
    /// <summary>
    /// Points the program's data folder at a temporary folder of the test run, never /usr/share.
    /// </summary>
    internal static class TestEnvironment
    {
        public static readonly string DataPath = CreateDataPath();

        private static string CreateDataPath()
        {
            var path = Path.Combine(Path.GetTempPath(), "MadLinkDataUpdater.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            AssemblyMetadata.EntryAssemblyMetadata = new AssemblyMetadata(typeof(Program).Assembly) { CompanyCommonApplicationDataPath = path };
            AppDomain.CurrentDomain.SetData("DataDirectory", Path.Combine(path, "MADLink.NET"));
            return path;
        }
    }
}
