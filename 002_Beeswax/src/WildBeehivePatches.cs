using System;
using HarmonyLib;
using UnityEngine;

namespace Beeswax
{
    /// <summary>
    /// Drops beeswax when a wild bee nest is destroyed.
    ///
    /// <para>
    /// A postfix on <c>DropOnDestroyed.OnDestroyed</c> spawns the configured
    /// number of Beeswax items at the nest. The spawn point is raised to just
    /// above the ground if the nest sits below it. The drop's spawn offset is
    /// then added, and the items get a random rotation around the vertical axis.
    /// </para>
    /// </summary>
    internal static class WildBeehivePatches
    {
        /// <summary>
        /// Prefab name of wild bee nests. The comparison is case-sensitive.
        /// </summary>
        private const string WildBeehivePrefabName = "Beehive";

        // ---- OnDestroyed Postfix: wild nest drop channel ----

        [HarmonyPatch(typeof(DropOnDestroyed), nameof(DropOnDestroyed.OnDestroyed))]
        private static class OnDestroyedPatch
        {
            private static void Postfix(DropOnDestroyed __instance)
            {
                try
                {
                    if (__instance == null)
                    {
                        return;
                    }

                    // Only fire for wild bee nests (prefab "Beehive"); clones
                    // with a suffix match through Utils.GetPrefabName.
                    var prefabName = Utils.GetPrefabName(__instance.gameObject.name);
                    if (prefabName != WildBeehivePrefabName)
                    {
                        return;
                    }

                    // The ground height lookup needs ZoneSystem, so no beeswax drops without it.
                    if (ZoneSystem.instance == null)
                    {
                        return;
                    }

                    // Start at the nest position, lift it slightly above the
                    // ground if it lies below, then apply the drop spawn offset.
                    Vector3 pos = __instance.transform.position;

                    float groundHeight = ZoneSystem.instance.GetGroundHeight(pos);
                    if (pos.y < groundHeight)
                    {
                        // The spawn point is raised to 0.1 above the ground so the items do not
                        // spawn underground and fall through the terrain.
                        pos.y = groundHeight + 0.1f;
                    }
                    // The drop's own Y offset and step are added on top of the ground-corrected
                    // position.
                    pos += Vector3.up * (__instance.m_spawnYOffset + __instance.m_spawnYStep);

                    // The number of beeswax dropped per wild nest comes from config.
                    int quantity = BeeswaxConfig.WildNestDropCount.Value;
                    // The random yaw is an integer from 0 to 359 degrees, because the integer
                    // overload of Range excludes its maximum.
                    BeeswaxItem.Drop(quantity, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
                }
                catch (Exception e)
                {
                    // Exceptions are logged and swallowed so that a failed drop never breaks the
                    // game's own OnDestroyed handling.
                    BeeswaxPlugin.Log.LogError($"Beeswax wild nest drop failed: {e}");
                }
            }
        }
    }
}
