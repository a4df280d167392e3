/*
 * A serializable record for one titled section of cached data, with JSON conversion and helpers
 * that keep a file holding a JSON array of sections. LoadFromFile parses the file and skips, after
 * logging, any entry that fails to parse. SaveAsFile overwrites the file with the indented array.
 * AddOrUpdate combines the two: it removes every stored entry with the same title and appends the
 * new one last.
 */
using Evritra.Server.Honolulu.Common.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using Evritra.Server.Honolulu.Common;
using System.Text;

namespace Evritra.Server.Honolulu.IBMgmt.Mod
{
    [Serializable]
    public class DataCacheSection : IJsonifiable
    {
        public DataCacheSectionName Title { get; set; }
        public DateTime CachedUtc { get; set; }
        public string LxciVersion { get; set; }
        public JToken Data { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// An optional first argument of type bool chooses whether "data" is included. No arguments
        /// means it is included, and a non-bool first argument throws ArgumentException. CachedUtc
        /// is written in the universal sortable "u" pattern, which ends in Z.
        /// </summary>
        public JObject ToJSON(params Object[] args)
        {
            bool includeData = true;
            if (args != null && args.Length != 0)
            {
                if (args[0] is bool)
                {
                    includeData = (bool)args[0];
                }
                else
                {
                    throw new ArgumentException("DataCacheSection.ToJOSN(bool) requires a boolean argument");
                }
            }

            var result = new JObject()
            {
                { "title", this.Title.ToString()},
                { "cachedUtc", this.CachedUtc.ToString("u")},
                { "lxciVersion", this.LxciVersion},
                { "message", this.Message}
            };

            if (includeData)
            {
                result.Add("data", this.Data);
            }

            return result;
        }

        /// <summary>
        /// Valid needs non-null Data and a Message that is null, empty or "OK" in any letter case.
        /// For example, "ok" passes and "Timeout" fails.
        /// </summary>
        public bool IsDataValid
        {
            get
            {
                return (this.Data != null && (string.IsNullOrEmpty(Message) || Message.Equals("OK", StringComparison.OrdinalIgnoreCase)));
            }
        }

        public static DataCacheSection[] LoadFromFile(string filePath)
        {
            var sections = new List<DataCacheSection>();

            // read text from file
            string text = null;
            // A missing file leaves text null, so the method returns an empty array rather than
            // throwing.
            if (File.Exists(filePath))
            {
                using (var sr = new StreamReader(filePath, Encoding.UTF8))
                {
                    text = sr.ReadToEnd();
                }
            }

            // parse text into an array of json objects
            if (!string.IsNullOrEmpty(text))
            {
                foreach (JObject jSection in JsonUtil.loadJArray(text))
                {
                    try
                    {
                        DataCacheSection section = new DataCacheSection();

                        // A missing "title", "cachedUtc" or "message" makes ToString run on null
                        // and throw, and the catch below then skips that section. A missing "data"
                        // just leaves Data null.
                        section.Title = EnumHelper.ParseString<DataCacheSectionName>(jSection["title"].ToString());

                        // Parse adjusts the value to universal time and SpecifyKind then marks it
                        // Utc, so a value written by ToJSON with a trailing Z reads back as the
                        // same UTC instant.
                        section.CachedUtc = DateTime.SpecifyKind(
                            DateTime.Parse(jSection["cachedUtc"].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal), DateTimeKind.Utc);

                        // lxciVersion is optional and becomes an empty string when the property is
                        // absent.
                        section.LxciVersion = jSection.Property("lxciVersion") != null ? jSection["lxciVersion"].ToString() : string.Empty;

                        section.Data = jSection["data"];

                        section.Message = jSection["message"].ToString();

                        sections.Add(section);
                    }
                    catch(Exception e)
                    {
                        LoggerWacPlugin.GetSingleton().Logger.Error("Failed to read IB data cache section: {0}", e.Message);
                        LoggerWacPlugin.GetSingleton().GetLoggerAsWacPluginLogger().error_brief(e.StackTrace);
                    }
                }
            }

            return sections.ToArray();
        }

        public static void SaveAsFile(string filePath, DataCacheSection[] sections)
        {
            // ToJSON is called without arguments here, so the data of every section is always
            // written. A null array throws.
            JArray root = new JArray(sections.Select(x => x.ToJSON()));

            // Passing false for append makes the writer overwrite the whole file.
            using (var sw = new StreamWriter(filePath, false, Encoding.UTF8))
            {
                sw.Write(JsonConvert.SerializeObject(root, Formatting.Indented));
            }
        }

        /// <summary>
        /// Reads the whole file, filters it and rewrites it, so entries that fail to parse on load
        /// are dropped from the file.
        /// </summary>
        public static void AddOrUpdate(string filePath, DataCacheSection section)
        {
            var newSections = new List<DataCacheSection>();

            var sections = DataCacheSection.LoadFromFile(filePath);
            if (sections != null)
            {
                newSections.AddRange(sections.Where(x => !x.Title.Equals(section.Title)));
            }

            newSections.Add(section);

            DataCacheSection.SaveAsFile(filePath, newSections.ToArray());
        }


    }
}
