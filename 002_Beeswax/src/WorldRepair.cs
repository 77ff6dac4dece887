using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Beeswax
{
    /// <summary>
    /// One-time repair pass for already-broken worlds.
    ///
    /// Shortly after game start, once the local player exists and only on the
    /// server, this pass walks the ZDO table once. It resets health to the
    /// default maximum on every wild beehive whose stored health is zero,
    /// negative or not a finite number. It also removes rogue Beeswax objects.
    /// A PlayerPrefs flag keyed by world UID ensures it runs once per world
    /// per client. A dedicated server has no local player and does not wait for one.
    /// </summary>
    internal static class WorldRepair
    {
        /// <summary>
        /// The world UID is appended to form one PlayerPrefs key per world, so each world is
        /// repaired independently.
        /// </summary>
        private const string RepairPrefKeyPrefix = "Beeswax.BeehiveRepair.";

        /// <summary>
        /// The pass waits this long after Game.Start before it checks for the local player.
        /// </summary>
        private const float RepairDelaySeconds = 5f;

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class GameStartPatch
        {
            private static void Postfix()
            {
                if (BeeswaxPlugin.Instance == null)
                {
                    return;
                }

                // The pass runs as a coroutine on the plugin so the delay and the wait for the
                // player do not block Game.Start. If the plugin instance is missing, the pass is
                // skipped for this session.
                BeeswaxPlugin.Instance.StartCoroutine(RepairOnceDelayed());
            }
        }

        private static IEnumerator RepairOnceDelayed()
        {
            yield return new WaitForSeconds(RepairDelaySeconds);

            // The pass polls every frame until the local player exists, because the ZDO table and
            // the scene are not filled in before then. A dedicated server has no local player.
            while (Player.m_localPlayer == null && !ZNet.instance.IsDedicated())
            {
                yield return null;
            }

            // Only the server owns the world data, so clients never modify ZDOs here and never set
            // the flag.
            if (!ZNet.instance.IsServer())
            {
                yield break;
            }

            var world = ZNet.World;
            if (world == null)
            {
                yield break;
            }

            // Idempotency: only run once per world UID per client.
            string prefKey = RepairPrefKeyPrefix + world.m_uid.ToString();
            if (PlayerPrefs.GetInt(prefKey, 0) == 1)
            {
                yield break;
            }

            // Nests are repaired before the beeswax cleanup runs. Both counts feed only the log
            // message.
            int fixedNests = FixStuckWildBeehives();
            int rogueRemoved = CleanupRogueBeeswaxObjects();

            // The flag is set even when nothing was repaired, so later sessions in the same world
            // skip the whole pass.
            PlayerPrefs.SetInt(prefKey, 1);
            PlayerPrefs.Save();

            if (fixedNests > 0 || rogueRemoved > 0)
            {
                BeeswaxPlugin.Log.LogInfo(
                    $"One-time world repair applied: fixed {fixedNests} wild bee nest(s), " +
                    $"removed {rogueRemoved} rogue beeswax object(s)."
                );
            }
            else
            {
                BeeswaxPlugin.Log.LogInfo("One-time world repair check completed (nothing needed fixing).");
            }
        }

        /// <summary>
        /// This field initializer uses WildBeehivePrefabName. That is safe because const fields are
        /// compile-time values, so the name is already available before static field
        /// initialization.
        /// </summary>
        private static readonly int WildBeehiveHash = StringExtensionMethods.GetStableHashCode(WildBeehivePrefabName);
        private static readonly int BeeswaxHash = StringExtensionMethods.GetStableHashCode(BeeswaxItem.PrefabName);
        private const string WildBeehivePrefabName = "Beehive";

        /// <summary>
        /// Walks the ZDOs and the loaded wild beehive destructibles once. It resets
        /// the health of any wild beehive whose stored health is zero, negative or
        /// not a finite number.
        /// </summary>
        private static int FixStuckWildBeehives()
        {
            // This is the prefab's base health scaled by the world level. For example, 20 base
            // health at world level 2 with a multiplier of 0.5 gives 20 + 2 * 20 * 0.5 = 40.
            float maxHealth = GetWildBeehiveHealth();
            if (maxHealth <= 0f)
            {
                // Fallback health when the prefab is not available.
                maxHealth = 20f;
            }

            int repaired = 0;

            // The first loop covers nests stored only as ZDOs, including unloaded ones. The second
            // loop covers loaded instances. A nest found in both loops is counted at most once,
            // because the first reset makes its health positive.
            var everything = GetAllZdos();
            if (everything != null)
            {
                foreach (var zdo in everything)
                {
                    if (zdo == null)
                    {
                        continue;
                    }

                    if (zdo.GetPrefab() == WildBeehiveHash && TryResetBeehiveHealth(zdo, maxHealth))
                    {
                        repaired++;
                    }
                }
            }

            foreach (var destructible in Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None))
            {
                if (destructible == null)
                {
                    continue;
                }

                // Only destructibles that also carry DropOnDestroyed are treated as wild nests.
                if (destructible.GetComponent<DropOnDestroyed>() == null)
                {
                    continue;
                }

                if (Utils.GetPrefabName(destructible.gameObject.name) != WildBeehivePrefabName)
                {
                    continue;
                }

                var view = destructible.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }

                var zdo = view.GetZDO();
                if (zdo == null)
                {
                    continue;
                }

                if (TryResetBeehiveHealth(zdo, maxHealth))
                {
                    repaired++;
                }
            }

            return repaired;
        }

        private static bool TryResetBeehiveHealth(ZDO zdo, float defaultHealth)
        {
            if (zdo == null)
            {
                return false;
            }

            // A missing health key reads as the default value, so a nest that has never been
            // damaged is left unchanged.
            float current = zdo.GetFloat(ZDOVars.s_health, defaultHealth);
            // NaN fails every comparison, so the explicit checks make NaN and infinite values
            // count as stuck alongside zero and negative values.
            if (current > 0f && !float.IsNaN(current) && !float.IsInfinity(current))
            {
                return false;
            }

            zdo.Set(ZDOVars.s_health, defaultHealth);
            return true;
        }

        private static float GetWildBeehiveHealth()
        {
            if (ZNetScene.instance == null)
            {
                // Returning 0 tells the caller to use its fallback of 20.
                return 0f;
            }

            var prefab = ZNetScene.instance.GetPrefab(WildBeehivePrefabName);
            var destructible = prefab != null ? prefab.GetComponent<Destructible>() : null;
            if (destructible == null)
            {
                return 0f;
            }

            return destructible.m_health + Game.m_worldLevel * destructible.m_health * Game.instance.m_worldLevelMineHPMultiplier;
        }

        /// <summary>
        /// Removes rogue Beeswax objects: Beeswax item drops outside the mod's
        /// prefab cache, and Beeswax ZDOs that have no live instance and sit at
        /// the world origin.
        /// </summary>
        private static int CleanupRogueBeeswaxObjects()
        {
            if (ZNetScene.instance == null || ZDOMan.instance == null)
            {
                return 0;
            }

            int removed = 0;

            // 1. Beeswax objects under the mod's prefab cache are left alone;
            //    Beeswax item drops elsewhere are destroyed.
            var modPrefabCache = GameObject.Find("Beeswax_ModPrefabs");
            foreach (var netView in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (netView == null || !netView.IsValid())
                {
                    continue;
                }

                var go = netView.gameObject;
                if (Utils.GetPrefabName(go.name) != BeeswaxItem.PrefabName)
                {
                    continue;
                }

                // Objects parented under the cache object are templates, not world items, so they
                // must survive the cleanup.
                bool underCache = modPrefabCache != null && netView.transform.IsChildOf(modPrefabCache.transform);
                if (underCache)
                {
                    continue;
                }

                // Only Beeswax objects that have an ItemDrop component are destroyed. Other
                // Beeswax-named views are kept.
                if (netView.GetComponent<ItemDrop>() != null)
                {
                    ZNetScene.instance.Destroy(go);
                    removed++;
                }
            }

            // 2. ZDOs with the Beeswax hash that are not bound to a live
            //    GameObject and lie within 1 m of the world origin.
            var zdos = GetAllZdos();
            if (zdos != null)
            {
                foreach (var zdo in zdos)
                {
                    if (zdo == null)
                    {
                        continue;
                    }

                    if (zdo.GetPrefab() != BeeswaxHash)
                    {
                        continue;
                    }

                    // Is this ZDO bound to a live GameObject?
                    if (ZNetScene.instance.FindInstance(zdo) != null)
                    {
                        continue;
                    }

                    // The check compares squared distance against 1, which equals a distance of 1
                    // m from the origin.
                    if (zdo.GetPosition().sqrMagnitude > 1f)
                    {
                        continue;
                    }

                    ZDOMan.instance.DestroyZDO(zdo);
                    removed++;
                }
            }

            return removed;
        }

        // Returns every ZDO in ZDOMan's m_objectsByID table, or null if ZDOMan
        // is not ready or the table cannot be read.
        private static HashSet<ZDO> GetAllZdos()
        {
            var zdoMan = ZDOMan.instance;
            if (zdoMan == null)
            {
                return null;
            }

            // The field is read by name through reflection. If it is renamed or changes type, this
            // method returns null and both loops are skipped.
            var byIdField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
            if (byIdField != null &&
                byIdField.GetValue(zdoMan) is Dictionary<ZDOID, ZDO> idMap)
            {
                // The values are copied into a new set, so callers can destroy ZDOs while
                // iterating without changing the dictionary under the loop.
                return new HashSet<ZDO>(idMap.Values);
            }

            return null;
        }
    }
}
