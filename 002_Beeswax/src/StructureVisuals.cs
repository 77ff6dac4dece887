/*
 * Tints and glosses the renderers of sealed building pieces, and puts them back when the seal goes
 * away. Before Apply changes a material, it records the original colour, gloss and emission in a
 * snapshot list keyed by the piece's instance id. Revert writes those values back and drops the
 * entry. EnsureApplied chooses between the two from the config toggle and the sealed state; it
 * runs from the WearNTear Start and UpdateWear postfixes and from RefreshAll.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Beeswax;

internal static class StructureVisuals
{
    // Karve, but a touch brighter and glossier.
    private static readonly Color KarveWaxedColor = new Color(0.93f, 0.857f, 0.588f);

    // Amplify the material's own colour so grain and tone are preserved.
    private const float WarmRed = 1.14f;
    private const float WarmGreen = 1.05f;
    private const float WarmBlue = 0.72f;
    /// <summary>
    /// Added to the existing gloss, not multiplied with it: 0.5 becomes 0.68, and anything above
    /// 0.82 is capped at 1.
    /// </summary>
    private const float GlossBoost = 0.18f;
    private const string PieceShaderName = "Custom/Piece";
    private const string RaftPrefabName = "Raft";
    private const string RaftMastMaterialName = "Firetree_log";

    /// <summary>
    /// Instance ids of pieces that are tinted now. Apply returns early for these, so repeated
    /// EnsureApplied calls do not stack the warming.
    /// </summary>
    private static readonly HashSet<int> AppliedIds = new HashSet<int>();
    /// <summary>
    /// Original material values per piece instance id, so Revert can undo exactly what Apply
    /// changed.
    /// </summary>
    private static readonly Dictionary<int, List<MaterialSnapshot>> Snapshots =
        new Dictionary<int, List<MaterialSnapshot>>();

    /// <summary>
    /// The id is marked applied even when no material qualified, so a piece with nothing to wax is
    /// not scanned again until Revert clears it.
    /// </summary>
    internal static void Apply(WearNTear wear)
    {
        if (!BeeswaxConfig.ShowWaxedVisuals.Value || wear == null || IsApplied(wear))
            return;

        int id = wear.GetInstanceID();
        bool isRaft = IsRaft(wear);
        List<MaterialSnapshot> materialSnapshots = new List<MaterialSnapshot>();

        // The true argument includes inactive child renderers, so parts that are hidden at the
        // moment are tinted as well.
        foreach (Renderer renderer in wear.GetComponentsInChildren<Renderer>(true))
        {
            // Particle, trail and line renderers are skipped, and the particle renderer is matched
            // by its type name. Checking shared materials first means a renderer with nothing
            // waxable is never read through .materials, which in Unity hands out per-renderer
            // material instances.
            if (renderer == null || renderer.GetType().Name == "ParticleSystemRenderer" ||
                renderer is TrailRenderer || renderer is LineRenderer ||
                !HasWaxableMaterial(renderer, isRaft))
                continue;

            // The snapshot keeps these same instances, so Revert restores the objects that were
            // changed here.
            foreach (Material material in renderer.materials)
            {
                if (!IsWaxableMaterial(material, isRaft))
                    continue;

                MaterialSnapshot snapshot = CaptureSnapshot(material);
                materialSnapshots.Add(snapshot);

                // Raft pieces get the fixed Karve colour instead of a scaled one; only the
                // original alpha is kept.
                if (snapshot.HasColor && isRaft)
                {
                    material.color = new Color(
                        KarveWaxedColor.r,
                        KarveWaxedColor.g,
                        KarveWaxedColor.b,
                        snapshot.Color.a);
                }
                else if (snapshot.HasColor)
                {
                    // Each channel is warmed and clamped at 1. A grey of (0.5, 0.5, 0.5) becomes
                    // (0.57, 0.525, 0.36), and a red of 0.9 hits the cap because 0.9 × 1.14 =
                    // 1.026.
                    Color color = snapshot.Color;
                    material.color = new Color(
                        Mathf.Min(color.r * WarmRed, 1f),
                        Mathf.Min(color.g * WarmGreen, 1f),
                        Mathf.Min(color.b * WarmBlue, 1f),
                        color.a);
                }

                // Only the gloss property that the snapshot recorded is changed, and _Glossiness
                // wins when a shader has both.
                if (snapshot.HasGlossiness)
                    material.SetFloat(
                        "_Glossiness",
                        Mathf.Min(snapshot.Glossiness + GlossBoost, 1f));
                else if (snapshot.HasSmoothness)
                    material.SetFloat(
                        "_Smoothness",
                        Mathf.Min(snapshot.Smoothness + GlossBoost, 1f));
            }
        }

        Snapshots[id] = materialSnapshots;
        AppliedIds.Add(id);
    }

    /// <summary>
    /// Materials destroyed since Apply come back as null and are skipped. When there is no snapshot
    /// the id is still cleared, so a later Apply can run.
    /// </summary>
    internal static void Revert(WearNTear wear)
    {
        if (wear == null)
            return;

        int id = wear.GetInstanceID();
        if (!Snapshots.TryGetValue(id, out List<MaterialSnapshot> materialSnapshots))
        {
            AppliedIds.Remove(id);
            return;
        }

        foreach (MaterialSnapshot snapshot in materialSnapshots)
        {
            Material material = snapshot.Material;
            if (material == null)
                continue;

            if (snapshot.HasColor)
                material.color = snapshot.Color;

            if (snapshot.HasGlossiness)
                material.SetFloat("_Glossiness", snapshot.Glossiness);
            else if (snapshot.HasSmoothness)
                material.SetFloat("_Smoothness", snapshot.Smoothness);

            // Apply never changes emission, but it is recorded, so here it is written back
            // together with its keyword state.
            if (snapshot.HasEmission)
            {
                material.SetColor("_EmissionColor", snapshot.EmissionColor);
                if (snapshot.EmissionEnabled)
                    material.EnableKeyword("_EMISSION");
                else
                    material.DisableKeyword("_EMISSION");
            }
        }

        Snapshots.Remove(id);
        AppliedIds.Remove(id);
    }

    internal static void RefreshAll()
    {
        // Brings every loaded piece in line with the current setting, for example after the toggle
        // changes.
        WearNTear[] wears = Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None);
        foreach (WearNTear wear in wears)
            EnsureApplied(wear);
    }

    /// <summary>
    /// With visuals off, a tinted piece is reverted. With them on, a sealed piece is tinted.
    /// </summary>
    internal static void EnsureApplied(WearNTear wear)
    {
        if (wear == null)
            return;

        if (!BeeswaxConfig.ShowWaxedVisuals.Value)
        {
            if (IsApplied(wear))
                Revert(wear);
            return;
        }

        // An unsealed result only reverts when the view is valid. IsSealed also returns false
        // while the ZDO is not ready, and in that case the tint is left in place.
        if (Waterproofing.IsSealed(wear))
            Apply(wear);
        else if (IsApplied(wear) && HasValidZdo(wear))
            Revert(wear);
    }

    private static bool HasValidZdo(WearNTear wear)
    {
        ZNetView view = wear.GetComponent<ZNetView>();
        return view != null && view.IsValid();
    }

    /// <summary>
    /// Each value is read only when the shader has the property, and a flag records that, so Revert
    /// writes back only what existed.
    /// </summary>
    private static MaterialSnapshot CaptureSnapshot(Material material)
    {
        MaterialSnapshot snapshot = new MaterialSnapshot
        {
            Material = material
        };

        if (material.HasProperty("_Color"))
        {
            snapshot.HasColor = true;
            snapshot.Color = material.color;
        }

        if (material.HasProperty("_Glossiness"))
        {
            snapshot.HasGlossiness = true;
            snapshot.Glossiness = material.GetFloat("_Glossiness");
        }
        else if (material.HasProperty("_Smoothness"))
        {
            snapshot.HasSmoothness = true;
            snapshot.Smoothness = material.GetFloat("_Smoothness");
        }

        if (material.HasProperty("_EmissionColor"))
        {
            snapshot.HasEmission = true;
            snapshot.EmissionColor = material.GetColor("_EmissionColor");
            snapshot.EmissionEnabled = material.IsKeywordEnabled("_EMISSION");
        }

        return snapshot;
    }

    private static bool HasWaxableMaterial(Renderer renderer, bool isRaft)
    {
        Material[] materials = renderer.sharedMaterials;
        foreach (Material material in materials)
        {
            if (IsWaxableMaterial(material, isRaft))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Names starting with "sail" are refused whatever their shader. Otherwise a material qualifies
    /// if it uses the Custom/Piece shader, or, on the raft only, if its name starts with
    /// Firetree_log.
    /// </summary>
    private static bool IsWaxableMaterial(Material material, bool isRaft)
    {
        if (material == null || material.shader == null)
            return false;

        string materialName = material.name;
        if (materialName.StartsWith("sail", System.StringComparison.OrdinalIgnoreCase))
            return false;

        if (material.shader.name == PieceShaderName)
            return true;

        return isRaft &&
               materialName.StartsWith(RaftMastMaterialName, System.StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRaft(WearNTear wear)
    {
        // Compares the prefab name taken from the object name against "Raft" exactly and
        // case-sensitively.
        return Utils.GetPrefabName(wear.gameObject.name) == RaftPrefabName;
    }

    private static bool IsApplied(WearNTear wear)
    {
        return AppliedIds.Contains(wear.GetInstanceID());
    }

    /// <summary>
    /// First clears any seal from a crafting station or extension, then syncs the tint to the seal
    /// state. This runs once at start and again after every wear update.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "Start")]
    private static class StartPatch
    {
        private static void Postfix(WearNTear __instance)
        {
            Waterproofing.ClearDisallowedSeal(__instance);
            EnsureApplied(__instance);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
    private static class UpdateWearPatch
    {
        private static void Postfix(WearNTear __instance)
        {
            Waterproofing.ClearDisallowedSeal(__instance);
            EnsureApplied(__instance);
        }
    }

    /// <summary>
    /// Original values of one material before tinting. Each Has flag tells whether the matching
    /// value was read, and HasGlossiness and HasSmoothness are never both true.
    /// </summary>
    private struct MaterialSnapshot
    {
        public Material Material;
        public bool HasColor;
        public Color Color;
        public bool HasGlossiness;
        public float Glossiness;
        public bool HasSmoothness;
        public float Smoothness;
        public bool HasEmission;
        public Color EmissionColor;
        public bool EmissionEnabled;
    }
}
