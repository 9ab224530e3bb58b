using System.IO;

namespace Container.Services.Config
{
    using Container.Services.Config.Obsolete;
    using Utils;

    /// <summary>
    /// Moves the settings of the old config.ini (V1) into config.xml (V2) once.
    /// </summary>
    public abstract class ConfigConverterBase
    {
        public abstract void SpecificConvertV1_V2(IConfigProps configV2);

        /// <summary>
        /// Runs only when a V1 file exists and no V2 file does; saves the result.
        /// </summary>
        public void ConvertV1_V2(IConfigProps configV2)
        {
            if (File.Exists(ConfigProvider.ConfigFileName) && !File.Exists(ConfigCreator.ConfigFileName))
            {
                Logger.Trace("ConfigConverterBase.ConvertV1_V2: converting {0}", ConfigProvider.ConfigFileName);
                this.SpecificConvertV1_V2(configV2);
                ConfigCreator.SaveConfigProps(configV2);
            }
        }
    }
}
