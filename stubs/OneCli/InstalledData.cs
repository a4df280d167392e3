// Part of the OneCLI stand-in (Program.cs): the server it updates, kept in a JSON data file
//   {"installed": {"<component>": "<version>", ...}, "settings": {"<name>": "<value>", ...}}
// at the path in the environment variable ONECLI_DATA, else installed.json beside the program.
// No file means a server with nothing installed and no settings. Names are matched without regard to case.
using System;
using System.IO;
using Evritra.Server.Honolulu.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OneCli
{
    public class InstalledData
    {
        public static readonly string EnvironmentVariable = "ONECLI_DATA";

        private readonly string _path;
        private readonly JObject _root;

        private InstalledData(string path, JObject root)
        {
            _path = path;
            _root = root;
        }

        public static InstalledData Load()
        {
            string path = Environment.GetEnvironmentVariable(EnvironmentVariable);
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(AppContext.BaseDirectory, "installed.json");
            }
            return new InstalledData(path, File.Exists(path) ? JsonUtil.loadJObject(File.ReadAllText(path)) : new JObject());
        }

        public string GetVersion(string component)
        {
            return JsonUtil.getJObjectValue(_root, "installed")?.GetValue(component, StringComparison.OrdinalIgnoreCase)?.ToString();
        }

        public void SetVersion(string component, string version)
        {
            _set("installed", component, version);
        }

        public void SetSetting(string name, string value)
        {
            _set("settings", name, value);
        }

        public void Save()
        {
            File.WriteAllText(_path, _root.ToString(Formatting.Indented));
        }

        private void _set(string section, string name, string value)
        {
            JObject jSection = JsonUtil.getJObjectValue(_root, section);
            if (jSection == null)
            {
                jSection = new JObject();
                _root[section] = jSection;
            }

            JProperty existing = jSection.Property(name, StringComparison.OrdinalIgnoreCase);
            if (existing != null)
            {
                existing.Value = value;
            }
            else
            {
                jSection[name] = value;
            }
        }
    }
}
