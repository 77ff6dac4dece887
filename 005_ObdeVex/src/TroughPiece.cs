using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ObdeVex
{
    // Registers a trough as a buildable piece ("Feeding Trough": Hammer tab, 10 Wood,
    // workbench). Clone of piece_chest_wood: the prefab supplies the
    // Piece/Container/ZNetView/save plumbing, and the model is swapped for the trough.
    internal static class TroughPiece
    {
        internal const string PrefabName = "piece_lanrorio_trough";
        internal const string NameToken = "$piece_lanrorio_trough";
        internal const string DescriptionToken = "$piece_lanrorio_trough_description";

        // Bowl footprint in the prefab's local space (also the collider's box).
        internal static Bounds BowlBounds { get; private set; }

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Build;
        }

        private static void Build()
        {
            // Unsubscribed first so the piece is built once, even if the event fires again later
            // in the session.
            PrefabManager.OnVanillaPrefabsAvailable -= Build;

            try
            {
                CustomLocalization translations = LocalizationManager.Instance.GetLocalization();
                translations.AddTranslation("English", NameToken.Substring(1), "Feeding Trough");
                translations.AddTranslation("English", DescriptionToken.Substring(1), "Fill it with food and your animals will come and eat from it.");

                // The requirement marks the wood as recoverable, so dismantling the trough gives
                // it back.
                CustomPiece piece = new CustomPiece(PrefabName, "piece_chest_wood", new PieceConfig
                {
                    Name = NameToken,
                    Description = DescriptionToken,
                    PieceTable = "Hammer",    // the build menu's main tab
                    Category = "Furniture",
                    CraftingStation = "piece_workbench",
                    Requirements = new RequirementConfig[]
                    {
                        new RequirementConfig("Wood", 10, 0, true)
                    }
                });

                if (piece.PiecePrefab == null)
                {
                    Plugin.Log.LogWarning("piece_chest_wood did not resolve - no trough this session");
                    return;
                }

                // A failed reskin leaves the clone unregistered, so no chest-looking trough ever
                // appears in the build menu.
                if (!Reskin(piece.PiecePrefab))
                    return;

                // The icon is rendered after the reskin so it shows the trough mesh, not the
                // chest.
                piece.Piece.m_icon = RenderManager.Instance.Render(piece.PiecePrefab);
                PieceManager.Instance.AddPiece(piece);

                Plugin.Log.LogInfo($"registered {PrefabName} (clone of piece_chest_wood, " +
                    $"bowl bounds {BowlBounds.size})");
            }
            catch (Exception e)
            {
                // Any exception ends in a warning only, so a broken trough never stops the rest of
                // the plugin from loading.
                Plugin.Log.LogWarning($"could not build the trough piece: {e}");
            }
        }

        // Swaps the chest model for the trough mesh: the chest's visual children are
        // removed and the trough mesh goes in under a child object of its own.
        private static bool Reskin(GameObject prefab)
        {
            Mesh mesh = MeshBlob.LoadMesh("trough.mesh");
            if (mesh == null)
                return false;

            // The chest renderer is looked up only to borrow its shader; without it the material
            // would have nothing to copy.
            Transform chest = prefab.transform.Find("New/woodchest");
            MeshRenderer template = chest == null ? null : chest.GetComponent<MeshRenderer>();
            if (template == null)
            {
                Plugin.Log.LogWarning("chest prefab has no New/woodchest renderer - layout changed");
                return false;
            }

            // Its own material instance (same shader as the chest), with our textures.
            Material mat = new Material(template.sharedMaterial) { name = "lanrorio_trough" };
            Texture2D albedo = MeshBlob.LoadTexture("trough_albedo.jpg", false);
            Texture2D normal = MeshBlob.LoadTexture("trough_normal.png", true);
            if (albedo != null)
                mat.SetTexture("_MainTex", albedo);
            if (normal != null)
                mat.SetTexture("_BumpMap", normal);
            // Set whether or not a normal map loaded; with none the shader's default bump stays
            // flat.
            mat.SetFloat("_BumpScale", 1f);
            mat.SetFloat("_Metallic", 0f);               // rough cast iron, never mirror
            mat.SetFloat("_Glossiness", 0.3f);

            // The old visuals go before the new child is added, so only the trough mesh is drawn.
            DestroyChild(prefab, "New");
            DestroyChild(prefab, "floor_2x2_snow");

            GameObject visual = new GameObject("TroughVisual") { layer = prefab.layer };
            visual.transform.SetParent(prefab.transform, false);
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            visual.AddComponent<MeshRenderer>().sharedMaterial = mat;

            // Collider fitted to the mesh bounds.
            Bounds b = mesh.bounds;
            // The collider and BowlBounds share one box in prefab-local space, so food placement
            // and physics agree.
            BoxCollider box = prefab.AddComponent<BoxCollider>();
            box.center = b.center;
            box.size = b.size;
            box.isTrigger = false;
            BowlBounds = b;

            // Not a primary target for attacking monsters.
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
                piece.m_primaryTarget = false;

            // The inventory: a 4x2 container under the trough's name.
            Container container = prefab.GetComponent<Container>();
            if (container != null)
            {
                container.m_name = NameToken;
                // Width 4 by height 2 gives eight slots of food.
                container.m_width = 4;
                container.m_height = 2;
            }

            // Added last, only on a prefab whose reskin fully succeeded.
            prefab.AddComponent<Trough>();
            return true;
        }

        private static void DestroyChild(GameObject prefab, string name)
        {
            Transform child = prefab.transform.Find(name);
            if (child != null)
                UnityEngine.Object.DestroyImmediate(child.gameObject);
        }
    }
}
