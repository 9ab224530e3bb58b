/*
 * A modal dialog with one button per BackupDestinationType value. Initialize must run first to set
 * the owner, the caption and the buttons. ShowView then shows the dialog and, when a button closed
 * it, raises BackupDestinationTypeSelected with that button's type.
 */
using System;
using System.Windows.Forms;

namespace Container.Views
{
    using Container.Services.BackupEngine.BackupDestinations;
    using Container.StaticData;
    using Container.Views.Interfaces;

    /// <summary>
    /// One button per destination type; the chosen type is raised once the dialog has closed.
    /// </summary>
    public class AddBackupDestinationForm : Form, IAddBackupDestinationView
    {
        private object parentView = null;
        private BackupDestinationType selectedType;

        public void Initialize(IStaticData staticData, object parentView)
        {
            this.parentView = parentView;
            this.Text = staticData.Texts.AddBackupDestinationCaption;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MinimizeBox = this.MaximizeBox = this.ShowInTaskbar = false;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            FlowLayoutPanel panel = new FlowLayoutPanel() { AutoSize = true, Padding = new Padding(10) };
            // Each foreach iteration has its own type variable, so every Click lambda keeps its
            // own button's value.
            foreach (BackupDestinationType type in Enum.GetValues(typeof(BackupDestinationType)))
            {
                // DialogResult.OK makes every button close the dialog. The Click handler runs
                // before ShowDialog returns, so selectedType is already set by then.
                Button button = new Button() { Text = type.ToString(), DialogResult = DialogResult.OK, Width = 120 };
                button.Click += (o, e) => this.selectedType = type;
                panel.Controls.Add(button);
            }
            this.Controls.Add(panel);
        }

        public event Action<BackupDestinationType> BackupDestinationTypeSelected;

        public void ShowView(bool bringToFront)
        {
            // Closing from the title bar gives Cancel and raises nothing.
            if (this.ShowDialog(this.parentView as IWin32Window) == DialogResult.OK)
            {
                this.BackupDestinationTypeSelected?.Invoke(this.selectedType);
            }
        }
    }
}
