/*
 * Mirrors backup files and folders into a Dropbox folder through the Dropbox API. Each file or
 * folder call joins the relative name onto FullDropboxPath and turns it into Dropbox's slash form
 * with NormalizeDropboxName. It then opens a short-lived client with the stored access token to
 * upload, delete or create a folder. Used space is never queried and comes back as 0. Both the
 * path and the token are data members, so both are written out whenever the destination is
 * serialized.
 */
using Dropbox.Api;
using Dropbox.Api.Files;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Container.Services.BackupEngine.BackupDestinations
{
    [DataContract(Namespace="")]
    public class DropboxBackupDestination : BackupDestination
    {
        [DataMember]
        public string FullDropboxPath
        {
            get;
            set;
        }

        [DataMember]
        public string AccessToken
        {
            get;
            set;
        }

        /// <summary>
        /// Type is stored as the caller passes it; nothing here sets it to a Dropbox value, unlike
        /// the local destination's constructor, which fixes its own type.
        /// </summary>
        public DropboxBackupDestination(string fullDropboxPath, int id, BackupDestinationType type, string name, string accessToken, bool enabled) : base(id, type, name, enabled)
        {
            this.FullDropboxPath = fullDropboxPath;
            this.AccessToken = accessToken;
        }

        public override string Summary
        {
            get 
            {
                return this.FullDropboxPath;
            }
        }

        /// <summary>
        /// Always reports 0, so size queries made against a Dropbox destination give 0 MB.
        /// </summary>
        public override async Task<long> GetBackupDesinationUsedSpaceBytesAsync()
        {
            return 0;
        }

        /// <summary>
        /// Example: "Backups\docs\a.txt" first gets the prefix, giving "/Backups\docs\a.txt", and
        /// then becomes "/Backups/docs/a.txt". A null name throws at StartsWith.
        /// </summary>
        private string NormalizeDropboxName(string name)
        {
            // Dropbox paths must start with "/" and use forward slashes; the prefix is added
            // before the backslashes are replaced.
            if (name.StartsWith("/") == false)
            {
                name = @"/" + name;
            }

            name = name.Replace(@"\", @"/");

            return name;
        }

        public override async Task PerformFileOperationAsync(string localFileName, string relativeRemoteFileName, DataSyncFileOperation fileOperation)
        {
            Utils.Logger.Trace("DropboxBackupDestination.PerformFileOperationAsync: ");
            Utils.Logger.Trace(@"                                     localFileName: {0}", localFileName);
            Utils.Logger.Trace(@"                            relativeRemoteFileName: {0}", relativeRemoteFileName);
            Utils.Logger.Trace(@"                                     fileOperation: {0}", fileOperation);

            // Path.Combine joins with a backslash, which NormalizeDropboxName then turns into "/".
            string fullRemoteFileName = Path.Combine(this.FullDropboxPath, relativeRemoteFileName);
            // Example: FullDropboxPath "Backups" and relative name "docs\a.txt" give
            // "/Backups/docs/a.txt". A rooted relative name makes Path.Combine drop
            // FullDropboxPath entirely.
            fullRemoteFileName = NormalizeDropboxName(fullRemoteFileName);

            Utils.Logger.Trace(@"                                fullRemoteFileName: {0}", fullRemoteFileName);

            // A new client is created per call with the stored token and disposed afterwards.
            using (var client = new DropboxClient(this.AccessToken))
            {
                // Operations other than Create, Update and Remove fall through without contacting
                // Dropbox. Errors from the upload and delete calls are not caught here and reach
                // the caller.
                if (fileOperation == DataSyncFileOperation.Create)
                {
                    // Add mode with autorename off fails if the file already exists remotely;
                    // Update uses Overwrite instead.
                    await client.Files.UploadAsync(
                        new CommitInfo(fullRemoteFileName, WriteMode.Add.Instance, false, null, false), 
                        new MemoryStream(File.ReadAllBytes(localFileName)));
                }
                else if (fileOperation == DataSyncFileOperation.Update)
                {
                    // The whole local file is read into memory before the upload starts, so memory
                    // use grows with the size of the file.
                    await client.Files.UploadAsync(
                        new CommitInfo(fullRemoteFileName, WriteMode.Overwrite.Instance, false, null, false),
                        new MemoryStream(File.ReadAllBytes(localFileName)));
                }
                else if (fileOperation == DataSyncFileOperation.Remove)
                {
                    // Removal uses only the full remote path; the local file name plays no part
                    // here.
                    await client.Files.DeleteAsync(fullRemoteFileName);
                }
            }
        }


        /// <summary>
        /// The access token and Type are left out of the text; only the id, enabled flag, path and
        /// name appear.
        /// </summary>
        public override string ToString()
        {
            return String.Format("DropboxBackupDestination: id: {0} enabled: {1} fullPath: {2}, name: {3}", this.ID, this.Enabled, this.FullDropboxPath, this.Name);
        }

        public override async Task PerformFolderOperationAsync(string relativeFolderName, DataSyncFolderOperation folderOperation)
        {
            Utils.Logger.Trace("DropboxBackupDestination.PerformFolderOperationAsync: ");
            Utils.Logger.Trace(@"                            relativeRemoteFolderName: {0}", relativeFolderName);
            Utils.Logger.Trace(@"                                     folderOperation: {0}", folderOperation);

            string fullRemoteFolderName = Path.Combine(this.FullDropboxPath, relativeFolderName);
            fullRemoteFolderName = NormalizeDropboxName(fullRemoteFolderName);

            Utils.Logger.Trace(@"                            fullRemoteFolderName: {0}", fullRemoteFolderName);

            using (var client = new DropboxClient(this.AccessToken))
            {
                // Unlike the local destination, an unknown folder operation does nothing here
                // instead of throwing.
                if (folderOperation == DataSyncFolderOperation.Create)
                {
                    // With autorename off, the call fails if the folder already exists, rather
                    // than creating a renamed copy.
                    await client.Files.CreateFolderAsync(fullRemoteFolderName, false);
                }
                else if (folderOperation == DataSyncFolderOperation.Remove)
                {
                    // Deleting a Dropbox folder removes it together with everything under it.
                    await client.Files.DeleteAsync(fullRemoteFolderName);
                }
            }
        }
    }
}
