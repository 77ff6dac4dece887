using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("Game")]
    public class BeeswaxItemTests
    {
        private const string Guid = "BrareLia.Beeswax";
        private const float Cycle = 10f * 1.3f; // the hive's seconds per honey x ProductionSlowdown

        private static ConfigEntry<T> Cfg<T>(string section, string key) =>
            (ConfigEntry<T>)Chainloader.PluginInfos[Guid].Instance.Config[section, key];

        private static GameObject Spawn(string prefab, Vector3 pos) => ZNetScene.Spawn(prefab, pos, Quaternion.identity);
        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
        private static readonly int H = ZDOVars.s_health;
        private static GameObject Template => ObjectDB.instance.GetItemPrefab("Beeswax");

        /// <summary>Networked beeswax drops (not the template or a held copy).</summary>
        private static List<ItemDrop> WaxDrops() => ItemDrop.GetInstances()
            .Where(d => Utils.GetPrefabName(d.name) == "Beeswax" && d.GetComponent<ZNetView>().IsValid()).ToList();

        private static void Equip(Player p) =>
            p.EquipItem(p.GetInventory().AddItem("Beeswax", 5, 1, 0, 0L, "", new Vector2i(0, 0), false, true, false));

        private static Beehive NewHive(Player player, string name = null)
        {
            var hive = Spawn("piece_beehive", player.transform.position + new Vector3(3f, 0f, 0f));
            if (name != null) hive.name = name;
            return hive.GetComponent<Beehive>();
        }

        // Job 1: the item made from honey, kept under an inactive persistent parent, registered once.
        [Fact]
        public void TheBeeswaxItemIsMadeFromHoneyAndRegistered()
        {
            GameFixture.NewWorld();
            var wax = Template;
            Assert.Equal("Beeswax_ModPrefabs", wax.transform.parent.name);
            Assert.False(wax.transform.parent.gameObject.activeInHierarchy);
            var shared = wax.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("$item_beeswax", shared.m_name);
            Assert.Equal(ItemDrop.ItemData.ItemType.Tool, shared.m_itemType);
            Assert.Equal(ItemDrop.ItemData.AnimationState.OneHanded, shared.m_animationState);
            Assert.Equal(Cfg<int>("Item", "MaxStack").Value, shared.m_maxStackSize);

            // Honey itself is untouched.
            var honey = ObjectDB.instance.GetItemPrefab("Honey");
            var honeyShared = honey.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("$item_honey", honeyShared.m_name);
            Assert.Equal(8f, honeyShared.m_food);

            // The icon is the embedded PNG.
            Assert.NotNull(Chainloader.PluginInfos[Guid].Instance.GetType().Assembly.GetManifestResourceStream("Beeswax.icon.png"));
            Assert.DoesNotContain(GameFixture.Log, l => l.Contains("beeswax icon"));
            Assert.NotSame(honeyShared.m_icons[0], shared.m_icons[0]);
            Assert.Equal(64, shared.m_icons[0].texture.width);

            // Renderers tinted on their own material copies.
            var model = wax.transform.Find("model").GetComponent<MeshRenderer>();
            var honeyColor = honey.transform.Find("model").GetComponent<MeshRenderer>().sharedMaterial.color;
            Assert.Equal(honeyColor.r * 0.55f, model.sharedMaterial.color.r, 4);
            Assert.Equal(honeyColor.b * 0.22f, model.sharedMaterial.color.b, 4);

            // One hand attach holding beeswax_visual, a small copy of the largest drop mesh.
            Assert.Equal(1, Enumerable.Range(0, wax.transform.childCount).Count(i => wax.transform.GetChild(i).name == "attach"));
            var visual = wax.transform.Find("attach/beeswax_visual");
            Assert.Same(model.GetComponent<MeshFilter>().sharedMesh, visual.GetComponent<MeshFilter>().sharedMesh);
            Assert.Equal(0.14f, visual.localScale.x, 4);

            // Registered, with a network view like honey's.
            Assert.Single(ObjectDB.instance.m_items, i => i.name == "Beeswax");
            Assert.Same(wax, ZNetScene.instance.GetPrefab("Beeswax"));
            Assert.Single(ZNetScene.instance.m_prefabs, p => p == wax);
            Assert.Equal(honey.GetComponent<ZNetView>().m_persistent, wax.GetComponent<ZNetView>().m_persistent);

            // The template outlives the world and is registered again in the next one.
            GameFixture.NewWorld();
            Assert.Same(wax, Template);
            Assert.Same(wax, ZNetScene.instance.GetPrefab("Beeswax"));
        }

        // Job 1: a database copied from another (as when a world loads) gets beeswax once.
        [Fact]
        public void CopyingAnotherDatabaseRegistersBeeswaxOnce()
        {
            GameFixture.NewWorld();
            var wax = Template;
            var holder = new GameObject("otherDB");
            holder.SetActive(false);
            try
            {
                var other = holder.AddComponent<ObjectDB>();
                other.m_items.AddRange(ObjectDB.instance.m_items.Where(i => i.name != "Beeswax"));
                ObjectDB.instance.CopyOtherDB(other);
                Assert.Same(wax, ObjectDB.instance.GetItemPrefab("Beeswax"));
                ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
                Assert.Single(ObjectDB.instance.m_items, i => i.name == "Beeswax");
            }
            finally { UnityEngine.Object.DestroyImmediate(holder); }
        }

        // Job 1: world copies and items from a save share the template's data.
        [Fact]
        public void WorldCopiesAndSavedItemsShareTheTemplateData()
        {
            var player = GameFixture.NewWorld();
            var shared = Template.GetComponent<ItemDrop>().m_itemData.m_shared;
            var copy = Spawn("Beeswax", new Vector3(2f, 0f, 2f)).GetComponent<ItemDrop>();
            Assert.True(copy.gameObject.activeInHierarchy);
            Assert.Same(shared, copy.m_itemData.m_shared);
            Assert.Same(Template, copy.m_itemData.m_dropPrefab);

            // A loaded item: its own (stale, two-handed) shared data and no drop prefab. Its tooltip
            // still says one-handed, and equipping repairs it.
            var saved = new ItemDrop.ItemData { m_stack = 3 };
            saved.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_beeswax", m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon };
            player.GetInventory().AddItem(saved);
            Assert.Contains("\n$item_onehanded", saved.GetTooltip());
            Assert.DoesNotContain("twohanded", saved.GetTooltip());
            Assert.True(player.EquipItem(saved));
            Assert.Same(shared, saved.m_shared);
            Assert.Same(Template, saved.m_dropPrefab);
        }

        // Job 2: held beeswax shows only its attach visual in the hand, and never on the back.
        [Fact]
        public void HeldBeeswaxShowsOnlyTheAttachVisualAndNothingOnTheBack()
        {
            var player = GameFixture.NewWorld();
            Equip(player);
            Engine.Frame(0.1f);
            var vis = player.GetComponent<VisEquipment>();
            var held = vis.m_rightHand.Find("Beeswax");
            Assert.NotNull(held);
            var renderers = held.GetComponentsInChildren<MeshRenderer>(true);
            Assert.Contains(renderers, r => r.name == "beeswax_visual");
            Assert.All(renderers, r => Assert.Equal(r.name == "beeswax_visual", r.enabled));

            // Holstered: the game shows the item on the back; beeswax is cleared, a hoe is not.
            vis.SetRightBackItem("Beeswax".GetStableHashCode());
            Engine.Frame(0.1f);
            Assert.Equal(0, vis.m_backTool.childCount);
            vis.SetRightBackItem("Hoe".GetStableHashCode());
            Engine.Frame(0.1f);
            Assert.Equal(1, vis.m_backTool.childCount);
        }

        // Job 3: owned hives add up game time; each cycle gives PerCycle wax, leftover time is kept.
        [Fact]
        public void AnOwnedHiveMakesWaxFromElapsedGameTime()
        {
            var hive = NewHive(GameFixture.NewWorld());
            var zdo = Zdo(hive);
            Engine.Frame(1f); // first update: stamps the time only
            Assert.NotEqual(0L, zdo.GetLong("beeswax_lastTime"));
            Assert.Equal(0, zdo.GetInt("beeswax_count"));
            Assert.Equal(0f, zdo.GetFloat("beeswax_product"));

            ZNet.instance.AddTime(3 * Cycle + 4f - 1f); // plus the 1 s frame: 3 cycles and 4 s
            Engine.Frame(1f);
            Assert.Equal(3 * 2, zdo.GetInt("beeswax_count"));
            Assert.Equal(4f, zdo.GetFloat("beeswax_product"), 2);

            ZNet.instance.AddTime(Cycle - 4f - 1f + 0.5f); // the leftover completes one more cycle
            Engine.Frame(1f);
            Assert.Equal(4 * 2, zdo.GetInt("beeswax_count"));
            Assert.Equal(0.5f, zdo.GetFloat("beeswax_product"), 2);
        }

        // Job 3 branches: the cap, and a clock that runs backwards.
        [Fact]
        public void WaxStopsAtTheCapAndABackwardClockAddsNothing()
        {
            var hive = NewHive(GameFixture.NewWorld());
            var zdo = Zdo(hive);
            Engine.Frame(1f);
            ZNet.instance.AddTime(100 * Cycle - 1f);
            Engine.Frame(1f);
            Assert.Equal(Cfg<int>("Beehive", "MaxStored").Value, zdo.GetInt("beeswax_count"));
            float left = zdo.GetFloat("beeswax_product");
            Assert.InRange(left, 0f, Cycle);

            ZNet.instance.AddTime(-5000);
            Engine.Frame(1f);
            Assert.Equal(left, zdo.GetFloat("beeswax_product"));
            ZNet.instance.AddTime(2f); // counted from the new (earlier) stamp
            Engine.Frame(1f);
            Assert.Equal((left + 3f) % Cycle, zdo.GetFloat("beeswax_product"), 2);
            Assert.Equal(10, zdo.GetInt("beeswax_count"));
        }

        // Job 3 branches: bird and feather hives, wrong biome, no free space, another owner.
        [Theory]
        [InlineData("piece_birdhouse(Clone)", true, true, true)]
        [InlineData("FeatherCollector(Clone)", true, true, true)]
        [InlineData(null, false, true, true)]
        [InlineData(null, true, false, true)]
        [InlineData(null, true, true, false)]
        public void SomeHivesMakeNoWax(string name, bool biomeOk, bool freeSpace, bool owner)
        {
            var hive = NewHive(GameFixture.NewWorld(), name);
            hive.m_biomeOk = biomeOk;
            hive.m_hasFreeSpace = freeSpace;
            var zdo = Zdo(hive);
            if (!owner) zdo.SetOwner(ZDOMan.GetSessionID() + 99);
            Engine.Frame(1f);
            ZNet.instance.AddTime(10 * Cycle);
            Engine.Frame(1f);
            Assert.Equal(0, zdo.GetInt("beeswax_count"));
            Assert.Equal(0f, zdo.GetFloat("beeswax_product"));
        }

        // Job 4: the hover text shows the wax; with no honey the empty marker and check prompt go.
        [Theory]
        [InlineData(0, "Beehive ( Beeswax x 4 )\n[<color=yellow><b>E</b></color>] Extract honey")]
        [InlineData(2, "Beehive ( Honey x 2 )\n<color=#00000000>Beehive </color>( Beeswax x 4 )\n[<color=yellow><b>E</b></color>] Extract honey")]
        public void TheHoverTextShowsTheStoredWax(int honey, string expected)
        {
            var hive = NewHive(GameFixture.NewWorld());
            Zdo(hive).Set(ZDOVars.s_level, honey);
            Zdo(hive).Set("beeswax_count", 4);
            Assert.Equal(expected, hive.GetHoverText());
        }

        // Job 5: wax and no honey: the extract is forced, the stat goes up, the effect plays, and
        // the wax comes out in stacks of at most MaxStack at the spawn point.
        [Theory]
        [InlineData(5, new[] { 5 })]
        [InlineData(70, new[] { 30, 30, 10 })]
        public void TakingWaxFromAHiveWithoutHoney(int stored, int[] stacks)
        {
            var player = GameFixture.NewWorld();
            var hive = NewHive(player);
            Zdo(hive).Set("beeswax_count", stored);
            var stats = Game.instance.GetPlayerProfile().m_playerStats;
            stats.TryGetValue(PlayerStatType.BeesHarvested, out float before);
            int effects = EffectList.s_created.Count;

            Assert.True(hive.Interact(player, false, false));

            var spawn = hive.m_spawnPoint.position;
            var drops = WaxDrops().OrderBy(d => d.transform.position.y).ToList();
            Assert.Equal(stacks, drops.Select(d => d.m_itemData.m_stack));
            for (int i = 0; i < drops.Count; i++)
            {
                var p = drops[i].transform.position;
                Assert.Equal(spawn.y + 0.25f * i, p.y, 3);
                Assert.True(Utils.DistanceXZ(p, spawn) <= 0.5f);
            }
            Assert.Equal(0, Zdo(hive).GetInt("beeswax_count"));
            Assert.Equal(before + 1f, stats[PlayerStatType.BeesHarvested]);
            Assert.Contains(EffectList.s_created.Skip(effects), g => g.name == "vfx_beehive_extract(Clone)" && g.transform.position == spawn);
        }

        // Job 5: with honey the game's extract runs and the wax comes out with it.
        [Fact]
        public void TakingHoneyBringsTheWaxAlong()
        {
            var player = GameFixture.NewWorld();
            var hive = NewHive(player);
            var zdo = Zdo(hive);
            zdo.Set(ZDOVars.s_level, 3);
            zdo.Set("beeswax_count", 4);
            int effects = EffectList.s_created.Count;
            Assert.True(hive.Interact(player, false, false));
            Assert.Single(EffectList.s_created.Skip(effects), e => e.name.StartsWith("vfx_beehive_extract"));
            Assert.Equal(3, ItemDrop.GetInstances().Count(d => d.name == "Honey(Clone)"));
            Assert.Equal(new[] { 4 }, WaxDrops().Select(d => d.m_itemData.m_stack));
            Assert.Equal(0, zdo.GetInt(ZDOVars.s_level));
            Assert.Equal(0, zdo.GetInt("beeswax_count"));
        }

        // Job 5: a warded hive without access is left to the game.
        [Fact]
        public void AWardedHiveKeepsItsWax()
        {
            var player = GameFixture.NewWorld();
            var hive = NewHive(player);
            Zdo(hive).Set("beeswax_count", 4);
            var ward = new GameObject("guard_stone");
            ward.transform.position = hive.transform.position;
            ward.AddComponent<PrivateArea>().m_ownerID = player.GetPlayerID() + 1;
            try
            {
                Assert.False(hive.Interact(player, false, false));
                Assert.Empty(WaxDrops());
                Assert.Equal(4, Zdo(hive).GetInt("beeswax_count"));
            }
            finally { UnityEngine.Object.DestroyImmediate(ward); }
        }

        // Job 6: a destroyed wild nest drops DropCount beeswax, raised above the ground if below it.
        [Theory]
        [InlineData(0f, 2f, 2.1f + 0.8f)]
        [InlineData(5f, 2f, 5f + 0.8f)]
        public void ABrokenWildNestDropsBeeswax(float nestY, float groundY, float dropY)
        {
            var player = GameFixture.NewWorld();
            var count = Cfg<int>("Wild Nest", "DropCount");
            var ground = ZoneSystem.instance.m_groundHeight;
            count.Value = 3;
            ZoneSystem.instance.m_groundHeight = groundY;
            try
            {
                var nest = Spawn("Beehive", new Vector3(4f, nestY, 0f));
                var hit = new HitData { m_damage = new DamageTypes { m_chop = 50f } };
                hit.SetAttacker(player);
                nest.GetComponent<Destructible>().Damage(hit);
                var drop = Assert.Single(WaxDrops());
                Assert.Equal(3, drop.m_itemData.m_stack);
                Assert.Equal(new Vector3(4f, dropY, 0f), drop.transform.position);
            }
            finally { count.Value = (int)count.DefaultValue; ZoneSystem.instance.m_groundHeight = ground; }
        }

        // Job 7: the words for the language the game sets up; English for one with no table.
        [Theory]
        [InlineData("German", "Bienenwachs", "Bienenwachs abkratzen")]
        [InlineData("Klingon", "Beeswax", "Scrape Beeswax")]
        public void TheWordsFollowTheGamesLanguage(string language, string item, string scrape)
        {
            try
            {
                Localization.instance.SetupLanguage(language);
                Assert.Equal(item + " / " + scrape + " / Honey", Localization.instance.Localize("$item_beeswax / $beeswax_scrape / $item_honey"));
            }
            finally { Localization.instance.SetupLanguage("English"); }
        }

        // Job 8: the one-time world repair, once per world UID.
        [Fact]
        public void TheWorldRepairFixesStuckNestsAndRemovesRogueBeeswaxOnce()
        {
            const long uid = 4040404L;
            GameFixture.NewWorld();
            Engine.Run(6f); // lets the repair passes of earlier worlds finish
            int level = Game.m_worldLevel;
            try
            {
                Game.m_worldLevel = 2;
                GameWorld.End();
                GameWorld.Start(GameFixture.Root, false, null, uid);
                ZDO Nest(float x, float h) { var z = Zdo(Spawn("Beehive", new Vector3(x, 0f, 0f)).transform); z.Set(H, h); return z; }
                var nests = new[] { 0f, -3f, float.NaN, float.PositiveInfinity, 7f }.Select((h, i) => Nest(10f + i, h)).ToList();
                var untouched = Zdo(Spawn("Beehive", new Vector3(20f, 0f, 0f)).transform);
                var unloaded = ZDOMan.instance.CreateNewZDO(new Vector3(500f, 0f, 0f), "Beehive".GetStableHashCode());
                unloaded.Set(H, 0f);
                var rogueDrop = Spawn("Beeswax", new Vector3(3f, 0f, 3f));
                var rogueZdo = ZDOMan.instance.CreateNewZDO(new Vector3(0.5f, 0f, 0f), "Beeswax".GetStableHashCode());
                var farZdo = ZDOMan.instance.CreateNewZDO(new Vector3(3f, 0f, 0f), "Beeswax".GetStableHashCode());

                Engine.Run(4.5f);
                Assert.Equal(0f, nests[0].GetFloat(H)); // not before 5 s
                Engine.Run(1f);
                Assert.All(nests.Take(4).Append(unloaded), z => Assert.Equal(40f, z.GetFloat(H)));
                Assert.Equal(7f, nests[4].GetFloat(H));
                Assert.Equal(-1f, untouched.GetFloat(H, -1f));
                Assert.True(rogueDrop == null);
                Assert.Null(ZDOMan.instance.GetZDO(rogueZdo.m_uid));
                Assert.NotNull(ZDOMan.instance.GetZDO(farZdo.m_uid));
                Assert.Contains(GameFixture.Log, l => l.EndsWith("One-time world repair applied: fixed 5 wild bee nest(s), removed 2 rogue beeswax object(s)."));

                // The same world again: the flag kept in PlayerPrefs skips the pass.
                int lines = GameFixture.Log.Count(l => l.Contains("One-time world repair"));
                GameWorld.End();
                GameWorld.Start(GameFixture.Root, false, null, uid);
                var again = Nest(10f, 0f);
                Engine.Run(6f);
                Assert.Equal(0f, again.GetFloat(H));
                Assert.Equal(lines, GameFixture.Log.Count(l => l.Contains("One-time world repair")));

                // A dedicated server has no local player and repairs all the same.
                GameWorld.End();
                GameWorld.Start(GameFixture.Root, true, null, uid + 1);
                var served = Nest(10f, 0f);
                Engine.Run(6f);
                Assert.Equal(40f, served.GetFloat(H));
            }
            finally
            {
                Game.m_worldLevel = level;
                GameFixture.NewWorld();
            }
        }

        // Job 9: applying wax plays the hoe's build sound at the piece.
        [Fact]
        public void ApplyingWaxPlaysTheHoeBuildSoundAtThePiece()
        {
            var player = GameFixture.NewWorld();
            Equip(player);
            var wall = Spawn("woodwall", player.transform.position + new Vector3(0f, 0f, 2f));
            player.SetHoverObject(wall);
            Engine.Frame(0.1f);
            int effects = EffectList.s_created.Count;
            player.StartAttack(null, false);
            Assert.Contains(EffectList.s_created.Skip(effects), g => g.name == "sfx_build_hoe(Clone)" && g.transform.position == wall.transform.position);
        }
    }
}
