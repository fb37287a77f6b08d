using System;

namespace DrameMex.ProgramUpdater
{
    public class ProgramUpdateInfo
    {
        public bool HasUpdate { get; set; }

        /// <summary>
        /// Where the installer was downloaded to, once it is.
        /// </summary>
        public string InstallerPath { get; set; }

        public Uri InstallerUri { get; set; }

        public bool IsUpToDate { get; set; }

        public Version UpdateVersion { get; set; }
    }
}
