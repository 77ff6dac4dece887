/*
 * Tests for a refinement add-on that patches the game's upgrade step, plus its config migration,
 * its settings sync and its pure arithmetic. Most tests build a fresh world with
 * GameFixture.NewWorld and give the player an iron sword in slot (3, 2). They drive
 * InventoryGui.CraftUpgrade while With overrides the plugin's static config entries and restores
 * them in a finally block, so no setting leaks into a later test. Transpiler tests take the game's
 * own DoCrafting IL, alter one spot and expect ForgePatch.Transpiler to throw. The Game collection
 * groups these tests with the others that share the game world, so xUnit does not run them in
 * parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BlacksmithingExpanded;
using HarmonyLib;
using PotentialReforged;
using ServerSync;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public class PotentialReforgedTests
    {
        /// <summary>
        /// Reads a private static field of Plugin by name. The type argument must match the entry's
        /// own type, or the cast throws.
        /// </summary>
        static ConfigEntry<T> Entry<T>(string name) => (ConfigEntry<T>)AccessTools.Field(typeof(Plugin), name).GetValue(null);

        /// <summary>Runs the body with the refinement settings set, then puts the old ones back.</summary>
        static void With(float chance, Action body, bool brk = false, bool reduce = true, int lost = 1)
        {
            // All four entries are fetched and their old values captured before anything is
            // assigned, so the finally block restores them even if body throws.
            var (c, b, r, l) = (Entry<float>("SuccessChance"), Entry<bool>("BreakOnFailure"), Entry<bool>("ReduceLevelOnFailure"), Entry<int>("LevelsLostOnFailure"));
            var old = (c.Value, b.Value, r.Value, l.Value);
            try { (c.Value, b.Value, r.Value, l.Value) = (chance, brk, reduce, lost); body(); }
            finally { (c.Value, b.Value, r.Value, l.Value) = old; }
        }

        /// <summary>
        /// Slot (3, 2) is the default because the tests check that the refined item comes back to
        /// the slot it left.
        /// </summary>
        static ItemDrop.ItemData Give(Player player, int quality, int x = 3, int y = 2) =>
            player.GetInventory().AddItem("SwordIron", 1, quality, 0, 0, "", new Vector2i(x, y), false, false, false);

        /// <summary>
        /// Tests compare this last hub message verbatim against the expected text.
        /// </summary>
        static string LastMessage => MessageHud.instance.m_messages.Last();

        /// <summary>
        /// At 100% a quality-2 sword becomes 3. At 0% the defaults here (no break, reduce, one
        /// level lost) take target 3 down to 1. In both cases the same object stays at (3, 2).
        /// </summary>
        [Theory]
        [InlineData(100f, 3, "Refinement succeeded")]
        [InlineData(0f, 1, "Refinement failed 1")]
        public void RefiningFollowsTheSuccessChance(float chance, int quality, string message)
        {
            var player = GameFixture.NewWorld();
            var item = Give(player, 2);
            With(chance, () => InventoryGui.instance.CraftUpgrade(player, item));
            Assert.Same(item, player.GetInventory().GetItemAt(3, 2));
            Assert.Equal(quality, item.m_quality);
            Assert.Equal(message, LastMessage);
        }

        /// <summary>
        /// The item starts at 3, so the target is 4. Break removes it. Reducing by 2 gives 4 - 1 -
        /// 2 = 1. Without reduction it keeps 3. The log fragment must show up among the lines
        /// written during this craft.
        /// </summary>
        [Theory]
        [InlineData(true, true, 1, 0, "The item broke", null)]
        [InlineData(false, true, 2, 1, "Refinement failed 1", "FAILED</color> $item_sword_iron at level 1; Potential Reforged failure settings applied.")]
        [InlineData(false, false, 3, 3, "Refinement failed. Your item keeps its current level. 3", "FAILED</color> $item_sword_iron at level 3; Potential Reforged")]
        public void AFailureFollowsTheFailureSettings(bool brk, bool reduce, int lost, int quality, string message, string log)
        {
            var player = GameFixture.NewWorld();
            var item = Give(player, 3);
            // Marks the log length so the search below skips lines from earlier tests.
            int logged = GameFixture.Log.Count;
            With(0f, () => InventoryGui.instance.CraftUpgrade(player, item), brk, reduce, lost);
            Assert.Equal(message, LastMessage);
            // Quality 0 stands for the break case, where only the item's absence is checked.
            if (quality == 0) Assert.DoesNotContain(item, player.GetInventory().GetAllItems());
            else
            {
                Assert.Same(item, player.GetInventory().GetItemAt(3, 2));
                Assert.Equal(quality, item.m_quality);
                Assert.Contains(GameFixture.Log.Skip(logged), line => line.Contains(log));
            }
        }

        /// <summary>
        /// 0: the old slot is free; 1: another item lands in the old slot while the item is out;
        /// 2: that happens with every other slot taken.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        [InlineData(2)]
        public void TheRefinedItemIsTheSameObjectPutBackOrDropped(int mode)
        {
            var player = GameFixture.NewWorld();
            var inventory = player.GetInventory();
            // Fills every other cell of the 8 by 4 grid with quality-1 swords, so the refined item
            // has nowhere to go.
            if (mode == 2)
                for (int y = 0; y < 4; y++)
                    for (int x = 0; x < 8; x++)
                        if ((x != 3 || y != 2) && inventory.GetItemAt(x, y) == null) Give(player, 1, x, y);
            var item = Give(player, 2);
            // Low durability and the cheated flag let the asserts show that the refined item gets
            // 200 durability and keeps the flag.
            item.m_durability = 10f;
            item.m_cheated = true;
            // In mode 0 the flag starts true, so the handler never fills the old slot.
            bool filled = mode == 0;
            // Fires on inventory changes. The first time the item is missing from the inventory,
            // it puts a quality-1 sword into (3, 2).
            inventory.m_onChanged = () =>
            {
                if (filled || inventory.ContainsItem(item)) return;
                // Set before Give so that the change Give itself raises returns early instead of
                // re-entering.
                filled = true;
                Give(player, 1);
            };
            // The handler is cleared in finally so later tests do not run it.
            try { With(100f, () => InventoryGui.instance.CraftUpgrade(player, item)); }
            finally { inventory.m_onChanged = null; }

            // In mode 2 the item can't go back, so the single quality-3 drop in the world is
            // inspected instead.
            var found = mode < 2 ? item : ItemDrop.GetInstances().Single(d => d.m_itemData.m_quality == 3).m_itemData;
            Assert.Equal(3, found.m_quality);
            Assert.Equal(200f, found.m_durability);
            Assert.True(found.m_cheated);
            if (mode == 0) Assert.Equal(new Vector2i(3, 2), item.m_gridPos);
            // The old slot is taken, so the item must be elsewhere in the inventory, outside
            // column 3.
            if (mode == 1) Assert.True(inventory.ContainsItem(item) && item.m_gridPos.x != 3);
            if (mode == 2)
            {
                Assert.False(inventory.ContainsItem(item));
                // The expected drop point is one unit in front of the player and one unit up,
                // within 0.01.
                var at = player.transform.position + player.transform.forward + Vector3.up;
                Assert.True(Vector3.Distance(at, ItemDrop.GetInstances().Single(d => d.m_itemData.m_quality == 3).transform.position) < 0.01f);
            }
        }

        /// <summary>
        /// Looks up the other add-on's private nested record type and calls the generic
        /// ItemInfo.Get with it on the item's data. The test below shows this is null when the item
        /// has no record.
        /// </summary>
        static object Record(ItemDrop.ItemData item)
        {
            var type = typeof(BlacksmithingExpandedPlugin).GetNestedType("BlacksmithingItemData", BindingFlags.NonPublic);
            return typeof(ItemDataManager.ItemInfo).GetMethod("Get").MakeGenericMethod(type).Invoke(ItemDataManager.ItemExtensions.Data(item), new object[] { "" });
        }

        /// <summary>
        /// The item gets a bonus record at quality 1 and a frame passes. Then it is refined while
        /// the other add-on is marked as upgrading it and re-applies bonuses on each inventory
        /// change. A second, record-less sword is refined afterwards.
        /// </summary>
        [Fact]
        public void TheOtherAddOnsBonusRecordFollowsTheRefinedItem()
        {
            var player = GameFixture.NewWorld();
            var inventory = player.GetInventory();
            var item = Give(player, 1);
            BlacksmithingExpandedPlugin.ApplyCraftingBonuses(item, 1);
            Engine.Frame(0.1f);
            var plain = Give(player, 1, 0, 0);
            ItemDataManager.ItemInfo.currentlyUpgradingItem = item;
            // The other add-on reacting to the inventory inside the crafting step.
            inventory.m_onChanged = () => { if (inventory.ContainsItem(item)) BlacksmithingExpandedPlugin.ApplyCraftingBonuses(item, item.m_quality); };
            // The handler is cleared between the two crafts, so only the first craft sees the
            // other add-on's reaction.
            try { With(100f, () => { InventoryGui.instance.CraftUpgrade(player, item); inventory.m_onChanged = null; InventoryGui.instance.CraftUpgrade(player, plain); }); }
            finally { inventory.m_onChanged = null; ItemDataManager.ItemInfo.currentlyUpgradingItem = null; }

            var record = Record(item);
            Assert.Equal(2, BlacksmithingExpandedPlugin.GetRecordedQuality(item));
            // The recorded quality follows the refinement to 2, but the bonus level stays 1
            // despite the re-application.
            Assert.Equal(1, BlacksmithingExpandedPlugin.GetBonusLevel(item));
            Assert.Equal(2, (int)record.GetType().GetField("saves").GetValue(record));
            var tracked = BlacksmithingExpandedPlugin.Patch_UpgradeDetection.playerItemQualities[player.GetPlayerID()];
            // The tracking key is the item name, an underscore and the object's hash code.
            Assert.Equal(2, tracked[$"$item_sword_iron_{item.GetHashCode()}"]);
            Assert.Null(ItemDataManager.ItemInfo.currentlyUpgradingItem);
            // Without a bonus record nothing is written for the item.
            Assert.Null(Record(plain));
            Assert.False(tracked.ContainsKey($"$item_sword_iron_{plain.GetHashCode()}"));
            // One more frame, after which the applied-bonus count for the item must still be 1.
            Engine.Frame(0.1f);
            Assert.Equal(1, BlacksmithingExpandedPlugin.s_bonusesApplied[item]);
        }

        [Fact]
        public void OldSectionsMoveToTheNumberedOnesAndTheNewNameWins()
        {
            string path = Path.Combine(GameFixture.Root, "old-layout.cfg");
            // The old [Chances] and [Failure] sections sit next to an already numbered [11 -
            // Failure] that sets LevelsLostOnFailure to 5.
            File.WriteAllText(path, "[Chances]\nSuccessChance = 40\n\n[Failure]\nBreakOnFailure = true\nLevelsLostOnFailure = 3\n\n[11 - Failure]\nLevelsLostOnFailure = 5\n");
            var config = new ConfigFile(path, false);
            // Turns the plugin's private section-naming method into a delegate for Migrate.
            var section = (Func<string, string>)AccessTools.Method(typeof(Plugin), "ConfigSection").CreateDelegate(typeof(Func<string, string>));
            AccessTools.Method(typeof(Plugin).Assembly.GetType("Alnolia.Mods.ConfigLayout"), "Migrate").Invoke(null, new object[] { config, section });
            // The Bind defaults differ from the file values, so a passing assert shows the
            // migrated value was kept: 40 rather than 65, and 5 from the numbered section rather
            // than 3 from the old one.
            Assert.Equal(40f, config.Bind("10 - Chances", "SuccessChance", 65f).Value);
            Assert.True(config.Bind("11 - Failure", "BreakOnFailure", false).Value);
            Assert.Equal(5, config.Bind("11 - Failure", "LevelsLostOnFailure", 1).Value);
            // After saving, the old section header is gone from the file.
            config.Save();
            Assert.DoesNotContain("[Chances]", File.ReadAllText(path));
        }

        /// <summary>
        /// Builds "Section/Key" names so synced entry lists can be compared as sorted strings.
        /// </summary>
        static string Name(OwnConfigEntryBase e) => e.BaseConfig.Definition.Section + "/" + e.BaseConfig.Definition.Key;

        [Fact]
        public void TheLockAndTheGameplaySettingsAreSynced()
        {
            var sync = (ConfigSync)AccessTools.Field(typeof(Plugin), "SettingsSync").GetValue(Chainloader.PluginInfos[Plugin.Guid].Instance);
            // Exactly these five entries are synced: the gameplay settings and the lock.
            Assert.Equal(new[] { "10 - Chances/SuccessChance", "11 - Failure/BreakOnFailure", "11 - Failure/LevelsLostOnFailure", "11 - Failure/ReduceLevelOnFailure", "90 - Server/LockConfiguration" },
                sync.AllConfigs.Select(Name).OrderBy(n => n, StringComparer.Ordinal));
            var lockEntry = (ConfigEntry<bool>)sync.AllConfigs.Single(e => e.BaseConfig.Definition.Key == "LockConfiguration").BaseConfig;
            Assert.True(sync.IsLocked);
            // Turning the lock entry off must unlock the sync at once. finally turns it back on
            // for other tests.
            try { lockEntry.Value = false; Assert.False(sync.IsLocked); }
            finally { lockEntry.Value = true; }
        }

        [Fact]
        public void LocalSectionsAreNotSynced()
        {
            var config = new ConfigFile(Path.Combine(GameFixture.Root, "sync-sections.cfg"), false);
            // Binds one entry in each of five sections. Only some of them may end up synced.
            foreach (var s in new[] { "12 - Rules", "30 - Keys", "40 - Display", "99 - Debug", "300 - Other" }) config.Bind(s, "Value", 1);
            var create = AccessTools.Method(typeof(Plugin).Assembly.GetType("Alnolia.Mods.ModConfigSync"), "Create");
            var sync = (ConfigSync)create.Invoke(null, new object[] { config, "test.sync", "Test", "1.0" });
            // Create adds the lock entry under "90 - Server". "300 - Other" is synced while "30 -
            // Keys" is not.
            Assert.Equal(new[] { "12 - Rules/Value", "300 - Other/Value", "90 - Server/LockConfiguration" }, sync.AllConfigs.Select(Name).OrderBy(n => n, StringComparer.Ordinal));
        }

        /// <summary>Removes, or doubles, the first instruction that loads the named field or string.</summary>
        [Theory]
        [InlineData("m_upgradeChance", false)]
        [InlineData("m_breakChance", true)]
        [InlineData("$msg_upgrader_failed", true)]
        [InlineData("$msg_upgrader_success", false)]
        public void ADifferentRefinementStepIsRefused(string site, bool doubled)
        {
            var code = PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(InventoryGui), "DoCrafting"));
            // ToList forces full enumeration, so this proves the unaltered IL is accepted before
            // the altered IL is tried.
            Assert.NotEmpty(ForgePatch.Transpiler(code).ToList());
            // && binds tighter than ||, so this matches a field with the given name or a string
            // operand equal to it.
            int at = code.FindIndex(i => i.operand is FieldInfo f && f.Name == site || Equals(i.operand, site));
            // Doubling inserts a copy of the matching instruction in front of it, so the marker
            // occurs twice.
            if (doubled) code.Insert(at, new CodeInstruction(code[at]));
            else code.RemoveAt(at);
            Assert.Throws<InvalidOperationException>(() => ForgePatch.Transpiler(code).ToList());
        }

        [Fact]
        public void ADifferentFailureLevelCalculationIsRefused()
        {
            var code = PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(InventoryGui), "DoCrafting"));
            // Removes the last subtraction together with the two instructions before it.
            int at = code.FindLastIndex(i => i.opcode == System.Reflection.Emit.OpCodes.Sub);
            code.RemoveRange(at - 2, 3);
            Assert.Throws<InvalidOperationException>(() => ForgePatch.Transpiler(code).ToList());
        }

        /// <summary>
        /// 0% maps to -1, not 0. Values above 100 clamp to 1, NaN falls back to 0.65, and 40 gives
        /// 0.4, compared to five decimals.
        /// </summary>
        [Theory]
        [InlineData(0f, -1f)]
        [InlineData(100f, 1f)]
        [InlineData(150f, 1f)]
        [InlineData(float.NaN, 0.65f)]
        [InlineData(40f, 0.4f)]
        public void TheSuccessThresholdIsClampedAndNaNFallsBack(float percent, float threshold) =>
            Assert.Equal(threshold, RefinementRules.SuccessThreshold(percent), 5);

        /// <summary>
        /// The item fails from target - 1 and loses lost clamped to 1..10 levels, with a floor of
        /// 1. For example, 14 with 0 lost gives 14 - 1 - 1 = 12. 14 with 20 gives 14 - 1 - 10 = 3.
        /// 3 with 10 ends at 1. Without reduction, 4 keeps 3.
        /// </summary>
        [Theory]
        [InlineData(14, true, 0, 12)]
        [InlineData(14, true, 20, 3)]
        [InlineData(3, true, 10, 1)]
        [InlineData(4, false, 5, 3)]
        public void TheFailureQualityLosesOneToTenLevelsAndStaysAtLeastOne(int target, bool reduce, int lost, int quality) =>
            Assert.Equal(quality, RefinementRules.FailureQuality(target, reduce, lost));
    }
}
