/*
 * Harmony patches that replace the death skill penalty, persist catch-up peaks and find modded
 * skills. The OnDeath prefix builds a loss fraction per skill from the per-skill percent or the
 * world loss, the world weighting and the death-cause multiplier, lowers either the level or the
 * total XP, then limits the drop with the cap, and hides non-vanilla skills until the finalizer
 * restores them. A Player.Save prefix writes the peaks into the character's custom data, and an
 * OnSpawned postfix loads them and registers modded skills in the config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace MELVINEX.SkillLoss
{
    // Replaces Skills.OnDeath entirely: the loss weighting, death-cause multiplier and
    // the level cap are all in here.
    internal static class Patches
    {
        /// <summary>
        /// Accessor for the private skill dictionary; other classes use it to read and edit levels
        /// in place.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData =
            AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");

        private static readonly AccessTools.FieldRef<Skills, Player?> SkillsPlayer =
            AccessTools.FieldRefAccess<Skills, Player?>("m_player");

        private static readonly AccessTools.FieldRef<Player, Skills> PlayerSkills =
            AccessTools.FieldRefAccess<Player, Skills>("m_skills");

        private static readonly AccessTools.FieldRef<Character, HitData?> LastHit =
            AccessTools.FieldRefAccess<Character, HitData?>("m_lastHit");

        /// <summary>
        /// Static, so the world-weighting line is logged once per game session rather than on every
        /// death.
        /// </summary>
        private static bool _loggedWorldMultiplier;

        internal const int MaxLevel = 100;

        // Applies the configured loss instead of vanilla; on an error vanilla OnDeath runs.
        [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool SkillsOnDeath(Skills __instance,
                                          ref Dictionary<Skills.SkillType, Skills.Skill>? __state)
        {
            // Set before anything can throw: if the prefix falls back to vanilla, the finalizer
            // sees null and restores nothing.
            __state = null; // finalizer runs unconditionally

            try
            {
                var worldLoss = __instance.m_DeathLowerFactor * Game.m_skillReductionRate * 100f;

                // Weighting against the vanilla world default of 5% return.
                var worldMultiplier = 1f;
                if (PluginConfig.ApplyWorldDeathPenalty.Value)
                {
                    // Scales per-skill percents by how harsh the world setting is relative to the
                    // vanilla default; e.g. a world loss of 10% against a 5% default doubles every
                    // configured loss.
                    worldMultiplier = worldLoss / PluginConfig.VanillaNormalLoss;
                }

                if (!_loggedWorldMultiplier)
                {
                    _loggedWorldMultiplier = true;
                    Plugin.Log.LogInfo($"World death penalty: vanilla loss {worldLoss:0.##}%" +
                        (PluginConfig.ApplyWorldDeathPenalty.Value
                            ? $" -> configured losses x{worldMultiplier:0.##}."
                            : "."));
                }

                var player = SkillsPlayer(__instance);
                // The player's last hit identifies what killed them; with no player or no recorded
                // hit the cause is looked up from a null hit.
                var hit = player != null ? LastHit(player) : null;

                // Death-cause multiplier (killed by), multiplied onto every loss; 0 disables loss.
                var cause = PluginConfig.GetDeathCause(hit);
                var causeMultiplier = PluginConfig.GetCauseMultiplier(cause);
                var debug = PluginConfig.DebugLogging.Value;

                Plugin.Log.LogInfo(
                    $"Death by {hit?.m_hitType.ToString() ?? "unknown"} ({cause}): loss x{causeMultiplier:0.##}." +
                    (debug ? $" [{PluginConfig.TogglesSummary()}; world vanilla loss {worldLoss:0.##}%]" : ""));

                // Runs before any level is lowered, so the peaks hold the pre-death levels that
                // catch-up XP later works back toward; only the local player is tracked.
                if (CatchUp.Ensure(player, __instance))
                {
                    // Record the levels before the loss as peaks.
                    CatchUp.TrackAll(__instance);
                }

                var changed = false;
                foreach (var skill in SkillData(__instance))
                {
                    var percent = PluginConfig.GetLossPercent(skill.Key);
                    var loss = percent.HasValue
                        ? percent.Value * worldMultiplier // per-skill setting, weighted by the world setting
                        : worldLoss; // no per-skill setting: the world loss
                    // Clamped to 0..1 so a large multiplier cannot remove more than the whole
                    // skill; e.g. 10% with cause multiplier 1.5 gives 0.15.
                    var factor = Math.Min(1f, Math.Max(0f, loss / 100f * causeMultiplier));

                    var skillValue = skill.Value;
                    var before = EffectiveLevel(skillValue);
                    if (factor <= 0f)
                    {
                        if (debug && before > 0f)
                        {
                            Plugin.Log.LogInfo(
                                $"  [debug] {skill.Key}: {before:0.00} kept (loss {loss:0.##}% x{causeMultiplier:0.##} = 0)");
                        }

                        continue;
                    }

                    if (PluginConfig.Mode.Value == LossMode.TotalXp)
                    {
                        LowerTotalXp(skillValue, factor);
                    }
                    else
                    {
                        // Level mode lowers the level by its own share, e.g. level 40 with factor
                        // 0.1 becomes 36, and discards the XP gathered toward the next level.
                        skillValue.m_level -= skillValue.m_level * factor;
                        skillValue.m_accumulator = 0f;
                    }

                    var cap = PluginConfig.GetLevelCap(skill.Key);
                    var uncapped = EffectiveLevel(skillValue);
                    ApplyCap(skillValue, before, cap);

                    changed = true;
                    if (debug)
                    {
                        var after = EffectiveLevel(skillValue);
                        Plugin.Log.LogInfo(
                            $"  [debug] {skill.Key}: {before:0.00} -> {after:0.00} (-{before - after:0.00}; loss " +
                            $"{loss:0.##}% x{causeMultiplier:0.##} = {factor * 100f:0.##}%" +
                            (cap > 0 ? $", cap {cap:0.##}{(after > uncapped + 0.001f ? $" applied (uncapped {uncapped:0.00})" : "")}" : "") +
                            $"; peak {CatchUp.GetPeak(skill.Key):0.00})");
                    }
                }

                if (changed)
                {
                    // The lowered-skills message appears only when at least one skill actually
                    // lost something.
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
                }

                // Non-vanilla skills are taken out for the rest of OnDeath;
                // the finalizer puts them back.
                var skillData = SkillData(__instance);
                // For the rest of this OnDeath call the dictionary holds only vanilla skills; the
                // removed entries are kept in __state and put back by the finalizer, which runs
                // even if something later throws.
                __state = skillData.Where(x => !PluginConfig.IsVanilla(x.Key)).ToDictionary(x => x.Key, x => x.Value);
                foreach (var skillType in __state.Keys)
                {
                    skillData.Remove(skillType);
                }

                // Skips the original OnDeath, so the vanilla loss is not applied on top.
                return false;
            } catch (Exception ex)
            {
                Plugin.Log.LogError($"Skill loss failed, falling back to vanilla: {ex}");
                // Letting the original run means the death still costs skills under vanilla rules
                // if this code fails.
                return true;
            }
        }

        // XP needed to go from this level to the next (vanilla formula)
        internal static double Requirement(int level) => Math.Pow(level + 1, 1.5) * 0.5 + 0.5;

        /// <summary>
        /// Total XP needed to reach the start of a level; e.g. level 2 needs Requirement(0) +
        /// Requirement(1) = 1 + about 1.914 = about 2.914.
        /// </summary>
        private static double TotalXpForLevel(int level)
        {
            var total = 0d;
            for (var i = 0; i < level; i++)
            {
                total += Requirement(i);
            }

            return total;
        }

        // Level including the accumulated XP on the next one (how the game shows it)
        internal static float EffectiveLevel(Skills.Skill skill)
        {
            // Clamps the whole level to 0..MaxLevel; at the maximum there is no next level, so the
            // accumulator is ignored.
            var level = Math.Max(0, Math.Min(MaxLevel, (int)Math.Floor(skill.m_level)));
            if (level >= MaxLevel)
            {
                return MaxLevel;
            }

            // Adds the progress toward the next level, capped just below 1 so it never rounds up
            // to the next level; e.g. m_level 10 with accumulator 9.37 against a requirement of
            // about 18.74 gives 10.5.
            var fraction = skill.m_level - level + skill.m_accumulator / Requirement(level);
            return level + (float)Math.Min(0.9999, Math.Max(0d, fraction));
        }

        // Removes a share of the total XP earned with this skill: recompute level and accumulator
        // from what is left (same normalization Skills.RaiseSkill uses).
        private static void LowerTotalXp(Skills.Skill skill, float factor)
        {
            var level = Math.Max(0, Math.Min(MaxLevel, (int)Math.Floor(skill.m_level)));
            var xp = TotalXpForLevel(level);
            if (level < MaxLevel)
            {
                var requirement = Requirement(level);
                xp += Math.Min(requirement, (skill.m_level - level) * requirement + skill.m_accumulator);
            }

            var remaining = xp * (1d - factor);
            var newLevel = 0;
            // Walks up from level 0, paying each level's requirement out of the remaining XP; e.g.
            // about 2.914 XP with factor 0.5 leaves about 1.457, which pays level 0 (cost 1) and
            // leaves 0.457 as the accumulator at level 1.
            while (newLevel < MaxLevel && remaining >= Requirement(newLevel))
            {
                remaining -= Requirement(newLevel);
                newLevel++;
            }

            skill.m_level = newLevel;
            skill.m_accumulator = newLevel >= MaxLevel ? 0f : (float)remaining;
        }

        // Raises the skill back so it (level + accumulated XP fraction) doesn't go below before - cap.
        private static void ApplyCap(Skills.Skill skill, float before, float cap)
        {
            // No cap (0 or below) or a loss within the cap leaves the result as it is.
            if (cap <= 0f || before - EffectiveLevel(skill) <= cap)
            {
                return;
            }

            // Rebuilds the level so the loss equals the cap exactly; e.g. before 30.5 with cap 5
            // gives level 25 and an accumulator of half of Requirement(25).
            var target = Math.Max(0f, before - cap);
            var level = Math.Min(MaxLevel, (int)Math.Floor(target));
            skill.m_level = level;
            skill.m_accumulator = level >= MaxLevel ? 0f : (float)((target - level) * Requirement(level));
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.OnDeath))]
        [HarmonyFinalizer]
        private static void SkillsOnDeathFinalizer(Skills __instance,
                                                   Dictionary<Skills.SkillType, Skills.Skill>? __state)
        {
            // Null when the prefix fell back to vanilla or threw before collecting the modded
            // skills; in that case the dictionary was never changed.
            if (__state == null)
            {
                return;
            }

            var skillData = SkillData(__instance);
            foreach (var skill in __state)
            {
                skillData[skill.Key] = skill.Value;
            }
        }

        internal static Player? GetPlayer(Skills skills) => SkillsPlayer(skills);

        // ---- Persist the catch-up peaks with the character ----

        [HarmonyPatch(typeof(Player), nameof(Player.Save))]
        [HarmonyPrefix]
        private static void PlayerSave(Player __instance)
        {
            try
            {
                // Runs before the game's own save, so the peaks are already in m_customData when
                // the character is written; CatchUp.Save ignores any player it is not tracking.
                CatchUp.Save(__instance);
            } catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Saving peak levels failed: {ex}");
            }
        }

        // ---- Discover modded skills for the per-skill loss table ----

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        private static void PlayerOnSpawned(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
            {
                return;
            }

            try
            {
                var skills = PlayerSkills(__instance);
                if (skills == null)
                {
                    return;
                }

                // Saved peaks are loaded first, then raised to any higher current level.
                CatchUp.Ensure(__instance, skills); // loads the saved peaks at login

                Plugin.Log.LogInfo(
                    $"Active settings: {PluginConfig.TogglesSummary()}" +
                    (PluginConfig.DebugLogging.Value ? " (debug logging on)" : ""));

                // Skills are taken from both the character's skill data and the skill definitions,
                // so a modded skill with no progress yet is still found.
                var known = new HashSet<Skills.SkillType>(SkillData(skills).Keys);
                foreach (var definition in skills.m_skills)
                {
                    known.Add(definition.m_skill);
                }

                foreach (var skillType in known.Where(t => !PluginConfig.IsVanilla(t)))
                {
                    // Each non-vanilla skill is offered to the config under its sanitized
                    // localized name.
                    PluginConfig.DiscoverModdedSkill(skillType, Plugin.SkillDisplayName(skillType));
                }
            } catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Modded skill discovery failed: {ex}");
            }
        }
    }
}
