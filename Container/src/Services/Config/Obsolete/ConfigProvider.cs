/*
 * Reads and writes the V1 config.ini as a key-to-value dictionary behind a lazily created
 * singleton. The constructor loads the file once. GetProp reads from memory, and SetProp updates
 * memory and then rewrites the whole file from it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Container.Services.Config.Obsolete
{
    /// <summary>
    /// The V1 settings store: config.ini in the settings folder, one key=value a line.
    /// </summary>
    public class ConfigProvider
    {
        public static ConfigProvider instance = null;

        protected static readonly object syncRoot = new object();

        private Dictionary<string, string> props = new Dictionary<string, string>();

        internal static string ConfigFileName
        {
            get { return Path.Combine(ConfigCreator.SettingsDirectory, "config.ini"); }
        }

        public static ConfigProvider Instance
        {
            get
            {
                // The check is repeated inside the lock, so two threads racing on first use build
                // only one instance.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new ConfigProvider();
                    }
                }
                return instance;
            }
        }

        protected ConfigProvider()
        {
            if (File.Exists(ConfigFileName))
            {
                foreach (string line in File.ReadAllLines(ConfigFileName))
                {
                    // The split is at the first '=', so "a=b=c" gives key "a" and value "b=c".
                    // Lines with no '=' or with '=' at the start are skipped, and no spaces are
                    // trimmed.
                    int separatorIndex = line.IndexOf('=');
                    if (separatorIndex > 0)
                    {
                        // A repeated key keeps its last value.
                        this.props[line.Substring(0, separatorIndex)] = line.Substring(separatorIndex + 1);
                    }
                }
            }
        }

        /// <summary>
        /// null when the key is absent.
        /// </summary>
        public string GetProp(string key)
        {
            string value = null;
            this.props.TryGetValue(key, out value);
            return value;
        }

        public void SetProp(string key, string value)
        {
            this.props[key] = value;
            Directory.CreateDirectory(ConfigCreator.SettingsDirectory);
            // Only pairs that were loaded or set are written, so lines skipped on load do not come
            // back.
            File.WriteAllLines(ConfigFileName, this.props.Select(prop => prop.Key + "=" + prop.Value));
        }
    }
}
