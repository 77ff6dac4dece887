/*
 * Hooks the persistence points. After a profile save the file may be written, and after a player
 * spawns its saved state is restored. When the start menu builds a character preview, that preview
 * is tied to the profile's player ID for IsHidden.
 */
using HarmonyLib;
using UnityEngine;

namespace WiresHoodToggle;

[HarmonyPatch(typeof(PlayerProfile), nameof(PlayerProfile.Save))]
internal static class HelmetStatePlayerProfileSavePatch
{
    [HarmonyPostfix]
    private static void Postfix(PlayerProfile __instance, bool __result)
    {
        SavedHelmetStates.AfterCharacterSaved(__instance, __result);
    }
}

[HarmonyPatch(typeof(Game), "SpawnPlayer")]
internal static class HelmetStateSpawnPatch
{
    [HarmonyPostfix]
    private static void Postfix(Player __result)
    {
        HoodVisuals.RestoreLocalSavedState(__result);
    }
}

[HarmonyPatch(typeof(FejdStartup), "SetupCharacterPreview")]
internal static class HelmetStatePreviewPatch
{
    [HarmonyPostfix]
    private static void Postfix(FejdStartup __instance, PlayerProfile profile)
    {
        HoodVisuals.SetMenuPreview(__instance != null ? __instance.GetPreviewPlayer() : null,
            profile != null ? profile.GetPlayerID() : 0L);
    }
}
