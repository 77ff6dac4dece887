/*
 * Before MaterialMan registers renderers, this makes sure its private property-block field holds a
 * MaterialPropertyBlock, creating one only while the field is still null. If reflection cannot
 * find the field, one warning is logged and nothing is changed.
 */
using System.Reflection;
using HarmonyLib;

namespace WiresHoodToggle;

[HarmonyPatch(typeof(MaterialMan), "RegisterRenderers")]
internal static class EarlyMaterialBlockPatch
{
    private static readonly FieldInfo? SharedBlock =
        AccessTools.Field(typeof(MaterialMan), "m_propertyBlock");
    /// <summary>
    /// Keeps the missing-field warning to a single log line, however often RegisterRenderers runs.
    /// </summary>
    private static bool _reportedMissingField;

    [HarmonyPrefix]
    private static void Prefix(MaterialMan __instance)
    {
        if (__instance == null)
            return;

        if (SharedBlock is null)
        {
            if (!_reportedMissingField)
            {
                _reportedMissingField = true;
                Plugin.Log?.LogWarning("MaterialMan private property-block field could not be found. Startup-order guard was not applied.");
            }
            return;
        }

        if (SharedBlock.GetValue(__instance) is not null)
            return;

        SharedBlock.SetValue(__instance, new UnityEngine.MaterialPropertyBlock());
        Plugin.Log?.LogInfo("MaterialMan property block initialized before early renderer registration.");
    }
}
