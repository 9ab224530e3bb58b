/*
 * A place that backups go to, with an ID, a type, a used-space query and file operations addressed
 * by a remote name relative to the destination.
 */
using System.Threading.Tasks;

namespace Container.Services.BackupEngine.BackupDestinations
{
    public interface IBackupDestination
    {
        int ID { get; }

        BackupDestinationType Type { get; }

        Task<long> GetBackupDesinationUsedSpaceBytesAsync();

        Task PerformFileOperationAsync(string localFileName, string relativeRemoteFileName, DataSyncFileOperation fileOperation);
    }
}
