/*
 * Runs Apply after every VisEquipment update. While the helmet is hidden, GetHairItem returns the
 * requested hair hash instead of the game's result.
 */
using HarmonyLib;

namespace WiresHoodToggle;

[HarmonyPatch(typeof(VisEquipment), "CustomUpdate")]
internal static class VisEquipmentUpdatePatch
{
    [HarmonyPostfix]
    private static void Postfix(VisEquipment __instance)
    {
        HoodVisuals.Apply(__instance);
    }
}

[HarmonyPatch(typeof(VisEquipment), "GetHairItem")]
internal static class HairVisibilityPatch
{
    [HarmonyPostfix]
    private static void Postfix(VisEquipment __instance, int itemHash, ref int __result)
    {
        if (HoodVisuals.IsHidden(__instance))
            __result = itemHash;
    }
}
