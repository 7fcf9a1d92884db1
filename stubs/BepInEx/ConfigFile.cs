// Stand-in for the mod loader's config file (BepInEx.Configuration): bound entries, read from and saved to a text file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var found = _entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (found != null) return (ConfigEntry<T>)found;
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            if (_read.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// Writes only bound entries, as bare key = value lines under their section; BepInEx also
        /// writes description and default-value comments and keeps values read from the file that
        /// were never bound.
        /// </summary>
        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                if (lines.Count > 0) lines.Add("");
                lines.Add("[" + group.Key + "]");
                foreach (var e in group) lines.Add(e.Key + " = " + e.GetSerializedValue());
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
