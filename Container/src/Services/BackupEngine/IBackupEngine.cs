/*
 * Backup engine contract: set the models, start or stop backups, run one backup, and report the
 * backup folder size in MB.
 */
using System.Threading.Tasks;

namespace Container.Services.BackupEngine
{
    using Container.Models;
    using Container.Models.Interfaces;

    public interface IBackupEngine
    {
        void SetSettingsModel(ISettingsModel model);

        void SetStatusModel(StatusModel model);

        Task StartBackupOperationsAsync();

        void StopBackupOperationsDueInvalidLicense(string reason);

        Task<int> GetTotalBackupDirectorySizeMbsAsync();

        Task RunBackupAsync();
    }
}
