// Replacement of the ServerSync library's ConfigSync: it keeps its settings, its locking entry and
// its synced entries. Written from the add-ons' calls. The game runs in one process here, which is
// always the server and so the source of truth: no value ever comes from a server to put back.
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
        public T Value => SourceConfig.Value;
    }

    public class ConfigSync
    {
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;
        private OwnConfigEntryBase m_lockedConfig;
        private readonly List<OwnConfigEntryBase> m_allConfigs = new List<OwnConfigEntryBase>();

        /// <summary>The name identifies the mod's settings on the network, which is not rebuilt here.</summary>
        public ConfigSync(string name) { }

        public bool IsLocked => m_lockedConfig is SyncedConfigEntry<bool> locked && locked.Value;
        public IEnumerable<OwnConfigEntryBase> AllConfigs => m_allConfigs;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var synced = new SyncedConfigEntry<T>(configEntry);
            m_allConfigs.Add(synced);
            return synced;
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : System.IConvertible
        {
            var synced = AddConfigEntry(lockingConfig);
            m_lockedConfig = synced;
            return synced;
        }
    }
}
