using System;
using System.IO;
using Container.Models;
using Container.Services.Config;
using Container.Services.Config.Obsolete;
using TalraRex;
using TalraRex.Config;
using Xunit;

// The tests share environment variables and the V1 settings singleton, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A folder of the test's own: the settings folder (XDG_CONFIG_HOME, Mono's ApplicationData),
    /// the Dropbox stand-in's root and the Slack stand-in's workspace file all lie in it.
    /// </summary>
    sealed class TestSetup : IDisposable
    {
        public TestSetup()
        {
            this.Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "TalraRexTests", Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", this.PathOf("settings"));
            Environment.SetEnvironmentVariable("DROPBOX_ROOT", this.PathOf("dropbox"));
            Environment.SetEnvironmentVariable("SLACK_WORKSPACE", this.PathOf("workspace.json"));
            ConfigProvider.instance = null;
        }

        public string Folder { get; private set; }

        public StatusModel Status { get; } = new StatusModel();

        public string PathOf(string name)
        {
            return Path.Combine(this.Folder, name);
        }

        /// <summary>
        /// The settings and the engine as Program.cs builds them, with a saved access token.
        /// </summary>
        public SlackBackupEngine CreateEngine(out TalraRexConfigProps config)
        {
            config = (TalraRexConfigProps)ConfigCreator.CreateConfigProps(typeof(TalraRexConfigProps));
            config.AccessToken = "xoxp-test";
            SlackBackupEngine engine = new SlackBackupEngine(new CustomBackupExceptionDetector(), config, this.PathOf("Temp"));
            engine.SetStatusModel(this.Status);
            return engine;
        }

        public void Dispose()
        {
            Directory.Delete(this.Folder, true);
        }
    }
}
