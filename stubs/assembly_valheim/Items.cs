// Stand-in of the game's items: ItemDrop with its ItemData and SharedData, Inventory on a grid,
// ObjectDB, EffectList, status effects, hits and damage. Plain behaviour written from the add-ons'
// calls and comments.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Imitates the game's item types: item data with shared per-kind data, a grid inventory, the item
/// database, and effect, status-effect and hit types. ObjectDB indexes its item prefabs by the
/// stable hash of their names on Awake and again in CopyOtherDB. Inventory.AddItem by name looks
/// the prefab up there, copies its ItemData with Clone and sets the per-copy fields, while
/// SharedData stays common to all copies. Inventory fills its grid row by row from the top left,
/// first topping up stacks of the same name and quality, and calls m_onChanged when it changes.
/// </summary>
[Serializable]
public struct DamageTypes
{
    public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
}

/// <summary>
/// Empty in this stub; the game's Attack holds an attack's settings and runs the attack.
/// </summary>
[Serializable]
public class Attack { }

public class StatusEffect : ScriptableObject
{
    public float m_ttl;
    internal float m_time;
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
}

public class SEMan
{
    public static readonly int s_statusEffectSoftDeath = "SoftDeath".GetStableHashCode();
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    /// <summary>
    /// Any hash makes a blank effect here, named by the hash's decimal text and timed by ttl, and
    /// it replaces an effect of that name. The game instead looks the hash up among its defined
    /// status effects.
    /// </summary>
    public StatusEffect AddStatusEffect(int nameHash, float ttl)
    {
        RemoveStatusEffect(nameHash, true);
        var se = ScriptableObject.CreateInstance<StatusEffect>();
        se.name = nameHash.ToString();
        se.m_ttl = ttl;
        m_statusEffects.Add(se);
        return se;
    }
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(s => s.name == nameHash.ToString());
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(s => s.name == nameHash.ToString()) > 0;
    public void Update(float dt)
    {
        foreach (var s in m_statusEffects) s.m_time += dt;
        m_statusEffects.RemoveAll(s => s.IsDone());
    }
}

public class HitData
{
    public enum HitType
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld,
        Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean, Lava,
        Obliterated, Drawbridge
    }
    public DamageTypes m_damage;
    public HitType m_hitType;
    public ZDOID m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public Character GetAttacker() => ZNetScene.instance?.FindInstance(m_attacker)?.GetComponent<Character>();
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];
    /// <summary>What the effects made, for a test or the host to see (nothing is drawn or heard).</summary>
    public static readonly List<GameObject> s_created = new List<GameObject>();

    /// <summary>Makes each enabled effect prefab at the position.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID sourceID)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null || (e.m_variant >= 0 && variant >= 0 && e.m_variant != variant)) continue;
            var go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            go.transform.localScale *= scale;
            made.Add(go);
        }
        s_created.AddRange(made);
        return made.ToArray();
    }
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable }
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public AnimationState m_animationState;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen;
            public StatusEffect m_consumeStatusEffect, m_setStatusEffect, m_equipStatusEffect, m_attackStatusEffect;
            public float m_attackStatusEffectChance;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public DamageTypes m_damages, m_damagesPerLevel;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public float m_equipDuration = 0.5f;
            public EffectList m_equipEffect = new EffectList();
            public EffectList m_unequipEffect = new EffectList();
            public EffectList m_holdStartEffect = new EffectList();
            public EffectList m_buildEffect = new EffectList();
            public PieceTable m_buildPieces;
            public float m_blockPower, m_blockPowerPerLevel, m_timedBlockBonus, m_attackForce, m_backstabBonus = 1f, m_movementModifier;
            public bool m_blockable;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            /// <summary>Refinement at the forge: the chance to go up a level, and to break on failure.</summary>
            public float m_upgradeChance = 1f;
            public float m_breakChance;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public bool m_cheated;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        /// <summary>A copy that shares the SharedData, as the game's item copies do.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public bool IsEquipable() => m_shared.m_itemType is ItemType.Tool or ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Helmet or ItemType.Shield or ItemType.Torch or ItemType.Bow or ItemType.Chest or ItemType.Legs or ItemType.Shoulder;
        public bool IsTwoHanded() => m_shared.m_itemType is ItemType.TwoHandedWeapon or ItemType.Bow or ItemType.TwoHandedWeaponLeft;
        public string GetTooltip() => GetTooltip(this, m_quality, false, m_worldLevel, m_stack, false);

        /// <summary>The item's description lines; says whether it is held in one hand or two.</summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool showQuality)
        {
            // The game's tooltip also shows details such as weight and damage; this one builds
            // only the description and these few token lines.
            var text = item.m_shared.m_description;
            if (item.IsEquipable())
                text += item.m_shared.m_animationState == AnimationState.OneHanded && !item.IsTwoHanded() ? "\n$item_onehanded" : "\n$item_twohanded";
            if (item.m_shared.m_maxQuality > 1) text += $"\n$item_quality: {qualityLevel}";
            if (item.m_shared.m_useDurability) text += $"\n$item_durability: {item.m_durability:0}/{item.GetMaxDurability(qualityLevel):0}";
            if (stackOverride > 1) text += $"\n$item_stack: {stackOverride}";
            return text;
        }
    }

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject.name));
    }

    /// <summary>Gives a new world item its world level.</summary>
    public static void OnCreateNew(ItemDrop item) => item.m_itemData.m_worldLevel = Game.m_worldLevel;

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Math.Max(1, m_itemData.m_shared.m_maxStackSize));
    }

    /// <summary>Makes a world item of the item's drop prefab carrying this item.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item?.m_dropPrefab == null) return null;
        var drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.gameObject.SetActive(true);
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.SetStack(drop.m_itemData.m_stack);
        return drop;
    }

    /// <summary>Every world item, for the game's searches.</summary>
    public static List<ItemDrop> GetInstances() => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.InstanceID).ToList();
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public string m_name;
    private readonly int m_width, m_height;
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    private void Changed() => m_onChanged?.Invoke();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { slot = new Vector2i(x, y); return true; }
        slot = new Vector2i(-1, -1);
        return false;
    }

    /// <summary>Adds to a stack of the same item where there is room, else to a free slot; false when full.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_maxStackSize > 1)
        {
            foreach (var other in m_inventory)
            {
                if (other.m_shared.m_name != item.m_shared.m_name || other.m_quality != item.m_quality || other.m_stack >= other.m_shared.m_maxStackSize) continue;
                int moved = Math.Min(item.m_stack, other.m_shared.m_maxStackSize - other.m_stack);
                other.m_stack += moved;
                item.m_stack -= moved;
                if (item.m_stack == 0) { Changed(); return true; }
            }
        }
        if (!FindEmptySlot(out var slot)) { Changed(); return false; }
        return AddItem(item, slot);
    }

    /// <summary>Puts the item into one slot; false when the slot is taken or outside the grid.</summary>
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height || GetItemAt(pos.x, pos.y) != null) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    /// <summary>Makes the named item from its ObjectDB prefab and adds it at the position, else anywhere.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool cheated, bool pickedUp, bool dropIfFullInv)
    {
        var prefab = ObjectDB.instance?.GetItemPrefab(name);
        var drop = prefab?.GetComponent<ItemDrop>();
        if (drop == null) return null;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName;
        item.m_cheated = cheated;
        item.m_durability = item.GetMaxDurability();
        if (AddItem(item, position) || AddItem(item)) return item;
        if (dropIfFullInv && Player.m_localPlayer != null)
            ItemDrop.DropItem(item, stack, Player.m_localPlayer.transform.position + Player.m_localPlayer.transform.forward, Quaternion.identity);
        return null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    /// <summary>Takes an amount off the stack; the item goes when its stack is empty.</summary>
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items) if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    /// <summary>Takes the items of another database (the game does this when a world loads).</summary>
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        UpdateRegisters();
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out var p) ? p : null;
}
