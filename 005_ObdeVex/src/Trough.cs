using System.Collections.Generic;
using UnityEngine;

namespace ObdeVex
{
    // Shows visual copies of the trough's contents in its bowl and finds bait lying at its bait
    // point.
    internal class Trough : MonoBehaviour
    {
        /// <summary>
        /// Shared with TroughFeeding, which drops offered food here and aims its line test just
        /// above it.
        /// </summary>
        internal static readonly Vector3 BaitLocalPosition = new Vector3(0f, 0.269f, 0f);

        /// <summary>
        /// Relies on dropped items sitting on the "item" layer; bait on other layers is not found.
        /// </summary>
        private static readonly int ItemMask = LayerMask.GetMask("item");

        // Height of the visual copies in the bowl.
        private const float FloorY = 0.209f;
        private const float BaitSearchRadius = 0.3f;

        // Half extents of the area the copies are spread over.
        private const float InnerHalfX = 0.85f;
        private const float InnerHalfZ = 0.24f;

        // Real amounts stay in the inventory; only the number of meshes is capped.
        private const int MaxVisuals = 14;
        private const int ItemsPerVisual = 4;

        private readonly List<GameObject> _spawned = new List<GameObject>();
        private Container _container;
        private Inventory _inventory;
        private Transform _holder;

        internal static readonly List<Trough> All = new List<Trough>();

        // Queried by TroughFeeding.
        private void Awake() { All.Add(this); }

        private void Start()
        {
            _container = GetComponent<Container>();
            if (_container == null)
                return;
            _inventory = _container.GetInventory();
            if (_inventory == null)
                return;
            _inventory.m_onChanged += Rebuild;
            Rebuild();
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (_inventory != null)
                _inventory.m_onChanged -= Rebuild;
        }

        // An item lying at the bait point, if there is one. Only a collider whose Rigidbody
        // carries an ItemDrop counts.
        internal ItemDrop FindBait()
        {
            Collider[] hits = Physics.OverlapSphere(
                transform.TransformPoint(BaitLocalPosition), BaitSearchRadius, ItemMask);
            foreach (Collider c in hits)
            {
                Rigidbody body = c.attachedRigidbody;
                ItemDrop item = body == null ? null : body.GetComponent<ItemDrop>();
                if (item != null)
                    return item;
            }
            return null;
        }

        private void Rebuild()
        {
            foreach (GameObject old in _spawned)
                if (old != null)
                    Destroy(old);
            _spawned.Clear();

            List<ItemDrop.ItemData> items = _inventory.GetAllItems();
            if (items.Count == 0)
                return;

            if (_holder == null)
            {
                _holder = new GameObject("TroughFill").transform;
                _holder.SetParent(transform, false);
            }

            // Seeded by the instance id so every rebuild of the same trough lays the copies out
            // the same way.
            System.Random rng = new System.Random(GetInstanceID());

            int totalStack = 0;
            foreach (ItemDrop.ItemData it in items)
                totalStack += it.m_stack;
            // One copy per four items, from 1 to 14: 10 items give 3 copies, 100 give 14.
            int slots = Mathf.Clamp(Mathf.CeilToInt(totalStack / (float)ItemsPerVisual), 1, MaxVisuals);

            int placed = 0;
            foreach (ItemDrop.ItemData it in items)
            {
                if (it.m_dropPrefab == null)
                    continue;
                // Each stack's share of the visuals, in proportion to how much of it there is.
                int count = Mathf.Max(1, Mathf.RoundToInt(slots * (it.m_stack / (float)totalStack)));
                for (int k = 0; k < count && placed < slots; k++, placed++)
                    Place(it.m_dropPrefab, placed, slots, rng);
            }
        }

        private void Place(GameObject dropPrefab, int index, int slots, System.Random rng)
        {
            GameObject go;
            // The copies are spawned with network init disabled so they never register as
            // networked objects; the flag is put back even if instantiation throws.
            bool keep = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                go = Object.Instantiate(dropPrefab, _holder);
            }
            finally
            {
                ZNetView.m_forceDisableInit = keep;
            }
            Strip(go);

            // Spread along X in local space with a little jitter and scattered across Z; the
            // later half of the slots sits a little higher. It all follows the trough's rotation.
            float across = slots == 1 ? 0.5f : index / (float)(slots - 1);
            float x = Mathf.Lerp(-InnerHalfX, InnerHalfX, across) + (float)(rng.NextDouble() - 0.5) * 0.08f;
            float z = (float)(rng.NextDouble() - 0.5) * 2f * InnerHalfZ;

            // Integer division: with 5 slots, indices 2 to 4 are raised 0.05.
            float y = FloorY + (index >= slots / 2 ? 0.05f : 0f) + (float)rng.NextDouble() * 0.02f;
            go.transform.localPosition = new Vector3(x, y, z);
            go.transform.localRotation = Quaternion.Euler(
                (float)rng.NextDouble() * 30f,
                (float)rng.NextDouble() * 360f,
                (float)rng.NextDouble() * 30f);
            _spawned.Add(go);
        }

        private static void Strip(GameObject go)
        {
            foreach (var z in go.GetComponentsInChildren<ZNetView>(true))
                Object.DestroyImmediate(z);
            foreach (var item in go.GetComponentsInChildren<ItemDrop>(true))
                Object.DestroyImmediate(item);
            foreach (var body in go.GetComponentsInChildren<Rigidbody>(true))
                Object.DestroyImmediate(body);
            foreach (var col in go.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(col);
            foreach (var f in go.GetComponentsInChildren<Floating>(true))
                Object.DestroyImmediate(f);
            // Moved to piece_nonsolid, so FindBait's item-layer search never counts the copies as
            // bait.
            int nonsolid = LayerMask.NameToLayer("piece_nonsolid");
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = nonsolid;
        }
    }
}
