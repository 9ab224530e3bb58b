/*
 * Runs an accessibility test on a destination; the settings presenter adds the destination only
 * when the task yields true.
 */
using System.Threading.Tasks;

namespace Container.Presenters.Interfaces
{
    using Container.Services.BackupEngine.BackupDestinations;

    public interface IAccessibilityTesterPresenter
    {
        Task<bool> Run(IBackupDestination backupDestination, bool hideOnSuccess);
    }
}
