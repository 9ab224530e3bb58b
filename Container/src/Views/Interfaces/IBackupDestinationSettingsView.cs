namespace Container.Views.Interfaces
{
    using Container.Services.BackupEngine.BackupDestinations;

    public interface IBackupDestinationSettingsView
    {
        /// <summary>
        /// Asks for the folder of a new destination of the type, and for Dropbox its access token;
        /// false when the user cancels or gives no folder.
        /// </summary>
        bool AskSettings(BackupDestinationType type, out string folder, out string accessToken);
    }
}
