using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MELVINEX.SkillLoss
{
    // Optional catch-up XP bonus after a skill loss. Per skill the highest level
    // ever reached (peak) is tracked on the character; while the current level is
    // below the peak, gained XP is multiplied by 1 + min(Max, PerLevel * deficit).
    // The peaks are saved on the character.
    internal static class CatchUp
    {
        private const string DataKey = "melvinex.skillloss.peaks";

        private static readonly Dictionary<Skills.SkillType, float> Peaks = new Dictionary<Skills.SkillType, float>();
        private static Player? _owner;

        // Loads the peaks recorded on the character the first time a player's
        // skills are used. Returns false if there is no local player / skills.
        internal static bool Ensure(Player? player, Skills skills)
        {
            // Peaks are only kept for the local player; other characters' skills pass through
            // unchanged.
            if (player == null || player != Player.m_localPlayer)
            {
                return false;
            }

            // A new owner means a different character was loaded, so the previous character's
            // peaks are dropped before loading.
            if (_owner != player)
            {
                _owner = player;
                Peaks.Clear();
                var loaded = Load(player);
                // Current levels above the saved peaks raise them, so a character without saved
                // data starts with peak = current level.
                TrackAll(skills); // peaks count from now on

                Plugin.Log.LogInfo(
                    $"Catch-up XP: tracking peak levels for {Peaks.Count} skills ({loaded} loaded from the character).");

                if (PluginConfig.DebugLogging.Value)
                {
                    var data = Patches.SkillData(skills);
                    foreach (var peak in Peaks.OrderBy(p => p.Key.ToString()))
                    {
                        var level = data.TryGetValue(peak.Key, out var skill) ? Patches.EffectiveLevel(skill) : 0f;
                        Plugin.Log.LogInfo($"  [debug] peak {peak.Key}: {peak.Value:0.00} (now {level:0.00})");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns -1 for a skill with no peak so reports can tell it apart from a peak of 0.
        /// </summary>
        internal static float GetPeak(Skills.SkillType type) =>
            Peaks.TryGetValue(type, out var peak) ? peak : -1f;

        internal static void TrackAll(Skills skills)
        {
            foreach (var skill in Patches.SkillData(skills))
            {
                Track(skill.Key, skill.Value);
            }
        }

        internal static void Track(Skills.SkillType type, Skills.Skill skill)
        {
            var level = Patches.EffectiveLevel(skill);
            if (!Peaks.TryGetValue(type, out var peak) || level > peak)
            {
                Peaks[type] = level;
            }
        }

        // XP gain multiplier: 1 + min(Max, PerLevel * deficit) below the peak, else 1.
        internal static float XpMultiplier(Skills.SkillType type, Skills.Skill skill)
        {
            PluginConfig.GetCatchUp(type, out var perLevel, out var maxBonus);
            // Either setting at 0 turns catch-up off for this skill.
            if (perLevel <= 0f || maxBonus <= 0f)
            {
                return 1f;
            }

            if (!Peaks.TryGetValue(type, out var peak))
            {
                return 1f;
            }

            var deficit = peak - Patches.EffectiveLevel(skill);
            // Example: peak 50, level 40, PerLevel 0.05, Max 0.3 gives 1 + min(0.3, 0.5) = 1.3.
            return deficit > 0f ? 1f + Math.Min(maxBonus, perLevel * deficit) : 1f;
        }

        // ---- persistence on the character ----

        internal static void Save(Player? player)
        {
            // Only the owner's peaks are written, and an empty table never overwrites saved data.
            if (player == null || player != _owner || Peaks.Count == 0)
            {
                return;
            }

            var builder = new StringBuilder();
            foreach (var peak in Peaks)
            {
                if (builder.Length > 0)
                {
                    builder.Append(';');
                }

                // Format "skillId:peak;skillId:peak" with invariant culture, so the same string
                // loads on any locale.
                builder.Append(((int)peak.Key).ToString(CultureInfo.InvariantCulture))
                    .Append(':').Append(peak.Value.ToString("0.####", CultureInfo.InvariantCulture));
            }

            player.m_customData[DataKey] = builder.ToString();
        }

        private static int Load(Player player)
        {
            if (!player.m_customData.TryGetValue(DataKey, out var data) || string.IsNullOrEmpty(data))
            {
                return 0;
            }

            // Malformed entries are skipped silently; a loaded peak is clamped to 0..MaxLevel.
            foreach (var entry in data.Split(';'))
            {
                var pair = entry.Split(':');
                if (pair.Length == 2
                    && int.TryParse(pair[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var skill)
                    && float.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var peak))
                {
                    Peaks[(Skills.SkillType)skill] = Math.Max(0f, Math.Min(Patches.MaxLevel, peak));
                }
            }

            return Peaks.Count;
        }
    }
}
