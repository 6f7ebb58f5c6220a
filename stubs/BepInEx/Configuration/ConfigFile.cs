// Stand-in for BepInEx.Configuration.ConfigFile: the settings of one .cfg file, read from and written back to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object _ioLock = new object();
        private readonly BepInPlugin _ownerMetadata;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file for settings nothing has bound yet; kept and written back.
        private readonly Dictionary<ConfigDefinition, string> _orphanedEntries = new Dictionary<ConfigDefinition, string>();
        private bool _disableSaving;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            _ownerMetadata = ownerMetadata;
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public int Count
        {
            get { lock (_ioLock) return _entries.Count; }
        }

        public ICollection<ConfigDefinition> Keys
        {
            get { lock (_ioLock) return _entries.Keys.ToArray(); }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_ioLock) return _entries[key]; }
        }

        /// <summary>
        /// Bind accepts any T in this stub. BepInEx throws an ArgumentException up front when
        /// TomlTypeConverter cannot convert the type. Here the entry is stored first, and the Save
        /// that follows then throws InvalidOperationException from TomlTypeConverter.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (_orphanedEntries.TryGetValue(configDefinition, out var homeless))
                {
                    entry.SetSerializedValue(homeless);
                    _orphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        /// <summary>Reads the file again: bound settings take its values, the others are kept for a later Bind.</summary>
        public void Reload()
        {
            // Unlike BepInEx, this stub raises no ConfigReloaded event after reading the file, and
            // the type declares no such event.
            lock (_ioLock)
            {
                _orphanedEntries.Clear();
                _disableSaving = true;
                try
                {
                    string section = string.Empty;
                    foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = rawLine.Trim();
                        if (line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2);
                            continue;
                        }
                        string[] split = line.Split(new[] { '=' }, 2);
                        if (split.Length != 2) continue;
                        var definition = new ConfigDefinition(section, split[0].Trim());
                        string value = split[1].Trim();
                        if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                        else _orphanedEntries[definition] = value;
                    }
                }
                finally { _disableSaving = false; }
            }
        }

        /// <summary>Writes every setting, bound or not, to the file, grouped by section.</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (directory != null) Directory.CreateDirectory(directory);
                using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(true));
                if (_ownerMetadata != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                    writer.WriteLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                    writer.WriteLine();
                }
                var all = _entries.Select(x => (x.Key, Entry: x.Value, Value: x.Value.GetSerializedValue()))
                    .Concat(_orphanedEntries.Select(x => (x.Key, Entry: (ConfigEntryBase)null, x.Value)));
                foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(x => x.Key))
                {
                    writer.WriteLine("[" + section.Key + "]");
                    foreach (var (def, entry, value) in section)
                    {
                        writer.WriteLine();
                        if (entry != null) WriteDescription(writer, entry);
                        writer.WriteLine(def.Key + " = " + value);
                    }
                    writer.WriteLine();
                }
            }
        }

        private static void WriteDescription(StreamWriter writer, ConfigEntryBase entry)
        {
            if (!string.IsNullOrEmpty(entry.Description.Description))
                writer.WriteLine("## " + entry.Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + entry.SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
            if (entry.Description.AcceptableValues != null) writer.WriteLine(entry.Description.AcceptableValues.ToDescriptionString());
            else if (entry.SettingType.IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            try { SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry)); }
            catch (Exception e) { Logger.InternalLogSource.LogError(e); }
            if (!_disableSaving && SaveOnConfigSet) Save();
        }
    }
}
