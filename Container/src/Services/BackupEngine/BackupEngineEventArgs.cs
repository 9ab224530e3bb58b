/*
 * Event data of the backup engine: a message for the user, which MainForm shows, and the byte
 * count of a completed run.
 */
using System;

namespace Container.Services.BackupEngine
{
    public class ErrorEventArgs2 : EventArgs
    {
        public string FriendlyMessage { get; set; }
    }

    public class BackupCompletedSuccessfullyEventArgs : EventArgs
    {
        public BackupCompletedSuccessfullyEventArgs(long bytesBackedOnTheLastRun)
        {
            this.BytesBackedOnTheLastRun = bytesBackedOnTheLastRun;
        }

        public long BytesBackedOnTheLastRun { get; private set; }
    }
}
