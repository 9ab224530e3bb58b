// Stand-in for the Dropbox.Api package and for Dropbox storage, which can't be had here: every
// Dropbox path maps to the same path below the local folder named by the environment variable
// DROPBOX_ROOT. Only the members TalraRex calls are here.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Dropbox.Api
{
    using Dropbox.Api.Files;

    public class DropboxClient : IDisposable
    {
        /// <summary>
        /// The token is taken as it is: the stand-in checks no account.
        /// </summary>
        public DropboxClient(string oauth2AccessToken)
        {
            this.Files = new FilesRoutes();
        }

        public FilesRoutes Files { get; private set; }

        public void Dispose()
        {
        }
    }
}

namespace Dropbox.Api.Files
{
    public class FilesRoutes
    {
        /// <summary>
        /// Writes the stream to the path, making its parent folders; WriteMode.Add fails on an
        /// existing file, WriteMode.Overwrite replaces it.
        /// </summary>
        public async Task UploadAsync(CommitInfo commitInfo, Stream body)
        {
            string fileName = ToLocalPath(commitInfo.Path);
            if (commitInfo.Mode is WriteMode.Add && File.Exists(fileName))
            {
                throw new InvalidOperationException("path/conflict/file: " + commitInfo.Path);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            using (Stream file = File.Create(fileName))
            {
                await body.CopyToAsync(file);
            }
        }

        /// <summary>
        /// Deletes a file, or a folder with its content; fails when the path names neither.
        /// </summary>
        public Task DeleteAsync(string path)
        {
            string localPath = ToLocalPath(path);
            if (File.Exists(localPath))
            {
                File.Delete(localPath);
            }
            else if (Directory.Exists(localPath))
            {
                Directory.Delete(localPath, true);
            }
            else
            {
                throw new InvalidOperationException("path_lookup/not_found: " + path);
            }

            return Task.FromResult(0);
        }

        /// <summary>
        /// Fails when the path exists already.
        /// </summary>
        public Task CreateFolderAsync(string path, bool autorename)
        {
            string localPath = ToLocalPath(path);
            if (File.Exists(localPath) || Directory.Exists(localPath))
            {
                throw new InvalidOperationException("path/conflict/folder: " + path);
            }

            Directory.CreateDirectory(localPath);
            return Task.FromResult(0);
        }

        private static string ToLocalPath(string path)
        {
            return Path.Combine(Environment.GetEnvironmentVariable("DROPBOX_ROOT"), path.TrimStart('/'));
        }
    }

    public class CommitInfo
    {
        public CommitInfo(string path, WriteMode mode, bool autorename, DateTime? clientModified, bool mute)
        {
            this.Path = path;
            this.Mode = mode;
        }

        public string Path { get; private set; }

        public WriteMode Mode { get; private set; }
    }

    public abstract class WriteMode
    {
        public sealed class Add : WriteMode
        {
            public static readonly Add Instance = new Add();
        }

        public sealed class Overwrite : WriteMode
        {
            public static readonly Overwrite Instance = new Overwrite();
        }
    }
}
