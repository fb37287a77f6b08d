using System;
using System.IO;
using Torridex.CustomConfiguration;

namespace DrameMex.ClickOnce.SingleInstance
{
    /// <summary>
    /// Runs the program's action only in the first copy started for this user. The copy holds a
    /// lock on a file in the temporary folder while it runs; a second copy can't take the lock
    /// and returns at once.
    /// </summary>
    public class SingleInstance
    {
        private readonly Action _action;

        public SingleInstance(Action action)
        {
            _action = action ?? throw new ArgumentNullException(nameof(action));
        }

        public void Run()
        {
            var lockFilePath = Path.Combine(Path.GetTempPath(), AssemblyMetadata.EntryAssemblyMetadata.Guid + ".lock");
            using var lockFile = new FileStream(lockFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try
            {
                lockFile.Lock(0, 1);
            }
            catch (IOException)
            {
                // Another copy is running.
                return;
            }

            try
            {
                _action();
            }
            finally
            {
                lockFile.Unlock(0, 1);
            }
        }
    }
}
