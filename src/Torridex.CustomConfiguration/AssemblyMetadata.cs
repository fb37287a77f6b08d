using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Torridex.CustomConfiguration
{
    /// <summary>
    /// What an assembly's attributes say of it.
    /// </summary>
    public class AssemblyMetadata
    {
        public AssemblyMetadata(Assembly assembly)
        {
            AssemblyVersion = assembly.GetName().Version?.ToString();
            Company = assembly.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company ?? string.Empty;
            // With no company attribute Company is empty, and this path is the common application
            // data folder itself.
            CompanyCommonApplicationDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Company);
            CompanyPhoneNumber = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == nameof(CompanyPhoneNumber))?.Value;
            Copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? string.Empty;
            // A missing or unparsable GUID attribute leaves Guid as Guid.Empty.
            Guid.TryParse(assembly.GetCustomAttribute<GuidAttribute>()?.Value, out var guid);
            Guid = guid;
            // Without a product attribute the assembly's simple name is used.
            Product = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? assembly.GetName().Name;
        }

        /// <summary>
        /// The program's metadata. A test sets its own, with a data folder of its own.
        /// </summary>
        public static AssemblyMetadata EntryAssemblyMetadata { get; internal set; } = new AssemblyMetadata(Assembly.GetEntryAssembly() ?? typeof(AssemblyMetadata).Assembly);

        public string AssemblyVersion { get; }

        public string Company { get; }

        /// <summary>
        /// Settable inside the assembly, so the data folder can point elsewhere.
        /// </summary>
        public string CompanyCommonApplicationDataPath { get; internal set; }

        public string CompanyPhoneNumber { get; }

        public string Copyright { get; }

        public Guid Guid { get; }

        public string Product { get; }
    }
}
