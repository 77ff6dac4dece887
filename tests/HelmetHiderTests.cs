/*
 * Tests the helmet hider as loaded by the chainloader, feeding key presses through the emulated
 * Input and advancing time with Engine.Frame and Engine.Run. A double tap of the emote key (T)
 * toggles a hidden flag, stored as a bool under a hashed key in the character's ZDO. The tests
 * read that flag, the active state of the helmet object VisEquipment made, the hair hash, and the
 * HUD and effect lists. The three config entries the tests change are captured in the constructor
 * and put back in Dispose, which also releases keys and starts a fresh default world.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Wire's Helmet Hider (004_WiresHoodToggle) as loaded; each test ends in a fresh default world.</summary>
    [Collection("Game")]
    public class HelmetHiderTests : IDisposable
    {
        /// <summary>
        /// Plugin id, used both to find the loaded instance and to recognise the add-on's Harmony
        /// patches by owner.
        /// </summary>
        private const string Guid = "wire.valheim.hoodtoggle";
        /// <summary>
        /// Hash of the ZDO key under which the hidden choice is synced; Flag reads it on any
        /// character.
        /// </summary>
        private static readonly int HiddenKey = "wire.hoodtoggle.lowered".GetStableHashCode();
        private static BaseUnityPlugin Plugin => Chainloader.PluginInfos[Guid].Instance;
        /// <summary>
        /// Per-character record of hidden helmets in the config folder, one player id per line.
        /// </summary>
        private static string StateFile => Path.Combine(Paths.ConfigPath, "wire.valheim.helmethider.hidden.txt");

        /// <summary>
        /// Binding an already bound section and key returns the plugin's own entry, so changing
        /// Value here changes how the loaded plugin behaves.
        /// </summary>
        private readonly ConfigEntry<KeyboardShortcut> m_key = Plugin.Config.Bind("Input", "Custom Toggle Key", new KeyboardShortcut(KeyCode.None));
        private readonly ConfigEntry<bool> m_animate = Plugin.Config.Bind("Animation", "Play equip animation", true);
        private readonly ConfigEntry<bool> m_reset = Plugin.Config.Bind("Visibility", "Reset hidden state on headgear change", true);
        private readonly KeyboardShortcut m_keyWas;
        private readonly bool m_animateWas, m_resetWas;

        public HelmetHiderTests()
        {
            // xUnit makes a new instance for each test, so this snapshot and the cleared effect
            // list belong to the test about to run.
            m_keyWas = m_key.Value; m_animateWas = m_animate.Value; m_resetWas = m_reset.Value;
            EffectList.s_created.Clear();
        }

        public void Dispose()
        {
            // Releases every key a test may be holding, since a failed assertion can leave one
            // pressed, before the settings are put back.
            foreach (var k in new[] { KeyCode.T, KeyCode.R, KeyCode.H, KeyCode.LeftShift }) Input.Release(k);
            m_key.Value = m_keyWas; m_animate.Value = m_animateWas; m_reset.Value = m_resetWas;
            GameFixture.NewWorld();
        }

        /// <summary>
        /// Ids only grow, so each spawned character has an id that no earlier spawn in this run
        /// used.
        /// </summary>
        private static long s_nextId = 7000;
        /// <summary>A new character (its own id, so no saved choice) wearing the leather helmet, in a fresh world.</summary>
        private static Player Spawn() => GameFixture.NewWorld(Profile(s_nextId++));
        /// <summary>
        /// The preview helmet makes the character start out wearing the leather helmet.
        /// </summary>
        private static PlayerProfile Profile(long id) => new PlayerProfile("Hider" + id, id) { m_previewHelmet = "HelmetLeather" };
        private static ItemDrop.ItemData NewHelmet() => ObjectDB.instance.GetItemPrefab("HelmetLeather").GetComponent<ItemDrop>().m_itemData.Clone();
        /// <summary>
        /// The game object VisEquipment instantiated for the helmet, read from its private field;
        /// its activeSelf shows whether the helmet is hidden.
        /// </summary>
        private static GameObject HelmetObject(Component c) => Traverse.Create(c.GetComponent<VisEquipment>()).Field("m_helmetItemInstance").GetValue<GameObject>();
        private static bool Flag(Component c) => c.GetComponent<ZNetView>().GetZDO().GetBool(HiddenKey);
        /// <summary>
        /// True while the game has swapped in the hair variant for a worn helmet; the hider must
        /// undo this while hiding.
        /// </summary>
        private static bool HairTrimmed(Component c) { var v = c.GetComponent<VisEquipment>(); return v.m_currentHairItemHash != v.m_hairItemHash; }
        private static List<string> Messages => MessageHud.instance.m_messages;
        private static IEnumerable<string> Effects => EffectList.s_created.Select(g => Utils.GetPrefabName(g.name));

        /// <summary>
        /// Holds the key for one 0.05 s frame, then releases it and lets `after` seconds pass. From
        /// one press to the next is 0.05 + after: 0.1 s by default, which forms a pair, and 0.55 s
        /// with after 0.5, which does not.
        /// </summary>
        private static void Tap(KeyCode key = KeyCode.T, float after = 0.05f)
        {
            Input.Press(key); Engine.Frame(0.05f);
            Input.Release(key); Engine.Frame(after);
        }

        /// <summary>Two quick taps of the emote button, then time for the animation to end.</summary>
        private static void DoubleTap() { Tap(); Tap(); Engine.Run(0.4f, 0.1f); }

        /// <summary>
        /// One tap leaves the flag alone. The second starts the toggle, which is committed within
        /// 0.4 s, hiding the helmet without opening the radial. A second double tap shows it again.
        /// </summary>
        [Fact]
        public void DoubleTappingTheEmoteButtonTogglesTheWornHelmet()
        {
            var p = Spawn();
            Tap();
            Assert.False(Flag(p));
            Tap();
            Engine.Run(0.4f, 0.1f);
            Assert.True(Flag(p));
            Assert.False(HelmetObject(p).activeSelf);
            Assert.False(p.m_radialOpen);
            DoubleTap();
            Assert.False(Flag(p));
            Assert.True(HelmetObject(p).activeSelf);
        }

        /// <summary>
        /// A profile with no preview helmet: a double tap must change nothing and show no message.
        /// </summary>
        [Fact]
        public void WithoutAHelmetADoubleTapDoesNothing()
        {
            var p = GameFixture.NewWorld(new PlayerProfile("Bare", s_nextId++));
            DoubleTap();
            Assert.False(Flag(p));
            Assert.DoesNotContain("Headpiece hidden", Messages);
        }

        /// <summary>
        /// The first tap waits 0.5 s, too long for a pair, so the second tap opens a new pair and
        /// the flag stays off.
        /// </summary>
        [Fact]
        public void TapsFurtherApartThanTheWindowStartANewPair()
        {
            var p = Spawn();
            Tap(after: 0.5f);
            Tap(after: 0.05f);
            Engine.Run(0.4f, 0.1f);
            Assert.False(Flag(p));
            // The late tap was the first of a new pair: one more tap within the window toggles.
            Tap(); Tap(after: 0.05f);
            Engine.Run(0.4f, 0.1f);
            Assert.True(Flag(p));
        }

        /// <summary>
        /// The second press of the pair is held for 0.6 s: it toggles and is used up, so no radial
        /// opens. After release, a fresh hold of the same length opens the radial and leaves the
        /// flag alone.
        /// </summary>
        [Fact]
        public void TheTogglingPressIsUsedUpAndDoesNotOpenTheRadialWhenHeld()
        {
            var p = Spawn();
            Tap();
            Input.Press(KeyCode.T);
            Engine.Run(0.6f, 0.1f);
            Assert.True(Flag(p));
            Assert.False(p.m_radialOpen);
            Input.Release(KeyCode.T); Engine.Frame(0.5f);
            Input.Press(KeyCode.T);
            Engine.Run(0.6f, 0.1f);
            Assert.True(p.m_radialOpen);
            Assert.True(Flag(p));
        }

        /// <summary>
        /// Each blocker is switched on for one double tap and off in finally, and the flag must
        /// stay off; the blocker's name goes into the assertion message to show which one failed.
        /// With nothing blocking, the toggle works, and then a lethal 1000 damage stops any further
        /// toggle.
        /// </summary>
        [Fact]
        public void NoToggleWhileThePlayerCannotTakeInput()
        {
            var p = Spawn();
            var blockers = new Dictionary<string, Action<bool>>
            {
                ["cutscene"] = b => p.m_inCutscene = b, ["teleporting"] = b => p.m_teleporting = b,
                ["inventory"] = b => InventoryGui.s_visible = b, ["menu"] = b => Menu.s_visible = b,
                ["free fly"] = b => GameCamera.s_freeFly = b, ["map"] = b => Minimap.s_open = b,
                ["build menu"] = b => Hud.s_pieceSelectionVisible = b, ["radial"] = b => Hud.s_inRadial = b,
                ["store"] = b => StoreGui.s_visible = b, ["console"] = b => Console.s_visible = b,
                ["text input"] = b => TextInput.s_visible = b, ["barber"] = b => PlayerCustomizaton.s_barberVisible = b,
                ["chat"] = b => Chat.instance.m_hasFocus = b,
            };
            foreach (var (name, set) in blockers)
            {
                set(true);
                try { DoubleTap(); } finally { set(false); }
                Assert.False(Flag(p), name);
            }
            DoubleTap();
            Assert.True(Flag(p));
            p.Damage(new HitData { m_damage = new DamageTypes { m_damage = 1000f } });
            DoubleTap();
            Assert.True(Flag(p));
        }

        /// <summary>
        /// A tap does not open the radial. Holding T does, after more than 0.2 s but by 0.4 s. The
        /// R key opens it on a tap. Once a custom toggle key is set, a single tap of T opens the
        /// radial straight away.
        /// </summary>
        [Fact]
        public void TheRadialOpensOnlyOnAHoldOrTheRadialButtonUnlessACustomKeyIsSet()
        {
            var p = Spawn();
            Tap(after: 0.5f);
            Assert.False(p.m_radialOpen);
            Input.Press(KeyCode.T); Engine.Run(0.2f, 0.1f);
            Assert.False(p.m_radialOpen);
            Engine.Run(0.2f, 0.1f);
            Assert.True(p.m_radialOpen);
            Input.Release(KeyCode.T); Engine.Frame(0.5f);

            p.m_radialOpen = false;
            Tap(KeyCode.R);
            Assert.True(p.m_radialOpen);

            p.m_radialOpen = false;
            m_key.Value = new KeyboardShortcut(KeyCode.H);
            Tap();
            Assert.True(p.m_radialOpen);
        }

        /// <summary>
        /// With Shift+H set, a double tap of T does nothing, and neither does H alone. With
        /// LeftShift held, one tap of H toggles. Shift stays down until Dispose releases it.
        /// </summary>
        [Fact]
        public void ACustomKeyWithItsModifierTogglesOnItsPress()
        {
            var p = Spawn();
            m_key.Value = new KeyboardShortcut(KeyCode.H, KeyCode.LeftShift);
            DoubleTap();
            Tap(KeyCode.H);
            Engine.Run(0.4f, 0.1f);
            Assert.False(Flag(p));
            Input.Press(KeyCode.LeftShift);
            Tap(KeyCode.H);
            Engine.Run(0.4f, 0.1f);
            Assert.True(Flag(p));
        }

        /// <summary>
        /// Right after the second tap, the equipping animation runs while the flag is still off and
        /// the helmet still shown. The change is committed within 0.2 s, which ends the animation.
        /// </summary>
        [Fact]
        public void TheEquipAnimationPlaysThenCommitsAfterItsDuration()
        {
            var p = Spawn();
            var anim = p.GetComponent<ZSyncAnimation>();
            Tap(); Tap();
            Assert.True(anim.GetBool("equipping"));
            Assert.False(Flag(p));
            Assert.True(HelmetObject(p).activeSelf);
            Engine.Run(0.2f, 0.1f);
            Assert.False(anim.GetBool("equipping"));
            Assert.True(Flag(p));
            Assert.False(HelmetObject(p).activeSelf);
        }

        /// <summary>
        /// With the equip animation running, each cause must commit the toggle within the next 0.01
        /// s frame instead of waiting the animation out. "Setting off" means turning the animation
        /// option off mid-play.
        /// </summary>
        [Theory]
        [InlineData("attack")]
        [InlineData("death")]
        [InlineData("stagger")]
        [InlineData("airborne")]
        [InlineData("queued action")]
        [InlineData("setting off")]
        public void AnInterruptionCommitsThePendingToggleAtOnce(string cause)
        {
            var p = Spawn();
            var anim = p.GetComponent<ZSyncAnimation>();
            Tap(); Tap();
            Assert.True(anim.GetBool("equipping"));
            switch (cause)
            {
                // m_inAttack is private, so it is set through Traverse.
                case "attack": Traverse.Create(p).Field("m_inAttack").SetValue(true); break;
                case "death": p.Damage(new HitData { m_damage = new DamageTypes { m_damage = 1000f } }); break;
                case "stagger": p.m_staggering = true; break;
                case "airborne": p.m_onGround = false; break;
                case "queued action": p.m_actionQueue.Add("equip"); break;
                case "setting off": m_animate.Value = false; break;
            }
            Engine.Frame(0.01f);
            Assert.True(Flag(p));
            Assert.False(HelmetObject(p).activeSelf);
            // Queued actions drive the animator, so the flag is left to them.
            Assert.Equal(cause == "queued action", anim.GetBool("equipping"));
        }

        /// <summary>
        /// Off the ground, the toggle commits at once with no animation. When attached, with
        /// m_onGround still false, the next toggle animates like a grounded one, so the flag is
        /// still on while it plays.
        /// </summary>
        [Fact]
        public void WithoutFootingTheToggleCommitsAtOnceButAttachedCountsAsGrounded()
        {
            var p = Spawn();
            var anim = p.GetComponent<ZSyncAnimation>();
            p.m_onGround = false;
            Tap(); Tap();
            Assert.True(Flag(p));
            Assert.False(anim.GetBool("equipping"));
            p.m_attached = true;
            Engine.Run(0.4f, 0.1f);
            Tap(); Tap();
            Assert.True(anim.GetBool("equipping"));
            Assert.True(Flag(p));
        }

        /// <summary>
        /// Spawning with the helmet already trims the hair. Hiding must set the flag, deactivate
        /// the helmet, restore the hair, play the unequip effect and post "Headpiece hidden". The
        /// helmet must then stay hidden through a further second of updates. Showing reverses each
        /// of these, playing only the equip effect.
        /// </summary>
        [Fact]
        public void TheCommittedToggleSetsTheFlagHidesTheHelmetFreesTheHairPlaysEffectsAndSays()
        {
            var p = Spawn();
            Assert.True(HairTrimmed(p));
            DoubleTap();
            Assert.True(Flag(p));
            Assert.False(HelmetObject(p).activeSelf);
            Assert.False(HairTrimmed(p));
            Assert.Contains("sfx_unequip", Effects);
            Assert.Equal("Headpiece hidden", Messages.Last());
            Engine.Run(1f, 0.1f);
            Assert.False(HelmetObject(p).activeSelf);

            EffectList.s_created.Clear();
            DoubleTap();
            Assert.False(Flag(p));
            Assert.True(HelmetObject(p).activeSelf);
            Assert.True(HairTrimmed(p));
            Assert.Contains("sfx_equip", Effects);
            Assert.DoesNotContain("sfx_unequip", Effects);
            Assert.Equal("Headpiece visible", Messages.Last());
        }

        /// <summary>
        /// A second Player owned by id 99, with the flag set in its ZDO, must hide its helmet and
        /// free its hair; clearing the flag shows the helmet again, so remote characters follow
        /// their ZDO. An armour stand with the same flag keeps its helmet shown.
        /// </summary>
        [Fact]
        public void OtherPlayersFollowTheFlagInTheirZdoButArmourStandsNever()
        {
            Spawn();
            var other = ZNetScene.Spawn("Player", new Vector3(3f, 0f, 0f), Quaternion.identity).GetComponent<Player>();
            var zdo = other.GetComponent<ZNetView>().GetZDO();
            zdo.SetOwner(99L);
            zdo.Set(HiddenKey, true);
            other.EquipItem(NewHelmet(), false);
            Engine.Frame(0.1f);
            // Guards against the spawned character being taken as the local player, which would
            // make the check meaningless.
            Assert.NotSame(Player.m_localPlayer, other);
            Assert.False(HelmetObject(other).activeSelf);
            Assert.False(HairTrimmed(other));
            zdo.Set(HiddenKey, false);
            Engine.Frame(0.1f);
            Assert.True(HelmetObject(other).activeSelf);
            Assert.True(HairTrimmed(other));

            var stand = ZNetScene.Spawn("ArmorStand", new Vector3(-3f, 0f, 0f), Quaternion.identity);
            stand.GetComponent<ZNetView>().GetZDO().Set(HiddenKey, true);
            stand.GetComponent<VisEquipment>().SetHelmetItem("HelmetLeather".GetStableHashCode());
            Engine.Frame(0.1f);
            Assert.True(HelmetObject(stand.transform).activeSelf);
        }

        /// <summary>
        /// Equipping another helmet while hidden clears the flag and shows it. With the reset
        /// setting off, re-equipping keeps the flag, and the fresh object VisEquipment builds is
        /// hidden too.
        /// </summary>
        [Fact]
        public void ANewHelmetShowsAgainUnlessTheResetIsOff()
        {
            var p = Spawn();
            DoubleTap();
            var second = NewHelmet();
            p.EquipItem(second);
            Engine.Frame(0.1f);
            Assert.False(Flag(p));
            Assert.True(HelmetObject(p).activeSelf);

            m_reset.Value = false;
            DoubleTap();
            var old = HelmetObject(p);
            p.UnequipItem(second);
            Engine.Frame(0.1f);
            p.EquipItem(NewHelmet());
            Engine.Frame(0.1f);
            // The game's visual update made a new helmet object; it stays hidden.
            Assert.True(Flag(p));
            Assert.NotSame(old, HelmetObject(p));
            Assert.False(HelmetObject(p).activeSelf);
        }

        /// <summary>
        /// After hiding, nothing is written until the game saves with m_canSave on; a refused save
        /// or a direct profile save does not write. A new world, read before any frame, must
        /// already have the helmet hidden and the hair free. The start-screen preview of that id
        /// hides the helmet, while a fresh id shows it.
        /// </summary>
        [Fact]
        public void TheChoiceIsWrittenOnlyAfterAGoodSaveAndRestoredAtSpawnAndInThePreview()
        {
            var p = Spawn();
            DoubleTap();
            long id = p.GetPlayerID();
            var profile = Game.instance.GetPlayerProfile();
            // Reads the file again on every call, so each check sees what the latest save wrote.
            bool Written() => File.ReadAllLines(StateFile).Contains(id.ToString());
            Assert.False(Written());
            profile.m_canSave = false;
            Game.instance.SavePlayerProfile(false);
            Assert.False(Written());
            Assert.True(Profile(id).Save());
            Assert.False(Written());
            profile.m_canSave = true;
            Game.instance.SavePlayerProfile(false);
            Assert.True(Written());

            // No frame yet after the spawn: the spawn patch alone restores the choice.
            GameWorld.End();
            p = GameWorld.Start(GameFixture.Root, false, Profile(id));
            Assert.True(Flag(p));
            Assert.False(HelmetObject(p).activeSelf);
            Assert.False(HairTrimmed(p));

            FejdStartup.instance.ShowCharacter(Profile(id));
            var preview = FejdStartup.instance.GetPreviewPlayer();
            Assert.False(HelmetObject(preview).activeSelf);
            Assert.False(HairTrimmed(preview));
            FejdStartup.instance.ShowCharacter(Profile(s_nextId++));
            Engine.Frame(0.1f);
            Assert.True(HelmetObject(FejdStartup.instance.GetPreviewPlayer()).activeSelf);
        }

        /// <summary>
        /// Writes a state file with a comment, a blank line, a padded id, junk, a zero, a
        /// commented-out id and a plain id, then clears the private loaded flag to force a reread.
        /// In the previews, 9101 and 9103 hide the helmet, while 9102, 9104 and 0 do not. The
        /// finally restores the file and clears the flag again, so the next reader loads the real
        /// contents.
        /// </summary>
        [Fact]
        public void TheStateFileIsParsedSkippingCommentsBlanksAndJunk()
        {
            var loaded = Plugin.GetType().Assembly.GetType("WiresHoodToggle.SavedHelmetStates").GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static);
            string before = File.ReadAllText(StateFile);
            try
            {
                File.WriteAllText(StateFile, "# hidden helmets\n\n  9101  \nabc\n0\n#9102\n9103\n");
                loaded.SetValue(null, false);
                foreach (var (id, hidden) in new[] { (9101L, true), (9102L, false), (9103L, true), (9104L, false), (0L, false) })
                {
                    FejdStartup.instance.ShowCharacter(Profile(id));
                    Assert.Equal(hidden, !HelmetObject(FejdStartup.instance.GetPreviewPlayer()).activeSelf);
                }
            }
            finally
            {
                File.WriteAllText(StateFile, before);
                loaded.SetValue(null, false);
            }
        }

        /// <summary>
        /// A second MaterialMan is added while the world's one is saved. Before its start it has no
        /// property block. The first RegisterRenderers call creates one and logs the early
        /// registration, and a second call reuses the same block. The finally destroys both objects
        /// and puts the saved instance back.
        /// </summary>
        [Fact]
        public void RenderersRegisteredBeforeTheMaterialManStartsGetAPropertyBlock()
        {
            var world = MaterialMan.instance;
            var go = new GameObject("early_MaterialMan");
            var body = new GameObject("body");
            body.AddComponent<MeshRenderer>();
            try
            {
                var man = go.AddComponent<MaterialMan>();
                var block = Traverse.Create(man).Field("m_propertyBlock");
                Assert.Null(block.GetValue());
                man.RegisterRenderers(body);
                var made = block.GetValue();
                Assert.NotNull(made);
                Assert.Contains(GameFixture.Log, l => l.Contains("property block initialized before early renderer registration"));
                man.RegisterRenderers(body);
                Assert.Same(made, block.GetValue());
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(go);
                UnityEngine.Object.DestroyImmediate(body);
                MaterialMan.instance = world;
            }
        }

        /// <summary>
        /// Running OnDestroy by reflection must show the hidden helmet at once and leave no Harmony
        /// patch owned by the plugin. Awake is run in finally, so later tests still get a patched
        /// game.
        /// </summary>
        [Fact]
        public void UnloadingShowsEveryHiddenHelmetAndRemovesThePatches()
        {
            var p = Spawn();
            DoubleTap();
            Assert.False(HelmetObject(p).activeSelf);
            var plugin = Plugin;
            // Scans every patched method for a patch whose owner is this plugin's id.
            bool Patched() => Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains(Guid));
            AccessTools.Method(plugin.GetType(), "OnDestroy").Invoke(plugin, null);
            try
            {
                Assert.True(HelmetObject(p).activeSelf);
                Assert.False(Patched());
            }
            finally
            {
                AccessTools.Method(plugin.GetType(), "Awake").Invoke(plugin, null);
            }
            Assert.True(Patched());
        }
    }
}
