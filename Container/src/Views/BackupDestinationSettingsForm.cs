/*
 * A modal dialog reused for every new destination. The constructor builds the folder and token
 * fields with OK and Cancel buttons. AskSettings resets the fields for the requested type, shows
 * the dialog and returns the trimmed entries; the token field appears only for Dropbox.
 */
using System;
using System.Windows.Forms;

namespace Container.Views
{
    using Container.Services.BackupEngine.BackupDestinations;
    using Container.Views.Interfaces;

    /// <summary>
    /// Asks for the folder of a new destination, and for Dropbox its access token.
    /// </summary>
    public class BackupDestinationSettingsForm : Form, IBackupDestinationSettingsView
    {
        private object parentView = null;
        private TextBox folderTextBox = new TextBox() { Width = 320 };
        private Label accessTokenLabel = new Label() { Text = "Access token:", AutoSize = true };
        private TextBox accessTokenTextBox = new TextBox() { Width = 320 };

        public BackupDestinationSettingsForm(object parentView)
        {
            this.parentView = parentView;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimizeBox = this.MaximizeBox = this.ShowInTaskbar = false;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            Button okButton = new Button() { Text = "OK", DialogResult = DialogResult.OK };
            Button cancelButton = new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel };
            // Enter presses OK and Escape presses Cancel.
            this.AcceptButton = okButton;
            this.CancelButton = cancelButton;

            FlowLayoutPanel panel = new FlowLayoutPanel() { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10) };
            panel.Controls.AddRange(new Control[] { new Label() { Text = "Folder:", AutoSize = true }, this.folderTextBox, this.accessTokenLabel, this.accessTokenTextBox, okButton, cancelButton });
            this.Controls.Add(panel);
        }

        public bool AskSettings(BackupDestinationType type, out string folder, out string accessToken)
        {
            this.Text = String.Format("Add {0} backup destination", type);
            // The token label and box are hidden together for every type but Dropbox.
            this.accessTokenLabel.Visible = this.accessTokenTextBox.Visible = (type == BackupDestinationType.Dropbox);
            // Clearing is needed because the single form instance keeps the previous entries
            // between calls.
            this.folderTextBox.Text = this.accessTokenTextBox.Text = String.Empty;

            bool confirmed = (this.ShowDialog(this.parentView as IWin32Window) == DialogResult.OK);
            // The out values are set even on Cancel; " C:\Backup " becomes "C:\Backup".
            folder = this.folderTextBox.Text.Trim();
            accessToken = this.accessTokenTextBox.Text.Trim();
            // A folder of only spaces trims to empty and counts as no folder, so the result is
            // false even after OK.
            return confirmed && folder.Length > 0;
        }
    }
}
