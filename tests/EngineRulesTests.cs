/*
 * Checks engine rules that need no Slack data. With no destination, a run raises an error and sets
 * the next try one minute later. The backup size in megabytes is -1 without a destination, and
 * otherwise counts the first destination only, including its subfolders, and stays right past 2
 * GB. A stop for an invalid license passes its reason on as the message. Only the custom
 * detector's exceptions get friendly text, and a failed run reports the exception's own message.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Container;
using Container.Services.BackupEngine.BackupDestinations;
using TalraRex;
using TalraRex.Config;
using Xunit;

namespace Tests
{
    public class EngineRulesTests : IDisposable
    {
        private TestSetup setup = new TestSetup();

        public void Dispose()
        {
            this.setup.Dispose();
        }

        [Fact]
        public async Task NoDestinationRaisesErrorAndSchedulesNextTryAMinuteAhead()
        {
            TalraRexConfigProps config;
            // The engine reads this same config, so destinations added later in a test affect the
            // calls that follow.
            var engine = this.setup.CreateEngine(out config);
            string message = null;
            engine.ErrorOccured += (o, e) => message = e.FriendlyMessage;
            // Taken before the run, so NextBackupAt must fall within one minute after some moment
            // during the run.
            DateTime before = DateTime.Now;

            await engine.RunBackupAsync();

            Assert.Equal("No configured backup destinations.", message);
            Assert.InRange(this.setup.Status.NextBackupAt, before.AddMinutes(1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public async Task TotalBackupDirectorySizeIsMinusOneWithoutDestinationElseTheFirstOnesMegabytes()
        {
            TalraRexConfigProps config;
            var engine = this.setup.CreateEngine(out config);
            // No destination is configured yet, so the result is -1.
            Assert.Equal(-1, await engine.GetTotalBackupDirectorySizeMbsAsync());

            Directory.CreateDirectory(this.setup.PathOf("first/sub"));
            File.WriteAllBytes(this.setup.PathOf("first/sub/a.bin"), new byte[3 * 1024 * 1024]);
            Directory.CreateDirectory(this.setup.PathOf("second"));
            File.WriteAllBytes(this.setup.PathOf("second/b.bin"), new byte[5 * 1024 * 1024]);
            config.BackupDestinations.Add(new LocalBackupDestination(0, this.setup.PathOf("first"), "first", true));
            config.BackupDestinations.Add(new LocalBackupDestination(1, this.setup.PathOf("second"), "second", true));

            // The result is 3, not 8: only the first destination counts, and its file in a
            // subfolder is included.
            Assert.Equal(3, await engine.GetTotalBackupDirectorySizeMbsAsync());

            // Above int.MaxValue bytes (a sparse 3 GB file) the megabytes are still right.
            using (FileStream big = File.Create(this.setup.PathOf("first/big.bin")))
            {
                // 3 GB plus the earlier 3 MB is 3,224,371,200 bytes, above int.MaxValue
                // (2,147,483,647), so a 32-bit byte sum would overflow; the expected result is 3 +
                // 3072 = 3075.
                big.SetLength(3L * 1024 * 1024 * 1024);
            }
            Assert.Equal(3 + 3 * 1024, await engine.GetTotalBackupDirectorySizeMbsAsync());
        }

        [Fact]
        public void StopDueInvalidLicenseRaisesTheReason()
        {
            TalraRexConfigProps config;
            var engine = this.setup.CreateEngine(out config);
            string message = null;
            engine.ErrorOccured += (o, e) => message = e.FriendlyMessage;

            // The reason is expected back unchanged as FriendlyMessage.
            engine.StopBackupOperationsDueInvalidLicense("Backup is not performed");

            Assert.Equal("Backup is not performed", message);
        }

        [Fact]
        public async Task FriendlyMessagesComeOnlyFromTheCustomDetector()
        {
            var translator = new BackupExceptionTranslator(new CustomBackupExceptionDetector());
            string friendlyMessage;
            Assert.True(translator.TryTranslate(new NoBrowserInputException("no input"), out friendlyMessage));
            Assert.Equal("Please input your credentials on opened web page.", friendlyMessage);
            // An IOException gets no friendly text, and TryTranslate returns false.
            Assert.False(translator.TryTranslate(new IOException("disk full"), out friendlyMessage));

            // A destination folder that can't be made (a file stands there) fails the run with the
            // exception's own message.
            TalraRexConfigProps config;
            var engine = this.setup.CreateEngine(out config);
            string blockedFolder = this.setup.PathOf("blocked");
            File.WriteAllText(blockedFolder, "a file, not a folder");
            config.BackupDestinations.Add(new LocalBackupDestination(0, blockedFolder, "blocked", true));
            // The message is taken from the same failing call, so the assertion does not depend on
            // how the platform words it.
            string expected = Record.Exception(() => Directory.CreateDirectory(blockedFolder)).Message;
            string message = null;
            engine.ErrorOccured += (o, e) => message = e.FriendlyMessage;

            await engine.RunBackupAsync();

            // The run's error carries the raw exception message, since the IOException has no
            // friendly text.
            Assert.Equal(expected, message);
        }
    }
}
