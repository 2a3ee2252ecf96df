// Stand-in for BepInEx, the mod loader that loads the plugin into the game, which no registry
// serves. It holds only the members that the plugin, the example and the tests call: the plugin
// attribute, the base class with its logger and config file, and a config file that really reads
// and writes its file.
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub; the real attribute keeps it as a Version
        /// property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// The folder of config files. Whoever starts the plugin sets it, as BepInEx does.
        /// </summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogDebug(object data) { Write("Debug", data); }
        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            // Writes straight to the console, whereas BepInEx hands each entry to its registered
            // log listeners.
            Console.WriteLine("[" + level + ": " + _sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }

    /// <summary>
    /// What ConfigFile needs of an entry of any type to write it.
    /// </summary>
    public abstract class ConfigEntryBase
    {
        internal string Section;
        internal string Key;
        internal ConfigDescription Description;
        internal abstract string ValueText { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(T value)
        {
            _value = value;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            // Setting a new value here only raises SettingChanged; in BepInEx, with
            // SaveOnConfigSet on by default, it also saves the config file.
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
            }
        }

        internal override string ValueText { get { return _value.ToString(); } }
    }

    public class ConfigFile
    {
        /// <summary>
        /// The text stored in the file when it was opened, by "section|key". The first line of a
        /// key wins.
        /// </summary>
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;

            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(configPath, Encoding.UTF8))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }

                int separator = line.IndexOf('=');
                if (separator <= 0) continue;
                string storedKey = section + "|" + line.Substring(0, separator).Trim();
                if (!_stored.ContainsKey(storedKey))
                {
                    _stored[storedKey] = line.Substring(separator + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntryBase bound = _entries.Find(delegate(ConfigEntryBase entry) { return string.Equals(entry.Section, section, StringComparison.OrdinalIgnoreCase) && string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase); });
            if (bound != null) return (ConfigEntry<T>)bound;

            string text;
            T value;
            // Bind never writes the file in this stub; BepInEx saves after binding a new entry
            // while SaveOnConfigSet is on.
            if (!_stored.TryGetValue(section + "|" + key, out text) || !TryConvert(text, out value))
            {
                value = defaultValue;
            }

            ConfigEntry<T> created = new ConfigEntry<T>(value) { Section = section, Key = key, Description = configDescription };
            _entries.Add(created);
            return created;
        }

        /// <summary>
        /// Writes every bound entry under its section, each with its description above it.
        /// </summary>
        public void Save()
        {
            StringBuilder text = new StringBuilder();
            List<string> sections = new List<string>();
            foreach (ConfigEntryBase entry in _entries)
            {
                if (!sections.Contains(entry.Section)) sections.Add(entry.Section);
            }

            foreach (string section in sections)
            {
                text.Append("[" + section + "]\n\n");
                foreach (ConfigEntryBase entry in _entries)
                {
                    if (entry.Section != section) continue;
                    text.Append("## " + entry.Description.Description + "\n" + entry.Key + " = " + entry.ValueText + "\n\n");
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// <summary>
        /// Converts stored text to a bool, or to an enum by its symbol ignoring case.
        /// </summary>
        private static bool TryConvert<T>(string text, out T value)
        {
            value = default(T);
            // Only bool and enum values are read back in this stub, so a stored value of any other
            // type gives the default, unlike BepInEx, whose type converter also reads strings and
            // numbers.
            if (typeof(T) == typeof(bool))
            {
                bool parsed;
                if (!bool.TryParse(text, out parsed)) return false;
                value = (T)(object)parsed;
                return true;
            }

            if (typeof(T).IsEnum)
            {
                foreach (string name in Enum.GetNames(typeof(T)))
                {
                    if (!string.Equals(name, text, StringComparison.OrdinalIgnoreCase)) continue;
                    value = (T)Enum.Parse(typeof(T), name);
                    return true;
                }
            }

            return false;
        }
    }
}
