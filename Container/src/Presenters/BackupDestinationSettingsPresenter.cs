/*
 * Adds one destination of a fixed type to the config. Run asks the settings view for a folder and
 * token, builds the destination with a fresh ID and runs the accessibility tester on it. Only when
 * the test succeeds does it append the destination to the config's list and save config.xml. A
 * cancelled dialog or a failed test leaves the config unchanged.
 */
using Container.Presenters.Interfaces;
using Container.Services.BackupEngine.BackupDestinations;
using Container.Services.Config;
using Container.Views.Interfaces;
using Utils;

namespace Container.Presenters
{
    /// <summary>
    /// Adds a destination of one type: asks for its settings, tests it, and only when it is
    /// accessible adds it to the config and saves.
    /// </summary>
    public class BackupDestinationSettingsPresenter : IRunnable
    {
        private BackupDestinationType type;
        private IConfigProps config = null;
        private IBackupDestinationSettingsView view = null;
        private IAccessibilityTesterPresenter accessibilityTesterPresenter = null;

        public BackupDestinationSettingsPresenter(
            BackupDestinationType type,
            IConfigProps config,
            IBackupDestinationSettingsView view,
            IAccessibilityTesterPresenter accessibilityTesterPresenter)
        {
            this.type = type;
            this.config = config;
            this.view = view;
            this.accessibilityTesterPresenter = accessibilityTesterPresenter;
        }

        public async void Run()
        {
            string folder = null;
            string accessToken = null;

            if (this.view.AskSettings(this.type, out folder, out accessToken))
            {
                // The ID comes from BackupDestinationIDProvider over the current list, before the
                // new destination is in it.
                int id = new BackupDestinationIDProvider(this.config.BackupDestinations).GetNewBackupDestinationID();
                // Any type other than Local builds a DropboxBackupDestination, and only that
                // branch uses accessToken.
                IBackupDestination destination = (this.type == BackupDestinationType.Local)
                    ? (IBackupDestination)new LocalBackupDestination(id, folder, folder, true)
                    : new DropboxBackupDestination(folder, id, this.type, folder, accessToken, true);

                Logger.Trace("BackupDestinationSettingsPresenter.Run: testing {0}", destination);
                if (await this.accessibilityTesterPresenter.Run(destination, hideOnSuccess: true))
                {
                    // Adding to the list raises no PropertyChanged, so the explicit save is what
                    // writes the new destination to config.xml.
                    this.config.BackupDestinations.Add(destination);
                    ConfigCreator.SaveConfigProps(this.config);
                }
            }
        }
    }
}
