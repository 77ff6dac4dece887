using HarmonyLib;
using UnityEngine;

namespace WiresHoodToggle;

[HarmonyPatch(typeof(Player), "CheckKeyboardRadialPressed")]
internal static class EmoteButtonHoldPatch
{
    [HarmonyPrefix]
    private static bool Prefix(ref bool __result)
    {
        // Custom-key mode leaves the original method to run.
        if (!HoodInput.UsingEmoteButton)
            return true; // preserve vanilla/custom OpenRadial behaviour

        // Single press below the hold duration is consumed by this mod as a
        // potential helmet double-tap. Holding it for the configured duration
        // opens the normal emote radial.
        __result = ZInput.GetButtonDown("OpenRadial") || HoodInput.ShouldOpenEmoteRadial();
        // Skips the original so that a short emote press is not treated as a radial press.
        return false;
    }
}
