/*
 * The settings stored in config.xml through DataContractSerializer: the destination list and the
 * backup period. BackupPeriod raises PropertyChanged only on a real change, and ConfigCreator
 * answers each event with a save. The list raises nothing, so code that changes it must save
 * itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Container.Services.Config
{
    using Container.Services.BackupEngine.BackupDestinations;

    /// <summary>
    /// The settings saved in config.xml; a program derives its own props from it.
    /// </summary>
    [DataContract(Namespace = "")]
    [KnownType(typeof(LocalBackupDestination))]
    [KnownType(typeof(DropboxBackupDestination))]
    public class ConfigProps : IConfigProps, INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Field initializers apply only to instances made by Activator.CreateInstance.
        /// DataContractSerializer skips them, so a loaded instance holds exactly what config.xml
        /// has.
        /// </summary>
        List<IBackupDestination> backupDestinations = new List<IBackupDestination>();

        TimeSpan? backupPeriod = TimeSpan.FromDays(1);

        #endregion // Fields

        #region Properties

        /// <summary>
        /// Changes of the list raise no PropertyChanged: who changes it calls ConfigCreator.SaveConfigProps.
        /// </summary>
        [DataMember]
        public List<IBackupDestination> BackupDestinations
        {
            get { return this.backupDestinations; }
            private set { this.backupDestinations = value; }
        }

        [DataMember]
        public TimeSpan? BackupPeriod
        {
            get { return this.backupPeriod; }
            set
            {
                // Example: setting one day when the period is already one day raises no event and
                // so triggers no save; setting null over null likewise.
                if (this.backupPeriod != value)
                {
                    this.backupPeriod = value;
                    this.OnPropertyChanged("BackupPeriod");
                }
            }
        }

        #endregion // Properties

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
