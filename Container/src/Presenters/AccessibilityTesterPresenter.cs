/*
 * Runs an accessibility check on one backup destination and shows its progress and outcome on a
 * view. The constructor builds the tester on the given temporary directory and initializes the
 * view with its parent and texts, so Run can be called right after construction. Run shows the
 * in-progress state, awaits the tester, then shows success or failure and returns the same flag.
 */
using Container.Presenters.Interfaces;
using Container.Services.BackupEngine;
using Container.Services.BackupEngine.BackupDestinations;
using Container.StaticData;
using Container.Views.Interfaces;
using System;
using System.Threading.Tasks;

namespace Container.Presenters
{
    public class AccessibilityTesterPresenter : IAccessibilityTesterPresenter
    {
        public AccessibilityTesterPresenter(string tempDirectory, IAccessibilityTesterView view, Object parentView, ITexts texts)
        {
            this.accessibilityTester = new AccessibilityTester(tempDirectory);
            this.view = view;
            this.view.Initialize(parentView, texts);
        }

        public async Task<bool> Run(IBackupDestination backupDestination, bool hideOnSuccess)
        {
            bool success = false;
            this.view.ShowTestInProgress();
            
            success = await this.accessibilityTester.IsDestinationAccessible(backupDestination);
            
            if (success)
            {
                this.view.ShowTestSuccess();

                if (hideOnSuccess)
                {
                    // The view is hidden only after a success; a failure stays on screen whatever
                    // hideOnSuccess says.
                    this.view.HideView();
                }
            }
            else
            {
                this.view.ShowTestFailure();
            }

            return success;
        }

        private AccessibilityTester accessibilityTester = null;
        private IAccessibilityTesterView view = null;
    }
}
