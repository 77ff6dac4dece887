// Replacement of the ServerSync library's ConfigSync: it keeps its settings, its locking entry and
// its synced entries. Written from the add-ons' calls. The game runs in one process here, so it is
// the source of truth where the game is a server or there is no network; where it is locked and not
// the source of truth, a local change to a synced entry is put back.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        public abstract ConfigEntryBase BaseConfig { get; }
    }

    public class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;
        public override ConfigEntryBase BaseConfig => SourceConfig;
        public T Value { get => SourceConfig.Value; set => SourceConfig.Value = value; }
    }

    public class ConfigSync
    {
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;
        private OwnConfigEntryBase m_lockedConfig;
        private readonly List<OwnConfigEntryBase> m_allConfigs = new List<OwnConfigEntryBase>();
        /// <summary>Values received from the server, by entry; a locked client puts them back on a local change.</summary>
        private readonly Dictionary<ConfigEntryBase, object> m_serverValues = new Dictionary<ConfigEntryBase, object>();
        private bool m_restoring;

        public ConfigSync(string name) { Name = name; }

        /// <summary>The source of truth where the game is a server or there is no network.</summary>
        public bool IsSourceOfTruth => ZNet.instance == null || ZNet.instance.IsServer();
        public bool IsLocked => m_lockedConfig is SyncedConfigEntry<bool> locked && locked.Value;
        public IEnumerable<OwnConfigEntryBase> AllConfigs => m_allConfigs;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            m_allConfigs.Add(synced);
            configEntry.SettingChanged += (_, _) => OnLocalChange(configEntry);
            return synced;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : System.IConvertible
        {
            var synced = AddConfigEntry(lockingConfig);
            m_lockedConfig = synced;
            return synced;
        }

        /// <summary>Takes the server's value of an entry, as a client does when it joins.</summary>
        public void ReceiveServerValue(ConfigEntryBase entry, object value)
        {
            m_serverValues[entry] = value;
            m_restoring = true;
            try { entry.BoxedValue = value; }
            finally { m_restoring = false; }
        }

        private void OnLocalChange(ConfigEntryBase entry)
        {
            if (m_restoring || IsSourceOfTruth || !IsLocked || !m_serverValues.TryGetValue(entry, out var value)) return;
            m_restoring = true;
            try { entry.BoxedValue = value; }
            finally { m_restoring = false; }
        }
    }
}
