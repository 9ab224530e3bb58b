/*
 * Kinds of change applied to files and folders; PerformFileOperationAsync takes the file kinds.
 */
namespace Container.Services.BackupEngine
{
    public enum DataSyncFileOperation
    {
        Create,
        Update,
        Remove
    }

    public enum DataSyncFolderOperation
    {
        Create,
        Remove
    }
}
