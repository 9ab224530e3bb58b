/*
 * Path helpers: a background directory delete that logs failures instead of throwing, full-path
 * normalization, and a relative file name below a base path built on that normalization.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Utils
{
    public static class DirectoryUtils
    {
        /// <summary>
        /// Deletes the directory with all its content; a failure is only logged.
        /// </summary>
        public static async Task DeleteDirectoryNoThrowAsync(string directory)
        {
            // Task.Run keeps the recursive delete off the caller's thread.
            await Task.Run(() =>
            {
                try
                {
                    Directory.Delete(directory, true);
                }
                catch (Exception e)
                {
                    Logger.Warn("DirectoryUtils.DeleteDirectoryNoThrowAsync: can't delete directory {0}: {1}", directory, e.ToString());
                }
            });
        }

        public static string NormalizePath(string path)
        {
            return Path.GetFullPath(path);
        }

        /// <summary>
        /// The file name relative to basePath, e.g. "/backup" and "/backup/a/b.zip" give "a/b.zip".
        /// </summary>
        public static string GetRelativeFileName(string basePath, string fileName)
        {
            // Ending the base with exactly one separator keeps "/backup" from matching
            // "/backupX/a"; "/backup/" and "/backup" both become "/backup/".
            string normalizedBasePath = NormalizePath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string normalizedFileName = NormalizePath(fileName);

            // The comparison is ordinal and so case-sensitive. The base path itself, "/backup",
            // does not start with "/backup/", so it throws.
            if (!normalizedFileName.StartsWith(normalizedBasePath, StringComparison.Ordinal))
            {
                throw new ArgumentException(String.Format("{0} is not below {1}", fileName, basePath));
            }

            return normalizedFileName.Substring(normalizedBasePath.Length);
        }
    }
}
