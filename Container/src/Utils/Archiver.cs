using System.IO.Compression;

namespace Utils
{
    public static class Archiver
    {
        /// <summary>
        /// Zips the directory's content, without the directory itself, into zipFileName.
        /// </summary>
        public static void CreateZipFromDirectory(string directory, string zipFileName)
        {
            ZipFile.CreateFromDirectory(directory, zipFileName, CompressionLevel.Optimal, includeBaseDirectory: false);
        }
    }
}
