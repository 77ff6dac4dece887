/*
 * BepInEx entry point: it initialises the config, applies the death and XP Harmony patches,
 * registers the two console commands and removes the patches when the plugin object is destroyed.
 * It also builds a skill's display name for use in config section names.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace MELVINEX.SkillLoss
{
    /// <summary>
    /// Requires Jotunn; every client must run the mod with a matching minor version, and config
    /// sync stays admin-only.
    /// </summary>
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "melvinex.skillloss";
        public const string PluginName = "MELVINEX Skill Loss";
        public const string PluginVersion = "1.2.0";

        internal new static ManualLogSource Log = null!;

        private Harmony? _harmony;

        private void Awake()
        {
            Log = Logger;
            // Config comes first, since the patches and commands read PluginConfig as soon as they
            // run.
            PluginConfig.Init(Config, Logger);

            // Loss (prefix + finalizer) and the XP patches.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(Patches));
            _harmony.PatchAll(typeof(XpPatches));

            CommandManager.Instance.AddConsoleCommand(new ClearDeathCommand());
            CommandManager.Instance.AddConsoleCommand(new SkillsCommand());

            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }

        // A skill's localized name, sanitized for use as a config section name.
        internal static string SkillDisplayName(Skills.SkillType skill)
        {
            var localized = Localization.instance?.Localize($"$skill_{skill.ToString().ToLowerInvariant()}") ?? string.Empty;
            // A missing translation comes back empty or starting with a bracket, so such results
            // fall back to a generic name.
            if (string.IsNullOrWhiteSpace(localized) || localized.StartsWith("["))
            {
                localized = "Skill"; // unknown token or missing translation
            }

            // Strips characters that would break a config section name, such as brackets, quotes
            // and equals signs; an empty result falls back again.
            localized = Regex.Replace(localized, @"[=\n\t\\""'\[\]()]", string.Empty).Trim();
            return localized.Length > 0 ? localized : "Skill";
        }
    }
}
