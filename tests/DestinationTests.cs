/*
 * Exercises LocalBackupDestination against a folder tree, creating, updating and removing files
 * and folders given by paths relative to its root. It also checks how BackupDestinationIDProvider
 * picks a new id from a list of destinations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Container.Services.BackupEngine;
using Container.Services.BackupEngine.BackupDestinations;
using Xunit;

namespace Tests
{
    public class DestinationTests : IDisposable
    {
        private TestSetup setup = new TestSetup();

        public void Dispose()
        {
            this.setup.Dispose();
        }

        [Fact]
        public async Task LocalDestinationCreatesUpdatesAndRemovesFilesAndFolders()
        {
            var destination = new LocalBackupDestination(0, this.setup.PathOf("destination"), "local", true);
            string source = this.setup.PathOf("source.txt");
            string copy = this.setup.PathOf("destination/a/b.txt");

            File.WriteAllText(source, "first");
            // The test creates neither destination nor destination/a, so Create makes the missing
            // parent folders.
            await destination.PerformFileOperationAsync(source, "a/b.txt", DataSyncFileOperation.Create);
            Assert.Equal("first", File.ReadAllText(copy));

            File.WriteAllText(source, "second");
            // Update replaces the copy's content with the source's current text.
            await destination.PerformFileOperationAsync(source, "a/b.txt", DataSyncFileOperation.Update);
            Assert.Equal("second", File.ReadAllText(copy));

            // A source that another reader holds open is read, not opened for writing.
            using (File.OpenRead(source))
            {
                // File.OpenRead shares the file only for reading, so opening the source with write
                // access here would throw.
                await destination.PerformFileOperationAsync(source, "a/c.txt", DataSyncFileOperation.Create);
            }
            Assert.Equal("second", File.ReadAllText(this.setup.PathOf("destination/a/c.txt")));

            // Remove deletes the copy at the relative path; the source argument stays unchanged.
            await destination.PerformFileOperationAsync(source, "a/b.txt", DataSyncFileOperation.Remove);
            Assert.False(File.Exists(copy));

            await destination.PerformFolderOperationAsync("c/d", DataSyncFolderOperation.Create);
            Assert.True(Directory.Exists(this.setup.PathOf("destination/c/d")));
            // Removing c deletes it together with the d folder inside it.
            await destination.PerformFolderOperationAsync("c", DataSyncFolderOperation.Remove);
            Assert.False(Directory.Exists(this.setup.PathOf("destination/c")));
        }

        [Fact]
        public void NewIdIsOneMoreThanTheHighest()
        {
            var destinations = new List<IBackupDestination>();
            // An empty list gives 0.
            Assert.Equal(0, new BackupDestinationIDProvider(destinations).GetNewBackupDestinationID());

            destinations.Add(new LocalBackupDestination(0, "a", "a", true));
            destinations.Add(new LocalBackupDestination(3, "b", "b", true));
            // With ids 0 and 3 the new id is 4: the gaps at 1 and 2 are not reused.
            Assert.Equal(4, new BackupDestinationIDProvider(destinations).GetNewBackupDestinationID());
        }
    }
}
