// Stand-in of the engine's (Unity's) physics: colliders with world bounds, rigidbodies, layers and
// layer masks, OverlapSphere and Linecast tested against the colliders' bounds.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's physics queries by testing a sphere or a segment against each enabled
    /// collider's axis-aligned world bounds, filtered by layer mask, with layer numbers taken from
    /// a fixed name table.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        /// <summary>Axis-aligned world bounds of the box's corners.</summary>
        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), new Vector3(radius * 2, height, radius * 2));
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
    }

    public struct LayerMask
    {
        /// <summary>The layer names the add-ons and the game stand-in use, at their index.</summary>
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost",
            "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock",
            "character_net", "character_noenv", "vehicle", "", "", "smoke"
        };
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(Names, name);
        public static int GetMask(params string[] names)
        {
            int mask = 0;
            foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public static class Physics
    {
        public const int AllLayers = -1;
        public const int DefaultRaycastLayers = -5;

        private static IEnumerable<Collider> Colliders(int mask) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.InstanceID).Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0);

        public static Collider[] OverlapSphere(Vector3 position, float radius) => OverlapSphere(position, radius, AllLayers);
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => OverlapSphere(position, radius, layerMask, QueryTriggerInteraction.UseGlobal);
        /// <summary>
        /// The trigger option q is ignored, so triggers always count, and the shape tested is the
        /// collider's bounds box, unlike Unity, which tests the real shape and skips triggers for
        /// Ignore.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) =>
            Colliders(layerMask).Where(c => (c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();

        public static bool Linecast(Vector3 start, Vector3 end) => Linecast(start, end, out _, DefaultRaycastLayers);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Linecast(start, end, out _, layerMask);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo) => Linecast(start, end, out hitInfo, DefaultRaycastLayers);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask) => Linecast(start, end, out hitInfo, layerMask, QueryTriggerInteraction.UseGlobal);
        /// <summary>The nearest collider whose bounds the segment crosses.</summary>
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction q)
        {
            hitInfo = default;
            float best = float.MaxValue;
            Vector3 dir = end - start;
            foreach (var c in Colliders(layerMask))
            {
                if (!Intersect(c.bounds, start, dir, out float t) || t > best) continue;
                best = t;
                // normal is left zero in this stub, while Unity gives the surface normal at the
                // hit point.
                hitInfo = new RaycastHit { collider = c, point = start + dir * t, distance = dir.magnitude * t };
            }
            return hitInfo.collider != null;
        }

        /// <summary>Slab test of a segment start + dir * t, t in [0, 1], against a box.</summary>
        private static bool Intersect(Bounds b, Vector3 start, Vector3 dir, out float t)
        {
            float tmin = 0f, tmax = 1f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(dir[i]) < 1e-8f) { if (start[i] < b.min[i] || start[i] > b.max[i]) { t = 0; return false; } continue; }
                float t1 = (b.min[i] - start[i]) / dir[i], t2 = (b.max[i] - start[i]) / dir[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
                if (tmin > tmax) { t = 0; return false; }
            }
            t = tmin;
            return true;
        }
    }
}
