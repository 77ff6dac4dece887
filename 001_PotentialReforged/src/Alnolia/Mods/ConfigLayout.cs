/*
 * Helpers used during plugin startup. They detect a dedicated server by process name and rename
 * saved config sections before those sections are bound. They also apply the Harmony patch classes
 * found anywhere under the plugin's namespace.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace Alnolia.Mods
{
    internal static class ConfigLayout
    {
        internal static bool IsDedicated
        {
            get
            {
                // This is a case-insensitive prefix test, so both valheim_server.exe and
                // valheim_server.x86_64 count as dedicated.
                return Paths.ProcessName.StartsWith("valheim_server", StringComparison.OrdinalIgnoreCase);
            }
        }

        internal static void Migrate(ConfigFile config, Func<string, string> sectionName)
        {
            Dictionary<ConfigDefinition, string> orphaned = (Dictionary<ConfigDefinition, string>)
                    AccessTools.Property(typeof(ConfigFile), "OrphanedEntries").GetValue(config);
            // The loop runs over a snapshot because entries are added and removed inside it. For
            // example, Chances/SuccessChance moves to 10 - Chances/SuccessChance. If that key is
            // already orphaned or bound, the existing value wins and the old one is discarded.
            foreach (KeyValuePair<ConfigDefinition, string> item in orphaned.ToArray())
            {
                ConfigDefinition definition = new ConfigDefinition(sectionName(item.Key.Section), item.Key.Key);
                if (definition.Equals(item.Key))
                {
                    continue;
                }

                if (!orphaned.ContainsKey(definition) && !config.ContainsKey(definition))
                {
                    orphaned[definition] = item.Value;
                }

                orphaned.Remove(item.Key);
            }
        }

        internal static void PatchGameplay(Harmony harmony, Type plugin)
        {
            foreach (Type type in plugin.Assembly.GetTypes().Where(t =>
                t.Namespace == plugin.Namespace
                || (t.Namespace?.StartsWith(plugin.Namespace + ".", StringComparison.Ordinal) ?? false)))
            {
                harmony.CreateClassProcessor(type).Patch();
            }
        }
    }
}
