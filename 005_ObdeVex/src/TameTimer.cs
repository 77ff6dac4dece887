/*
 * Appends the remaining taming time to an untamed creature's hover text, read from the creature's
 * ZDO and formatted by Format.
 */
using HarmonyLib;
using UnityEngine;

namespace ObdeVex
{
    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    internal static class TameTimer
    {
        // Once a taming timer is running, the time left goes on the hover text.
        private static void Postfix(Tameable __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result) || __instance.IsTamed())
                return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
                return;
            ZDO zdo = view.GetZDO();
            if (zdo == null)
                return;
            // A missing value defaults to the full taming time, which the check below treats as no
            // timer running.
            float left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, __instance.m_tamingTime);
            if (left <= 0f || left >= __instance.m_tamingTime)
                return;
            __result = __result + "\n" + Format(left) + " left";
        }

        /// <summary>
        /// Rounds up to whole seconds: 0.2 gives "1s", 125.3 becomes 126 and gives "2m 6s", and
        /// 59.5 gives "1m 0s".
        /// </summary>
        private static string Format(float seconds)
        {
            int s = Mathf.CeilToInt(seconds);
            int m = s / 60;
            int rest = s % 60;
            if (m <= 0)
                return rest + "s";
            return m + "m " + rest + "s";
        }
    }
}
