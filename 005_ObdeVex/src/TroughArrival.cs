using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ObdeVex
{
    // Lets animals actually get to the bucket. While an animal follows a consume
    // target lying in a trough, the game keeps issuing move commands toward it.
    // Once the animal is within reach of that trough and has a clear line to it,
    // it is stopped in place instead, and the move is reported as done.
    [HarmonyPatch(typeof(BaseAI), "MoveTo", new System.Type[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) })]
    internal static class TroughArrival
    {
        private static readonly FieldInfo ConsumeTarget = AccessTools.Field(typeof(MonsterAI), "m_consumeTarget");

        // A private on the base class, so resolved off BaseAI.
        private static readonly MethodInfo StopMoving = AccessTools.Method(typeof(BaseAI), "StopMoving");

        private static bool Prefix(BaseAI __instance, Vector3 point, ref bool __result)
        {
            float reach = Plugin.ConfinedReach.Value;
            // A reach of zero or less turns the stop off entirely.
            if (reach <= 0f || !(__instance is MonsterAI monster) || ConsumeTarget == null)
                return true;

            ItemDrop bait = ConsumeTarget.GetValue(monster) as ItemDrop;
            // MoveTo is only intercepted when it aims at the consume target itself; a point more
            // than 0.1 units away, squared 0.01, is some other move and goes through untouched.
            if (bait == null || (bait.transform.position - point).sqrMagnitude > 0.01f)
                return true;

            // Only a bowl that actually holds this item.
            foreach (Trough trough in Trough.All)
            {
                // A trough that is destroyed but still listed compares equal to null in Unity, so
                // it is skipped rather than dereferenced.
                if (trough == null || trough.FindBait() != bait)
                    continue;
                // The first trough holding the bait decides: out of reach or blocked means the
                // normal move runs, and no other trough is tried.
                if (Utils.DistanceXZ(monster.transform.position, trough.transform.position) > reach ||
                    !TroughFeeding.ClearLine(monster.transform.position, trough))
                    return true;

                StopMoving?.Invoke(monster, null);
                // Reporting the move as done keeps the caller from treating the stop as a failed
                // path and giving up on the target.
                __result = true;
                return false;
            }

            return true;
        }
    }
}
