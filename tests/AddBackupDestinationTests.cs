/*
 * Drives the add-destination presenter with fake views, so no dialog is shown. The type view
 * selects Local, and the settings view supplies a folder. The tester view turns success or failure
 * into a task result. The test checks that a folder that cannot be reached gives no config.xml and
 * no destination. It also checks that a reachable folder is saved to config.xml as the only
 * destination and has no files left in it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Container.Models;
using Container.Presenters;
using Container.Services.BackupEngine.BackupDestinations;
using Container.Services.Config;
using Container.StaticData;
using Container.Views.Interfaces;
using TalraRex;
using TalraRex.Config;
using Xunit;

namespace Tests
{
    public class AddBackupDestinationTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own TestSetup, which
        /// Dispose releases afterwards.
        /// </summary>
        private TestSetup setup = new TestSetup();

        public void Dispose()
        {
            this.setup.Dispose();
        }

        /// <summary>
        /// The user picks a local destination and types folder; returns whether the test passed.
        /// </summary>
        private async Task<bool> AddLocalDestination(IConfigProps config, string folder)
        {
            // A new view is made for each call, so its Result is set at most once; a second
            // SetResult would throw.
            var testerView = new TestAccessibilityTesterView();
            var staticData = new TalraRexStaticData(new TalraRexTexts());
            // The tester is given the setup's Temp folder and a null parent view.
            var tester = new AccessibilityTesterPresenter(this.setup.PathOf("Temp"), testerView, null, staticData.Texts);
            // Both settings presenters share the same config, tester and typed folder.
            var presenter = new AddBackupDestinationPresenter(
                new AddBackupDestinationModel(staticData),
                new TestAddBackupDestinationView(BackupDestinationType.Local),
                null,
                new BackupDestinationSettingsPresenter(BackupDestinationType.Local, config, new TestSettingsView(folder), tester),
                new BackupDestinationSettingsPresenter(BackupDestinationType.Dropbox, config, new TestSettingsView(folder), tester));

            // The fake type view raises its selection event synchronously inside ShowView, so
            // after Run no further user step is simulated.
            presenter.Run();

            // Completes only when the tester view reports success or failure.
            return await testerView.Result.Task;
        }

        [Fact]
        public async Task AccessibleFolderIsSavedAndInaccessibleOneIsNot()
        {
            IConfigProps config = ConfigCreator.CreateConfigProps(typeof(TalraRexConfigProps));
            string configXml = Path.Combine(ConfigCreator.SettingsDirectory, "config.xml");
            string blockedFolder = this.setup.PathOf("blocked");
            // Because a file holds the name blocked, blocked/backup cannot be created as a folder,
            // so the accessibility test has to fail.
            File.WriteAllText(blockedFolder, "a file, not a folder");

            Assert.False(await this.AddLocalDestination(config, Path.Combine(blockedFolder, "backup")));
            // SpinUntil gives false after waiting one second, so this asserts that no config.xml
            // appeared in that time.
            Assert.False(SpinWait.SpinUntil(() => File.Exists(configXml), TimeSpan.FromSeconds(1)));
            Assert.Empty(config.BackupDestinations);

            Assert.True(await this.AddLocalDestination(config, this.setup.PathOf("Backup")));
            // The presenter saves after the test has passed; config.xml is read once it is complete.
            IConfigProps saved = null;
            // Each try loads a new props object from disk, not the config held in memory. Any
            // exception is taken as a partly written file and retried for up to ten seconds.
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try
                {
                    saved = ConfigCreator.CreateConfigProps(typeof(TalraRexConfigProps));
                    return saved.BackupDestinations.Count > 0;
                }
                catch (Exception)
                {
                    return false;
                }
            }, TimeSpan.FromSeconds(10)));
            // Exactly one destination is saved: a LocalBackupDestination whose FullPath is the
            // typed folder.
            Assert.Equal(this.setup.PathOf("Backup"), ((LocalBackupDestination)saved.BackupDestinations.Single()).FullPath);
            // GetFiles would throw if the folder were missing, so the folder exists, and it holds
            // no top-level files after the test.
            Assert.Empty(Directory.GetFiles(this.setup.PathOf("Backup")));
        }

        /// <summary>
        /// ShowView calls the event without a null check, so it throws NullReferenceException if no
        /// handler has subscribed yet.
        /// </summary>
        private class TestAddBackupDestinationView : IAddBackupDestinationView
        {
            private BackupDestinationType type;

            public TestAddBackupDestinationView(BackupDestinationType type)
            {
                this.type = type;
            }

            public event Action<BackupDestinationType> BackupDestinationTypeSelected;

            public void Initialize(IStaticData staticData, object parentView)
            {
            }

            public void ShowView(bool bringToFront)
            {
                this.BackupDestinationTypeSelected(this.type);
            }
        }

        private class TestSettingsView : IBackupDestinationSettingsView
        {
            private string folder;

            public TestSettingsView(string folder)
            {
                this.folder = folder;
            }

            /// <summary>
            /// Always confirms, giving the fixed folder and no access token.
            /// </summary>
            public bool AskSettings(BackupDestinationType type, out string folder, out string accessToken)
            {
                folder = this.folder;
                accessToken = null;
                return true;
            }
        }

        private class TestAccessibilityTesterView : IAccessibilityTesterView
        {
            /// <summary>
            /// RunContinuationsAsynchronously keeps the awaiting test from running inline on the
            /// presenter's thread inside SetResult, so the presenter's own steps after reporting
            /// success, such as saving, are not held up.
            /// </summary>
            public TaskCompletionSource<bool> Result { get; } = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            public void Initialize(object parentView, ITexts texts)
            {
            }

            public void ShowTestInProgress()
            {
            }

            public void ShowTestSuccess()
            {
                this.Result.SetResult(true);
            }

            public void ShowTestFailure()
            {
                this.Result.SetResult(false);
            }

            public void HideView()
            {
            }
        }
    }
}
