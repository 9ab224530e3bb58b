/*
 * Destination kinds; the add dialog shows one button per value.
 */
namespace Container.Services.BackupEngine.BackupDestinations
{
    public enum BackupDestinationType
    {
        Local,
        Dropbox
    }
}
