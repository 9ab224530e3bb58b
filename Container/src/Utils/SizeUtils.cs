using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Utils
{
    public static class SizeUtils
    {
        private static readonly string[] suffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB" };

        /// <summary>
        /// Readable size, e.g. 1572864 gives "1.5 MB"; a negative count keeps its sign.
        /// </summary>
        public static string SizeSuffix(long bytes)
        {
            decimal value = Math.Abs((decimal)bytes);
            int suffixIndex = 0;
            while (value >= 1024 && suffixIndex < suffixes.Length - 1)
            {
                value /= 1024;
                suffixIndex++;
            }

            return String.Format("{0}{1:0.#} {2}", bytes < 0 ? "-" : "", value, suffixes[suffixIndex]);
        }

        /// <summary>
        /// Bytes of all files below the directory, subdirectories included.
        /// </summary>
        public static async Task<long> GetDirectorySizeAsync(string path)
        {
            return await Task.Run(() => new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length));
        }
    }
}
