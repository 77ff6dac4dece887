/*
 * Turns refinement settings into roll thresholds and a failure quality.
 */
using System;

namespace PotentialReforged;

public static class RefinementRules
{
    public static float SuccessThreshold(float percent)
    {
        if (float.IsNaN(percent) || float.IsInfinity(percent)) percent = 65f;
        // Non-finite input falls back to 65. For example, 150 gives 1, 40 gives 0.4, and 0 gives
        // -1.
        return percent <= 0f ? -1f : Math.Min(100f, percent) / 100f;
    }
    public static float BreakThreshold(bool breakOnFailure) => breakOnFailure ? 1f : -1f;
    /// <summary>
    /// For example, target 4 with reduceLevel and levelsLost 2 gives 4-1-2 = 1. The result never
    /// goes below 1.
    /// </summary>
    public static int FailureQuality(int targetQuality, bool reduceLevel, int levelsLost = 1)
        => Math.Max(1, targetQuality - 1 - (reduceLevel ? Math.Max(1, Math.Min(10, levelsLost)) : 0));
}
