// Stand-in for BepInEx's config file: reads "[Section]" heads and "Key = Value" lines from the file
// when it is there; Bind returns the entry with the file's value or the default.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public override bool Equals(object obj) => obj is ConfigDefinition d && d.Section == Section && d.Key == Key;
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    public abstract class ConfigEntryBase
    {
        public abstract object BoxedValue { get; set; }

        public void SetSerializedValue(string value)
        {
            Type t = BoxedValue.GetType();
            // A value that fails to parse throws here, unlike BepInEx, which logs a warning and
            // keeps the old value.
            BoxedValue = t == typeof(bool) ? bool.Parse(value) : Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; set; }
        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal ConfigEntry(T value)
        {
            Value = value;
        }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, string> fromFile = new Dictionary<ConfigDefinition, string>();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public string ConfigFilePath { get; }
        public ICollection<ConfigDefinition> Keys => entries.Keys;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    fromFile[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Binding a definition twice here replaces the first entry with a new one, unlike BepInEx,
        /// which returns the entry already bound; the description is ignored.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            var entry = new ConfigEntry<T>(defaultValue);
            if (fromFile.TryGetValue(def, out string value)) entry.SetSerializedValue(value);
            entries[def] = entry;
            return entry;
        }
    }
}
