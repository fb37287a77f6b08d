using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("MadLinkDataUpdater")]
[assembly: AssemblyDescription("Keeps the local database of MADLink.NET up to date.")]
[assembly: AssemblyCompany("DrameMex")]
[assembly: AssemblyProduct("MadLinkDataUpdater")]
[assembly: AssemblyCopyright("Copyright © DrameMex")]
[assembly: AssemblyMetadata("CompanyPhoneNumber", "1-800-555-0100")]
[assembly: ComVisible(false)]
[assembly: Guid("4f8e2c1a-7b3d-4e6f-a5c9-0d1b2e3f4a5b")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
[assembly: InternalsVisibleTo("MadLinkDataUpdater.Tests")]
