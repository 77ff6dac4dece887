/*
 * Builds the ServerSync object for a config file. It adds a server lock toggle, then registers
 * every entry outside the local-only sections so a server can push its values to clients. Call it
 * after all entries are bound, because it registers only the entries present at that moment.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using ServerSync;

namespace Alnolia.Mods
{
    internal static class ModConfigSync
    {
        internal static ConfigSync Create(ConfigFile config, string guid, string name, string version)
        {
            ConfigSync sync = new ConfigSync(guid)
            {
                DisplayName = name,
                CurrentVersion = version,
                MinimumRequiredVersion = version,
                ModRequired = false,
            };
            sync.AddLockingConfigEntry(config.Bind("90 - Server", "LockConfiguration", true,
                "When installed on the server, synchronize gameplay settings and allow only server administrators "
                + "to change them. Keybinds and display preferences stay local. This does not require players to "
                + "install the mod."));
            foreach (ConfigEntryBase entry in config.Select(pair => pair.Value).ToArray())
            {
                string section = entry.Definition.Section;
                // Sections numbered 30, 40, 90 and 99 stay per-machine. This also skips the lock
                // entry itself, which lives in 90 - Server.
                if (section.StartsWith("30 - ", StringComparison.Ordinal) || section.StartsWith("40 - ", StringComparison.Ordinal)
                        || section.StartsWith("90 - ", StringComparison.Ordinal) || section.StartsWith("99 - ", StringComparison.Ordinal))
                {
                    continue;
                }

                // AddConfigEntry is generic over the setting type, which is known here only at
                // runtime. It is therefore closed with MakeGenericMethod and invoked by
                // reflection.
                typeof(ConfigSync).GetMethod(nameof(ConfigSync.AddConfigEntry)).MakeGenericMethod(entry.SettingType).Invoke(sync, new object[] { entry });
            }

            return sync;
        }
    }
}
