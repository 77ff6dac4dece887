using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObdeVex
{
    // When an animal's search for food finds nothing, the nearest trough that has food the
    // animal can eat and that it can reach offers it one item, dropped at the trough's bait
    // point. Runs as a postfix, so an item the search did find always wins.
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.FindClosestConsumableItem))]
    internal static class TroughFeeding
    {
        // Layers that block the line between an animal and the bowl, for ConfinedReach.
        private static readonly int SolidMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain");

        /// <summary>
        /// When the method cannot be found, the postfix does nothing and feeding stays vanilla.
        /// </summary>
        private static readonly MethodInfo CanConsumeMethod = AccessTools.Method(
            typeof(MonsterAI), "CanConsume", new[] { typeof(ItemDrop.ItemData) });

        private static bool s_loggedFirstFeed;
        private static bool s_loggedPathing;
        private static bool s_loggedNoTrough;
        private static bool s_loggedConfined;

        private static void Postfix(MonsterAI __instance, float maxRange, ref ItemDrop __result)
        {
            // Found items win; trough bait only fills a miss.
            if (__result != null || CanConsumeMethod == null)
                return;
            try
            {
                ItemDrop bait = FindBait(__instance, maxRange);
                if (bait != null)
                    __result = bait;
            }
            catch (System.Exception e)
            {
                // Any exception leaves __result null, as the search itself returned.
                Plugin.Log.LogWarning("trough feeding failed, animal falls back to vanilla: " + e);
            }
        }

        private static ItemDrop FindBait(MonsterAI ai, float maxRange)
        {
            // Nearest first.
            var near = new List<KeyValuePair<float, Trough>>();
            foreach (Trough trough in Trough.All)
            {
                if (trough == null)
                    continue;
                ZNetView view = trough.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                    continue;
                // Full 3D distance here, while Reachable measures only on the horizontal plane.
                float d = Vector3.Distance(ai.transform.position, trough.transform.position);
                if (d <= maxRange)
                    near.Add(new KeyValuePair<float, Trough>(d, trough));
            }
            if (near.Count == 0)
            {
                if (!s_loggedNoTrough)
                {
                    s_loggedNoTrough = true;
                    Plugin.Log.LogInfo("no trough within " + maxRange + " of " + ai.name
                        + " (troughs loaded: " + Trough.All.Count + ") - said once");
                }
                return null;
            }
            near.Sort((a, b) => a.Key.CompareTo(b.Key));

            // The first trough that yields food wins; a farther one is tried only if a nearer one
            // gives nothing.
            foreach (KeyValuePair<float, Trough> next in near)
            {
                ItemDrop bait = BaitFrom(ai, next.Value);
                if (bait != null)
                    return bait;
            }
            return null;
        }

        private static ItemDrop BaitFrom(MonsterAI ai, Trough trough)
        {
            ItemDrop bait = trough.FindBait();
            if (bait != null)
            {
                // Bait already lying there that the animal cannot eat makes this trough yield
                // nothing; the inventory is not searched instead.
                if (!CanConsume(ai, bait.m_itemData))
                    return null;
                Rigidbody body = bait.GetComponent<Rigidbody>();
                // Kept in place so it does not roll out of the bowl while the animal walks over.
                if (body != null)
                    body.isKinematic = true;

                return Reachable(ai, trough) ? bait : null;
            }
            Container container = trough.GetComponent<Container>();
            // Nothing is taken while this client has the container open.
            if (container == null || container.IsInUse())
                return null;
            Inventory inventory = container.GetInventory();
            if (inventory == null)
                return null;
            ItemDrop.ItemData food = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_dropPrefab == null || !CanConsume(ai, item))
                    continue;
                food = item;
                break;
            }
            if (food == null)
                return null;
            // Tested before TakeBait so no item leaves the inventory for an animal that cannot get
            // to it.
            if (!Reachable(ai, trough))
                return null;
            return TakeBait(trough, container, inventory, food);
        }

        private static ItemDrop TakeBait(Trough trough, Container container,
            Inventory inventory, ItemDrop.ItemData food)
        {
            // Removal and drop both need ownership; while someone else has the container open,
            // nothing is taken.
            ZNetView view = container.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
                return null;
            if (!view.IsOwner())
            {
                // A non-zero in-use value means another client has it open.
                if (view.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0)
                    return null;
                view.ClaimOwnership();
            }
            // Cloned before removal, since RemoveItem changes the stack the original refers to.
            ItemDrop.ItemData one = food.Clone();
            if (!inventory.RemoveItem(food, 1))
                return null;

            Vector3 spawn = trough.transform.TransformPoint(Trough.BaitLocalPosition);
            ItemDrop drop = ItemDrop.DropItem(one, 1, spawn, Random.rotation);
            if (drop == null)
                return null;

            // Not picked up automatically, and kept where it was dropped, so the animal finds it
            // where it is going.
            drop.m_autoPickup = false;
            Rigidbody body = drop.GetComponent<Rigidbody>();
            if (body != null)
                body.isKinematic = true;
            if (!s_loggedFirstFeed)
            {
                s_loggedFirstFeed = true;
                Plugin.Log.LogInfo("first trough feed: " + one.m_shared.m_name
                    + " offered to " + trough.name);
            }
            return drop;
        }

        // A trough counts as reachable when any of these holds:
        //
        //   near      the animal is already within its consume range (plus 1 m) of the trough
        //   viaBeside there is a path to a point 1.5 m from the trough on the animal's side
        //   direct    there is a path to the trough itself
        //
        // Failing all three, ConfinedReach may still allow a close animal with a clear line.
        private static bool Reachable(MonsterAI ai, Trough trough)
        {
            Pathfinding pf = Pathfinding.instance;
            // With no pathfinding, every trough counts as reachable.
            if (pf == null)
                return true;
            Vector3 from = ai.transform.position;
            Vector3 at = trough.transform.position;
            float d = Utils.DistanceXZ(from, at);

            bool near = d <= ai.m_consumeRange + 1f;

            // The point beside the trough on the animal's side; straight forward when the animal
            // stands right on it.
            Vector3 away = from - at;
            away.y = 0f;
            Vector3 spot = at + (away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward)
                * 1.5f;
            bool viaBeside = pf.HavePath(from, spot, ai.m_pathAgentType);

            bool direct = pf.HavePath(from, at, ai.m_pathAgentType);

            bool ok = near || viaBeside || direct;

            // ConfinedReach - the last test, so a trough that is reachable anyway never reaches it.
            // With no path and a clear line, an animal that is close is offered the food. Off by
            // default.
            if (!ok && Plugin.ConfinedReach.Value > 0f && d <= Plugin.ConfinedReach.Value
                && ClearLine(from, trough))
            {
                ok = true;
                if (!s_loggedConfined)
                {
                    s_loggedConfined = true;
                    Plugin.Log.LogInfo("trough reach: " + ai.name + " at " + d.ToString("0.0")
                        + " m has no path but a clear line, offered food (ConfinedReach) - said once");
                }
            }

            if (!s_loggedPathing)
            {
                s_loggedPathing = true;
                Plugin.Log.LogInfo("trough pathing for " + ai.name + ": d=" + d.ToString("0.00")
                    + " near=" + near + " viaBeside=" + viaBeside + " direct=" + direct
                    + " agent=" + ai.m_pathAgentType + " -> reachable=" + ok);
            }
            return ok;
        }

        // From above the animal's position to just above the bait point; a hit on the trough
        // itself still counts as clear.
        internal static bool ClearLine(Vector3 from, Trough trough)
        {
            Vector3 to = trough.transform.TransformPoint(Trough.BaitLocalPosition) + Vector3.up * 0.3f;
            RaycastHit hit;
            if (!Physics.Linecast(from + Vector3.up * 0.6f, to, out hit, SolidMask))
                return true;
            // Anything else hit on the solid layers blocks the line.
            return hit.collider.GetComponentInParent<Trough>() == trough;
        }

        private static bool CanConsume(MonsterAI ai, ItemDrop.ItemData item)
        {
            // Unboxing assumes the method returns bool; a throw is caught in Postfix.
            return (bool)CanConsumeMethod.Invoke(ai, new object[] { item });
        }
    }
}
