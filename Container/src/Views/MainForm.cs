/*
 * The main window: labels for the last and next backup, the backup folder size and a message line,
 * plus a button that raises AddBackupDestinationRequested. The last and next times come from the
 * StatusModel it shares with the engine, and a timer redraws them every second. The size and
 * message labels change only when the Show methods are called.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Container.Views
{
    using Container.Models;
    using Container.StatusControl;

    /// <summary>
    /// Shows the backup status: last and next backup, the backup folder size, and the backup in
    /// progress or the last error.
    /// </summary>
    public class MainForm : Form
    {
        private StatusModel statusModel = null;
        private Label lastBackupLabel = new Label();
        private Label nextBackupLabel = new Label();
        private Label sizeLabel = new Label();
        private Label messageLabel = new Label();
        /// <summary>
        /// This is the Windows Forms timer, so Tick runs on the UI thread.
        /// </summary>
        private Timer statusTimer = new Timer() { Interval = 1000 };

        public MainForm(string text, Size size, StatusModel statusModel)
        {
            this.statusModel = statusModel;
            this.Text = text;
            this.Size = size;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;

            Button addBackupDestinationButton = new Button() { Text = "Add backup destination…", AutoSize = true };
            addBackupDestinationButton.Click += (o, e) => this.AddBackupDestinationRequested?.Invoke();

            FlowLayoutPanel panel = new FlowLayoutPanel() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(10) };
            foreach (Label label in new[] { this.lastBackupLabel, this.nextBackupLabel, this.sizeLabel, this.messageLabel })
            {
                label.AutoSize = true;
                // Height 0 leaves the height free, while the width limit wraps long messages
                // inside the window.
                label.MaximumSize = new Size(size.Width - 40, 0);
                label.Margin = new Padding(3, 3, 3, 9);
                panel.Controls.Add(label);
            }
            panel.Controls.Add(addBackupDestinationButton);
            this.Controls.Add(panel);

            this.statusTimer.Tick += (o, e) => this.ShowStatus();
            this.statusTimer.Start();
            // Fills the labels at once instead of waiting for the first one-second tick.
            this.ShowStatus();
        }

        public event Action AddBackupDestinationRequested;

        public void ShowBackupInProgress()
        {
            this.messageLabel.Text = "Backup in progress…";
        }

        public void ShowBackupCompleted(int totalBackupDirectorySizeMbs)
        {
            // Clears any progress or error text left from earlier.
            this.messageLabel.Text = String.Empty;
            this.sizeLabel.Text = String.Format("Backup folder size: {0} MB", totalBackupDirectorySizeMbs);
        }

        public void ShowError(string friendlyMessage)
        {
            this.messageLabel.Text = friendlyMessage;
        }

        private void ShowStatus()
        {
            this.lastBackupLabel.Text = "Last backup: " + FormatTime(this.statusModel.LastBackupAt, "never");
            this.nextBackupLabel.Text = "Next backup: " + FormatTime(this.statusModel.NextBackupAt, "now");
        }

        private static string FormatTime(DateTime time, string defaultText)
        {
            // DefaultDateTime.Value marks a time that is not set and is shown as the given word,
            // e.g. "never" for the last backup; other times use the culture's short date and time.
            return (time == DefaultDateTime.Value) ? defaultText : time.ToString("g");
        }
    }
}
