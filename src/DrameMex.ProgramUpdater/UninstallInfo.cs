using System;
using System.Collections.Generic;

namespace DrameMex.ProgramUpdater
{
    public class UninstallInfo
    {
        public bool IsClickOnceInstall { get; set; }

        public static IEnumerable<UninstallInfo> GetUserPrograms(string displayName)
        {
            throw new NotImplementedException();
        }
    }
}
