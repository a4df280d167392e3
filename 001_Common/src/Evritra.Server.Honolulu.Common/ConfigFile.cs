using Evritra.Server.Honolulu.Common.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Evritra.Server.Honolulu.Common
{
    [Serializable]
    public class ConfigFile
    {
        protected string configFilePath;
        protected String FilePath { get { return configFilePath; } }

        /// <summary>
        /// The configuration file content.
        /// </summary>
        JObject settings = new JObject();
        /// <summary>
        /// The configuration file exists but could not be read: it is not overwritten.
        /// </summary>
        bool loadFailed = false;
        /// <summary>
        /// Set a value. The value is saved to configuration file immediately, unless that file could not be loaded.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="jToken"></param>
        public void set(string key, JToken jToken)
        {
            settings[key] = jToken;
            _save();
        }

        /// <summary>
        /// Get a value from configuration file.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public JToken get(string key)
        {
            if (settings.Property(key) == null) return null;
            return settings[key];
        }

        /// <summary>
        /// Override hook, called only when the file does not exist yet. The writer in _save then
        /// replaces whatever it holds.
        /// </summary>
        virtual protected void _createFile()
        {
            File.Create(configFilePath).Close();
        }

        /// <summary>
        /// Save the configuration file content to the file.
        /// </summary>
        protected void _save()
        {
            // This check sits outside the try, so a missing path throws to the caller of set.
            // Every other save failure is only logged.
            if (String.IsNullOrEmpty(configFilePath))
            {
                throw new FileNotFoundException("No configuration file specified.");
            }
            try
            {
                // An existing file that failed to load is never overwritten, so its unread content
                // is not replaced by these in-memory settings. The value passed to set stays in
                // memory only.
                if (loadFailed)
                {
                    throw new IOException("The configuration file could not be loaded.");
                }
                string path = Path.GetDirectoryName(configFilePath);
                if (!Directory.Exists(path)) {
                    Directory.CreateDirectory(path);
                }
                if (!File.Exists(configFilePath))
                {
                    _createFile();
                }
                using (StreamWriter writer = new StreamWriter(configFilePath, false, Encoding.UTF8))
                {
                    writer.Write(JsonConvert.SerializeObject(settings, Formatting.Indented));
                }
            }
            catch (Exception ex)
            {
                LoggerWacPlugin.GetSingleton().Logger.Error("Failed to save configuration file: {0}\n{1}\n{2}\n", configFilePath, ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Read the configuration file content and load it to the memory.
        /// </summary>
        protected void _load()
        {
            if (String.IsNullOrEmpty(configFilePath))
            {
                throw new FileNotFoundException("No configuration file specified.");
            }
            try
            {
                // A missing file is not an error: settings stay empty and loadFailed stays false,
                // so the first save creates the file.
                if (File.Exists(configFilePath))
                {
                    using (StreamReader reader = new StreamReader(configFilePath, Encoding.UTF8))
                    {
                        var data = JsonUtil.loadJObject(reader.ReadToEnd());
                        // When loadJObject returns null, start from an empty object so get and set
                        // never work on null.
                        if (data == null) {
                            data = new JObject();
                        };
                        settings = data;
                    }
                }
            }
            catch (Exception ex)
            {
                // Nothing in this class clears this flag. After one failed load, every later save
                // is refused and only logged.
                loadFailed = true;
                LoggerWacPlugin.GetSingleton().Logger.Error("Failed to load configuration file: {0}\n{1}\n{2}\n", configFilePath, ex.Message, ex.StackTrace);
            }
        }
    }
}
