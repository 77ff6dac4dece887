/*
 * Plugin entry point: stores itself and its logger in static fields used by the other classes,
 * loads the config and localization, then applies every Harmony patch in the assembly under the
 * plugin GUID.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Beeswax
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class BeeswaxPlugin : BaseUnityPlugin
    {
        public const string GUID = "BrareLia.Beeswax";
        public const string NAME = "Beeswax";
        public const string VERSION = "1.0.5";

        internal static BeeswaxPlugin Instance;
        internal static ManualLogSource Log;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            BeeswaxConfig.Init(Config);
            LocalizationSetup.Apply();

            var harmony = new Harmony(GUID);
            harmony.PatchAll();

            Logger.LogInfo($"Beeswax v{VERSION} loaded.");
        }
    }
}
