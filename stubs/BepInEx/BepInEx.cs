// Stand-in for BepInEx, the plugin loader: the plugin attributes, BaseUnityPlugin, ConfigFile and
// ManualLogSource. BepInEx itself can't be had here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            // The path starts from the process's current directory, whereas BepInEx puts the file
            // in its own config folder under the game.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        internal string Section { get; }
        internal string Key { get; }
        internal string Description { get; }
        internal abstract string Serialized { get; }
        internal abstract void SetSerialized(string text, bool raiseChanged);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, string description)
            : base(section, key, description)
        {
            _file = file;
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                _file.OnSettingChanged();
            }
        }

        // Enums by name, bools as true/false.
        internal override string Serialized => _value is bool b ? (b ? "true" : "false") :
            Convert.ToString(_value, CultureInfo.InvariantCulture);

        internal override void SetSerialized(string text, bool raiseChanged)
        {
            object parsed;
            try
            {
                parsed = typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) :
                    Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                // BepInEx logs a warning when it cannot parse a value; here the value is skipped
                // without a message.
                return;   // an unreadable value keeps the current one
            }
            if (raiseChanged)
            {
                Value = (T)parsed;
            }
            else
            {
                _value = (T)parsed;
            }
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        // The values in the file when it was opened; saving a new entry must not lose those still to be bound.
        private readonly Dictionary<string, string> _opened;
        private bool _reloading;

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            _opened = ReadValues();
        }

        public string ConfigFilePath { get; }

        public event EventHandler SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_opened.TryGetValue(section + "\n" + key, out string text))
            {
                entry.SetSerialized(text, false);
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        // Reads the file again; each entry whose value changed is set, and raises SettingChanged.
        public void Reload()
        {
            var values = ReadValues();
            _reloading = true;
            try
            {
                foreach (var entry in _entries)
                {
                    if (values.TryGetValue(entry.Section + "\n" + entry.Key, out string text))
                    {
                        entry.SetSerialized(text, true);
                    }
                }
            }
            finally
            {
                _reloading = false;
            }
        }

        // A value set in code is saved at once; one read from the file is not written back.
        internal void OnSettingChanged()
        {
            if (!_reloading)
            {
                Save();
            }
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        private Dictionary<string, string> ReadValues()
        {
            var values = new Dictionary<string, string>();
            if (!File.Exists(ConfigFilePath))
            {
                return values;
            }
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (eq > 0 && !line.StartsWith("#"))
                {
                    values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            return values;
        }

        /// <summary>
        /// Writes only the bound entries with their descriptions; BepInEx also writes a header and
        /// each setting's type and default, and keeps settings that no entry is bound to.
        /// </summary>
        private void Save()
        {
            var sections = new List<string>();
            foreach (var entry in _entries)
            {
                if (!sections.Contains(entry.Section))
                {
                    sections.Add(entry.Section);
                }
            }
            var text = new StringBuilder();
            foreach (string section in sections)
            {
                text.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (var entry in _entries)
                {
                    if (entry.Section == section)
                    {
                        text.Append("## ").AppendLine(entry.Description);
                        text.Append(entry.Key).Append(" = ").AppendLine(entry.Serialized).AppendLine();
                    }
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
