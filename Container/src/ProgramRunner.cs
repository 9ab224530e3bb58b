/*
 * Starts the program. Run raises InitInfoRequired so the program can fill in the ProgramInfo, then
 * converts an old config. It then wires the main window, the add-destination presenters and the
 * backup engine together, and blocks in Application.Run until the main window closes. The engine
 * and the main window share one StatusModel, and one settings form and one accessibility tester
 * presenter serve both destination types.
 */
using System;
using System.Windows.Forms;

namespace Container
{
    using Container.Models;
    using Container.Presenters;
    using Container.Services.BackupEngine;
    using Container.Services.BackupEngine.BackupDestinations;
    using Container.Views;
    using Utils;

    /// <summary>
    /// The program's start: asks the program for its ProgramInfo, then builds the windows and
    /// presenters, starts the backup engine once the main window is shown, and runs the main window
    /// until it closes.
    /// </summary>
    public class ProgramRunner
    {
        private ProgramInfo info = new ProgramInfo();

        public event EventHandler<InitInfoRequiredEventArgs> InitInfoRequired;

        public void Run()
        {
            Logger.Trace("ProgramRunner.Run: begin");

            // Without a handler the info properties stay null, and the next line throws
            // NullReferenceException.
            this.InitInfoRequired?.Invoke(this, new InitInfoRequiredEventArgs(this.info));
            // Conversion runs before any window or presenter uses the config, so they all see the
            // converted settings.
            this.info.ConfigConverter.ConvertV1_V2(this.info.Config);

            StatusModel statusModel = new StatusModel();
            BackupEngine engine = this.info.BackupController;
            engine.SetStatusModel(statusModel);

            // Visual styles take effect only for controls created after this call, so it must come
            // before the first form.
            Application.EnableVisualStyles();
            MainForm mainForm = new MainForm(this.info.MainFormText, this.info.SizeProperties.MainFormSize, statusModel);

            AccessibilityTesterPresenter accessibilityTesterPresenter = new AccessibilityTesterPresenter(
                this.info.StaticData.PrepareTemporaryDirectory(), new AccessibilityTesterForm(), mainForm, this.info.StaticData.Texts);
            BackupDestinationSettingsForm settingsForm = new BackupDestinationSettingsForm(mainForm);
            AddBackupDestinationPresenter addBackupDestinationPresenter = new AddBackupDestinationPresenter(
                new AddBackupDestinationModel(this.info.StaticData),
                new AddBackupDestinationForm(),
                mainForm,
                new BackupDestinationSettingsPresenter(BackupDestinationType.Local, this.info.Config, settingsForm, accessibilityTesterPresenter),
                new BackupDestinationSettingsPresenter(BackupDestinationType.Dropbox, this.info.Config, settingsForm, accessibilityTesterPresenter));
            mainForm.AddBackupDestinationRequested += addBackupDestinationPresenter.Run;

            engine.BackupStarted += (o, e) => mainForm.ShowBackupInProgress();
            engine.BackupCompletedSuccessfully += async (o, e) => mainForm.ShowBackupCompleted(await engine.GetTotalBackupDirectorySizeMbsAsync());
            engine.ErrorOccured += (o, e) => mainForm.ShowError(e.FriendlyMessage);
            // Backups start only once the main window is on screen; Application.Run below is what
            // shows it.
            mainForm.Shown += async (o, e) => await engine.StartBackupOperationsAsync();

            // Blocks on the message loop until mainForm closes.
            Application.Run(mainForm);

            Logger.Trace("ProgramRunner.Run: end");
        }
    }
}
