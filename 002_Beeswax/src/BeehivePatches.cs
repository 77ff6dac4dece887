/*
 * Harmony patches that give honey-producing beehives a second, wax stock kept in the hive's ZDO
 * beside the vanilla honey level. UpdateBees adds wax over time on the owning client only.
 * Interact lets a player extract when only wax is stored. RPC_Extract drops the stored wax as item
 * stacks and zeroes the count. GetHoverText shows the stored amount. These patches communicate
 * only through the three ZDO keys below, so every client reads the same counts.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Beeswax;

internal static class BeehivePatches
{
    /// <summary>
    /// ZDO keys: accumulated production seconds (float), stored wax count (int), and the last
    /// update time in DateTime ticks (long).
    /// </summary>
    internal const string BeeswaxProductKey = "beeswax_product";
    internal const string BeeswaxCountKey = "beeswax_count";
    internal const string BeeswaxLastTimeKey = "beeswax_lastTime";

    private static readonly MethodInfo ExtractMethod = AccessTools.Method(typeof(Beehive), "Extract");
    private static readonly MethodInfo IncrementPlayerStatMethod =
        AccessTools.Method(typeof(Game), nameof(Game.IncrementPlayerStat),
            new[] { typeof(PlayerStatType), typeof(float), typeof(bool) })
        ?? AccessTools.Method(typeof(Game), nameof(Game.IncrementPlayerStat),
            new[] { typeof(PlayerStatType), typeof(float) })
        ?? AccessTools.Method(typeof(Game), nameof(Game.IncrementPlayerStat),
            new[] { typeof(PlayerStatType) });

    /// <summary>
    /// Invokes whichever IncrementPlayerStat overload was resolved, with one, two or three
    /// arguments, adding one BeesHarvested. Failures are logged and swallowed so extraction still
    /// completes.
    /// </summary>
    private static void TryIncrementBeesHarvested()
    {
        if (Game.instance == null || IncrementPlayerStatMethod == null)
            return;

        try
        {
            ParameterInfo[] parameters = IncrementPlayerStatMethod.GetParameters();
            object[] args;
            if (parameters.Length >= 3)
                args = new object[] { PlayerStatType.BeesHarvested, 1f, false };
            else if (parameters.Length == 2)
                args = new object[] { PlayerStatType.BeesHarvested, 1f };
            else
                args = new object[] { PlayerStatType.BeesHarvested };

            IncrementPlayerStatMethod.Invoke(Game.instance, args);
        }
        catch (System.Exception ex)
        {
            BeeswaxPlugin.Log.LogWarning("Could not increment BeesHarvested stat: " + ex.Message);
        }
    }

    private static bool IsHoneyBeehive(Beehive hive)
    {
        if (hive == null) return false;
        string prefabName = Utils.GetPrefabName(hive.gameObject.name);
        // Names containing "bird" or "feather" are rejected before the honey item is checked, so
        // those hives never get wax.
        if (prefabName.IndexOf("bird", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
            prefabName.IndexOf("feather", System.StringComparison.OrdinalIgnoreCase) >= 0)
            return false;

        ItemDrop honeyItem = hive.m_honeyItem;
        if (honeyItem == null) return false;
        // Matches either the Honey prefab name or the honey localization token, so a renamed
        // prefab that still carries honey data counts.
        if (Utils.GetPrefabName(honeyItem.gameObject.name) == "Honey") return true;
        return honeyItem.m_itemData?.m_shared?.m_name == "$item_honey";
    }

    private static int GetHoneyLevel(Beehive hive)
    {
        ZNetView nview = hive.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) return 0;
        // The vanilla honey level; zero means no honey is waiting.
        return nview.GetZDO().GetInt(ZDOVars.s_level, 0);
    }

    internal static int GetStoredCount(Beehive hive)
    {
        ZNetView nview = hive.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) return 0;
        return nview.GetZDO().GetInt(BeeswaxCountKey, 0);
    }

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.UpdateBees))]
    private static class UpdateBeesPatch
    {
        private static void Postfix(Beehive __instance)
        {
            if (!IsHoneyBeehive(__instance)) return;

            ZNetView nview = __instance.GetComponent<ZNetView>();
            // Only the ZDO owner writes the counters, which keeps several clients from adding wax
            // for the same hive.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            if (!__instance.CheckBiome() || !__instance.HaveFreeSpace()) return;

            // Example: secPerUnit 1200 and slowdown 1.3 give productionTime 1560. With product
            // 3500, cycles is 2 and, at PerCycle 2, count rises by 4, capped at MaxStored. Product
            // drops to 380.
            float elapsed = GetElapsedSeconds(nview);
            float product = nview.GetZDO().GetFloat(BeeswaxProductKey, 0f);
            product += elapsed;

            float productionTime = __instance.m_secPerUnit * BeeswaxConfig.GetHiveProductionSlowdown();
            // The productionTime > 0 check guards the division below. A remainder under one cycle
            // is kept for the next update.
            if (productionTime > 0f && product > productionTime)
            {
                int cycles = (int)(product / productionTime);
                int current = nview.GetZDO().GetInt(BeeswaxCountKey, 0);
                current += cycles * BeeswaxConfig.HivePerCycle.Value;
                // Wax over the cap is discarded, while the consumed production time is still
                // subtracted.
                current = Mathf.Min(current, BeeswaxConfig.HiveMaxStored.Value);
                nview.GetZDO().Set(BeeswaxCountKey, current);
                product -= cycles * productionTime;
            }

            nview.GetZDO().Set(BeeswaxProductKey, product);
        }

        private static float GetElapsedSeconds(ZNetView nview)
        {
            System.DateTime now = ZNet.instance.GetTime();
            long saved = nview.GetZDO().GetLong(BeeswaxLastTimeKey, 0L);
            // On the first call no timestamp exists yet, so the current time is stored and no time
            // counts as elapsed.
            if (saved <= 0L)
            {
                nview.GetZDO().Set(BeeswaxLastTimeKey, now.Ticks);
                return 0f;
            }

            var last = new System.DateTime(saved);
            nview.GetZDO().Set(BeeswaxLastTimeKey, now.Ticks);

            double seconds = (now - last).TotalSeconds;
            // A clock earlier than the saved time counts as zero, so product never shrinks.
            return seconds < 0d ? 0f : (float)seconds;
        }
    }

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.Interact))]
    private static class InteractPatch
    {
        /// <summary>
        /// Returning true hands control to vanilla Interact. The patch only takes over for a first,
        /// non-repeat press with ward access.
        /// </summary>
        private static bool Prefix(Beehive __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
        {
            if (!IsHoneyBeehive(__instance)) return true;
            if (repeat || !PrivateArea.CheckAccess(__instance.transform.position, 0f, true, false))
                return true;

            int honeyLevel = GetHoneyLevel(__instance);
            int waxCount = GetStoredCount(__instance);

            // Honey present: the vanilla extract runs, and ExtractPatch adds the wax on the same
            // RPC_Extract.
            if (honeyLevel > 0) return true;                  // vanilla honey extract
            if (waxCount <= 0) return true;                   // vanilla "needs level 3"

            // Wax only: calls the hive's Extract directly and reports success, skipping the
            // vanilla path that would refuse an empty hive.
            ExtractMethod.Invoke(__instance, null);
            TryIncrementBeesHarvested();
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.RPC_Extract))]
    private static class ExtractPatch
    {
        /// <summary>
        /// Records the honey level before extraction so the postfix can tell whether honey also
        /// came out.
        /// </summary>
        private static void Prefix(Beehive __instance, out int __state) => __state = GetHoneyLevel(__instance);

        private static void Postfix(Beehive __instance, int __state)
        {
            if (!IsHoneyBeehive(__instance)) return;

            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            int count = nview.GetZDO().GetInt(BeeswaxCountKey, 0);
            if (count <= 0) return;

            // Registers the item on demand if the prefab is not there yet, so Drop has something
            // to spawn.
            if (BeeswaxItem.Prefab == null && ObjectDB.instance != null)
                BeeswaxItem.Register(ObjectDB.instance);

            SpawnBeeswax(__instance, count);
            // Zeroed after spawning; this postfix does not check ownership, so the writing client
            // clears the count.
            nview.GetZDO().Set(BeeswaxCountKey, 0);

            // Plays the effect only when wax came out alone (no honey before the extract), since a
            // honey extract already plays its own.
            if (__state <= 0)
                ApplySound.Play(__instance.m_spawnEffect, __instance.m_spawnPoint.position);
        }

        /// <summary>
        /// Splits the amount into stacks of at most maxStack. Example: 10 wax with maxStack 4 drops
        /// 4, 4 and 2, at heights 0, 0.25 and 0.5 above the spawn point. Each stack is jittered
        /// within 0.5 units horizontally. GetMaxStack never returns below 1, so the loop always
        /// ends.
        /// </summary>
        private static void SpawnBeeswax(Beehive hive, int amount)
        {
            int remaining = amount;
            int layer = 0;
            int maxStack = BeeswaxConfig.GetMaxStack();

            while (remaining > 0)
            {
                int count = Mathf.Min(remaining, maxStack);
                Vector2 offset = Random.insideUnitCircle * 0.5f;
                Vector3 point = hive.m_spawnPoint.position + new Vector3(offset.x, 0.25f * layer, offset.y);
                BeeswaxItem.Drop(count, point, Quaternion.identity);
                remaining -= count;
                layer++;
            }
        }
    }

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.GetHoverText))]
    private static class HoverTextPatch
    {
        private static void Postfix(Beehive __instance, ref string __result)
        {
            if (!IsHoneyBeehive(__instance)) return;

            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            int count = nview.GetZDO().GetInt(BeeswaxCountKey, 0);
            if (count <= 0) return;

            string beeswaxName = Localization.instance.Localize(LocalizationSetup.ItemName);
            string beeswaxAmount = $"( {beeswaxName} x {count} )";

            int honeyLevel = GetHoneyLevel(__instance);
            // Without honey, the wax amount takes the place of the "empty" slot or is inserted as
            // a line. The check prompt is swapped for the extract prompt, because Interact now
            // allows extraction.
            if (honeyLevel == 0)
            {
                string emptyHint = Localization.instance.Localize("$piece_container_empty");
                string emptySlot = "( " + emptyHint + " )";
                if (__result.Contains(emptySlot))
                {
                    __result = __result.Replace(emptySlot, beeswaxAmount);
                }
                else
                {
                    InsertBeforeUseKey(ref __result, AlignWithFirstParen(__result, beeswaxAmount));
                }
                string check = Localization.instance.Localize(__instance.m_checkText);
                string extract = Localization.instance.Localize(__instance.m_extractText);
                __result = __result.Replace(check, extract);
                return;
            }

            // With honey, the honey line stays and the wax amount gets its own line.
            InsertBeforeUseKey(ref __result, AlignWithFirstParen(__result, beeswaxAmount));
        }

        /// <summary>Pad wax line so "(Beeswax x N)" starts under the line’s first "(".</summary>
        private static string AlignWithFirstParen(string hover, string waxParen)
        {
            int lineBreak = hover.IndexOf('\n');
            string firstLine = lineBreak >= 0 ? hover.Substring(0, lineBreak) : hover;
            // Returns the text unpadded when the first line has no "(" or starts with one.
            int indent = firstLine.IndexOf('(');
            if (indent <= 0)
                return waxParen;

            // The prefix text is repeated in a colour with zero alpha, so it takes up width
            // without showing.
            string spacer = "<color=#00000000>" + firstLine.Substring(0, indent) + "</color>";
            return spacer + waxParen;
        }

        private static void InsertBeforeUseKey(ref string result, string beeswaxAmount)
        {
            // Tries the coloured key marker first, then the raw $KEY_Use token. If neither is
            // found, the line is appended at the end.
            int useKeyIdx = result.IndexOf("[<color=yellow>");
            if (useKeyIdx < 0)
                useKeyIdx = result.IndexOf("$KEY_Use");

            if (useKeyIdx >= 0)
                result = result.Insert(useKeyIdx, beeswaxAmount + "\n");
            else
                result = result + "\n" + beeswaxAmount;
        }
    }
}
