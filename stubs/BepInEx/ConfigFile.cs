// Replacement of the BepInEx mod loader's library: config files, definitions and descriptions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Reads the file if it exists; otherwise writes an empty one when saveOnInit is set.</summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>Values read from the file that no entry is bound to yet.</summary>
        private Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigEntryBase this[string section, string key] => m_entries[new ConfigDefinition(section, key)];

        public bool ContainsKey(ConfigDefinition key) => m_entries.ContainsKey(key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        /// <summary>Binds an entry, or returns the one already bound; a value waiting in the file is taken over.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system. Supported types: "
                    + string.Join(", ", TomlTypeConverter.GetSupportedTypes().Select(t => t.Name)));
            if (m_entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            m_entries[configDefinition] = entry;
            if (OrphanedEntries.Remove(configDefinition, out string value)) entry.SetSerializedValue(value);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again: values of bound entries are set, the others wait in OrphanedEntries.</summary>
        public void Reload()
        {
            // Nothing is raised after the file is read; BepInEx's Reload ends by raising the
            // file's ConfigReloaded event.
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (m_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[definition] = value;
                }
            }
            finally
            {
                SaveOnConfigSet = save;
            }
        }

        /// <summary>Writes every bound entry with its description, and the orphaned values, by sorted section.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            var all = m_entries.Select(p => (definition: p.Key, entry: p.Value, value: (string)null))
                .Concat(OrphanedEntries.Select(p => (definition: p.Key, entry: (ConfigEntryBase)null, value: p.Value)));
            foreach (var section in all.GroupBy(e => e.definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (var (definition, entry, value) in section)
                {
                    entry?.WriteDescription(text);
                    text.AppendLine($"{definition.Key} = {entry?.GetSerializedValue() ?? value}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// <summary>
        /// Only saves; BepInEx's ConfigFile also raises its own SettingChanged event for each
        /// changed entry.
        /// </summary>
        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => m_entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Only null is rejected; BepInEx also throws for a section or key with leading or trailing
        /// white space, or with characters such as =, [, ], quotes, backslashes, tabs or line
        /// breaks.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other is not null && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
        public override string ToString() => $"{Section}.{Key}";
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }
}
