/*
 * Shows a destination test's state in one reusable window. Initialize must run first, since the
 * Show methods read texts set there. Each Show method sets the label's text and shows the window
 * over the parent if it is hidden. HideView hides it after a delay. A user's close becomes a hide,
 * so the same form serves the next test.
 */
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Container.Views
{
    using Container.StaticData;
    using Container.Views.Interfaces;

    /// <summary>
    /// A small window telling that a destination test runs, succeeded or failed. Closing it only
    /// hides it, so it serves every test.
    /// </summary>
    public class AccessibilityTesterForm : Form, IAccessibilityTesterView
    {
        private IWin32Window parentView = null;
        private ITexts texts = null;
        private Label messageLabel = new Label() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };

        public void Initialize(object parentView, ITexts texts)
        {
            // A parent that is not an IWin32Window becomes null, so the window opens with no
            // owner.
            this.parentView = parentView as IWin32Window;
            this.texts = texts;
            this.Text = texts.AddBackupDestinationCaption;
            this.Size = new Size(380, 130);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MinimizeBox = this.MaximizeBox = this.ShowInTaskbar = false;
            this.Controls.Add(this.messageLabel);
            this.FormClosing += (o, e) =>
            {
                // Only a close by the user is cancelled; closes for other reasons, such as the
                // application exiting, still go through.
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    this.Hide();
                }
            };
        }

        public void ShowTestInProgress()
        {
            this.ShowMessage(this.texts.AccessibilityTestInProgress);
        }

        public void ShowTestSuccess()
        {
            this.ShowMessage(this.texts.AccessibilityTestSuccess);
        }

        public void ShowTestFailure()
        {
            this.ShowMessage(this.texts.AccessibilityTestFailure);
        }

        /// <summary>
        /// Hides the window after a short while, so that the success can be read.
        /// </summary>
        public async void HideView()
        {
            await Task.Delay(1500);
            this.Hide();
        }

        private void ShowMessage(string message)
        {
            this.messageLabel.Text = message;
            // A window that is already visible is not shown again; only its text changes.
            if (!this.Visible)
            {
                this.Show(this.parentView);
            }
        }
    }
}
