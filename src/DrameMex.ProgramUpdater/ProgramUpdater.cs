using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;

namespace DrameMex.ProgramUpdater
{
    /// <summary>
    /// Downloads the update info at the update URL, an XML element with the latest Version and
    /// the InstallerUri; when that version is newer than the assembly's, downloads the installer to
    /// a temporary folder and starts it. Each step reports its failure in its event.
    /// </summary>
    public class ProgramUpdater
    {
        private readonly Assembly _assembly;
        private readonly string _installerArguments;
        private readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current;
        private readonly Thread _thread = Thread.CurrentThread;
        private readonly string _updateUrl;

        public ProgramUpdater(string updateUrl, string installerArguments, Assembly assembly)
        {
            _updateUrl = updateUrl;
            _installerArguments = installerArguments;
            _assembly = assembly;
        }

        public event EventHandler<UpdateEventArgs> DownloadInstallerCompleted;
        public event EventHandler DownloadingUpdateInfo;
        public event EventHandler<UpdateEventArgs> DownloadUpdateInfoCompleted;
        public event EventHandler<UpdateEventArgs> LaunchInstallerCompleted;

        /// <summary>
        /// When set, the events are raised on its thread if the caller is on another one; while it
        /// has no window handle, through the synchronization context of the thread that created
        /// the updater.
        /// </summary>
        public ISynchronizeInvoke SynchronizingObject { get; set; }

        /// <summary>
        /// Runs the steps in turn on the caller's thread; a failed step ends the run.
        /// </summary>
        public void AutoUpdate()
        {
            Raise(() => DownloadingUpdateInfo?.Invoke(this, EventArgs.Empty));

            ProgramUpdateInfo info;
            try
            {
                info = DownloadUpdateInfo();
            }
            catch (Exception e)
            {
                Raise(() => DownloadUpdateInfoCompleted?.Invoke(this, new UpdateEventArgs(null, e)));
                return;
            }

            Raise(() => DownloadUpdateInfoCompleted?.Invoke(this, new UpdateEventArgs(info)));
            if (!info.HasUpdate) return;

            if (!RunStep(DownloadInstallerCompleted, info, () => DownloadInstaller(info))) return;

            RunStep(LaunchInstallerCompleted, info, () =>
            {
                using (Process.Start(info.InstallerPath, _installerArguments ?? string.Empty))
                {
                }
            });
        }

        private void DownloadInstaller(ProgramUpdateInfo info)
        {
            var folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, Path.GetFileName(info.InstallerUri.LocalPath));
            using (var client = new WebClient())
            {
                client.DownloadFile(info.InstallerUri, path);
            }

            info.InstallerPath = path;
        }

        private ProgramUpdateInfo DownloadUpdateInfo()
        {
            string text;
            using (var client = new WebClient())
            {
                text = client.DownloadString(_updateUrl);
            }

            var root = XElement.Parse(text);
            var info = new ProgramUpdateInfo
            {
                InstallerUri = new Uri(new Uri(_updateUrl), (string)root.Attribute("InstallerUri")),
                UpdateVersion = Version.Parse((string)root.Attribute("Version"))
            };
            info.HasUpdate = info.UpdateVersion > _assembly.GetName().Version;
            info.IsUpToDate = !info.HasUpdate;
            return info;
        }

        private void Raise(Action raise)
        {
            if (SynchronizingObject != null && SynchronizingObject.InvokeRequired)
            {
                SynchronizingObject.Invoke(raise, null);
            }
            // A form without a window handle can't take an invoke.
            else if (SynchronizingObject != null && _synchronizationContext != null && Thread.CurrentThread != _thread)
            {
                _synchronizationContext.Send(state => raise(), null);
            }
            else
            {
                raise();
            }
        }

        private bool RunStep(EventHandler<UpdateEventArgs> completed, ProgramUpdateInfo info, Action step)
        {
            Exception exception = null;
            try
            {
                step();
            }
            catch (Exception e)
            {
                exception = e;
            }

            Raise(() => completed?.Invoke(this, new UpdateEventArgs(info, exception)));
            return exception == null;
        }
    }
}
