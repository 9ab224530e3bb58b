/*
 * Serves as the serializable base for every backup destination. ID, type, name and enabled flag
 * are data-contract members under an empty contract namespace. Subclasses supply the summary, the
 * used-space query and the async file and folder operations that the backup engine calls. ID and
 * Type can be set only through the constructor, while Name and Enabled stay editable afterward.
 */
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Container.Services.BackupEngine.BackupDestinations
{
    [DataContract(Namespace="")]
    public abstract class BackupDestination : IBackupDestination
    {
        [DataMember]
        public int ID
        {
            get;
            // With a private setter the ID is fixed once the object is built, though the data
            // contract serializer can still fill it during deserialization.
            private set;
        }

        [DataMember]
        public BackupDestinationType Type
        {
            get;
            private set;
        }

        [DataMember]
        public String Name
        {
            get;
            set;
        }

        [DataMember]
        public bool Enabled
        {
            get;
            set;
        }


        public BackupDestination(int id, BackupDestinationType type, string name, bool enabled)
        {
            this.ID = id;
            this.Type = type;
            this.Name = name;
            this.Enabled = enabled;
        }

        /// <summary>
        /// string description of settings, e.g. FullPath for local
        /// </summary>
        public abstract string Summary
        {
            get;
        }

        /// <summary>
        /// Gets used space in bytes
        /// </summary>
        /// <returns>Size in bytes</returns>
        public abstract Task<long> GetBackupDesinationUsedSpaceBytesAsync();

        public abstract Task PerformFileOperationAsync(string localFileName, string relativeRemoteFileName, DataSyncFileOperation fileOperation);

        public abstract Task PerformFolderOperationAsync(string relativeFolderName, DataSyncFolderOperation folderOperation);
    }
}
