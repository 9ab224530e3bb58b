/*
 * Runs whole backups against the workspace JSON written in the constructor, which SlackClient
 * reads for every call. A local destination gets one zip named after the team. The zip holds
 * users.json, channels.json and one JSON array per channel and day. A slash in the team name still
 * gives a single zip. A Dropbox destination, whose FilesRoutes writes below a local folder, gets a
 * zip while the Temp folder is removed, and local plus Dropbox together get byte-identical zips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Container.Services.BackupEngine.BackupDestinations;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalraRex.Config;
using Xunit;

namespace Tests
{
    public class SlackBackupTests : IDisposable
    {
        private TestSetup setup = new TestSetup();

        public SlackBackupTests()
        {
            // "general" has 150 messages, ten minutes apart, over two days, so the history is
            // read in two pages; "random" has 3 on one day.
            DateTime start = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
            // The property names match the Workspace class that SlackClient deserializes, so this
            // object serializes into a file it can read.
            var workspace = new
            {
                team = "Acme",
                token = "xoxp-test",
                code = "code",
                users = new[] { new { id = "U1", name = "anna", real_name = "Anna Berg" } },
                channels = new[] { new { id = "C1", name = "general", is_archived = false }, new { id = "C2", name = "random", is_archived = false } },
                history = new Dictionary<string, object>
                {
                    { "C1", Enumerable.Range(0, 150).Select(i => new { type = "message", user = "U1", text = "general " + i, ts = start.AddMinutes(10 * i) }) },
                    { "C2", Enumerable.Range(0, 3).Select(i => new { type = "message", user = "U1", text = "random " + i, ts = start.AddDays(2).AddMinutes(i) }) }
                }
            };
            File.WriteAllText(this.setup.PathOf("workspace.json"), JsonConvert.SerializeObject(workspace));
        }

        public void Dispose()
        {
            this.setup.Dispose();
        }

        [Fact]
        public async Task BackupToLocalDestinationZipsUsersChannelsAndEveryMessageByDay()
        {
            TalraRexConfigProps config;
            var engine = this.setup.CreateEngine(out config);
            string backupFolder = this.setup.PathOf("Backup");
            config.BackupDestinations.Add(new LocalBackupDestination(0, backupFolder, "local", true));

            await engine.RunBackupAsync();

            // Nothing but the zip is left in the backup folder, not even a working folder.
            Assert.Empty(Directory.GetDirectories(backupFolder));
            string zipFileName = Assert.Single(Directory.GetFiles(backupFolder));
            // Only the team-name prefix is checked; the rest of the file name is not.
            Assert.StartsWith("Acme_", Path.GetFileName(zipFileName));
            using (ZipArchive zip = ZipFile.OpenRead(zipFileName))
            {
                // GetEntry returns null for a missing entry, so a missing file fails the test with
                // a NullReferenceException.
                Func<string, JArray> read = name => JArray.Parse(new StreamReader(zip.GetEntry(name).Open()).ReadToEnd());
                Assert.Equal("anna", read("users.json")[0]["name"]);
                Assert.Equal(2, read("channels.json").Count);
                // The 96 and 54 split holds when days are counted in UTC, as traced in the
                // constructor.
                Assert.Equal(96, read("general/2026-12-01.json").Count);
                Assert.Equal(54, read("general/2026-12-02.json").Count);
                Assert.Equal(3, read("random/2026-12-03.json").Count);
                // All 150 texts are distinct across both days, so no message was lost or repeated
                // where the two history pages meet.
                Assert.Equal(150, read("general/2026-12-01.json").Concat(read("general/2026-12-02.json")).Select(m => (string)m["text"]).Distinct().Count());
                // The day file lists messages oldest first, although GetChannelHistory returns
                // them newest first.
                Assert.Equal("general 0", read("general/2026-12-01.json")[0]["text"]);
            }
            // A successful run sets LastBackupAt.
            Assert.NotEqual(default(DateTime), this.setup.Status.LastBackupAt);
        }

        [Fact]
        public async Task TeamNameWithAPathSeparatorStillGivesOneZipInTheBackupFolder()
        {
            JObject workspace = JObject.Parse(File.ReadAllText(this.setup.PathOf("workspace.json")));
            // The slash becomes an underscore in the zip name, and no subfolder is made.
            workspace["team"] = "R&D/Ops";
            File.WriteAllText(this.setup.PathOf("workspace.json"), workspace.ToString());
            TalraRexConfigProps config;
            var engine = this.setup.CreateEngine(out config);
            string backupFolder = this.setup.PathOf("Backup");
            config.BackupDestinations.Add(new LocalBackupDestination(0, backupFolder, "local", true));

            await engine.RunBackupAsync();

            Assert.Empty(Directory.GetDirectories(backupFolder));
            Assert.StartsWith("R&D_Ops_", Path.GetFileName(Assert.Single(Directory.GetFiles(backupFolder))));
        }

        [Fact]
        public async Task BackupToDropboxOnlyLeavesZipThereAndRemovesTemporaryReferenceFolder()
        {
            TalraRexConfigProps config;
            var engine = this.setup.CreateEngine(out config);
            // The constructor of DropboxClient ignores the token, so any string works here.
            config.BackupDestinations.Add(new DropboxBackupDestination("/Backups", 0, BackupDestinationType.Dropbox, "dropbox", "dropbox-token", true));

            await engine.RunBackupAsync();

            string zipFileName = Assert.Single(Directory.GetFiles(this.setup.PathOf("dropbox/Backups")));
            // The Dropbox zip name is lowercase: acme_, not Acme_.
            Assert.StartsWith("acme_", Path.GetFileName(zipFileName));
            using (ZipArchive zip = ZipFile.OpenRead(zipFileName))
            {
                Assert.NotNull(zip.GetEntry("users.json"));
            }
            // The setup's Temp folder no longer exists after the run.
            Assert.False(Directory.Exists(this.setup.PathOf("Temp")));
        }

        [Fact]
        public async Task BackupToLocalAndDropboxLeavesTheSameZipInBoth()
        {
            TalraRexConfigProps config;
            var engine = this.setup.CreateEngine(out config);
            config.BackupDestinations.Add(new LocalBackupDestination(0, this.setup.PathOf("Backup"), "local", true));
            config.BackupDestinations.Add(new DropboxBackupDestination("/Backups", 1, BackupDestinationType.Dropbox, "dropbox", "dropbox-token", true));

            await engine.RunBackupAsync();

            string localZip = Assert.Single(Directory.GetFiles(this.setup.PathOf("Backup")));
            string dropboxZip = Assert.Single(Directory.GetFiles(this.setup.PathOf("dropbox/Backups")));
            // The two names differ only in case.
            Assert.Equal(Path.GetFileName(localZip).ToLower(), Path.GetFileName(dropboxZip));
            // Both destinations receive identical bytes.
            Assert.Equal(File.ReadAllBytes(localZip), File.ReadAllBytes(dropboxZip));
        }
    }
}
