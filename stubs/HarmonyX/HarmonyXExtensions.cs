// Replacement of the two members of the loader's Harmony fork (HarmonyX) that Lib.Harmony lacks.
// Both hand on to Lib.Harmony.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

        /// <summary>Applies the Harmony attribute patches of one class.</summary>
        public static void PatchAll(this Harmony harmony, System.Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
