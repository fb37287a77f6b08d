using System;

namespace DrameMex.ProgramUpdater
{
    public class ProgramUpdateInfo
    {
        public bool HasUpdate { get; set; }

        public Uri InstallerUri { get; set; }

        public bool IsUpToDate { get; set; }

        public Version UpdateVersion { get; set; }
    }
}
