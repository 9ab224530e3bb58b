/*
 * Checks whether a destination can take a file. IsDestinationAccessible writes a small local file
 * in the temporary directory, has the destination create it under a fixed name and then remove it.
 * It returns true only when both operations finish; any exception along the way is logged and
 * turned into false.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Container.Services.BackupEngine
{
    using Container.Services.BackupEngine.BackupDestinations;
    using Utils;

    /// <summary>
    /// Tells whether a destination takes a file: a small file made in the temporary directory is
    /// created on the destination and removed again.
    /// </summary>
    public class AccessibilityTester
    {
        private const string testFileName = "accessibility_test.txt";

        private string tempDirectory = String.Empty;

        public AccessibilityTester(string tempDirectory)
        {
            this.tempDirectory = tempDirectory;
        }

        public async Task<bool> IsDestinationAccessible(IBackupDestination backupDestination)
        {
            try
            {
                // Does nothing when the directory already exists, and keeps the write below from
                // failing when it is missing.
                Directory.CreateDirectory(this.tempDirectory);
                string localFileName = Path.Combine(this.tempDirectory, testFileName);
                // Overwrites the file left by an earlier test.
                File.WriteAllText(localFileName, "Backup destination accessibility test");

                await backupDestination.PerformFileOperationAsync(localFileName, testFileName, DataSyncFileOperation.Create);
                await backupDestination.PerformFileOperationAsync(localFileName, testFileName, DataSyncFileOperation.Remove);

                Logger.Trace("AccessibilityTester.IsDestinationAccessible: destination {0} is accessible", backupDestination.ID);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("AccessibilityTester.IsDestinationAccessible: destination {0} is not accessible: {1}", backupDestination.ID, ex.ToString());
                return false;
            }
        }
    }
}
