/*
 * Drives the feeding-trough add-on inside a running game world and checks six jobs: registering
 * the trough piece from a mesh blob, filling its bowl with display copies of stored items, and
 * offering one stored item to a nearby hungry animal. The other three are letting a confined
 * animal eat over a low fence, showing the taming time in hover text, and drawing a taming bar in
 * the enemy HUD. Most tests start with GameFixture.NewWorld, spawn prefabs with ZNetScene.Spawn
 * and advance time with Engine.Frame or Engine.Run before asserting. Non-public add-on types and
 * methods are reached by reflection through ModType, and the ConfinedReach setting is changed only
 * inside WithReach, which restores it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>005_ObdeVex: the trough piece, its bowl, animals fed from it, the taming time and bar.</summary>
    [Collection("Game")]
    public class TroughTests
    {
        /// <summary>
        /// The add-on instance is looked up in the chainloader by its guid. ModType finds its types
        /// by full name in the same assembly.
        /// </summary>
        private static readonly BepInEx.BaseUnityPlugin Mod = Chainloader.PluginInfos["lanrorio.feedingtrough"].Instance;
        private static Type ModType(string name) => Mod.GetType().Assembly.GetType("ObdeVex." + name);
        /// <summary>
        /// Local point above the trough's origin where an offered item is placed. Tests convert it
        /// with TransformPoint, so it follows the trough's position and rotation.
        /// </summary>
        private static readonly Vector3 Bait = new Vector3(0f, 0.269f, 0f);

        /// <summary>
        /// Spawns a trough and runs one 0.1 s frame so its components are set up before anything
        /// reads them. When food is given, n items of that prefab go into slot (0, 0), five by
        /// default.
        /// </summary>
        private static GameObject Trough(Vector3 pos, string food = null, int n = 5)
        {
            var go = ZNetScene.Spawn("piece_lanrorio_trough", pos, Quaternion.identity);
            Engine.Frame(0.1f);
            if (food != null) Inv(go).AddItem(food, n, 1, 0, 0, "", new Vector2i(0, 0), false, false, false);
            return go;
        }

        private static Inventory Inv(GameObject trough) => trough.GetComponent<Container>().GetInventory();
        /// <summary>
        /// Counts by the shared item name, not by the prefab name Raspberry used when adding.
        /// </summary>
        private static int Berries(GameObject trough) => Inv(trough).CountItems("$item_raspberries");
        private static MonsterAI Boar(Vector3 pos) => ZNetScene.Spawn("Boar", pos, Quaternion.identity).GetComponent<MonsterAI>();
        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();

        /// <summary>A wood wall across the x axis at x, its top at the given height.</summary>
        private static void Wall(float x, float top) => ZNetScene.Spawn("woodwall", new Vector3(x, top - 1f, 0f), Quaternion.Euler(0f, 90f, 0f));

        /// <summary>
        /// Matches by prefix because an instance name can carry more than the prefab name.
        /// </summary>
        private static ItemDrop[] Lying(string prefab) => ItemDrop.GetInstances().Where(i => i.name.StartsWith(prefab)).ToArray();
        private static ItemDrop Drop(string item, Vector3 pos) =>
            ItemDrop.DropItem(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData, 1, pos, Quaternion.identity);

        /// <summary>
        /// Sets ConfinedReach only while act runs and restores the earlier value in finally. A
        /// failed assertion inside therefore does not leave the setting changed for later tests in
        /// the shared Game collection.
        /// </summary>
        private static void WithReach(float reach, Action act)
        {
            var entry = (ConfigEntry<float>)Mod.Config["Reach", "ConfinedReach"];
            float keep = entry.Value;
            entry.Value = reach;
            try { act(); } finally { entry.Value = keep; }
        }

        /// <summary>
        /// A missing parent yields an empty array, so an absent TroughFill counts as no copies.
        /// </summary>
        private static Transform[] Children(Transform t) => t == null ? new Transform[0] : Enumerable.Range(0, t.childCount).Select(t.GetChild).ToArray();

        // Job 1
        [Fact]
        public void PrefabsReadyGiveTheTroughPieceInTheHammer()
        {
            GameFixture.NewWorld();
            // Registration must have logged the chest prefab it cloned and the bowl bounds it
            // measured.
            Assert.Contains(GameFixture.Log, l => l.Contains("registered piece_lanrorio_trough (clone of piece_chest_wood, bowl bounds (1.70, 0.21, 0.48))"));
            var prefab = ZNetScene.instance.GetPrefab("piece_lanrorio_trough");
            var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // Exactly one hammer entry is allowed, so a second registration would show up here as
            // a duplicate.
            Assert.Single(table.m_pieces, p => p == prefab);
            // Children named New and floor_2x2_snow must not remain on the clone; the visible
            // shape is checked on TroughVisual below.
            Assert.Null(prefab.transform.Find("New"));
            Assert.Null(prefab.transform.Find("floor_2x2_snow"));
            var visual = prefab.transform.Find("TroughVisual");
            var mesh = visual.GetComponent<MeshFilter>().sharedMesh;
            var mat = visual.GetComponent<MeshRenderer>().sharedMaterial;
            // 24 vertices and 36 indices, that is 12 triangles.
            Assert.Equal(("trough", 24, 36), (mesh.name, mesh.vertexCount, mesh.triangles.Length));
            Assert.Equal(("lanrorio_trough", "Custom/Piece", 8, 64), (mat.name, mat.shader.name, mat.GetTexture("_MainTex").width, mat.GetTexture("_BumpMap").width));
            var box = prefab.GetComponent<BoxCollider>();
            // The collider box is sized from the mesh bounds, so its centre and size must match
            // them exactly.
            Assert.Equal((mesh.bounds.center, mesh.bounds.size), (box.center, box.size));
            var piece = prefab.GetComponent<Piece>();
            Assert.Equal(("$piece_lanrorio_trough", Piece.PieceCategory.Furniture, false), (piece.m_name, piece.m_category, piece.m_primaryTarget));
            // Building needs the workbench, compared by reference to its CraftingStation
            // component.
            Assert.Same(ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>(), piece.m_craftingStation);
            var wood = Assert.Single(piece.m_resources);
            Assert.Equal((ObjectDB.instance.GetItemPrefab("Wood"), 10, true), (wood.m_resItem.gameObject, wood.m_amount, wood.m_recover));
            Assert.NotNull(piece.m_icon);
            Assert.Equal("Feeding Trough", Localization.instance.Localize("$piece_lanrorio_trough"));

            // A placed trough opens as a 4 by 2 container, eight slots, and carries the add-on's
            // Trough component.
            var built = Trough(new Vector3(5f, 0f, 5f));
            Assert.Equal(("$piece_lanrorio_trough", 4, 2), (Inv(built).m_name, Inv(built).GetWidth(), Inv(built).GetHeight()));
            Assert.NotNull(built.GetComponent(ModType("Trough")));
        }

        /// <summary>
        /// Each case breaks trough.mesh before calling Build again. Null deletes the file, CTMX
        /// carries the wrong tag, and the last case has the right tag but ends too early, so
        /// reading throws EndOfStreamException.
        /// </summary>
        [Theory]
        [InlineData(null, "missing ")]
        [InlineData("CTMX", "trough.mesh is not a CTM1 blob")]
        [InlineData("CTM1\x18\0\0\0", "could not build the trough piece: System.IO.EndOfStreamException")]
        public void MissingOrBrokenMeshLeavesNoTroughAndSaysWhy(string content, string said)
        {
            GameFixture.NewWorld();
            var prefab = ZNetScene.instance.GetPrefab("piece_lanrorio_trough");
            string path = Path.Combine(Path.GetDirectoryName(Mod.GetType().Assembly.Location), "assets", "trough.mesh");
            // The original bytes are kept and written back in finally, so later tests find the
            // real file.
            byte[] keep = File.ReadAllBytes(path);
            // Only log lines written after this count are searched, because the shared log also
            // holds lines from earlier worlds.
            int logged = GameFixture.Log.Count;
            try
            {
                if (content == null) File.Delete(path);
                else File.WriteAllBytes(path, content.Select(ch => (byte)ch).ToArray());
                ModType("TroughPiece").GetMethod("Build", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }
            finally { File.WriteAllBytes(path, keep); }
            // For the missing file, the message must also name the full path.
            Assert.Contains(GameFixture.Log.Skip(logged), l => l.Contains(said) && (content != null || l.Contains(path)));
            Assert.DoesNotContain(GameFixture.Log.Skip(logged), l => l.Contains("registered"));
            // A failed Build leaves the earlier prefab in place and the hammer still lists it
            // exactly once.
            Assert.Same(prefab, ZNetScene.instance.GetPrefab("piece_lanrorio_trough"));
            var table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Assert.Single(table.m_pieces, p => p.name == "piece_lanrorio_trough");
        }

        [Fact]
        public void MeshPastSixteenBitIndicesKeepsItsTriangles()
        {
            // Vertex index 65536 does not fit in a 16-bit index, whose largest value is 65535. The
            // loader must therefore keep all three indices intact.
            const int count = 65537;
            string path = Path.Combine(Path.GetDirectoryName(Mod.GetType().Assembly.Location), "assets", "big.mesh");
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // Header: the tag, then vertex count 65537, then 3, which matches the three
                // indices written last.
                w.Write("CTM1".ToCharArray()); w.Write(count); w.Write(3);
                // Eight floats per vertex are written. The first count * 3 floats hold i / 3 with
                // integer division, so floats 0 to 2 are 0, floats 3 to 5 are 1, and so on; the
                // rest are zero.
                for (int i = 0; i < count * 8; i++) w.Write(i < count * 3 ? (float)(i / 3) : 0f);
                foreach (int i in new[] { 0, 1, count - 1 }) w.Write(i);
            }
            try
            {
                // LoadMesh takes a file name, and the file was written into the assets folder
                // beside the add-on.
                var mesh = (Mesh)ModType("MeshBlob").GetMethod("LoadMesh", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { "big.mesh" });
                Assert.Equal(new[] { 0, 1, count - 1 }, mesh.triangles);
            }
            finally { File.Delete(path); }
        }

        // Job 2
        [Fact]
        public void BowlShowsOneStrippedCopyPerFourItemsLaidOutTheSameWay()
        {
            GameFixture.NewWorld();
            var trough = Trough(new Vector3(5f, 0f, 5f));
            var inv = Inv(trough);
            // Copies advances one frame before reading, so the bowl has refreshed after the last
            // inventory change.
            Transform[] Copies() { Engine.Frame(0.1f); return Children(trough.transform.Find("TroughFill")); }

            var berries = inv.AddItem("Raspberry", 1, 1, 0, 0, "", new Vector2i(0, 0), false, false, false);
            Assert.Single(Copies());
            // Ten raspberries give three copies, one per four items rounded up: 10 / 4 = 2.5
            // becomes 3.
            inv.AddItem("Raspberry", 9, 1, 0, 0, "", new Vector2i(0, 0), false, false, false);
            var three = Copies();
            Assert.Equal(3, three.Length);
            foreach (var copy in three)
            {
                Assert.StartsWith("Raspberry", copy.name);
                // Copies are display-only: nothing in them may have a network view, item drop,
                // physics body or collider, and every part sits on the piece_nonsolid layer.
                Assert.DoesNotContain(copy.GetComponentsInChildren<Component>(true), c => c is ZNetView || c is ItemDrop || c is Rigidbody || c is Collider);
                Assert.All(copy.GetComponentsInChildren<Transform>(true), t => Assert.Equal(LayerMask.NameToLayer("piece_nonsolid"), t.gameObject.layer));
                // Positions are kept within ±0.89 along x and between 0.209 and 0.28 up, relative
                // to the trough.
                Assert.InRange(copy.localPosition.x, -0.89f, 0.89f);
                Assert.InRange(copy.localPosition.y, 0.209f, 0.28f);
            }

            // Removing one leaves nine, which still gives three copies. The copies are rebuilt as
            // new objects yet land on the same spots, so the layout is repeatable.
            inv.RemoveItem(berries, 1);
            var again = Copies();
            Assert.DoesNotContain(again, three.Contains);
            Assert.Equal(three.Select(t => t.localPosition), again.Select(t => t.localPosition));

            // With 100 raspberries there are 14 copies rather than 100 / 4 = 25, so the number
            // levels off.
            inv.AddItem("Raspberry", 91, 1, 0, 0, "", new Vector2i(0, 0), false, false, false);
            Assert.Equal(14, Copies().Length);
            // Emptying every slot must clear the bowl entirely.
            foreach (var item in inv.GetAllItems().ToArray()) inv.RemoveItem(item);
            Assert.Empty(Copies());
        }

        // Job 3
        [Fact]
        public void HungryBoarIsOfferedOneItemAtTheBowlAndEatsIt()
        {
            GameFixture.NewWorld();
            var trough = Trough(new Vector3(14f, 0f, 0f), "Raspberry");
            var boar = Boar(new Vector3(10f, 0f, 0f));
            ItemDrop bait = null;
            // Waits up to 120 frames of 0.1 s, twelve seconds of game time, for a raspberry to
            // appear lying in the world.
            for (int i = 0; i < 120 && bait == null; i++) { Engine.Frame(0.1f); bait = Lying("Raspberry").FirstOrDefault(); }

            Assert.NotNull(bait);
            // Five stored become four, so the offered raspberry was taken out of the store.
            Assert.Equal(4, Berries(trough));
            Assert.Equal(trough.transform.TransformPoint(Bait), bait.transform.position);
            // The offered item is not auto-picked-up and its body is kinematic, so it stays where
            // it was placed.
            Assert.False(bait.m_autoPickup);
            Assert.True(bait.GetComponent<Rigidbody>().isKinematic);

            // After three more seconds the boar has eaten it, nothing lies around, and the store
            // still holds four, so only one item left the store.
            Engine.Run(3f);
            Assert.Equal(1, boar.m_eaten);
            Assert.Empty(Lying("Raspberry"));
            Assert.Equal(4, Berries(trough));
            // GetFloat returns the 600 default when the key is absent. A value from 590 to 599.9
            // shows that taming has started and counted down.
            Assert.InRange(Zdo(boar).GetFloat(ZDOVars.s_tameTimeLeft, 600f), 590f, 599.9f);
        }

        [Fact]
        public void NearestTroughInRangeWithFoodItCanEatIsUsed()
        {
            GameFixture.NewWorld();
            // The boar stands at x 10, with the wood trough 2 m away, near 3 m and far 4 m. Within
            // 2.5 only the wood trough lies, which it cannot eat, so nothing is offered. Within 5
            // both raspberry troughs qualify and the nearer is used, leaving far at 5 and the wood
            // untouched.
            var boar = Boar(new Vector3(10f, 0f, 0f));
            var far = Trough(new Vector3(6f, 0f, 0f), "Raspberry");
            var wood = Trough(new Vector3(12f, 0f, 0f), "Wood");
            var near = Trough(new Vector3(10f, 0f, 3f), "Raspberry");

            Assert.Null(boar.FindClosestConsumableItem(2.5f));
            var bait = boar.FindClosestConsumableItem(5f);
            Assert.Equal(near.transform.TransformPoint(Bait), bait.transform.position);
            Assert.Equal((5, 4, 5), (Berries(far), Berries(near), Inv(wood).CountItems("$item_wood")));
        }

        [Fact]
        public void FoodLyingAtTheBowlIsOfferedBeforeTheStore()
        {
            GameFixture.NewWorld();
            var boar = Boar(new Vector3(10f, 0f, 0f));
            var trough = Trough(new Vector3(14f, 0f, 0f), "Raspberry");
            // Wood dropped on the bait point occupies the bowl: the boar cannot eat it, and no
            // raspberry is taken from the store either.
            var wood = Drop("Wood", trough.transform.TransformPoint(Bait));
            Assert.Null(boar.FindClosestConsumableItem(5f));
            Assert.Equal(5, Berries(trough));

            ZNetScene.instance.Destroy(wood.gameObject);
            Engine.Frame(0.1f);
            // With the spot clear, the first call takes one item out. A second call returns the
            // same lying item instead of taking another, so the store stays at four.
            var first = boar.FindClosestConsumableItem(5f);
            Assert.NotNull(first);
            Assert.Same(first, boar.FindClosestConsumableItem(5f));
            Assert.Equal(4, Berries(trough));
        }

        [Theory]
        [InlineData("open here", false)]
        [InlineData("open elsewhere", false)]
        [InlineData("not ours", true)]
        public void StoreIsLeftAloneWhileOpenAndClaimedWhenNotOurs(string state, bool offered)
        {
            GameFixture.NewWorld();
            var boar = Boar(new Vector3(10f, 0f, 0f));
            var trough = Trough(new Vector3(14f, 0f, 0f), "Raspberry");
            var zdo = Zdo(trough.transform);
            // Open here marks the local container as in use. The other two states hand the object
            // to peer 777 and set its in-use flag to 1 or 0.
            if (state == "open here") trough.GetComponent<Container>().SetInUse(true);
            else { zdo.SetOwner(777L); zdo.Set(ZDOVars.s_inUse, state == "open elsewhere" ? 1 : 0); }

            // An open store is not drawn from. A closed store owned elsewhere is claimed, so
            // IsOwner ends true for not ours, false for open elsewhere and true for open here.
            Assert.Equal(offered, boar.FindClosestConsumableItem(5f) != null);
            Assert.Equal(offered ? 4 : 5, Berries(trough));
            Assert.Equal(state != "open elsewhere", zdo.IsOwner());
        }

        [Theory]
        [InlineData(2f, 0f, false)]
        [InlineData(2f, 6f, false)]
        [InlineData(0.55f, 0f, false)]
        [InlineData(0.55f, 3f, false)]
        [InlineData(0.55f, 5f, true)]
        public void UnreachableTroughOffersNothingUnlessConfinedReachSeesTheBowl(float wallTop, float reach, bool offered)
        {
            GameFixture.NewWorld();
            // The trough is 4 m from the boar, behind a wall at x 12. A 2 m wall blocks at any
            // reach. A 0.55 m wall blocks with reach 0 or 3, since 3 is less than the 4 m gap, and
            // lets reach 5 see the bowl.
            var boar = Boar(new Vector3(10f, 0f, 0f));
            var trough = Trough(new Vector3(14f, 0f, 0f), "Raspberry");
            Wall(12f, wallTop);
            WithReach(reach, () => Assert.Equal(offered, boar.FindClosestConsumableItem(5f) != null));
            Assert.Equal(offered ? 4 : 5, Berries(trough));
        }

        // Job 4
        [Fact]
        public void ConfinedBoarEatsOverAKneeHighFenceWithoutMoving()
        {
            GameFixture.NewWorld();
            var boar = Boar(new Vector3(10f, 0f, 0f));
            var trough = Trough(new Vector3(14f, 0f, 0f), "Raspberry");
            Wall(12f, 0.55f);
            // After twelve seconds with reach 5 over the 0.55 m wall, one raspberry is eaten and
            // the boar still stands exactly at its spawn point.
            WithReach(5f, () => Engine.Run(12f));
            Assert.Equal(1, boar.m_eaten);
            Assert.Equal(4, Berries(trough));
            Assert.Equal(new Vector3(10f, 0f, 0f), boar.transform.position);
            Assert.False(boar.IsMoving());
        }

        [Theory]
        [InlineData(0f, false, true, 12.1f)]
        [InlineData(2f, false, true, 12.1f)]
        [InlineData(3f, false, true, 11.5f)]
        [InlineData(3f, true, false, 11.5f)]
        public void ArrivalStopsOnlyWithinReachAndWithAClearLine(float reach, bool wall, bool eaten, float endX)
        {
            GameFixture.NewWorld();
            // The boar starts 2.5 m from the trough. With reach 0 or 2 it walks up and stops at x
            // 12.1 to eat. With reach 3 the 2.5 m gap is already within reach, so it eats where it
            // stands at 11.5. A 2 m wall at 12.7 breaks the line, so with reach 3 it neither eats
            // nor moves.
            var boar = Boar(new Vector3(11.5f, 0f, 0f));
            Trough(new Vector3(14f, 0f, 0f), "Raspberry");
            if (wall) Wall(12.7f, 2f);
            WithReach(reach, () => Engine.Run(12f));
            Assert.Equal(eaten ? 1 : 0, boar.m_eaten);
            Assert.Equal(endX, boar.transform.position.x, 3);
        }

        [Theory]
        [InlineData(0f, 0f, true)]
        [InlineData(0f, 2f, false)]
        [InlineData(2f, 0f, true)]
        public void ClearLineIsBlockedOnlyBySomethingOtherThanTheTrough(float troughY, float wallTop, bool clear)
        {
            // Seen from (10, 0, 0), an open path is clear and a 2 m wall at x 12 blocks it.
            // Lifting the trough itself to y 2 still counts as clear.
            GameFixture.NewWorld();
            var trough = Trough(new Vector3(14f, troughY, 0f));
            if (wallTop > 0f) Wall(12f, wallTop);
            // ClearLine is non-public and static; it takes a start point and the Trough component.
            var clearLine = ModType("TroughFeeding").GetMethod("ClearLine", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal(clear, (bool)clearLine.Invoke(null, new object[] { new Vector3(10f, 0f, 0f), trough.GetComponent(ModType("Trough")) }));
        }

        // Job 5
        [Fact]
        public void HoverTextShowsTheTamingTimeLeftOnceTamingHasBegun()
        {
            GameFixture.NewWorld();
            var boar = Boar(new Vector3(10f, 0f, 0f));
            var tame = boar.GetComponent<Tameable>();
            // Before any eating there is no time line.
            Assert.DoesNotContain("left", tame.GetHoverText());
            Drop("Raspberry", new Vector3(11f, 0f, 0f));
            Engine.Run(15f);
            Assert.Equal(1, boar.m_eaten);
            // A few of the 15 seconds have passed since eating, so the text reads 9 minutes and 50
            // to 59 seconds.
            Assert.Matches(@"\( \$hud_tameinprogress \)\n9m 5\ds left$", tame.GetHoverText());
        }

        [Theory]
        [InlineData(600f, false, null)]
        [InlineData(125.5f, false, "2m 6s left")]
        [InlineData(59.2f, false, "1m 0s left")]
        [InlineData(0.4f, false, "1s left")]
        [InlineData(0f, false, null)]
        [InlineData(300f, true, null)]
        public void TimeLeftIsRoundedUpToMinutesAndSeconds(float left, bool tamed, string line)
        {
            GameFixture.NewWorld();
            var boar = Boar(new Vector3(10f, 0f, 0f));
            Zdo(boar).Set(ZDOVars.s_tameTimeLeft, left);
            Zdo(boar).Set(ZDOVars.s_tamed, tamed);
            string text = boar.GetComponent<Tameable>().GetHoverText();
            if (line == null) Assert.DoesNotContain("left", text);
            else Assert.EndsWith(")\n" + line, text);
        }

        // Job 6
        [Fact]
        public void TamingBarShowsProgressUnderTheHealthBarAndHoldsTheHudOpen()
        {
            GameFixture.NewWorld();
            var boar = Boar(new Vector3(10f, 0f, 0f));
            var c = boar.GetComponent<Character>();
            var huds = EnemyHud.instance;
            huds.ShowHud(c, false);
            // Showing the HUD twice must still attach only one TamingBar to it.
            huds.ShowHud(c, false);
            Engine.Run(0.2f);
            var gui = huds.GetHud(c);
            Assert.Single(gui.GetComponents<Component>(), x => x.GetType() == ModType("TamingBar"));
            var taming = (RectTransform)gui.transform.Find("LanrorioTaming");
            Assert.False(taming.gameObject.activeSelf);
            // The bar lives in LanrorioTaming, hidden at first, which holds just health_fast and
            // sits 8 units above its anchor.
            Assert.Equal(new[] { "health_fast" }, Children(taming).Select(t => t.name));
            Assert.Equal(new Vector2(0f, 8f), taming.anchoredPosition);
            var bar = taming.Find("health_fast").GetComponent<GuiBar>();
            // The maximum is 1, so the value is the fraction of taming done.
            Assert.Equal((new Color(0.95f, 0.82f, 0.25f, 1f), 1f), (bar.GetColor(), bar.GetMaxValue()));

            Drop("Raspberry", new Vector3(11f, 0f, 0f));
            Engine.Run(70f, 0.5f);
            Assert.Same(gui, huds.GetHud(c));
            Assert.True(taming.gameObject.activeSelf);
            // After 70 s in 0.5 s steps, the same HUD object is still shown. The bar reads 1 minus
            // time left over 600, so 540 left gives 0.1.
            Assert.Equal(1f - Zdo(boar).GetFloat(ZDOVars.s_tameTimeLeft) / 600f, bar.GetValue(), 4);

            Zdo(boar).Set(ZDOVars.s_tamed, true);
            Engine.Frame(0.1f);
            // Once tamed, the bar hides, and 61 s later the HUD is gone, so it is no longer held
            // open.
            Assert.False(taming.gameObject.activeSelf);
            Engine.Run(61f, 0.5f);
            Assert.Null(huds.GetHud(c));
        }
    }
}
