/*
 * Creates a new stackable item by cloning the Honey prefab from the object database, giving it its
 * own shared item data, an embedded or darkened icon, tinted materials and a small hand-held mesh
 * copy, then registering it with ObjectDB and ZNetScene. Registration checks each step before
 * acting, so it can be attempted from several Harmony postfixes (ObjectDB Awake and CopyOtherDB,
 * Game Start) and lazily from Drop and equip. Whichever call first finds Honey builds the template
 * held in Prefab and ItemDrop. Spawned copies and equipped items are then pointed back at the
 * template's shared data and drop prefab. VisEquipment patches keep the item off the back slot
 * and, in the right hand, leave visible only the renderers under the "attach" node.
 */
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Beeswax
{
    internal static class BeeswaxItem
    {
        /// <summary>
        /// Name given to the cloned prefab; ObjectDB lookups, IsBeeswaxItem and the ItemDrop Awake
        /// patch all match on it.
        /// </summary>
        internal const string PrefabName = "Beeswax";
        /// <summary>
        /// Stable hash of the prefab name; the VisEquipment patches compare incoming item hashes
        /// against it to recognise this item.
        /// </summary>
        private static readonly int PrefabHash = PrefabName.GetStableHashCode();
        /// <summary>
        /// Per-channel multipliers shared by the fallback icon darkening and the material tint; a
        /// white pixel (1,1,1) becomes (0.55,0.42,0.22), and alpha is never changed.
        /// </summary>
        private const float IconDarkenRed = 0.55f;
        private const float IconDarkenGreen = 0.42f;
        private const float IconDarkenBlue = 0.22f;
        /// <summary>
        /// Manifest resource name read from this assembly; when it is absent the icon falls back to
        /// a darkened copy of the honey icon.
        /// </summary>
        private const string EmbeddedIconResource = "Beeswax.icon.png";
        /// <summary>
        /// Uniform scale of the hand-held mesh copy; it also scales the mesh-centre offset so the
        /// shrunken mesh stays centred on the attach point.
        /// </summary>
        private const float HandVisualScale = 0.14f;

        /// <summary>
        /// Looked up by name through reflection and invoked right after adding to m_items, so the
        /// new prefab becomes findable by name and hash in the database.
        /// </summary>
        private static readonly MethodInfo UpdateRegistersMethod =
            AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");

        /// <summary>
        /// Tries the two-parameter overload first and falls back to the single-parameter one;
        /// CallOnCreateNew builds its argument array from whichever was found.
        /// </summary>
        private static readonly MethodInfo OnCreateNewMethod =
            AccessTools.Method(typeof(ItemDrop), "OnCreateNew", new[] { typeof(ItemDrop), typeof(bool) })
            ?? AccessTools.Method(typeof(ItemDrop), "OnCreateNew", new[] { typeof(ItemDrop) });

        /// <summary>
        /// Zero offsets applied to the hand visual's local position and Euler rotation; non-zero
        /// values would shift or turn the held mesh relative to the attach node.
        /// </summary>
        private static readonly Vector3 HandVisualNudge = Vector3.zero;
        private static readonly Vector3 HandVisualRotation = Vector3.zero;

        /// <summary>
        /// Inactive, DontDestroyOnLoad parent for the template, so the template survives scene
        /// loads and stays inactive in the hierarchy.
        /// </summary>
        private static GameObject _prefabParent;
        /// <summary>
        /// Set only after a sprite is successfully produced, so a failed load is retried on the
        /// next call while a success is reused.
        /// </summary>
        private static Sprite _iconSprite;

        /// <summary>
        /// Template prefab and its ItemDrop, assigned together the first time RegisterInternal
        /// finds Honey; both stay null until then.
        /// </summary>
        internal static GameObject Prefab { get; private set; }
        internal static ItemDrop ItemDrop { get; private set; }

        /// <summary>
        /// Repairs an item instance before it is equipped: ensures registration has run, swaps its
        /// shared data for the template's object so all stacks carry the same settings, and fills
        /// in a missing drop prefab.
        /// </summary>
        internal static void EnsureItemConfigured(ItemDrop.ItemData item)
        {
            if (item == null || !IsBeeswaxItem(item))
            {
                return;
            }

            if (ObjectDB.instance != null)
            {
                Register(ObjectDB.instance);
            }

            if (ItemDrop != null)
            {
                item.m_shared = ItemDrop.m_itemData.m_shared;
            }

            if (Prefab != null && item.m_dropPrefab == null)
            {
                item.m_dropPrefab = Prefab;
            }
        }

        /// <summary>
        /// Clears equip effects, block, attack force, backstab and movement values so holding the
        /// item as a one-handed tool adds no combat stats or effects; the skill type is set to
        /// Swords.
        /// </summary>
        internal static void ConfigureSharedData(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null)
            {
                return;
            }

            shared.m_equipDuration = 0f;
            shared.m_equipEffect = null;
            shared.m_unequipEffect = null;
            shared.m_holdStartEffect = null;
            shared.m_blockPower = 0f;
            shared.m_blockPowerPerLevel = 0f;
            shared.m_timedBlockBonus = 0f;
            shared.m_attackForce = 0f;
            shared.m_backstabBonus = 0f;
            shared.m_movementModifier = 0f;
            shared.m_blockable = false;
            shared.m_skillType = Skills.SkillType.Swords;
        }

        /// <summary>
        /// A set drop prefab decides by its name; the localized name token is compared only when
        /// there is no drop prefab, so an item whose drop prefab is another object never matches.
        /// </summary>
        internal static bool IsBeeswaxItem(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }

            if (item.m_dropPrefab != null)
            {
                return item.m_dropPrefab.name == PrefabName;
            }

            return item.m_shared != null && item.m_shared.m_name == LocalizationSetup.ItemName;
        }

        /// <summary>
        /// Exceptions are logged rather than thrown, so a failure here cannot abort the patched
        /// game method that triggered registration.
        /// </summary>
        internal static void Register(ObjectDB db)
        {
            try
            {
                RegisterInternal(db);
            }
            catch (Exception ex)
            {
                BeeswaxPlugin.Log.LogError($"Beeswax registration failed: {ex}");
            }
        }

        /// <summary>
        /// Nothing happens until the database contains Honey, since the template is cloned from it;
        /// later steps each check first, so repeated calls add only what is still missing.
        /// </summary>
        private static void RegisterInternal(ObjectDB db)
        {
            if (db == null || db.GetItemPrefab("Honey") == null)
            {
                return;
            }

            var honeyPrefab = db.GetItemPrefab("Honey");

            if (Prefab == null)
            {
                // Built once per process; a new ObjectDB after a scene change reuses the same
                // template.
                Prefab = CreateTemplate(honeyPrefab, db);
                ItemDrop = Prefab.GetComponent<ItemDrop>();
                BeeswaxPlugin.Log.LogInfo("Created Beeswax item template.");
            }

            // Runs on every call because it needs ZDOMan, which may not exist yet when the
            // template is first created.
            EnsureNetworkView(honeyPrefab);

            // Checked per database instance, so a freshly created ObjectDB receives the prefab
            // again.
            if (db.GetItemPrefab(PrefabName) == null)
            {
                db.m_items.Add(Prefab);
                UpdateRegistersMethod.Invoke(db, null);
                BeeswaxPlugin.Log.LogInfo("Registered Beeswax with ObjectDB.");
            }

            if (ZNetScene.instance != null)
            {
                RegisterWithZNetScene(ZNetScene.instance);
            }
        }

        /// <summary>
        /// Adds the template to ZNetScene's private name-hash table and to its prefab list so
        /// instances can be resolved from the hash; both additions skip entries already present.
        /// </summary>
        internal static void RegisterWithZNetScene(ZNetScene scene)
        {
            if (scene == null || Prefab == null)
            {
                return;
            }

            // Same stable-hash scheme the scene uses as the key of its prefab table.
            int hash = Prefab.name.GetStableHashCode();
            var namedField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            var namedPrefabs = namedField.GetValue(scene) as System.Collections.Generic.Dictionary<int, GameObject>;
            if (namedPrefabs == null)
            {
                BeeswaxPlugin.Log.LogWarning("Could not access ZNetScene prefab table.");
                return;
            }

            if (!namedPrefabs.ContainsKey(hash))
            {
                namedPrefabs.Add(hash, Prefab);
            }

            if (!scene.m_prefabs.Contains(Prefab))
            {
                scene.m_prefabs.Add(Prefab);
            }
        }

        /// <summary>
        /// Spawns one stack at the given pose, scaling the amount through the game's drop
        /// multiplier and capping it at the configured stack size; e.g. amount 5 scaled to 10 with
        /// a max stack of 8 sets the stack to 8.
        /// </summary>
        internal static void Drop(int amount, Vector3 position, Quaternion rotation)
        {
            if (amount <= 0)
            {
                return;
            }

            if (ObjectDB.instance != null)
            {
                Register(ObjectDB.instance);
            }

            if (ItemDrop == null)
            {
                BeeswaxPlugin.Log.LogWarning("Beeswax drop skipped: item is not registered yet.");
                return;
            }

            // The template sits under an inactive parent; the unparented clone is explicitly
            // activated below.
            var instance = UnityEngine.Object.Instantiate(ItemDrop, position, rotation);
            if (instance == null)
            {
                BeeswaxPlugin.Log.LogWarning("Beeswax drop skipped: instantiate failed.");
                return;
            }

            instance.gameObject.SetActive(true);
            var finalAmount = amount;
            if (Game.instance != null)
            {
                finalAmount = Game.instance.ScaleDrops(instance.m_itemData, finalAmount);
            }

            // ScaleDrops can return zero or less, in which case the spawned object is destroyed
            // instead of being left as an empty stack.
            if (finalAmount <= 0)
            {
                UnityEngine.Object.Destroy(instance.gameObject);
                return;
            }

            instance.SetStack(Mathf.Min(finalAmount, BeeswaxConfig.GetMaxStack()));
        }

        /// <summary>
        /// Created lazily and kept inactive, so components on anything instantiated under it do not
        /// run Awake while parented there.
        /// </summary>
        private static GameObject GetPrefabParent()
        {
            if (_prefabParent == null)
            {
                _prefabParent = new GameObject("Beeswax_ModPrefabs");
                _prefabParent.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_prefabParent);
            }

            return _prefabParent;
        }

        /// <summary>
        /// Lets the ItemDrop Awake patch skip the template itself.
        /// </summary>
        private static bool IsTemplateInstance(GameObject gameObject)
        {
            return Prefab != null && gameObject == Prefab;
        }

        /// <summary>
        /// Copies the honey prefab's ZNetView settings onto the template, with AddComponent
        /// bracketed by ZNetView ghost-init calls; the early return when a view already exists
        /// makes this run at most once per template.
        /// </summary>
        private static void EnsureNetworkView(GameObject honeyPrefab)
        {
            if (Prefab == null || honeyPrefab == null || ZDOMan.instance == null)
            {
                return;
            }

            if (Prefab.GetComponent<ZNetView>() != null)
            {
                return;
            }

            var sourceView = honeyPrefab.GetComponent<ZNetView>();
            if (sourceView == null)
            {
                BeeswaxPlugin.Log.LogWarning("Honey template is missing ZNetView; Beeswax cannot sync.");
                return;
            }

            ZNetView.StartGhostInit();
            var view = Prefab.AddComponent<ZNetView>();
            view.m_persistent = sourceView.m_persistent;
            view.m_distant = sourceView.m_distant;
            view.m_type = sourceView.m_type;
            view.m_syncInitialScale = sourceView.m_syncInitialScale;
            ZNetView.FinishGhostInit();
            BeeswaxPlugin.Log.LogInfo("Attached network view to Beeswax template.");
        }

        /// <summary>
        /// Clones Honey under the hidden parent with ZNetView.m_forceDisableInit set only for the
        /// Instantiate call, then turns the copy into a distinct item whose data points back at
        /// this new prefab.
        /// </summary>
        private static GameObject CreateTemplate(GameObject honeyPrefab, ObjectDB db)
        {
            ZNetView.m_forceDisableInit = true;
            var beeswaxPrefab = UnityEngine.Object.Instantiate(honeyPrefab, GetPrefabParent().transform);
            beeswaxPrefab.name = PrefabName;
            ZNetView.m_forceDisableInit = false;

            var itemDrop = beeswaxPrefab.GetComponent<ItemDrop>();
            // Shared data is shallow-copied and the item data cloned so edits below do not land on
            // Honey; reference-type fields still point at Honey's objects unless reassigned here.
            var shared = CloneSharedData(itemDrop.m_itemData.m_shared);
            var data = itemDrop.m_itemData.Clone();
            data.m_shared = shared;
            data.m_dropPrefab = beeswaxPrefab;
            itemDrop.m_itemData = data;

            // Makes the copy a non-food one-handed tool: food values, status effects, durability,
            // damage and both attacks are cleared.
            shared.m_name = LocalizationSetup.ItemName;
            shared.m_description = LocalizationSetup.ItemDescription;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
            shared.m_maxStackSize = BeeswaxConfig.GetMaxStack();
            shared.m_food = 0f;
            shared.m_foodStamina = 0f;
            shared.m_foodEitr = 0f;
            shared.m_foodBurnTime = 0f;
            shared.m_foodRegen = 0f;
            shared.m_consumeStatusEffect = null;
            shared.m_setStatusEffect = null;
            shared.m_equipStatusEffect = null;
            shared.m_useDurability = false;
            shared.m_useDurabilityDrain = 0f;
            shared.m_damages = default;
            shared.m_damagesPerLevel = default;
            shared.m_attackStatusEffect = null;
            shared.m_attackStatusEffectChance = 0f;
            shared.m_attack = null;
            shared.m_secondaryAttack = null;
            // Replaces the icon slots with one sprite; see BuildIcons for the empty and failure
            // cases.
            shared.m_icons = BuildIcons(shared.m_icons);
            ConfigureSharedData(shared);
            TintRenderers(beeswaxPrefab);
            SetupHandAttach(beeswaxPrefab, db);
            // Called last so the item's creation hook sees the finished shared data.
            CallOnCreateNew(itemDrop);

            return beeswaxPrefab;
        }

        private static void CallOnCreateNew(ItemDrop itemDrop)
        {
            if (OnCreateNewMethod == null)
            {
                BeeswaxPlugin.Log.LogWarning("ItemDrop.OnCreateNew was not found; skipping world-level init.");
                return;
            }

            // The two-parameter overload receives false as its second argument.
            var args = OnCreateNewMethod.GetParameters().Length >= 2
                ? new object[] { itemDrop, false }
                : new object[] { itemDrop };
            OnCreateNewMethod.Invoke(null, args);
        }

        /// <summary>
        /// Replaces any "attach" child with a new one built from the largest drop mesh: the attach
        /// node sits at that mesh's centre in prefab space and holds a scaled copy named
        /// "beeswax_visual", the name FindEquippedItemRoot searches for.
        /// </summary>
        private static void SetupHandAttach(GameObject beeswaxPrefab, ObjectDB db)
        {
            var oldAttach = beeswaxPrefab.transform.Find("attach");
            if (oldAttach != null)
            {
                // Unity defers Destroy to the end of the frame, so the old node still exists
                // during the search below; FindPrimaryDropRenderer skips renderers parented to
                // "attach" for that reason.
                UnityEngine.Object.Destroy(oldAttach.gameObject);
            }

            var srcRenderer = FindPrimaryDropRenderer(beeswaxPrefab);
            if (srcRenderer == null)
            {
                BeeswaxPlugin.Log.LogWarning("Beeswax prefab has no mesh for hand attach.");
                return;
            }

            var meshFilter = srcRenderer.GetComponent<MeshFilter>();
            if (meshFilter == null || meshFilter.sharedMesh == null)
            {
                BeeswaxPlugin.Log.LogWarning("Beeswax prefab mesh filter is missing for hand attach.");
                return;
            }

            var itemTransform = srcRenderer.transform;
            // Mesh bounds centre is scaled by the renderer's local scale, then rotated and offset
            // into prefab space; e.g. centre (0,0.1,0), scale 2, no rotation and position zero
            // give an attach point at (0,0.2,0).
            var handPivot = Vector3.Scale(meshFilter.sharedMesh.bounds.center, itemTransform.localScale);
            var attachPos = itemTransform.localPosition + itemTransform.localRotation * handPivot;

            var attach = new GameObject("attach");
            attach.transform.SetParent(beeswaxPrefab.transform, false);
            attach.transform.localPosition = attachPos;
            attach.transform.localRotation = itemTransform.localRotation;
            attach.transform.localScale = Vector3.one;

            // Subtracting the centre scaled by 0.14 puts the shrunken mesh's centre on the attach
            // origin; centre (0,0.1,0) gives a local position of (0,-0.014,0).
            var visualOffset = Vector3.Scale(meshFilter.sharedMesh.bounds.center, Vector3.one * HandVisualScale);
            var handVisual = new GameObject("beeswax_visual");
            handVisual.transform.SetParent(attach.transform, false);
            handVisual.transform.localPosition = HandVisualNudge - visualOffset;
            handVisual.transform.localRotation = Quaternion.Euler(HandVisualRotation);
            handVisual.transform.localScale = Vector3.one * HandVisualScale;

            var handFilter = handVisual.AddComponent<MeshFilter>();
            handFilter.sharedMesh = meshFilter.sharedMesh;
            var handRenderer = handVisual.AddComponent<MeshRenderer>();
            // Uses the drop renderer's materials, which TintRenderers has already tinted as
            // instances.
            handRenderer.sharedMaterials = srcRenderer.sharedMaterials;
        }

        /// <summary>
        /// After the game builds the right-hand item, keeps renderers under the attach node visible
        /// and disables every other mesh renderer under the found root, so only the small copy
        /// shows in hand.
        /// </summary>
        internal static void ConfigureEquippedHandVisual(VisEquipment visEquipment, string itemName)
        {
            if (visEquipment == null || itemName != PrefabName)
            {
                return;
            }

            var root = FindEquippedItemRoot(visEquipment, itemName);
            if (root == null)
            {
                return;
            }

            var attach = root.Find("attach");
            // The found root may itself be the attach node when FindEquippedItemRoot matched it
            // through its "beeswax_visual" child.
            if (attach == null && Utils.GetPrefabName(root.name) == "attach")
            {
                attach = root;
            }

            var renderers = root.GetComponentsInChildren<MeshRenderer>(true);
            foreach (var renderer in renderers)
            {
                // IsChildOf is also true for attach itself; when no attach node exists, every mesh
                // renderer under the root is disabled.
                if (attach != null && renderer.transform.IsChildOf(attach))
                {
                    renderer.enabled = true;
                    continue;
                }

                renderer.enabled = false;
            }
        }

        /// <summary>
        /// Returns the first transform in hierarchy order whose clone-stripped name equals the item
        /// name, or an attach node carrying the hand visual; null when neither is found.
        /// </summary>
        private static Transform FindEquippedItemRoot(VisEquipment visEquipment, string itemName)
        {
            foreach (var transform in visEquipment.GetComponentsInChildren<Transform>(true))
            {
                var baseName = Utils.GetPrefabName(transform.gameObject.name);
                if (baseName == itemName)
                {
                    return transform;
                }

                if (baseName == "attach" && transform.Find("beeswax_visual") != null)
                {
                    return transform;
                }
            }

            return null;
        }

        /// <summary>
        /// Picks the mesh renderer with the largest bounds volume; ties keep the earlier one, and
        /// flat meshes with zero volume are never chosen because the comparison starts at 0.
        /// </summary>
        private static MeshRenderer FindPrimaryDropRenderer(GameObject beeswaxPrefab)
        {
            MeshRenderer best = null;
            var bestVolume = 0f;
            foreach (var renderer in beeswaxPrefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer.transform.parent != null && renderer.transform.parent.name == "attach")
                {
                    continue;
                }

                var filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null)
                {
                    continue;
                }

                var bounds = filter.sharedMesh.bounds.size;
                var volume = bounds.x * bounds.y * bounds.z;
                if (volume <= bestVolume)
                {
                    continue;
                }

                bestVolume = volume;
                best = renderer;
            }

            return best;
        }

        private static ItemDrop.ItemData.SharedData CloneSharedData(ItemDrop.ItemData.SharedData source)
        {
            return MemberwiseClone(source);
        }

        /// <summary>
        /// object.MemberwiseClone is protected, so it is invoked through reflection to get a
        /// shallow copy of another object.
        /// </summary>
        private static T MemberwiseClone<T>(T source) where T : class
        {
            return typeof(object)
                .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(source, null) as T;
        }

        /// <summary>
        /// Fills an array the length of Honey's icon array with one sprite, or returns a
        /// one-element array when Honey has none; Honey's own array is kept when no sprite could be
        /// produced.
        /// </summary>
        private static Sprite[] BuildIcons(Sprite[] honeyIcons)
        {
            var sprite = GetIconSprite(honeyIcons);
            if (sprite == null)
            {
                return honeyIcons;
            }

            if (honeyIcons == null || honeyIcons.Length == 0)
            {
                return new[] { sprite };
            }

            var icons = new Sprite[honeyIcons.Length];
            for (int i = 0; i < icons.Length; i++)
            {
                icons[i] = sprite;
            }

            return icons;
        }

        /// <summary>
        /// Tries the cached sprite, then the embedded PNG, then a darkened copy of Honey's first
        /// icon; returns null only when all three fail.
        /// </summary>
        private static Sprite GetIconSprite(Sprite[] honeyIcons)
        {
            if (_iconSprite != null)
            {
                return _iconSprite;
            }

            var embedded = LoadEmbeddedIconSprite(honeyIcons);
            if (embedded != null)
            {
                _iconSprite = embedded;
                return _iconSprite;
            }

            if (honeyIcons == null || honeyIcons.Length == 0 || honeyIcons[0] == null)
            {
                return null;
            }

            _iconSprite = DarkenSprite(honeyIcons[0]);
            return _iconSprite;
        }

        private static Sprite LoadEmbeddedIconSprite(Sprite[] honeyIcons)
        {
            using (var stream = typeof(BeeswaxItem).Assembly.GetManifestResourceStream(EmbeddedIconResource))
            {
                if (stream == null)
                {
                    BeeswaxPlugin.Log.LogWarning("Embedded beeswax icon was not found in the mod DLL.");
                    return null;
                }

                // A single Read must return the whole resource; a short read is treated as
                // failure.
                var bytes = new byte[stream.Length];
                if (stream.Read(bytes, 0, bytes.Length) != bytes.Length)
                {
                    BeeswaxPlugin.Log.LogWarning("Failed to read embedded beeswax icon.");
                    return null;
                }

                // The 2x2 size is a placeholder; loading PNG data resizes the texture to the
                // image.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                if (!TryLoadPng(texture, bytes))
                {
                    UnityEngine.Object.Destroy(texture);
                    BeeswaxPlugin.Log.LogWarning("Failed to decode embedded beeswax icon.");
                    return null;
                }

                // Uses Honey's pixels-per-unit so the icon matches its scale, or 100 when Honey
                // has no icon.
                var pixelsPerUnit = honeyIcons != null && honeyIcons.Length > 0 && honeyIcons[0] != null
                    ? honeyIcons[0].pixelsPerUnit
                    : 100f;

                return Sprite.Create(
                    texture,
                    new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    pixelsPerUnit);
            }
        }

        /// <summary>
        /// Calls LoadImage by reflection: the static ImageConversion.LoadImage from the
        /// ImageConversion module first, then an instance Texture2D.LoadImage(byte[]); returns
        /// false when neither exists.
        /// </summary>
        private static bool TryLoadPng(Texture2D texture, byte[] pngBytes)
        {
            var imageConversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            if (imageConversion != null)
            {
                var loadImage = imageConversion.GetMethod(
                    "LoadImage",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(Texture2D), typeof(byte[]) },
                    null);
                if (loadImage != null)
                {
                    return (bool)loadImage.Invoke(null, new object[] { texture, pngBytes });
                }
            }

            var loadMethod = typeof(Texture2D).GetMethod(
                "LoadImage",
                BindingFlags.Public | BindingFlags.Instance,
                null,
                new[] { typeof(byte[]) },
                null);
            return loadMethod != null && (bool)loadMethod.Invoke(texture, new object[] { pngBytes });
        }

        /// <summary>
        /// Reads the sprite's region back by blitting its whole texture to a temporary render
        /// target, which works even if the source texture is not CPU-readable, then multiplies each
        /// pixel by the darken factors.
        /// </summary>
        private static Sprite DarkenSprite(Sprite source)
        {
            if (source == null)
            {
                return null;
            }

            var rect = source.textureRect;
            var width = (int)rect.width;
            var height = (int)rect.height;
            if (width <= 0 || height <= 0)
            {
                return null;
            }

            var sourceTexture = source.texture;
            var temp = RenderTexture.GetTemporary(sourceTexture.width, sourceTexture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(sourceTexture, temp);
            // ReadPixels reads from whatever render target is active, so the previous target is
            // saved and restored around it.
            var previous = RenderTexture.active;
            RenderTexture.active = temp;
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.ReadPixels(new Rect(rect.x, rect.y, width, height), 0, 0);
            texture.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temp);

            var pixels = texture.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                var c = pixels[i];
                pixels[i] = new Color(
                    c.r * IconDarkenRed,
                    c.g * IconDarkenGreen,
                    c.b * IconDarkenBlue,
                    c.a);
            }

            texture.SetPixels(pixels);
            texture.Apply();

            // Pivot is converted from pixels to a fraction of the cropped size; pivot (32,32) on a
            // 64x64 region becomes (0.5,0.5).
            return Sprite.Create(
                texture,
                new Rect(0, 0, width, height),
                new Vector2(source.pivot.x / width, source.pivot.y / height),
                source.pixelsPerUnit);
        }

        /// <summary>
        /// Multiplies _Color on every material instance of every renderer, including inactive ones,
        /// by the same factors as the icon.
        /// </summary>
        private static void TintRenderers(GameObject prefab)
        {
            var renderers = prefab.GetComponentsInChildren<Renderer>(true);
            foreach (var renderer in renderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                // Access materials instance so we do not mutate shared assets.
                var materials = renderer.materials;
                foreach (var material in materials)
                {
                    if (material == null || !material.HasProperty("_Color"))
                    {
                        continue;
                    }

                    var c = material.color;
                    material.color = new Color(
                        c.r * IconDarkenRed,
                        c.g * IconDarkenGreen,
                        c.b * IconDarkenBlue,
                        c.a);
                }
            }
        }

        /// <summary>
        /// Links an item to the template data before Humanoid equips it.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class EquipItemPatch
        {
            private static void Prefix(ItemDrop.ItemData item)
            {
                BeeswaxItem.EnsureItemConfigured(item);
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[]
        {
            typeof(ItemDrop.ItemData),
            typeof(int),
            typeof(bool),
            typeof(float),
            typeof(int),
            typeof(bool)
        })]
        private static class TooltipPatch
        {
            // Swaps the two-handed line in this item's tooltip for the one-handed one.
            private static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                if (!BeeswaxItem.IsBeeswaxItem(item))
                {
                    return;
                }

                __result = __result.Replace("\n$item_twohanded", "\n$item_onehanded");
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDBAwakePatch
        {
            /// <summary>
            /// ObjectDB Awake, CopyOtherDB and Game Start all call Register; repeats are harmless
            /// because every step checks before adding.
            /// </summary>
            private static void Postfix(ObjectDB __instance)
            {
                BeeswaxItem.Register(__instance);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        private static class ObjectDBCopyPatch
        {
            private static void Postfix(ObjectDB __instance)
            {
                BeeswaxItem.Register(__instance);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetSceneAwakePatch
        {
            /// <summary>
            /// Covers a ZNetScene created after registration; Register also handles a scene that
            /// already exists.
            /// </summary>
            private static void Postfix(ZNetScene __instance)
            {
                BeeswaxItem.RegisterWithZNetScene(__instance);
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class GameStartPatch
        {
            private static void Postfix()
            {
                if (ObjectDB.instance != null)
                {
                    BeeswaxItem.Register(ObjectDB.instance);
                }
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static class ItemDropAwakePatch
        {
            /// <summary>
            /// For spawned or loaded copies other than the template, links them to the registered
            /// prefab's shared data and drop prefab, and activates them if inactive.
            /// </summary>
            private static void Postfix(ItemDrop __instance)
            {
                if (ObjectDB.instance == null)
                {
                    return;
                }

                var baseName = Utils.GetPrefabName(__instance.gameObject.name);
                if (baseName != BeeswaxItem.PrefabName)
                {
                    return;
                }

                if (BeeswaxItem.IsTemplateInstance(__instance.gameObject))
                {
                    return;
                }

                var instancePrefab = ObjectDB.instance.GetItemPrefab(baseName);
                if (instancePrefab == null)
                {
                    return;
                }

                var itemDrop = instancePrefab.GetComponent<ItemDrop>();
                if (itemDrop == null)
                {
                    return;
                }

                __instance.m_itemData.m_shared = itemDrop.m_itemData.m_shared;
                __instance.m_itemData.m_dropPrefab = instancePrefab;

                if (!__instance.gameObject.activeSelf)
                {
                    __instance.gameObject.SetActive(true);
                }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "SetRightBackItem")]
        private static class VisEquipmentSetRightBackItemPatch
        {
            /// <summary>
            /// Replaces this item's hash with 0 before the back-slot item is set, so it is never
            /// shown on the character's back.
            /// </summary>
            private static void Prefix(ref int itemHash)
            {
                if (itemHash == BeeswaxItem.PrefabHash)
                {
                    itemHash = 0;
                }
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "SetRightItem")]
        private static class VisEquipmentSetRightItemPatch
        {
            /// <summary>
            /// Both right-hand setters run the same renderer cleanup whenever this item's hash is
            /// set.
            /// </summary>
            private static void Postfix(VisEquipment __instance, int itemHash)
            {
                if (itemHash != BeeswaxItem.PrefabHash)
                {
                    return;
                }

                BeeswaxItem.ConfigureEquippedHandVisual(__instance, BeeswaxItem.PrefabName);
            }
        }

        [HarmonyPatch(typeof(VisEquipment), "SetRightItemVisual")]
        private static class VisEquipmentSetRightItemVisualPatch
        {
            private static void Postfix(VisEquipment __instance, int itemHash)
            {
                if (itemHash != BeeswaxItem.PrefabHash)
                {
                    return;
                }

                BeeswaxItem.ConfigureEquippedHandVisual(__instance, BeeswaxItem.PrefabName);
            }
        }
    }
}
