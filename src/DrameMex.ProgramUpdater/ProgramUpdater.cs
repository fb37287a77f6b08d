using System;
using System.ComponentModel;
using System.Reflection;

namespace DrameMex.ProgramUpdater
{
    public class ProgramUpdater
    {
        private readonly Assembly _assembly;
        private readonly string _updateUrl;

        public ProgramUpdater(string updateUrl, string installerArguments, Assembly assembly)
        {
            _updateUrl = updateUrl;
            _assembly = assembly;
        }

        public event EventHandler<UpdateEventArgs> DownloadInstallerCompleted;
        public event EventHandler DownloadingUpdateInfo;
        public event EventHandler<UpdateEventArgs> DownloadUpdateInfoCompleted;
        public event EventHandler<UpdateEventArgs> LaunchInstallerCompleted;

        public ISynchronizeInvoke SynchronizingObject { get; set; }

        public void AutoUpdate()
        {
            throw new NotImplementedException();
        }
    }
}
