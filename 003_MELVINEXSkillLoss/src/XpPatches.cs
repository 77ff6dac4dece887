/*
 * Harmony prefix and postfix on Skills.RaiseSkill. The prefix multiplies the incoming factor by
 * the per-skill XpGain and the catch-up multiplier, and saves the skill's level, accumulator and
 * expected gains in a RaiseState. The postfix uses that state to carry the multiplier's share of
 * an overshoot into the new level, raises the peak, and in debug mode adds the gain to a per-skill
 * tally. Tallies are logged and reset after ten seconds or on a level up, and only when a later
 * gain arrives.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MELVINEX.SkillLoss
{
    // XP in RaiseSkill: XpGain and catch-up multiply the gain, the extra part of
    // overshot XP is carried over on a level up, debug logging of gains.
    internal static class XpPatches
    {
        /// <summary>
        /// Window in game seconds for summarising the gains of one skill into a single debug line.
        /// </summary>
        private const float TallySeconds = 10f;

        private static readonly Dictionary<Skills.SkillType, XpTally> Tallies =
            new Dictionary<Skills.SkillType, XpTally>();

        private sealed class XpTally
        {
            public float Since;
            public int Count;
            public float Base; // what vanilla would have gained
            public float Gained; // what was applied
            public float XpGain;
            public float CatchUp;
        }

        /// <summary>
        /// Passed from the prefix to the postfix through Harmony's __state; the default (Active
        /// false) means the postfix does no carry and no logging.
        /// </summary>
        internal struct RaiseState
        {
            public bool Active; // skill below the max level -> check the gain in the postfix
            public bool Carry; // multiplier > 1: carry the extra overshoot on a level up
            public int Level;
            public float Accumulator;
            public float Gain;
            public float BaseGain;
            public float XpGain;
            public float CatchUp;
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        [HarmonyPrefix]
        private static void SkillsRaiseSkill(Skills __instance, Skills.SkillType skillType, ref float factor, out RaiseState __state)
        {
            __state = default;

            try
            {
                // Only the local player's skills are changed; other calls keep the vanilla factor.
                if (skillType == Skills.SkillType.None || !CatchUp.Ensure(Patches.GetPlayer(__instance), __instance))
                {
                    return;
                }

                var xpGain = PluginConfig.GetXpGainMultiplier(skillType);
                Skills.Skill? skill;
                Patches.SkillData(__instance).TryGetValue(skillType, out skill);
                var catchUp = skill != null ? CatchUp.XpMultiplier(skillType, skill) : 1f;
                var multiplier = xpGain * catchUp;
                var originalFactor = factor;
                // The original factor is scaled in place, e.g. XpGain 1.5 and catch-up 1.2 give
                // 1.8 times the XP.
                factor *= multiplier;

                // At the maximum level there is no next level to carry into, so no state is
                // recorded.
                if (skill?.m_info != null && skill.m_level < Patches.MaxLevel)
                {
                    // Gain and BaseGain are this call's accumulator increase with and without the
                    // multiplier, both computed as step times the factor.
                    var step = skill.m_info.m_increseStep * Game.m_skillGainRate;
                    __state = new RaiseState
                    {
                        Active = true,
                        Carry = multiplier > 1f,
                        Level = (int)Math.Floor(skill.m_level),
                        Accumulator = skill.m_accumulator,
                        Gain = step * factor,
                        BaseGain = step * originalFactor,
                        XpGain = xpGain,
                        CatchUp = catchUp,
                    };
                }
            } catch (Exception ex)
            {
                Plugin.Log.LogWarning($"XP multiplier failed: {ex}");
            }
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        [HarmonyPostfix]
        private static void SkillsRaiseSkillPostfix(Skills __instance, Skills.SkillType skillType, RaiseState __state)
        {
            try
            {
                if (skillType == Skills.SkillType.None
                    || !CatchUp.Ensure(Patches.GetPlayer(__instance), __instance)
                    || !Patches.SkillData(__instance).TryGetValue(skillType, out var skill))
                {
                    return;
                }

                // Vanilla RaiseSkill drops the XP that overshoots a level up. With a
                // multiplier > 1 the part of the overshoot that came from the multiplier
                // is carried into the new level (at most just under its requirement).
                var leveledUp = __state.Active && (int)Math.Floor(skill.m_level) > __state.Level;
                var carried = 0f;
                // Carry applies only when the multiplier exceeded 1, the level actually rose and
                // the skill is still below the maximum.
                if (__state.Carry && leveledUp && skill.m_level < Patches.MaxLevel)
                {
                    var surplus = __state.Accumulator + __state.Gain - Patches.Requirement(__state.Level);
                    var extra = __state.Gain - __state.BaseGain;
                    if (surplus > 0d && extra > 0f)
                    {
                        var requirement = Patches.Requirement((int)Math.Floor(skill.m_level));
                        // Carries the smaller of the overshoot and the multiplier's extra, at most
                        // 99% of the new requirement so it cannot trigger another level; e.g.
                        // requirement 10, accumulator 8, base gain 2 and gain 5 give surplus 3 and
                        // extra 3, so 3 is carried if the new requirement allows it.
                        carried = (float)Math.Min(Math.Min(surplus, extra), requirement * 0.99);
                        skill.m_accumulator = carried;
                    }
                }

                // Done after the gain, so the peaks follow any new high level.
                CatchUp.Track(skillType, skill);
                if (__state.Active && PluginConfig.DebugLogging.Value)
                {
                    LogXp(skillType, skill, __state, leveledUp, carried);
                }
            } catch (Exception ex)
            {
                Plugin.Log.LogWarning($"XP tracking failed: {ex}");
            }
        }

        private static void LogXp(Skills.SkillType type, Skills.Skill skill, RaiseState state, bool leveledUp, float carried)
        {
            var now = Time.time;
            if (!Tallies.TryGetValue(type, out var tally))
            {
                tally = new XpTally { Since = now };
                Tallies[type] = tally;
            }

            tally.Count++;
            tally.Base += state.BaseGain;
            tally.Gained += state.Gain;
            tally.XpGain = state.XpGain;
            tally.CatchUp = state.CatchUp;

            var level = Patches.EffectiveLevel(skill);
            var peak = CatchUp.GetPeak(type);

            if (leveledUp)
            {
                Plugin.Log.LogInfo(
                    $"  [debug] LEVEL UP {type} {state.Level} -> {(int)Math.Floor(skill.m_level)} " +
                    $"(x{state.XpGain * state.CatchUp:0.###} = XpGain {state.XpGain:0.00} x catch-up {state.CatchUp:0.###}" +
                    (carried > 0f ? $"; carried {carried:0.###} XP into the new level" : "") +
                    $"; peak {peak:0.00})");
            }

            // Within the window and without a level up, the gain is only added to the tally.
            if (now - tally.Since < TallySeconds && !leveledUp)
            {
                return;
            }

            Plugin.Log.LogInfo(
                $"  [debug] XP {type}: +{tally.Gained:0.###} from {tally.Count} gain(s) in {now - tally.Since:0}s " +
                $"(vanilla would be +{tally.Base:0.###}; x{tally.XpGain * tally.CatchUp:0.###} = XpGain {tally.XpGain:0.00} " +
                $"x catch-up {tally.CatchUp:0.###}); now {level:0.00}, peak {peak:0.00}" +
                (peak > level ? $", {peak - level:0.00} below" : ""));
            // Removing the tally starts the next window at the next gain.
            Tallies.Remove(type);
        }
    }
}
