/*
 * Two console commands for testing and inspection: one ends the post-death protection period so
 * the next death applies the loss again, the other prints each skill's effective level, recorded
 * peak, XP multipliers, loss percent and cap to both the console and the log.
 */
using System.Linq;
using Jotunn.Entities;

namespace MELVINEX.SkillLoss
{
    internal sealed class ClearDeathCommand : ConsoleCommand
    {
        public override string Name => "skillloss_cleardeath";

        public override string Help =>
            "Ends the 'No skill drain' period after a death, so the next death loses skills again (testing)";

        public override bool IsCheat => true;

        public override void Run(string[] args, Terminal context)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                context?.AddString("No character loaded.");
                return;
            }

            // Both steps are needed: ClearHardDeath resets the hard-death state, and the
            // soft-death status effect is removed separately; the message reports whether that
            // buff was actually present.
            player.ClearHardDeath();
            var buffRemoved = player.GetSEMan().RemoveStatusEffect(SEMan.s_statusEffectSoftDeath, false);
            var message = "No skill drain cleared" +
                (buffRemoved ? " (buff removed)." : ".") + " The next death applies the skill loss.";
            context?.AddString(message);
            Plugin.Log.LogInfo(message);
        }
    }

    // The character's skills with level, peak and current multipliers
    internal sealed class SkillsCommand : ConsoleCommand
    {
        public override string Name => "skillloss_skills";

        public override string Help =>
            "Lists your skills with level, peak, catch-up and XP multipliers (also written to the log)";

        public override void Run(string[] args, Terminal context)
        {
            var player = Player.m_localPlayer;
            var skills = player != null ? player.GetSkills() : null;
            // Ensure loads the saved peaks if this character is not tracked yet, so the peak
            // column is filled even before any XP gain or death.
            if (skills == null || !CatchUp.Ensure(player, skills))
            {
                context?.AddString("No character loaded.");
                return;
            }

            Plugin.Log.LogInfo("skillloss_skills: " + PluginConfig.TogglesSummary());
            // Sorted by enum name so the listing order is stable between runs.
            foreach (var skill in Patches.SkillData(skills).OrderBy(x => x.Key.ToString()))
            {
                var level = Patches.EffectiveLevel(skill.Value);
                var catchUp = CatchUp.XpMultiplier(skill.Key, skill.Value);
                var xpGain = PluginConfig.GetXpGainMultiplier(skill.Key);
                var loss = PluginConfig.GetLossPercent(skill.Key);
                var name = PluginConfig.IsVanilla(skill.Key)
                    ? skill.Key.ToString()
                    : $"{Plugin.SkillDisplayName(skill.Key)} ({(int)skill.Key})";
                // The XP column is the product of the XpGain and catch-up multipliers, e.g. 1.5
                // and 1.2 show x1.8; a skill with no per-skill loss shows world default.
                var message =
                    $"{name}: {level:0.00} (peak {CatchUp.GetPeak(skill.Key):0.00}) | XP x{xpGain * catchUp:0.###} " +
                    $"(XpGain {xpGain:0.00} x catch-up {catchUp:0.###}) | loss {(loss.HasValue ? loss.Value.ToString("0.##") + "%" : "world default")}" +
                    $", cap {PluginConfig.GetLevelCap(skill.Key):0.##}";
                context?.AddString(message);
                Plugin.Log.LogInfo("  " + message);
            }
        }
    }
}
