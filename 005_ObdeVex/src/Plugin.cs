/*
 * Entry point. On load it binds the ConfinedReach setting, applies every Harmony patch in the
 * assembly and registers the trough piece; when the plugin is destroyed it removes those patches.
 * A failure while patching or registering is logged and swallowed, so the game keeps running with
 * whatever was applied before it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;

namespace ObdeVex
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [BepInProcess("valheim.exe")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf removes only the patches made under it.
        /// </summary>
        public const string PluginGuid = "lanrorio.feedingtrough";
        public const string PluginName = "Lanrorio's Feeding Trough";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Set first thing in Awake, before any patch is applied, so patched code can log from its
        /// very first call.
        /// </summary>
        internal static ManualLogSource Log;

        // Distance within which an animal with no walkable path to a trough, but a clear line to
        // its bowl (TroughFeeding.ClearLine), is still offered food.
        internal static ConfigEntry<float> ConfinedReach;

        private Harmony _harmony;

        /// <summary>
        /// The acceptable range clamps the setting to 0 through 6 metres. Readers take
        /// ConfinedReach.Value on every check, so an edit applies without a restart.
        /// </summary>
        private void Awake()
        {
            Log = Logger;

            // 0 restores behaviour exactly.
            ConfinedReach = Config.Bind("Reach", "ConfinedReach", 0f,
                new ConfigDescription("For pens and towers where animals sit in a tight cell next to the "
                    + "trough and never eat from it. When there is no walkable path to the trough, an "
                    + "animal this many metres or closer, with nothing solid between it and the bowl, is "
                    + "still offered food. 0 turns this off and leaves behaviour as it was; 3 suits a "
                    + "2x1 or 2x2 cell. Takes effect at once.",
                    new AcceptableValueRange<float>(0f, 6f)));

            // A throw partway through, for example in Register, leaves the earlier patches active.
            // _harmony is already set by then, so OnDestroy still undoes them.
            try
            {
                _harmony = new Harmony(PluginGuid);
                _harmony.PatchAll(typeof(Plugin).Assembly);
                TroughPiece.Register();
                Logger.LogInfo("loaded");
            }
            catch (System.Exception e)
            {
                Logger.LogWarning("failed to load, game continues without it: " + e);
            }
        }

        /// <summary>
        /// The null check covers the case where the Harmony constructor threw.
        /// </summary>
        private void OnDestroy() { _harmony?.UnpatchSelf(); }
    }
}
