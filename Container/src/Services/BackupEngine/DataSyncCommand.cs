/*
 * Defines two read-only command records passed from a backup to the destinations. The local form
 * names a file on disk and an operation, and the remote form adds the destination-relative name.
 * Both constructors throw InvalidOperationException before storing anything if a name ends in a
 * slash or backslash, so a command never names a folder. The remote constructor checks both the
 * local and the relative name.
 */
namespace Container.Services.BackupEngine
{
    public class LocalDataSyncCommand
    {
        public LocalDataSyncCommand(string localFileName, DataSyncFileOperation operation)
        {
            ThrowIfDirectoryInsteadOfFile(localFileName);

            this.LocalFileName = localFileName;
            this.Operation = operation;
        }

        public string LocalFileName
        {
            get;
            private set;
        }

        public DataSyncFileOperation Operation
        {
            get;
            private set;
        }

        /// <summary>
        /// Only the last character is checked: an empty name passes, while a null name makes
        /// EndsWith throw NullReferenceException.
        /// </summary>
        public static void ThrowIfDirectoryInsteadOfFile(string localFileName)
        {
            if (localFileName.EndsWith(@"\") ||
                localFileName.EndsWith(@"/"))
            {
                throw new System.InvalidOperationException("Local file name ends with slash, so it seems it is not a valid file name.");
            }
        }
    } // class



    public class RemoteDataSyncCommand
    {
        public RemoteDataSyncCommand(string localFileName, string remoteRelativeFileName, DataSyncFileOperation operation)
        {
            LocalDataSyncCommand.ThrowIfDirectoryInsteadOfFile(localFileName);
            LocalDataSyncCommand.ThrowIfDirectoryInsteadOfFile(remoteRelativeFileName);

            this.LocalFileName = localFileName;
            this.RemoteRelativeFileName = remoteRelativeFileName;
            this.Operation = operation;
        }

        public string LocalFileName
        {
            get;
            private set;
        }

        public string RemoteRelativeFileName
        {
            get;
            private set;
        }

        public DataSyncFileOperation Operation
        {
            get;
            private set;
        }
    } // class
}
