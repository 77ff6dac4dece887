/*
 * Bundles five config entries for one skill group; each starts as null! and must be assigned
 * before use.
 */
using BepInEx.Configuration;

namespace MELVINEX.SkillLoss
{
    internal sealed class GroupSettings
    {
        public ConfigEntry<float> Loss = null!;
        public ConfigEntry<float> MaxLevelsLost = null!;
        public ConfigEntry<Scale> CatchUpPerLevel = null!;
        public ConfigEntry<Scale> CatchUpMax = null!;
        public ConfigEntry<Scale> XpGain = null!;
    }
}
