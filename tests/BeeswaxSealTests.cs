/*
 * Drives the wax add-on through the real game loop. Pieces are spawned into a fresh world, wax or
 * a flint knife is put in the local player's hand, and the piece is set as the hover object before
 * StartAttack is called: a plain attack waxes, and an attack while blocking scrapes. Results are
 * read back from the piece's synced ZDO integer, the player's wax count, the first material's
 * colour and gloss, the HUD message list and the key-hint objects. The add-on's configuration and
 * private static state are reached through the chainloader by reflection. Every test starts with
 * GameFixture.NewWorld, so pieces and the player do not carry over between tests.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>002_Beeswax, part 2: sealing wood with wax, scraping it off, the waxed look and the hints.</summary>
    [Collection("Game")]
    public class BeeswaxSealTests
    {
        /// <summary>
        /// Colour the spawned test pieces have when unwaxed; tests compare against it to show the
        /// waxed look is absent or has been taken off.
        /// </summary>
        private static readonly Color Grey = new Color(0.5f, 0.5f, 0.5f);

        /// <summary>
        /// A non-null rename changes only the clone's name, so a woodwall can be tested under
        /// another prefab's name. The frame after spawning lets the piece's start-up code, the
        /// add-on's included, run before the test reads it.
        /// </summary>
        private static GameObject Spawn(string prefab, float x = 0f, string rename = null)
        {
            var go = ZNetScene.Spawn(prefab, new Vector3(x, 0f, 5f), Quaternion.identity);
            if (rename != null) go.name = rename + "(Clone)";
            Engine.Frame();
            return go;
        }

        /// <summary>
        /// Adds the stack at slot (0,0) and equips it; callers keep the returned item to compare by
        /// reference with what ends up in the right hand.
        /// </summary>
        private static ItemDrop.ItemData Hold(Player p, string name, int n = 1)
        {
            var item = p.GetInventory().AddItem(name, n, 1, 0, 0, "", new Vector2i(0, 0), false, false, false);
            p.EquipItem(item);
            return item;
        }

        private static ZDO Zdo(GameObject go) => go.GetComponent<ZNetView>().GetZDO();
        /// <summary>
        /// Only a stored 1 counts as sealed; any other value, including a key that was never
        /// written, reads as bare.
        /// </summary>
        private static bool Sealed(GameObject go) => Zdo(go).GetInt("beeswax_sealed") == 1;
        /// <summary>
        /// Writes the seal straight into the ZDO, skipping the wax cost, sound and message, to set
        /// up pieces that are already waxed.
        /// </summary>
        private static void SetSealed(GameObject go) => Zdo(go).Set("beeswax_sealed", 1);
        /// <summary>
        /// Counts by the shared name token, so stacks that carry their own shared data, as old-save
        /// wax does, are counted too.
        /// </summary>
        private static int Wax(Player p) => p.GetInventory().CountItems("$item_beeswax");
        /// <summary>
        /// First material of the renderer on the named child; the default "new" is the part the
        /// wall tests look at, while the raft tests also read "mast" and "sail".
        /// </summary>
        private static Material Mat(GameObject go, string child = "new") => go.transform.Find(child).GetComponent<Renderer>().materials[0];
        /// <summary>
        /// Newest HUD message, or null when the list is empty.
        /// </summary>
        private static string LastMessage => MessageHud.instance.m_messages.LastOrDefault();
        /// <summary>
        /// The Beeswax prefab's shared data; tests use Assert.Same on it to show an item was
        /// pointed at this very object rather than given its own.
        /// </summary>
        private static ItemDrop.ItemData.SharedData TemplateShared => ObjectDB.instance.GetItemPrefab("Beeswax").GetComponent<ItemDrop>().m_itemData.m_shared;

        /// <summary>Attacks the piece with the knife while blocking (the scrape).</summary>
        private static bool Scrape(Player p, GameObject piece)
        {
            // The piece has to be the hover object before the attack so the add-on can see what is
            // being scraped.
            p.SetHoverObject(piece);
            p.m_blocking = true;
            // Blocking is raised only for this one call and lowered in finally, so a later
            // StartAttack in the same test is a plain attack even if the scrape throws. The return
            // value is StartAttack's, true when a swing actually began.
            try { return p.StartAttack(null, false); } finally { p.m_blocking = false; }
        }

        /// <summary>
        /// Finds a private static field of a type in the add-on's own assembly, reached through the
        /// loaded plugin instance, so the tests need no compile-time reference to that type.
        /// </summary>
        private static System.Reflection.FieldInfo Field(string type, string name) =>
            Chainloader.PluginInfos["BrareLia.Beeswax"].Instance.GetType().Assembly.GetType("Beeswax." + type)
                .GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

        /// <summary>
        /// Looks up an entry the add-on already bound, by section and key, in its own config file.
        /// </summary>
        private static ConfigEntryBase Cfg(string section, string key) =>
            ((BaseUnityPlugin)Chainloader.PluginInfos["BrareLia.Beeswax"].Instance).Config[section, key];

        /// <summary>Runs the body with config values set, putting the old values back afterwards.</summary>
        private static void WithConfig(Action body, params (string section, string key, object value)[] values)
        {
            // All old values are captured before any is changed, so each one is the value from
            // before the body. Restoring sits in finally, so a failed assertion inside the body
            // cannot leak a setting into later tests that share the world.
            var old = values.Select(v => Cfg(v.section, v.key).BoxedValue).ToArray();
            try { foreach (var v in values) Cfg(v.section, v.key).BoxedValue = v.value; body(); }
            finally { for (int i = values.Length - 1; i >= 0; i--) Cfg(values[i].section, values[i].key).BoxedValue = old[i]; }
        }

        /// <summary>
        /// The secondary attack comes first and must neither seal nor spend. The wall is then
        /// handed to a remote owner (99). A plain press must take ownership before writing the
        /// seal, spend one of the two, tint the material, play the hoe sound, show "Waxed" and
        /// trigger the interact animation. It also returns false, so no swing starts, and leaves
        /// the stack in hand. Waxing a second wall empties the stack, which must leave the right
        /// hand empty.
        /// </summary>
        [Fact]
        public void WaxOnWoodSealsItSpendsOneAndAnEmptiedStackIsPutAway()
        {
            var p = GameFixture.NewWorld();
            var wall = Spawn("woodwall");
            var other = Spawn("woodwall", 4f);
            var wax = Hold(p, "Beeswax", 2);
            p.SetHoverObject(wall);

            Assert.False(p.StartAttack(null, true));
            Assert.False(Sealed(wall));
            Assert.Equal(2, Wax(p));

            // Effects made before this press are skipped, so the sound check sees only what the
            // press created.
            int sounds = EffectList.s_created.Count;
            Zdo(wall).SetOwner(99L);
            Assert.False(p.StartAttack(null, false));
            Assert.True(Sealed(wall));
            Assert.True(Zdo(wall).IsOwner());
            Assert.Equal(1, Wax(p));
            Assert.Equal(new Color(0.57f, 0.525f, 0.36f), Mat(wall).color);
            Assert.Contains(EffectList.s_created.Skip(sounds), fx => fx.name.StartsWith("sfx_build_hoe"));
            Assert.Equal("Waxed", LastMessage);
            Assert.Contains("interact", p.m_zanim.m_triggers);
            Assert.Same(wax, p.GetRightItem());

            // A frame must pass because only one press per frame is acted on, as the one-frame
            // test shows.
            Engine.Frame();
            p.SetHoverObject(other);
            p.StartAttack(null, false);
            Assert.True(Sealed(other));
            Assert.Equal(0, Wax(p));
            Assert.Null(p.GetRightItem());
        }

        /// <summary>
        /// A rename changes only the clone name, and a material overrides WearNTear's type. A stone
        /// wall given HardWood counts as wood. The wood-iron beam passes under its own name and two
        /// iron-wood names but not as iron_grate. Stations, the beehive and a woodwall named as a
        /// birdhouse or bed are refused. StartAttack returns false either way, and wax drops from 3
        /// to 2 only when the piece is coated.
        /// </summary>
        [Theory]
        [InlineData("woodwall", null, null, true)]
        [InlineData("stone_wall_1x1", null, "HardWood", true)]
        [InlineData("woodiron_beam", null, null, true)]
        [InlineData("woodiron_beam", "wood_iron_pole", null, true)]
        [InlineData("woodiron_beam", "ironwood_floor", null, true)]
        [InlineData("woodiron_beam", "iron_grate", null, false)]
        [InlineData("stone_wall_1x1", null, null, false)]
        [InlineData("piece_workbench", null, null, false)]
        [InlineData("piece_workbench_ext1", null, null, false)]
        [InlineData("piece_beehive", null, null, false)]
        [InlineData("woodwall", "piece_birdhouse", null, false)]
        [InlineData("woodwall", "feather_bed", null, false)]
        public void OnlyWoodAndWoodIronPiecesTakeWax(string prefab, string rename, string material, bool coated)
        {
            var p = GameFixture.NewWorld();
            var piece = Spawn(prefab, 0f, rename);
            if (material != null) piece.GetComponent<WearNTear>().m_materialType = Enum.Parse<WearNTear.MaterialType>(material);
            Hold(p, "Beeswax", 3);
            p.SetHoverObject(piece);

            Assert.False(p.StartAttack(null, false));
            Assert.Equal(coated, Sealed(piece));
            Assert.Equal(coated ? 2 : 3, Wax(p));
        }

        /// <summary>
        /// The ward, owned by another id (999), stands at x=2, between the bare wall at 0 and the
        /// waxed one at 4. Waxing and scraping must both leave the seal as it was, cost nothing and
        /// show the private-area message. Messages are cleared before the scrape, so that message
        /// is proved to come from the scrape itself.
        /// </summary>
        [Fact]
        public void AWardStopsWaxingAndScrapingAtNoCost()
        {
            var p = GameFixture.NewWorld();
            var wall = Spawn("woodwall");
            var waxed = Spawn("woodwall", 4f);
            SetSealed(waxed);
            var ward = new GameObject("guard_stone", typeof(PrivateArea));
            ward.GetComponent<PrivateArea>().m_ownerID = 999L;
            ward.transform.position = new Vector3(2f, 0f, 5f);
            Hold(p, "Beeswax", 2);
            p.SetHoverObject(wall);

            Assert.False(p.StartAttack(null, false));
            Assert.False(Sealed(wall));
            Assert.Equal(2, Wax(p));
            Assert.Equal("This area is private", LastMessage);

            p.UnequipItem(p.GetRightItem());
            Hold(p, "KnifeFlint");
            Engine.Frame();
            MessageHud.instance.m_messages.Clear();
            Scrape(p, waxed);
            Assert.True(Sealed(waxed));
            Assert.Equal(2, Wax(p));
            Assert.Equal("This area is private", LastMessage);
        }

        /// <summary>
        /// Two presses land in the same frame on two walls: only the first seals, and only one wax
        /// is spent. After a frame the hover object is still b, so the next press seals it and the
        /// count goes from 2 to 1.
        /// </summary>
        [Fact]
        public void OnePressInOneFrameNeverSpendsTwo()
        {
            var p = GameFixture.NewWorld();
            var a = Spawn("woodwall");
            var b = Spawn("woodwall", 4f);
            Hold(p, "Beeswax", 3);
            p.SetHoverObject(a);
            p.StartAttack(null, false);
            p.SetHoverObject(b);
            p.StartAttack(null, false);
            Assert.True(Sealed(a));
            Assert.False(Sealed(b));
            Assert.Equal(2, Wax(p));

            Engine.Frame();
            p.StartAttack(null, false);
            Assert.True(Sealed(b));
            Assert.Equal(1, Wax(p));
        }

        /// <summary>
        /// Rain is a static flag, cleared in finally so a failure cannot leave it on for later
        /// tests. After three seconds of rain, the bare wall 10 units away has lost health while
        /// the waxed one is still at 100.
        /// </summary>
        [Fact]
        public void ASealedPieceStaysDryInTheRain()
        {
            GameFixture.NewWorld();
            var waxed = Spawn("woodwall");
            var bare = Spawn("woodwall", 10f);
            SetSealed(waxed);
            WearNTear.s_raining = true;
            try { Engine.Run(3f, 0.5f); }
            finally { WearNTear.s_raining = false; }
            Assert.Equal(100f, waxed.GetComponent<WearNTear>().GetHealth());
            Assert.True(bare.GetComponent<WearNTear>().GetHealth() < 100f);
        }

        /// <summary>
        /// One wax is spent on the wall, the knife is equipped, and ownership goes to a remote id
        /// so the scrape must claim it back. The scrape must start a real swing, clear the seal,
        /// give back one wax sharing the prefab's data, restore the grey look and leave the wall
        /// unhurt. Right after it, a hit with no attacker does nothing, while the boar's 5 damage
        /// lands (100 to 95). 0.8 s later the player's own knife attack lands too, taking 95 to 85.
        /// </summary>
        [Fact]
        public void ScrapingGivesWaxBackAndShieldsOnlyFromTheLocalPlayerForAMoment()
        {
            var p = GameFixture.NewWorld();
            var wall = Spawn("woodwall");
            var wear = wall.GetComponent<WearNTear>();
            var wax = Hold(p, "Beeswax", 1);
            p.SetHoverObject(wall);
            p.StartAttack(null, false);
            Hold(p, "KnifeFlint");
            Zdo(wall).SetOwner(99L);
            Engine.Frame();

            // Unlike waxing, which returns false, the scrape returns true: the knife swing itself
            // happens.
            Assert.True(Scrape(p, wall));
            Assert.False(Sealed(wall));
            Assert.True(Zdo(wall).IsOwner());
            Assert.Equal(1, Wax(p));
            Assert.Same(TemplateShared, p.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_beeswax").m_shared);
            Assert.Equal("Scraped Beeswax", LastMessage);
            Assert.Equal(Grey, Mat(wall).color);
            Assert.Equal(100f, wear.GetHealth());

            var noAttacker = new HitData();
            noAttacker.m_damage.m_blunt = 5f;
            wear.Damage(noAttacker);
            Assert.Equal(100f, wear.GetHealth());
            var boar = ZNetScene.Spawn("Boar", new Vector3(0f, 0f, 3f), Quaternion.identity).GetComponent<Character>();
            var byBoar = new HitData();
            byBoar.m_damage.m_blunt = 5f;
            byBoar.SetAttacker(boar);
            wear.Damage(byBoar);
            Assert.Equal(95f, wear.GetHealth());

            Engine.Run(0.8f);
            p.StartAttack(null, false);
            Assert.Equal(85f, wear.GetHealth());
        }

        /// <summary>
        /// Slots (i % 8, i / 8) for i from 1 to 31 (for example, i = 9 gives (1, 1)) take full wood
        /// stacks, leaving only (0, 0), where the knife sits. The returned wax therefore has
        /// nowhere to go. Exactly one wax drop must exist, one unit straight above the player,
        /// holding a single piece.
        /// </summary>
        [Fact]
        public void AScrapedPieceOfWaxIsDroppedAboveAPlayerWithAFullInventory()
        {
            var p = GameFixture.NewWorld();
            var wall = Spawn("woodwall");
            SetSealed(wall);
            Hold(p, "KnifeFlint");
            for (int i = 1; i < 32; i++) p.GetInventory().AddItem("Wood", 50, 1, 0, 0, "", new Vector2i(i % 8, i / 8), false, false, false);
            Engine.Frame();

            Scrape(p, wall);
            Assert.False(Sealed(wall));
            Assert.Equal(0, Wax(p));
            var drop = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single(d => d.m_itemData.m_shared.m_name == "$item_beeswax");
            Assert.Equal(p.transform.position + Vector3.up, drop.transform.position);
            Assert.Equal(1, drop.m_itemData.m_stack);
        }

        /// <summary>
        /// The raft is sealed before any frame runs, so its start-up applies the look. Its body and
        /// mast take a light tint with gloss 0.38, while the sail is left white at 0.2. The wall,
        /// sealed after its start, still looks grey and changes only within 1.1 s, so sealed state
        /// is rechecked over time. Turning the setting off puts every piece back at once, with no
        /// frame in between, and turning it on again restores the waxed looks the same way.
        /// </summary>
        [Fact]
        public void TheWaxedLookFollowsStartUpdatesAndTheSetting()
        {
            GameFixture.NewWorld();
            var raft = ZNetScene.Spawn("Raft", new Vector3(0f, 0f, 5f), Quaternion.identity);
            SetSealed(raft);
            var wall = Spawn("woodwall", 6f);
            var karve = new Color(0.93f, 0.857f, 0.588f);
            var warm = new Color(0.57f, 0.525f, 0.36f);
            Assert.Equal(karve, Mat(raft).color);
            Assert.Equal(0.38f, Mat(raft).GetFloat("_Glossiness"), 5);
            Assert.Equal(karve, Mat(raft, "mast").color);
            Assert.Equal(Color.white, Mat(raft, "sail").color);
            Assert.Equal(0.2f, Mat(raft, "sail").GetFloat("_Glossiness"));

            Assert.Equal(Grey, Mat(wall).color);
            SetSealed(wall);
            Engine.Run(1.1f);
            Assert.Equal(warm, Mat(wall).color);

            WithConfig(() =>
            {
                Assert.Equal(Grey, Mat(wall).color);
                Assert.Equal(0.2f, Mat(wall).GetFloat("_Glossiness"));
                Assert.Equal(new Color(0.5f, 0.5f, 0.5f), Mat(raft).color);
                Assert.Equal(new Color(0.5f, 0.35f, 0.2f), Mat(raft, "mast").color);
            }, ("Waxed Visuals", "ShowWaxedVisuals", false));
            Assert.Equal(warm, Mat(wall).color);
            Assert.Equal(karve, Mat(raft, "mast").color);
        }

        /// <summary>
        /// Colour, gloss and emission are set by hand before waxing. The waxed channels equal the
        /// old ones times the factors that take grey 0.5 to the warm 0.57, 0.525, 0.36, namely
        /// 1.14, 1.05 and 0.72; red, 0.95 × 1.14, is held at 1. Alpha 0.5 is kept, and gloss 0.9
        /// ends at 1. The emission is then changed while waxed, and the scrape must put back the
        /// values from before waxing, keyword state included, not the values it finds.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ScrapingPutsBackColourGlossAndEmissionExactly(bool emission)
        {
            var p = GameFixture.NewWorld();
            var wall = Spawn("woodwall");
            var m = Mat(wall);
            var colour = new Color(0.95f, 0.31f, 0.77f, 0.5f);
            var glow = new Color(0.1f, 0.2f, 0.3f);
            m.color = colour;
            m.SetFloat("_Glossiness", 0.9f);
            m.SetColor("_EmissionColor", glow);
            if (emission) m.EnableKeyword("_EMISSION");
            Hold(p, "Beeswax", 1);
            p.SetHoverObject(wall);
            p.StartAttack(null, false);
            Assert.Equal(1f, m.color.r);
            Assert.Equal(0.3255f, m.color.g, 4);
            Assert.Equal(0.5544f, m.color.b, 4);
            Assert.Equal(0.5f, m.color.a);
            Assert.Equal(1f, m.GetFloat("_Glossiness"));

            // While waxed, something else lights the piece up (as a highlight does).
            m.SetColor("_EmissionColor", Color.red);
            if (emission) m.DisableKeyword("_EMISSION"); else m.EnableKeyword("_EMISSION");
            Hold(p, "KnifeFlint");
            Engine.Frame();
            Scrape(p, wall);

            Assert.Equal(colour, m.color);
            Assert.Equal(0.9f, m.GetFloat("_Glossiness"));
            Assert.Equal(glow, m.GetColor("_EmissionColor"));
            Assert.Equal(emission, m.IsKeywordEnabled("_EMISSION"));
        }

        /// <summary>
        /// Both locally owned stations lose a stored seal within one frame. The station owned by id
        /// 99 keeps its stored seal, since only the owner clears it, yet shows no waxed look.
        /// Sealing the local bench again is undone within 1.1 s.
        /// </summary>
        [Fact]
        public void CraftingStationsAndExtensionsLoseAStoredSealOnTheirOwner()
        {
            GameFixture.NewWorld();
            var bench = ZNetScene.Spawn("piece_workbench", new Vector3(0f, 0f, 5f), Quaternion.identity);
            var ext = ZNetScene.Spawn("piece_workbench_ext1", new Vector3(3f, 0f, 5f), Quaternion.identity);
            var foreign = ZNetScene.Spawn("piece_workbench", new Vector3(6f, 0f, 5f), Quaternion.identity);
            foreach (var go in new[] { bench, ext, foreign }) SetSealed(go);
            Zdo(foreign).SetOwner(99L);
            Engine.Frame();
            Assert.False(Sealed(bench));
            Assert.False(Sealed(ext));
            Assert.True(Sealed(foreign));
            Assert.Equal(Grey, Mat(foreign).color);

            SetSealed(bench);
            Engine.Run(1.1f);
            Assert.False(Sealed(bench));
            Assert.Equal(Grey, Mat(bench).color);
        }

        /// <summary>
        /// With defaults, a waxed piece gets no extra hover line and a white crosshair. With
        /// ShowHoverTextWithVisuals on, the test waits 0.3 s before the "Already waxed" line and
        /// yellow crosshair appear, and a bare piece shows no apply prompt. With the visuals off
        /// and both labels on, a bare piece offers "Apply beeswax" on the attack key while wax is
        /// held, and a waxed one says "Waxed" with nothing held. One frame after the settings go
        /// back, the extra line is gone.
        /// </summary>
        [Fact]
        public void TheHoverLineTellsTheWaxStateWhereHoverTextIsAllowed()
        {
            var p = GameFixture.NewWorld();
            var waxed = Spawn("woodwall");
            var bare = Spawn("woodwall", 4f);
            SetSealed(waxed);
            var wax = Hold(p, "Beeswax", 2);
            var hud = Hud.instance;
            // Prefix the add-on puts before its state lines; the apply line shows the key name
            // instead.
            string star = "[<color=orange>★</color>] ";
            p.SetHoverObject(waxed);
            Engine.Frame();
            Assert.Equal("Wood wall", hud.m_hoverName.text);
            Assert.Equal(Color.white, hud.m_crosshair.color);

            WithConfig(() =>
            {
                Engine.Run(0.3f);
                Assert.Equal("Wood wall\n" + star + "Already waxed", hud.m_hoverName.text);
                Assert.Equal(Color.yellow, hud.m_crosshair.color);
                p.SetHoverObject(bare);
                Engine.Frame();
                Assert.Equal("Wood wall", hud.m_hoverName.text);
            }, ("Waxed Visuals", "ShowHoverTextWithVisuals", true));

            WithConfig(() =>
            {
                Engine.Frame();
                Assert.Equal("Wood wall\n[<color=yellow><b>Mouse0</b></color>] Apply beeswax", hud.m_hoverName.text);
                p.UnequipItem(wax);
                p.SetHoverObject(waxed);
                Engine.Frame();
                Assert.Equal("Wood wall\n" + star + "Waxed", hud.m_hoverName.text);
            }, ("Waxed Visuals", "ShowWaxedVisuals", false), ("Hover Text", "ShowWaxedLabel", true), ("Hover Text", "ShowApplyLabel", true));
            Engine.Frame();
            Assert.Equal("Wood wall", hud.m_hoverName.text);
        }

        /// <summary>
        /// An object left under the old hint name must be gone after a frame. The keyboard and
        /// gamepad tips are each built as block key, plus sign, attack key and label, with keys
        /// shown as Mouse1 and Mouse0, or LB on the gamepad. A tip is active only while the knife
        /// is held over a sealed piece, and the gamepad flag picks which of the two shows. A new
        /// world replaces both tips with fresh ones.
        /// </summary>
        [Fact]
        public void TheScrapeHintIsBuiltFromBlockAndAttackAndShownOnlyWhenItApplies()
        {
            var p = GameFixture.NewWorld();
            var hints = KeyHints.instance;
            var kb = hints.m_primaryAttackKB.transform.parent;
            var gp = hints.m_primaryAttackGP.transform.parent;
            var legacy = new GameObject("BeeswaxScrapeHint");
            legacy.transform.SetParent(kb, false);
            var wall = Spawn("woodwall");

            // Unity's == treats a destroyed object as null, which Assert.Null would not detect.
            Assert.True(legacy == null);
            var tipKb = kb.Find("BeeswaxScrapeHintKB").gameObject;
            var tipGp = gp.Find("BeeswaxScrapeHintGP").gameObject;
            Assert.Equal(new[] { "BlockKey", "Plus", "key_bkg", "Text" }, Enumerable.Range(0, 4).Select(i => tipKb.transform.GetChild(i).name));
            Assert.Equal("Mouse1", tipKb.transform.Find("BlockKey/Key").GetComponent<UnityEngine.UI.Text>().text);
            Assert.Equal("Mouse0", tipKb.transform.Find("key_bkg/Key").GetComponent<UnityEngine.UI.Text>().text);
            Assert.Equal("+", tipKb.transform.Find("Plus").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal("Scrape Beeswax", tipKb.transform.Find("Text").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal("LB", tipGp.transform.Find("BlockKey/Key").GetComponent<UnityEngine.UI.Text>().text);

            Hold(p, "KnifeFlint");
            p.SetHoverObject(wall);
            Engine.Frame();
            Assert.False(tipKb.activeSelf || tipGp.activeSelf);
            SetSealed(wall);
            Engine.Frame();
            Assert.True(tipKb.activeSelf && !tipGp.activeSelf);
            ZInput.m_gamepadActive = true;
            // The gamepad flag is cleared in finally, so a failure leaves later tests on keyboard
            // input.
            try { Engine.Frame(); } finally { ZInput.m_gamepadActive = false; }
            Assert.True(!tipKb.activeSelf && tipGp.activeSelf);
            p.UnequipItem(p.GetRightItem());
            Engine.Frame();
            Assert.False(tipKb.activeSelf || tipGp.activeSelf);

            GameFixture.NewWorld();
            Assert.True(tipKb == null);
            Assert.NotNull(KeyHints.instance.m_primaryAttackKB.transform.parent.Find("BeeswaxScrapeHintKB"));
            Assert.NotNull(KeyHints.instance.m_primaryAttackGP.transform.parent.Find("BeeswaxScrapeHintGP"));
        }

        /// <summary>
        /// A stack of 3 with its own shared data of type Material and no drop prefab, placed at
        /// column x of row 0, as wax from an older save would be.
        /// </summary>
        private static ItemDrop.ItemData OldSaveWax(Player p, int x)
        {
            var item = new ItemDrop.ItemData { m_stack = 3, m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_beeswax", m_itemType = ItemDrop.ItemData.ItemType.Material } };
            p.GetInventory().AddItem(item, new Vector2i(x, 0));
            return item;
        }

        /// <summary>
        /// Whether through spawning, using, the first hotbar slot (where the item sits at 0,0) or
        /// equipping, the item must end up on the prefab's shared data with the Beeswax drop
        /// prefab. The three hand paths also equip it; spawning does not.
        /// </summary>
        [Theory]
        [InlineData("spawn")]
        [InlineData("use")]
        [InlineData("hotbar")]
        [InlineData("equip")]
        public void WaxFromAnOldSaveIsConfiguredBeforeItIsUsed(string way)
        {
            var p = GameFixture.NewWorld();
            var item = OldSaveWax(p, 0);
            if (way == "spawn") p.OnSpawned(false);
            else if (way == "use") p.UseItem(p.GetInventory(), item, true);
            else if (way == "hotbar") p.UseHotbarItem(1);
            else p.EquipItem(item);

            Assert.Same(TemplateShared, item.m_shared);
            Assert.Equal("Beeswax", item.m_dropPrefab.name);
            Assert.Equal(way != "spawn", p.GetRightItem() == item);
        }

        /// <summary>
        /// The held stack is given fresh Tool shared data, and a loose stack sits beside it.
        /// Clearing the session flag by reflection and running one frame must set the flag, point
        /// both stacks at the prefab's shared data and keep the held stack equipped. Removing the
        /// held stack from the inventory then leaves the hand empty after the next frame.
        /// </summary>
        [Fact]
        public void TheFirstUpdateOfASessionRepairsWaxAndEmptyHeldWaxIsPutAway()
        {
            var p = GameFixture.NewWorld();
            var held = Hold(p, "Beeswax", 2);
            held.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_beeswax", m_itemType = ItemDrop.ItemData.ItemType.Tool };
            var loose = OldSaveWax(p, 1);
            // A new game session: the add-on's once-per-session flag starts cleared.
            var flag = Field("Waterproofing", "_recoveredLocalPlayerState");
            flag.SetValue(null, false);
            Engine.Frame();
            Assert.True((bool)flag.GetValue(null));
            Assert.Same(TemplateShared, held.m_shared);
            Assert.Same(TemplateShared, loose.m_shared);
            Assert.Same(held, p.GetRightItem());
            Assert.True(held.m_equipped);

            p.GetInventory().RemoveItem(held);
            Engine.Frame();
            Assert.Null(p.GetRightItem());
        }
    }
}
