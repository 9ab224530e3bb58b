using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;

namespace Container.Services.Config
{
    using Utils;

    public static class ConfigCreator
    {
        /// <summary>
        /// ApplicationData/&lt;entry assembly name&gt;, which holds config.xml and the old config.ini;
        /// a host with no entry assembly, such as a test runner, gets the name of this one.
        /// </summary>
        internal static string SettingsDirectory
        {
            get
            {
                Assembly program = Assembly.GetEntryAssembly() ?? typeof(ConfigCreator).Assembly;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), program.GetName().Name);
            }
        }

        internal static string ConfigFileName
        {
            get { return Path.Combine(SettingsDirectory, "config.xml"); }
        }

        /// <summary>
        /// Loads config.xml as the given ConfigProps type, else makes a new one; either is saved
        /// again on every PropertyChanged.
        /// </summary>
        public static IConfigProps CreateConfigProps(Type configPropsType)
        {
            IConfigProps config = null;

            if (File.Exists(ConfigFileName))
            {
                Logger.Trace("ConfigCreator.CreateConfigProps: loading {0}", ConfigFileName);
                using (Stream stream = File.OpenRead(ConfigFileName))
                {
                    config = (IConfigProps)new DataContractSerializer(configPropsType).ReadObject(stream);
                }
            }
            else
            {
                Logger.Trace("ConfigCreator.CreateConfigProps: no {0}, new settings", ConfigFileName);
                config = (IConfigProps)Activator.CreateInstance(configPropsType);
            }

            ((INotifyPropertyChanged)config).PropertyChanged += (o, e) => SaveConfigProps(config);

            return config;
        }

        public static void SaveConfigProps(IConfigProps config)
        {
            Logger.Trace("ConfigCreator.SaveConfigProps: saving {0}", ConfigFileName);
            Directory.CreateDirectory(SettingsDirectory);
            using (Stream stream = File.Create(ConfigFileName))
            {
                new DataContractSerializer(config.GetType()).WriteObject(stream, config);
            }
        }
    }
}
