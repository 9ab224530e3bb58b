/*
 * Mirrors backup files and folders into a folder on the local file system under FullPath. File
 * operations resolve the relative name against FullPath and copy with streams through
 * CopyFileAsync, which makes any missing parent directories. Removing a file that is gone only
 * logs a warning. Folder operations run on the thread pool and throw for an unknown operation.
 * Used space is measured by SizeUtils.GetDirectorySizeAsync on FullPath.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Container.Services.BackupEngine.BackupDestinations
{
    [DataContract(Namespace="")]
    public class LocalBackupDestination : BackupDestination
    {
        [DataMember]
        public string FullPath
        {
            get;
            set;
        }       

        public override string Summary
        {
            get
            {
                return this.FullPath;
            }
        }

        /// <summary>
        /// The type is always fixed to Local, which is how the engine picks a reference destination
        /// by type.
        /// </summary>
        public LocalBackupDestination(int backupDestinationId, string path, string name, bool enabled) : base(backupDestinationId, BackupDestinationType.Local, name, enabled)
        {
            this.FullPath = path;
        }

        /// <summary>
        /// Awaits the directory size of FullPath and logs it before returning; errors from the size
        /// call are not caught.
        /// </summary>
        public override async Task<long> GetBackupDesinationUsedSpaceBytesAsync()
        {
            var size = await Utils.SizeUtils.GetDirectorySizeAsync(this.FullPath);
            Utils.Logger.Trace("LocalBackupDestination.GetBackupDesinationUsedSpaceBytesAsync: result: {0}", size);
            return size;
        }

        public override async Task PerformFileOperationAsync(string localFileName, string relativeRemoteFileName, DataSyncFileOperation fileOperation)
        {
            // Relative names arrive lower-cased from the engine, so local copies use lower-case
            // paths.
            var remoteFileLocation = Path.Combine(this.FullPath, relativeRemoteFileName);

            // A rooted relative name makes Path.Combine ignore FullPath. Create and Update differ
            // only in the existence warning, and both end in CopyFileAsync. Any other operation
            // value does nothing.
            if (fileOperation == DataSyncFileOperation.Create)
            {
                // file exists, log message
                if (File.Exists(remoteFileLocation))
                {            
                    Utils.Logger.Warn("LocalBackupDestination.PerformFileOperationAsync: remote file exists: {0}", remoteFileLocation);
                }

                // Create also overwrites an existing file; the warning is the only sign.
                await CopyFileAsync(localFileName, remoteFileLocation);
            }
            else if (fileOperation == DataSyncFileOperation.Update)
            {
                await CopyFileAsync(localFileName, remoteFileLocation);
            }
            else if (fileOperation == DataSyncFileOperation.Remove)
            {
                // A missing file is only logged, so a Remove for an absent file doesn't throw.
                if (File.Exists(remoteFileLocation))
                {
                    // removal might take some time, since we remove files on slow usb disks quite often
                    await Task.Run(() => { File.Delete(remoteFileLocation); });
                }
                else
                {
                    Utils.Logger.Warn("LocalBackupDestination.PerformFileOperationAsync: remote file doesn't exist: {0}", remoteFileLocation);
                }
            }
        }

        /// <summary>
        /// The source is opened before any directory is created, so a missing source throws before
        /// anything changes at the destination.
        /// </summary>
        private async Task CopyFileAsync(string sourcePath, string destinationPath)
        {
            // Opened for reading only, so a read-only source, or one another process reads, is
            // still copied.
            using (Stream source = File.OpenRead(sourcePath))
            {
                // Create all parent directories
                var directory = System.IO.Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    // CreateDirectory makes every missing level and does nothing when the folder
                    // already exists.
                    System.IO.Directory.CreateDirectory(directory);
                }

                // File.Create truncates an existing file, which is how both Create and Update
                // overwrite it.
                using (Stream destination = File.Create(destinationPath))
                {
                    await source.CopyToAsync(destination);
                }
            }
        }

        public override async Task PerformFolderOperationAsync(string relativeFolderName, DataSyncFolderOperation folderOperation)
        {
            // The whole operation runs on a thread-pool thread. Its exceptions, including the one
            // for an unknown operation, surface when this task is awaited.
            await Task.Run(() =>
            {
                var remoteFolderLocation = Path.Combine(this.FullPath, relativeFolderName);

                Utils.Logger.Trace("LocalBackupDestination.PerformFolderOperationAsync: remoteFolderLocation: {0}", remoteFolderLocation);

                if (folderOperation == DataSyncFolderOperation.Create)
                {
                    // Creating a folder that already exists succeeds without change.
                    Directory.CreateDirectory(remoteFolderLocation);
                }
                else if (folderOperation == DataSyncFolderOperation.Remove)
                {
                    // Recursive delete removes everything under the folder; a missing folder
                    // throws.
                    Directory.Delete(remoteFolderLocation, recursive: true);
                }
                else
                {
                    throw new InvalidOperationException(String.Format("LocalBackupDestination.PerformFolderOperationAsync: unknown folderOperation: {0}", folderOperation));
                }
            });
        }
    } // class
}
