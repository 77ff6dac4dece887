/*
 * Tests for a skill-loss add-on that replaces the game's death penalty with per-skill,
 * per-category and per-cause settings. It also scales XP gain with a catch-up below a stored peak,
 * keeps peaks in the character's custom data and adds console commands. With assigns live config
 * entries by section and key and restores them. WithFileConfig runs the add-on's PluginConfig.Init
 * on a throwaway file, then re-runs it on the real config. WithPostfix attaches a temporary
 * Harmony postfix that records into static fields read by the tests. The tests share the running
 * plugin and world, so every helper undoes its change in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using MELVINEX.SkillLoss;
using UnityEngine;
using Xunit;
using ST = Skills.SkillType;

namespace Tests
{
    [Collection("Game")]
    public class SkillLossTests
    {
        /// <summary>
        /// The numeric prefixes order the sections in the written file. The tests below assert that
        /// order.
        /// </summary>
        const string T = "0 - Toggles", G = "1 - General", C = "2 - Death Causes", Mod = "3 - Categories - Modded", Sw = "4 - Skills - Combat - Swords";
        /// <summary>
        /// PluginConfig is internal, so its members are reached through reflection.
        /// </summary>
        static readonly Type Config = typeof(Plugin).Assembly.GetType("MELVINEX.SkillLoss.PluginConfig");
        /// <summary>
        /// The live config of the loaded add-on, found through its plugin id.
        /// </summary>
        static ConfigFile Cfg => Chainloader.PluginInfos["melvinex.skillloss"].Instance.Config;
        /// <summary>
        /// The console's chat buffer. Commands answer there, and tests read its last line.
        /// </summary>
        static List<string> Chat => global::Console.instance.m_chatBuffer;

        /// <summary>Runs the body with the given config values, then puts the old ones back.</summary>
        static void With(Action body, params (string section, string key, object value)[] set)
        {
            // Entries are looked up first and their boxed values saved before any assignment, so
            // the restore covers every entry.
            var entries = set.Select(s => Cfg[s.section, s.key]).ToArray();
            var old = entries.Select(e => e.BoxedValue).ToArray();
            // BoxedValue casts to the entry's type, so each value must already have that type, for
            // example Scale, Scope, Toggle or float.
            try { for (int i = 0; i < set.Length; i++) entries[i].BoxedValue = set[i].value; body(); }
            finally { for (int i = 0; i < set.Length; i++) entries[i].BoxedValue = old[i]; }
        }

        /// <summary>
        /// Sets level and progress directly and returns the live skill object, so a test can read
        /// it after a death changes it.
        /// </summary>
        static Skills.Skill Learn(Player p, ST type, float level, float accumulator = 0f)
        {
            var s = p.GetSkills().GetSkill(type);
            (s.m_level, s.m_accumulator) = (level, accumulator);
            return s;
        }

        /// <summary>The level with the progress towards the next one.</summary>
        static float Effective(Skills.Skill s) => s.m_level + s.m_accumulator / s.GetNextLevelRequirement();

        /// <summary>
        /// Reads through the current local player, which still works after Respawn replaced the
        /// Player object.
        /// </summary>
        static Skills.Skill Skill(ST type) => Player.m_localPlayer.GetSkills().GetSkill(type);

        /// <summary>
        /// 1000 plain damage is lethal. The hit type is what decides the death cause.
        /// </summary>
        static void Kill(Player p, HitData.HitType type = HitData.HitType.EnemyHit) =>
            p.Damage(new HitData { m_damage = new DamageTypes { m_damage = 1000f }, m_hitType = type });

        /// <summary>The game saves the profile; the character spawns again in a new world.</summary>
        static Player Respawn(PlayerProfile profile)
        {
            // Saving first makes the new world load the skills and custom data left by the death.
            Game.instance.SavePlayerProfile(false);
            return GameFixture.NewWorld(profile);
        }

        static float Peak(ST type) => (float)AccessTools.Method(typeof(Plugin).Assembly.GetType("MELVINEX.SkillLoss.CatchUp"), "GetPeak").Invoke(null, new object[] { type });

        /// <summary>
        /// ToList snapshots the lines after the mark, so later logging does not change an
        /// enumeration in progress.
        /// </summary>
        static IEnumerable<string> Logged(int mark) => GameFixture.Log.Skip(mark).ToList();

        static void Run(string line) => global::Console.instance.TryRunCommand(line);

        static void WithCheats(bool on, Action body)
        {
            // m_cheat is static, so it is read and written with a null target and restored
            // afterwards.
            var field = AccessTools.Field(typeof(Terminal), "m_cheat");
            var old = field.GetValue(null);
            try { field.SetValue(null, on); body(); }
            finally { field.SetValue(null, old); }
        }

        /// <summary>Runs the add-on's PluginConfig.Init on a file with the text, then again on the real config.</summary>
        static void WithFileConfig(string text, Action<ConfigFile, string> check)
        {
            var init = AccessTools.Method(Config, "Init");
            var log = AccessTools.Field(Config, "Log").GetValue(null);
            // A fresh file name per call keeps runs from reading each other's files.
            string path = Path.Combine(GameFixture.Root, "p6-" + Guid.NewGuid().ToString("N") + ".cfg");
            File.WriteAllText(path, text);
            // Lets CountSave count only saves of this file and not of the real config.
            s_savePath = path;
            try
            {
                var cfg = new ConfigFile(path, false);
                init.Invoke(null, new[] { cfg, log });
                check(cfg, File.ReadAllText(path));
            }
            finally { init.Invoke(null, new[] { Cfg, log }); }
        }

        static void WithPostfix(MethodBase target, string postfix, Action body)
        {
            var harmony = new Harmony("tests.p6");
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(SkillLossTests), postfix));
            try { body(); }
            finally { harmony.Unpatch(target, HarmonyPatchType.Postfix, harmony.Id); }
        }

        static string s_savePath;
        static int s_saves;
        /// <summary>
        /// Harmony postfix. __instance is the ConfigFile being saved.
        /// </summary>
        static void CountSave(ConfigFile __instance) { if (__instance.ConfigFilePath == s_savePath) s_saves++; }
        static List<ST> s_seen;
        /// <summary>
        /// Harmony postfix on Skills.OnDeath. It copies the skill types the game's own death
        /// handling had in its private dictionary.
        /// </summary>
        static void SeenInOnDeath(Dictionary<ST, Skills.Skill> ___m_skillData) => s_seen = ___m_skillData.Keys.ToList();

        // Job 1
        [Fact]
        public void TheConfigIsWrittenOnceInOrderClampedAndWithoutUnusedEntries()
        {
            // Resets the counter, since it is static and shared between runs.
            s_saves = 0;
            WithPostfix(AccessTools.Method(typeof(ConfigFile), nameof(ConfigFile.Save)), nameof(CountSave), () =>
                WithFileConfig("[1 - General]\nStray = 1\n[Old]\nX = 2\n[4 - Skills - Combat - Swords]\nXpGain = 12,5\nCatchUpPerLevel = -3\n", (cfg, file) =>
                {
                    // Init must write the file exactly once, and saving on each set must be back
                    // on afterwards.
                    Assert.Equal(1, s_saves);
                    Assert.True(cfg.SaveOnConfigSet);
                    var sections = cfg.Select(p => p.Key.Section).Distinct().ToList();
                    Assert.Equal(new[] { T, G, C, "3 - Categories - Combat", "3 - Categories - Utility", "3 - Categories - Crafting",
                        "3 - Categories - Movement", Mod, Sw }, sections.Take(9));
                    // Three top sections, five category sections and 24 skill sections.
                    Assert.Equal(3 + 5 + 24, sections.Count);
                    // Finds the first header line of each prefix. The asserts require all five to
                    // exist and to appear in ascending order.
                    var layers = new[] { "[0 - ", "[1 - ", "[2 - ", "[3 - ", "[4 - " }.Select(h => file.Split('\n').ToList().FindIndex(l => l.StartsWith(h))).ToList();
                    Assert.True(layers[0] >= 0 && layers.SequenceEqual(layers.OrderBy(i => i)));
                    Assert.DoesNotContain("Stray", file);
                    Assert.DoesNotContain("[Old]", file);
                    Assert.Contains("Fall = 1.00", file);
                    var swords = file.Substring(file.IndexOf("[" + Sw + "]"));
                    // 12,5 is read as 12.5 and clamped to 10.00. -3 is clamped to 0.00.
                    Assert.Contains("XpGain = 10.00", swords);
                    Assert.Contains("CatchUpPerLevel = 0.00", swords);
                }));
        }

        // Job 2
        [Theory]
        [InlineData("[General]\nUseCategories = true\nLossMode = TotalXp\n[Categories]\nCombat = 7,5\n[Combat Skills]\nSwords = 3\n[Modded Skills]\nDefault = 4\nTailoring (4242) = 9\n",
            "[Categories]", "0 - Toggles|Loss=Category;1 - General|LossMode=TotalXp;3 - Categories - Combat|Loss=7.5;4 - Skills - Combat - Swords|Loss=3;3 - Categories - Modded|Loss=4;4 - Skills - Modded - Tailoring (4242)|Loss=9")]
        [InlineData("[0 - Toggles]\nLossCap = category\n[Combat]\nLoss = 8\n[Combat - Swords]\nMaxLevelsLost = 2\nXpGain = 1,5\n[Modded - Tailoring (4243)]\nLoss = 6\n",
            "[Combat]", "0 - Toggles|MaxLevelsLostCap=Category;3 - Categories - Combat|Loss=8;4 - Skills - Combat - Swords|MaxLevelsLost=2;4 - Skills - Combat - Swords|XpGain=1.50;4 - Skills - Modded - Tailoring (4243)|Loss=6")]
        [InlineData("[4 - Skills - Utility - Swords]\nLoss = 11\n", "[4 - Skills - Utility - Swords]", "4 - Skills - Combat - Swords|Loss=11")]
        public void OldLayoutsAreMigrated(string text, string oldSection, string expected)
        {
            WithFileConfig(text, (cfg, file) =>
            {
                // Each expected item has the form "section|key=value". Splitting on both
                // separators yields the three parts compared against the serialized value.
                foreach (var e in expected.Split(';').Select(x => x.Split('|', '=')))
                    Assert.Equal(e[2], cfg[e[0], e[1]].GetSerializedValue());
                // Besides moving values, the old section header must vanish. The third case shows
                // a skill filed under the wrong category being moved to its own.
                Assert.DoesNotContain(oldSection, file);
            });
        }

        // Job 3
        [Fact]
        public void ADeathCostsTheConfiguredShareAndKeepsModdedSkillsOutOfTheGamesLoss()
        {
            var p = GameFixture.NewWorld(new PlayerProfile("Dier", 601));
            // Swords at 20 with some progress, plus a modded skill id the game doesn't know.
            var swords = Learn(p, ST.Swords, 20f, 0.5f);
            var modded = Learn(p, (ST)9001, 10f);
            With(() => WithPostfix(AccessTools.Method(typeof(Skills), nameof(Skills.OnDeath)), nameof(SeenInOnDeath), () => Kill(p)), (Sw, "Loss", 10f));
            // A 10% loss on 20 gives 18 with the progress cleared.
            Assert.Equal((18f, 0f), (swords.m_level, swords.m_accumulator));
            // The modded skill takes the 5% default: 10 × 0.95 = 9.5.
            Assert.Equal(9.5f, modded.m_level, 3);
            // The modded skill was absent from the game's OnDeath, yet afterwards the same object
            // is back in the skill table.
            Assert.DoesNotContain((ST)9001, s_seen);
            Assert.Same(modded, p.GetSkills().GetSkill((ST)9001));
            Assert.Equal("Skills lowered", MessageHud.instance.m_messages.Last());
        }

        [Fact]
        public void AnErrorFallsBackToTheGamesLoss()
        {
            var p = GameFixture.NewWorld(new PlayerProfile("Fallback", 602));
            var swords = Learn(p, ST.Swords, 20f);
            var field = AccessTools.Field(Config, "ApplyWorldDeathPenalty");
            var entry = field.GetValue(null);
            int mark = GameFixture.Log.Count;
            // Nulling a static entry the loss code reads makes it fail. finally restores it.
            try { field.SetValue(null, null); With(() => Kill(p), (Sw, "Loss", 10f)); }
            finally { field.SetValue(null, entry); }
            // The add-on's 10% would give 18. 19 shows the game's own loss ran instead.
            Assert.Equal(19f, swords.m_level, 3);
            Assert.Contains(Logged(mark), l => l.Contains("Skill loss failed, falling back to vanilla"));
        }

        // Rules of the loss: Level and TotalXp arithmetic, cause multiplier, world weighting, cap, clamp
        [Theory]
        [InlineData(LossMode.Level, Scope.Skill, false, HitData.HitType.Fall, 1f, false, 0f, 18f)]
        [InlineData(LossMode.TotalXp, Scope.Skill, false, HitData.HitType.Fall, 1f, false, 0f, 19.137f)]
        [InlineData(LossMode.Level, Scope.Skill, true, HitData.HitType.Fall, 1f, false, 0f, 16f)]
        [InlineData(LossMode.Level, Scope.Skill, true, HitData.HitType.Drowning, 1f, false, 0f, 20f)]
        [InlineData(LossMode.Level, Scope.Skill, false, HitData.HitType.Fall, 2f, true, 0f, 16f)]
        [InlineData(LossMode.Level, Scope.Skill, false, HitData.HitType.Fall, 2f, false, 0f, 18f)]
        [InlineData(LossMode.Level, Scope.Off, false, HitData.HitType.Fall, 2f, true, 0f, 18f)]
        [InlineData(LossMode.Level, Scope.Skill, true, HitData.HitType.Fall, 1f, false, 1.5f, 18.5f)]
        [InlineData(LossMode.Level, Scope.Category, true, HitData.HitType.Fall, 1f, false, 0f, 0f)]
        public void TheLossFollowsModeCauseWorldAndCap(LossMode mode, Scope loss, bool causes, HitData.HitType hit, float worldRate, bool applyWorld, float cap, float expected)
        {
            var p = GameFixture.NewWorld(new PlayerProfile("Rules", 603));
            var swords = Learn(p, ST.Swords, 20f);
            // The world's reduction rate is static game state, so it is saved and restored.
            float rate = Game.m_skillReductionRate;
            Game.m_skillReductionRate = worldRate;
            try
            {
                With(() => Kill(p, hit), (T, "Loss", loss), (T, "DeathCauses", causes ? Toggle.On : Toggle.Off), (G, "LossMode", mode),
                    (G, "ApplyWorldDeathPenalty", applyWorld), (T, "MaxLevelsLostCap", cap > 0 ? Scope.Skill : Scope.Off), (Sw, "MaxLevelsLost", cap),
                    (Sw, "Loss", 10f), ("3 - Categories - Combat", "Loss", 100f), (C, "Fall", new Scale(2f)), (C, "Drowning", new Scale(0f)));
            }
            finally { Game.m_skillReductionRate = rate; }
            // Compared to two decimals on the effective level, so fractional results from TotalXp
            // mode or a cap count.
            Assert.Equal(expected, Effective(swords), 2);
            // Progress stays above zero only in TotalXp mode or with a cap. Level mode clears it.
            Assert.Equal(mode == LossMode.TotalXp || cap > 0, swords.m_accumulator > 0f);
        }

        [Theory]
        [InlineData(HitData.HitType.EnemyHit, DeathCause.Enemy)]
        [InlineData(HitData.HitType.PlayerHit, DeathCause.PvP)]
        [InlineData(HitData.HitType.Fall, DeathCause.Fall)]
        [InlineData(HitData.HitType.Drowning, DeathCause.Drowning)]
        [InlineData(HitData.HitType.Lava, DeathCause.Environment)]
        [InlineData(HitData.HitType.Smoke, DeathCause.Environment)]
        [InlineData(HitData.HitType.Tree, DeathCause.Accident)]
        [InlineData(HitData.HitType.Drawbridge, DeathCause.Accident)]
        [InlineData(HitData.HitType.Self, DeathCause.Other)]
        [InlineData(HitData.HitType.EdgeOfWorld, DeathCause.Other)]
        [InlineData(null, DeathCause.Other)]
        public void TheKillingHitNamesTheCause(HitData.HitType? type, DeathCause cause)
        {
            // A null hit must map to Other, like unlisted hit types.
            var hit = type.HasValue ? new HitData { m_hitType = type.Value } : null;
            Assert.Equal(cause, AccessTools.Method(Config, "GetDeathCause").Invoke(null, new object[] { hit }));
        }

        // Job 4
        [Fact]
        public void XpGainAndCatchUpScaleTheGainBelowThePeak()
        {
            var profile = new PlayerProfile("Climber", 604);
            var p = GameFixture.NewWorld(profile);
            // Swords 10 loses 50% to 5. After the respawn, 10 stays as the peak, which the
            // catch-up settings work against.
            Learn(p, ST.Swords, 10f);
            With(() => Kill(p), (Sw, "Loss", 50f));
            p = Respawn(profile);
            With(() =>
            {
                p.RaiseSkill(ST.Swords, 1f);
                Assert.Equal((5f, 3f), (Skill(ST.Swords).m_level, Skill(ST.Swords).m_accumulator));
                p.RaiseSkill(ST.Swords, 2f);
            }, (T, "XpGain", Scope.Skill), (Sw, "XpGain", new Scale(2f)), (T, "CatchUpXp", Scope.Skill), (Sw, "CatchUpPerLevel", new Scale(0.1f)), (Sw, "CatchUpMax", new Scale(1f)));
            Assert.Equal(6f, Skill(ST.Swords).m_level);
            Assert.Equal(0.9986f, Skill(ST.Swords).m_accumulator, 3);
            // Gains below the peak leave it at 10.
            Assert.Equal(10f, Peak(ST.Swords), 3);
        }

        /// <summary>
        /// Raises Axes once with only the XpGain scale changed. The test checks the level reached,
        /// the progress carried over and that the peak follows the new effective level.
        /// </summary>
        [Theory]
        [InlineData(2f, 1f, 1f, 2f, 0.0858f)]
        [InlineData(10f, 0f, 1f, 1f, 1.8951f)]
        [InlineData(1f, 0f, 2f, 1f, 0f)]
        public void TheMultipliersOvershootIsCarriedUnder99Percent(float xpGain, float level, float factor, float newLevel, float carried)
        {
            var p = GameFixture.NewWorld();
            var skill = Learn(p, ST.Axes, level);
            With(() => p.RaiseSkill(ST.Axes, factor), (T, "XpGain", Scope.Skill), ("4 - Skills - Combat - Axes", "XpGain", new Scale(xpGain)));
            Assert.Equal(newLevel, skill.m_level);
            Assert.Equal(carried, skill.m_accumulator, 3);
            Assert.Equal(Effective(skill), Peak(ST.Axes), 3);
        }

        [Fact]
        public void DebugLoggingSumsGainsEvery10SecondsAndLogsLevelUps()
        {
            var p = GameFixture.NewWorld();
            Learn(p, ST.Bows, 3f);
            int mark = GameFixture.Log.Count;
            With(() =>
            {
                p.RaiseSkill(ST.Bows, 1f);
                // Six seconds pass with no summary line for Bows. After twelve seconds, the next
                // gain produces a summary of three gains.
                Engine.Run(6f);
                p.RaiseSkill(ST.Bows, 1f);
                Assert.DoesNotContain(Logged(mark), l => l.Contains("[debug] XP Bows"));
                Engine.Run(6f);
                p.RaiseSkill(ST.Bows, 1f);
                Assert.Contains(Logged(mark), l => l.Contains("[debug] XP Bows: +3 from 3 gain(s) in 12s (vanilla would be +3;"));
                p.RaiseSkill(ST.Bows, 5f);
                // A large gain crosses a level, which gets its own debug line.
                Assert.Contains(Logged(mark), l => l.Contains("[debug] LEVEL UP Bows 3 -> 4"));
            }, (G, "DebugLogging", true));
        }

        // Job 5
        [Fact]
        public void PeaksAreSavedWithTheCharacterAndReadBackOnSpawn()
        {
            var profile = new PlayerProfile("Keeper", 605);
            var p = GameFixture.NewWorld(profile);
            Learn(p, ST.Swords, 12f);
            Learn(p, ST.Run, 4f);
            Kill(p);
            p.Save(profile);
            // The mark is taken after saving, so only lines from the spawn below are searched.
            int mark = GameFixture.Log.Count;
            // Peaks are stored as skill-id:level pairs under the add-on's custom-data key.
            Assert.Contains("1:12", p.m_customData["melvinex.skillloss.peaks"]);
            Assert.Contains("102:4", p.m_customData["melvinex.skillloss.peaks"]);
            p = GameFixture.NewWorld(profile);
            // The reloaded level carries the death's 5% loss, while the peaks read back unchanged
            // at 12 and 4.
            Assert.Equal(12f * 0.95f, p.GetSkills().GetSkill(ST.Swords).m_level, 3);
            Assert.Equal(12f, Peak(ST.Swords), 3);
            Assert.Equal(4f, Peak(ST.Run), 3);
            Assert.Contains(Logged(mark), l => l.EndsWith("tracking peak levels for 2 skills (2 loaded from the character)."));
        }

        // Job 6
        [Fact]
        public void AModdedSkillGetsItsOwnSectionSeededFromModded()
        {
            var p = GameFixture.NewWorld();
            int mark = GameFixture.Log.Count;
            // The display name contains an apostrophe and brackets. The expected section name
            // below drops them and appends the id.
            Localization.instance.AddWord("skill_5555", "Tailor's [Art]");
            p.GetSkills().m_skills.Add(new Skills.SkillDef { m_skill = (ST)5555 });
            // Spawning with the modded skill defined creates its section, seeded from the Modded
            // category's values.
            With(() => p.OnSpawned(false), (Mod, "Loss", 12f), (Mod, "XpGain", new Scale(1.5f)));
            const string section = "4 - Skills - Modded - Tailors Art (5555)";
            Assert.Equal(12f, Cfg[section, "Loss"].BoxedValue);
            Assert.Equal(new Scale(1.5f), Cfg[section, "XpGain"].BoxedValue);
            Assert.Contains($"[{section}]", File.ReadAllText(Cfg.ConfigFilePath));
            Assert.Contains(Logged(mark), l => l.Contains($"Added config section for modded skill '{section}' (Loss 12%)."));
        }

        [Theory]
        [InlineData("4 - Skills - Modded - Tailoring (77)", 77, true)]
        [InlineData("4 - Skills - Modded - Odd (Name) (-5)", -5, true)]
        [InlineData("4 - Skills - Modded - NoId", 78, false)]
        [InlineData("4 - Skills - Crafting - Tailoring (79)", 79, false)]
        public void ModdedSectionsAreReadBackByTheirPattern(string section, int id, bool bound)
        {
            WithFileConfig($"[{section}]\nLoss = 9\n", (cfg, file) =>
            {
                Assert.Equal((float?)(bound ? 9f : 5f), (float?)AccessTools.Method(Config, "GetLossPercent").Invoke(null, new object[] { (ST)id }));
                // The rewritten file keeps only sections that were read back.
                Assert.Equal(bound, file.Contains($"[{section}]"));
            });
        }

        // Job 7
        [Fact]
        public void ClearDeathEndsTheSoftDeathPeriodWithCheatsOn()
        {
            var profile = new PlayerProfile("Again", 607);
            var p = GameFixture.NewWorld(profile);
            Learn(p, ST.Swords, 20f);
            Kill(p);
            p = Respawn(profile);
            // After a death and respawn the game's soft-death effect is active. Without it, the
            // next death costs no skills.
            Assert.True(p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectSoftDeath));
            WithCheats(false, () => Run("skillloss_cleardeath"));
            Assert.Equal("'skillloss_cleardeath' is a cheat: type devcommands first.", Chat.Last());
            // The refused command left the character in the soft-death period.
            Assert.False(p.HardDeath());
            WithCheats(true, () => Run("skillloss_cleardeath"));
            Assert.Equal("No skill drain cleared (buff removed). The next death applies the skill loss.", Chat.Last());
            Assert.False(p.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectSoftDeath));
            Kill(p);
            // Two deaths at 5% each: 20 × 0.95 × 0.95.
            Assert.Equal(20f * 0.95f * 0.95f, Skill(ST.Swords).m_level, 3);
            try
            {
                // With the character destroyed and a frame run, the command reports that none is
                // loaded. finally builds a new world for later tests.
                UnityEngine.Object.Destroy(p.gameObject);
                Engine.Frame();
                WithCheats(true, () => Run("skillloss_cleardeath"));
                Assert.Equal("No character loaded.", Chat.Last());
            }
            finally { GameFixture.NewWorld(); }
        }

        // Job 8
        [Fact]
        public void SkillsCommandListsEachSkill()
        {
            var p = GameFixture.NewWorld(new PlayerProfile("Lister", 778L));
            p.RaiseSkill(ST.Swords);
            int mark = GameFixture.Log.Count;
            With(() => Run("skillloss_skills"), (T, "Loss", Scope.Off), (T, "XpGain", Scope.Skill), (Sw, "XpGain", new Scale(1.5f)),
                (T, "MaxLevelsLostCap", Scope.Skill), (Sw, "MaxLevelsLost", 2f));
            // Loss is Off, so the line shows the world default. The chat line also appears in the
            // log, indented by two spaces.
            const string line = "Swords: 1.00 (peak 1.00) | XP x1.5 (XpGain 1.50 x catch-up 1) | loss world default, cap 2";
            Assert.Equal(line, Chat.Last());
            Assert.Contains(Logged(mark), l => l.EndsWith("  " + line));
        }

        // Scale's converter and the clamp of typed text
        [Theory]
        [InlineData(" 0,5 ", "0.50", "0.50")]
        [InlineData("1.236", "1.24", "1.24")]
        [InlineData("12,5", "12.50", "10.00")]
        [InlineData("-1", "-1.00", "0.00")]
        [InlineData("abc", null, "1.00")]
        public void ScaleTextIsParsedRoundedAndClamped(string text, string toml, string typed)
        {
            if (toml != null) Assert.Equal(toml, TomlTypeConverter.ConvertToString(TomlTypeConverter.ConvertToValue(text, typeof(Scale)), typeof(Scale)));
            else Assert.ThrowsAny<FormatException>(() => TomlTypeConverter.ConvertToValue(text, typeof(Scale)));
            // The XpGain entry carries exactly one tag. Its private StrToObj is the parser for
            // typed text.
            var tag = Cfg[Sw, "XpGain"].Description.Tags.Single();
            var strToObj = (Func<string, object>)AccessTools.Field(tag.GetType(), "StrToObj").GetValue(tag);
            Assert.Equal(typed, strToObj(text).ToString());
        }
    }
}
