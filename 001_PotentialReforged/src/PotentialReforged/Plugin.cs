/*
 * Valheim plugin that replaces the Forge refinement outcome rules with configurable ones. Awake
 * renames old config sections, binds four settings and hands them to ServerSync. On clients it
 * also patches InventoryGui.DoCrafting with a compatibility prefix and postfix plus a transpiler.
 * The transpiler reroutes the game's success and break chances, failure quality, failure text and
 * item creation to the static Plugin wrappers and ItemPreservation, so current config values are
 * read each time crafting runs. An exception while patching rolls back every patch made by this
 * Harmony instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using ServerSync;
using HarmonyLib;

namespace PotentialReforged
{
    [BepInDependency("org.bepinex.plugins.blacksmithingexpanded", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("valheim.exe")][BepInProcess("valheim.x86_64")]
    [BepInProcess("valheim_server.exe")][BepInProcess("valheim_server.x86_64")]
    [BepInPlugin(Guid, "Potential Reforged", "1.1.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "Alnolia.PotentialReforged";
        internal static ConfigEntry<float> SuccessChance;
        internal static ConfigEntry<bool> BreakOnFailure;
        internal static ConfigEntry<bool> ReduceLevelOnFailure;
        internal static ConfigEntry<int> LevelsLostOnFailure;
        private Harmony harmony;
        internal ConfigSync SettingsSync;
        /// <summary>
        /// Maps the older unnumbered section names to the numbered ones, for example Failure to 11
        /// - Failure. Migrate uses it to move saved values; any other name passes through
        /// unchanged.
        /// </summary>
        internal static string ConfigSection(string section) => section switch
        {
            "Chances" => "10 - Chances",
            "Failure" => "11 - Failure",
            _ => section
        };

        private void Awake()
        {
            // This must run before the Bind calls, so values saved under old section names already
            // sit under the new names when Bind looks them up.
            Alnolia.Mods.ConfigLayout.Migrate(Config, ConfigSection);
            SuccessChance = Config.Bind("10 - Chances", "SuccessChance", 65f,
                new ConfigDescription("Success percentage. Failure chance is 100 minus this value. 0 always fails; 100 always succeeds.",
                    new AcceptableValueRange<float>(0, 100)));
            BreakOnFailure = Config.Bind("11 - Failure", "BreakOnFailure", false,
                "True: EVERY failed refinement destroys the item using the normal break/refund behavior. False: failed refinement never destroys the item. Overrides ReduceLevelOnFailure.");
            ReduceLevelOnFailure = Config.Bind("11 - Failure", "ReduceLevelOnFailure", true,
                "When BreakOnFailure is false: true reduces quality by LevelsLostOnFailure (minimum quality 1); false keeps the current level. Normal idol/material costs still apply.");
            LevelsLostOnFailure = Config.Bind("11 - Failure", "LevelsLostOnFailure", 1,
                new ConfigDescription("Number of quality levels lost on failure, from 1 to 10. Only applies when ReduceLevelOnFailure is true and BreakOnFailure is false. Item quality cannot fall below 1.",
                    new AcceptableValueRange<int>(1, 10)));
            // Created after every Bind because it registers only the entries that exist at this
            // point.
            SettingsSync = Alnolia.Mods.ModConfigSync.Create(Config, Guid, "Potential Reforged", "1.1.1");
            // A dedicated server keeps its config and sync so it can push settings, but it applies
            // no gameplay patches.
            if (Alnolia.Mods.ConfigLayout.IsDedicated) return;

            harmony = new Harmony(Guid);
            try
            {
                MethodInfo target = AccessTools.Method(typeof(InventoryGui), "DoCrafting", new Type[] { typeof(Player) });
                if (target == null) throw new MissingMethodException("InventoryGui.DoCrafting(Player)");
                BlacksmithingCompatibility.Install(harmony);
                // The prefix runs first among prefixes. If the transpiler's checks fail, its
                // InvalidOperationException surfaces from this call and is handled by the catch
                // below.
                harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(BlacksmithingCompatibility), nameof(BlacksmithingCompatibility.Begin)) { priority = Priority.First },
                    transpiler: new HarmonyMethod(typeof(ForgePatch), nameof(ForgePatch.Transpiler)),
                    postfix: new HarmonyMethod(typeof(BlacksmithingCompatibility), nameof(BlacksmithingCompatibility.End)));
                Logger.LogInfo("Potential Reforged 1.1.1: Forge patches installed with item-data preservation. Optional server configuration override.");
                Logger.LogInfo($"Success={SuccessChance.Value}%, failure={100f - SuccessChance.Value}%, break={BreakOnFailure.Value}, reduce level={ReduceLevelOnFailure.Value}.");
            }
            catch (Exception ex)
            {
                // Removes every patch applied under this Harmony id, including any made through
                // the instance passed to Install, so refinement follows the game's own rules.
                harmony.UnpatchSelf();
                Logger.LogError($"Potential Reforged could not patch this game build. No changes applied; vanilla rules remain active. {ex}");
            }
        }

        private void OnDestroy() => harmony?.UnpatchSelf();

        /// <summary>
        /// The transpiler inserts this call right after the game loads m_upgradeChance, so that
        /// value arrives as original and the returned float takes its place on the stack. The
        /// result depends only on the configured percentage.
        /// </summary>
        public static float GetSuccessThreshold(float original) => RefinementRules.SuccessThreshold(SuccessChance.Value);

        /// <summary>
        /// Same stack shape as the success hook, applied to m_breakChance. The result depends only
        /// on BreakOnFailure.
        /// </summary>
        public static float GetBreakThreshold(float original) => RefinementRules.BreakThreshold(BreakOnFailure.Value);

        /// <summary>
        /// This takes the place of a sub whose operands were a local and the constant 2, so
        /// targetQuality is that local and vanillaReduction is the 2. The result comes from the
        /// config settings rather than from the subtraction.
        /// </summary>
        public static int GetFailureQuality(int targetQuality, int vanillaReduction)
        {
            return RefinementRules.FailureQuality(targetQuality, ReduceLevelOnFailure.Value, LevelsLostOnFailure.Value);
        }

        /// <summary>
        /// This takes the place of a single string load, so it must return exactly one string. The
        /// game's localization token is kept when levels are reduced; otherwise a plain sentence is
        /// shown.
        /// </summary>
        public static string GetFailureMessage()
        {
            return ReduceLevelOnFailure.Value
                ? "$msg_upgrader_failed"
                : "Refinement failed. Your item keeps its current level.";
        }
    }

    public static class ForgePatch
    {
        /// <summary>
        /// Runs when DoCrafting is patched. Every edit site is located by field, method or string
        /// references and checked with Require before any instruction changes, so an unexpected
        /// game build throws instead of producing broken IL.
        /// </summary>
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Each instruction is copied so that the edits below change only this list.
            List<CodeInstruction> code = instructions.Select(i => new CodeInstruction(i)).ToList();

            Type shared = typeof(ItemDrop.ItemData.SharedData);
            FieldInfo successField = shared.GetField(nameof(ItemDrop.ItemData.SharedData.m_upgradeChance));
            FieldInfo breakField = shared.GetField(nameof(ItemDrop.ItemData.SharedData.m_breakChance));

            // Original IL is located by stable game/item/text references. No IL
            // instruction offsets are assumed, and every site is verified before write.
            List<CodeInstruction> success = code.FindAll(i => i.LoadsField(successField));
            List<CodeInstruction> brk = code.FindAll(i => i.LoadsField(breakField));
            List<CodeInstruction> failureText = code.FindAll(i => i.opcode == OpCodes.Ldstr && Equals(i.operand, "$msg_upgrader_failed"));
            List<CodeInstruction> failureLog = code.FindAll(i => i.opcode == OpCodes.Ldstr && i.operand is string s && s.StartsWith("Upgrader <color=orange>FAILED"));
            Require(success.Count == 1 && brk.Count == 1 && failureText.Count == 1 && failureLog.Count == 1,
                "Expected exactly one success, break, failure message and failure log site.");

            // The failure message marks the start of the failure branch, and the first AddItem
            // after it creates the failed item.
            int failureBranch = code.IndexOf(failureText[0]);
            int failureAdd = code.FindIndex(failureBranch, i => i.operand is MethodInfo mi && mi.DeclaringType == typeof(Inventory) && mi.Name == nameof(Inventory.AddItem));
            Require(failureAdd > failureBranch, "Could not locate the failure item creation.");

            // Two target-quality calculations exist: message and new item. Use the same
            // Config-controlled result for both so the log/message do not disagree.
            List<CodeInstruction> failureQualityCalcs = new List<CodeInstruction>();
            // Matches the pattern load local, load 2, subtract, searching only between the failure
            // message and its AddItem.
            for (int i = failureBranch + 2; i < failureAdd; i++)
                if (code[i].opcode == OpCodes.Sub && code[i - 1].LoadsConstant(2L) && IsLoadLocal(code[i - 2].opcode))
                    failureQualityCalcs.Add(code[i]);
            Require(failureQualityCalcs.Count == 2, "Expected two failure quality calculations (message and item).");

            // Locate exactly one AddItem call after the success message.
            List<CodeInstruction> successText = code.FindAll(i => i.opcode == OpCodes.Ldstr && Equals(i.operand, "$msg_upgrader_success"));
            Require(successText.Count == 1, "Expected exactly one refinement success message.");
            int successAdd = code.FindIndex(code.IndexOf(successText[0]), i => i.operand is MethodInfo mi && mi.DeclaringType == typeof(Inventory) && mi.Name == nameof(Inventory.AddItem));
            // The success AddItem must come before the break-chance load, which keeps it apart
            // from the failure branch found above.
            Require(successAdd >= 0 && successAdd < code.IndexOf(brk[0]), "Could not locate success item creation.");

            MethodInfo addNamedItem = typeof(Inventory).GetMethod(nameof(Inventory.AddItem), new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) });
            FieldInfo recipeItem = typeof(InventoryGui).GetField("m_craftUpgradeItem", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            // Both sites must call the ten-parameter, name-based AddItem overload, because the
            // rewrite below keeps the Inventory and all ten arguments on the stack.
            Require(addNamedItem != null && recipeItem != null && Equals(code[successAdd].operand, addNamedItem) && Equals(code[failureAdd].operand, addNamedItem), "Unexpected refinement AddItem signature.");
            // Sites are stored as instruction objects rather than indexes, since the inserts below
            // shift positions; each later lookup uses IndexOf.
            List<CodeInstruction> addSites = new List<CodeInstruction> { code[successAdd], code[failureAdd] };

            // Replace the game's decision points with the Config-controlled wrappers
            // and route item creation through item-data preservation.
            foreach (var qualitySite in failureQualityCalcs)
            {
                // The local and the 2 stay on the stack and become GetFailureQuality's two
                // arguments. Like sub, the call pops two ints and pushes one.
                qualitySite.opcode = OpCodes.Call;
                qualitySite.operand = typeof(Plugin).GetMethod(nameof(Plugin.GetFailureQuality));
            }
            failureText[0].opcode = OpCodes.Call;
            failureText[0].operand = typeof(Plugin).GetMethod(nameof(Plugin.GetFailureMessage));
            failureLog[0].operand = "Upgrader <color=orange>FAILED</color> {0} at level {1}; Potential Reforged failure settings applied.";

            // Each call goes directly after its field load, turning the game's chance into the
            // wrapper's argument.
            code.Insert(code.IndexOf(success[0]) + 1, new CodeInstruction(OpCodes.Call, typeof(Plugin).GetMethod(nameof(Plugin.GetSuccessThreshold))));
            code.Insert(code.IndexOf(brk[0]) + 1, new CodeInstruction(OpCodes.Call, typeof(Plugin).GetMethod(nameof(Plugin.GetBreakThreshold))));

            foreach (CodeInstruction addSite in addSites)
            {
                // Labels and exception blocks move to the first inserted instruction. Every path
                // that jumped to the AddItem call therefore also pushes this.m_craftUpgradeItem.
                var args = new CodeInstruction(OpCodes.Ldarg_0, null).MoveLabelsFrom(addSite).MoveBlocksFrom(addSite);
                int at = code.IndexOf(addSite);
                code.InsertRange(at, new[] { args, new CodeInstruction(OpCodes.Ldfld, recipeItem) });
                // The stack now holds the Inventory, the ten AddItem arguments and the recipe
                // item, and all of them pass to the static AddRefinedItem.
                addSite.opcode = OpCodes.Call;
                addSite.operand = typeof(ItemPreservation).GetMethod(nameof(ItemPreservation.AddRefinedItem));
            }

            return code;
        }

        private static void Require(bool condition, string reason)
        {
            // The exception reaches Awake's catch through harmony.Patch, where all patches are
            // undone.
            if (!condition) throw new InvalidOperationException($"Unsupported or conflicting Forge crafting code: {reason}");
        }

        private static bool IsLoadLocal(OpCode op)
        {
            // Covers the general, short and numbered ldloc forms, since any of them can load the
            // quality local.
            return op == OpCodes.Ldloc || op == OpCodes.Ldloc_S || op == OpCodes.Ldloc_0 || op == OpCodes.Ldloc_1 || op == OpCodes.Ldloc_2 || op == OpCodes.Ldloc_3;
        }
    }
}
