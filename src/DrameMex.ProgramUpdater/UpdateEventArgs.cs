/*
 * Carries a step's outcome to ProgramUpdater's handlers. Exception is null when the step
 * succeeded, and ProgramUpdateInfo is null when the update info failed to download.
 */
using System;

namespace DrameMex.ProgramUpdater
{
    public class UpdateEventArgs : EventArgs
    {
        public UpdateEventArgs(ProgramUpdateInfo programUpdateInfo, Exception exception = null)
        {
            ProgramUpdateInfo = programUpdateInfo;
            Exception = exception;
        }

        public Exception Exception { get; }

        public ProgramUpdateInfo ProgramUpdateInfo { get; }
    }
}
