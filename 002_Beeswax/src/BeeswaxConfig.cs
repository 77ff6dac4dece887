/*
 * Binds the mod's BepInEx settings for stack size, hive wax output, wild-nest drops and how waxed
 * pieces are shown. Init must run before anything reads these entries, which stay null until then.
 * The helper methods combine or clamp raw values for callers. Changing ShowWaxedVisuals triggers
 * StructureVisuals.RefreshAll, so the visuals update without a restart.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Beeswax;

internal static class BeeswaxConfig
{
    internal static ConfigEntry<int> MaxStack;
    internal static ConfigEntry<int> HiveMaxStored;
    internal static ConfigEntry<int> HivePerCycle;
    internal static ConfigEntry<float> HiveProductionSlowdown;
    internal static ConfigEntry<int> WildNestDropCount;

    internal static ConfigEntry<bool> ShowWaxedVisuals;
    internal static ConfigEntry<bool> ShowHoverTextWithVisuals;
    internal static ConfigEntry<bool> ShowWaxedLabel;
    internal static ConfigEntry<bool> ShowAlreadyWaxedLabel;
    internal static ConfigEntry<bool> ShowApplyLabel;

    /// <summary>
    /// Each setting gets a section, a key, a default and an accepted range. The range limits the
    /// value in the config file, and the getters below clamp again as a floor.
    /// </summary>
    internal static void Init(ConfigFile config)
    {
        MaxStack = config.Bind("Item", "MaxStack", 30,
            new ConfigDescription("Max beeswax per inventory stack.", new AcceptableValueRange<int>(1, 999)));

        HiveMaxStored = config.Bind("Beehive", "MaxStored", 10,
            new ConfigDescription("Max wax stored in a player-built beehive.", new AcceptableValueRange<int>(1, 999)));

        // PerCycle 0 makes each cycle add nothing, so hive wax stops while production time still
        // advances.
        HivePerCycle = config.Bind("Beehive", "PerCycle", 2,
            new ConfigDescription("Wax produced each production cycle. 0 disables hive wax.", new AcceptableValueRange<int>(0, 999)));

        HiveProductionSlowdown = config.Bind("Beehive", "ProductionSlowdown", 1.3f,
            new ConfigDescription("Multiplier on honey production time for wax. Higher = slower wax.", new AcceptableValueRange<float>(0.1f, 20f)));

        WildNestDropCount = config.Bind("Wild Nest", "DropCount", 1,
            new ConfigDescription("Wax dropped when breaking a wild beehive. 0 disables the drop.", new AcceptableValueRange<int>(0, 99)));

        ShowWaxedVisuals = config.Bind("Waxed Visuals", "ShowWaxedVisuals", true,
            "Show the warm glossy look on waxed wood. When off, hover text labels are shown instead.");
        // Repaints existing pieces whenever the visuals toggle changes at runtime.
        ShowWaxedVisuals.SettingChanged += (_, _) => StructureVisuals.RefreshAll();

        ShowHoverTextWithVisuals = config.Bind("Waxed Visuals", "ShowHoverTextWithVisuals", false,
            "Also show hover text labels while waxed visuals are on. Off by default.");

        ShowWaxedLabel = config.Bind("Hover Text", "ShowWaxedLabel", false,
            "Show 'Waxed' when looking at a waxed piece without beeswax equipped. Only when hover text is allowed.");

        ShowAlreadyWaxedLabel = config.Bind("Hover Text", "ShowAlreadyWaxedLabel", true,
            "Show 'Already waxed' when holding beeswax and looking at a waxed piece. Only when hover text is allowed.");

        ShowApplyLabel = config.Bind("Hover Text", "ShowApplyLabel", false,
            "Show the left-click apply hint when holding beeswax and looking at un-waxed wood. Only when hover text is allowed.");
    }

    internal static bool IsHoverTextAllowed()
    {
        // Hover labels show when visuals are off, or when both visuals and
        // ShowHoverTextWithVisuals are on. Visuals on with the extra toggle off hides them.
        return !ShowWaxedVisuals.Value || ShowHoverTextWithVisuals.Value;
    }

    internal static int GetMaxStack()
    {
        // The floor of 1 keeps SpawnBeeswax's stack loop from running forever on a zero stack
        // size.
        return Mathf.Max(1, MaxStack.Value);
    }

    internal static float GetHiveProductionSlowdown()
    {
        // The floor of 0.1 keeps hive production time positive whenever secPerUnit is positive.
        return Mathf.Max(0.1f, HiveProductionSlowdown.Value);
    }
}
