/*
 * Checks moving a version 1 config.ini into a version 2 config.xml. The token in config.ini
 * reaches the loaded props and a new config.xml. Once config.xml exists, a later conversion keeps
 * its token even after config.ini changes.
 */
using System;
using System.IO;
using Container.Services.Config;
using TalraRex.Config;
using Xunit;

namespace Tests
{
    public class ConfigConversionTests : IDisposable
    {
        private TestSetup setup = new TestSetup();

        public void Dispose()
        {
            this.setup.Dispose();
        }

        private static TalraRexConfigProps LoadConfig()
        {
            return (TalraRexConfigProps)ConfigCreator.CreateConfigProps(typeof(TalraRexConfigProps));
        }

        [Fact]
        public void V1TokenMovesIntoConfigXmlOnce()
        {
            // File.WriteAllText makes no folders, so the settings directory has to exist first.
            Directory.CreateDirectory(ConfigCreator.SettingsDirectory);
            string configIni = Path.Combine(ConfigCreator.SettingsDirectory, "config.ini");
            File.WriteAllText(configIni, "AccessToken=xoxp-v1\n");

            TalraRexConfigProps config = LoadConfig();
            // The conversion sets the token on the props object in memory as well as writing
            // config.xml.
            new TalraRexConfigConverter().ConvertV1_V2(config);

            Assert.Equal("xoxp-v1", config.AccessToken);
            Assert.True(File.Exists(Path.Combine(ConfigCreator.SettingsDirectory, "config.xml")));
            // A new load reads the token back from config.xml.
            Assert.Equal("xoxp-v1", LoadConfig().AccessToken);

            // With config.xml there, config.ini is not read again.
            File.WriteAllText(configIni, "AccessToken=xoxp-changed\n");
            // The changed config.ini is ignored; the token stays at its first value.
            TalraRexConfigProps again = LoadConfig();
            new TalraRexConfigConverter().ConvertV1_V2(again);
            Assert.Equal("xoxp-v1", again.AccessToken);
        }
    }
}
