// Stand-in of the game's characters: Character (health, death, hits, messages), Humanoid
// (equipment, inventory, attacks, what it looks at), Player and its profile, Skills, VisEquipment,
// the creatures' AI and taming. Plain behaviour written from the add-ons' calls and comments.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 25f;
    public ZSyncAnimation m_zanim;
    protected ZNetView m_nview;
    private HitData m_lastHit;
    private readonly SEMan m_seman = new SEMan();
    protected bool m_dead;
    public bool m_onGround = true;
    public bool m_staggering;
    public bool m_blocking;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
    }
    protected virtual void Update() => m_seman.Update(Time.deltaTime);

    public float GetHealth() => m_health;
    public bool IsDead() => m_dead;
    public bool IsOnGround() => m_onGround;
    public bool IsStaggering() => m_staggering;
    public bool IsBlocking() => m_blocking;
    public virtual bool InAttack() => false;
    public virtual bool IsPlayer() => false;
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    /// <summary>Takes the hit's damage; a hit that leaves no health kills.</summary>
    public void Damage(HitData hit)
    {
        if (m_dead) return;
        m_lastHit = hit;
        // Subtracts the raw total, with none of the game's resistances, armour or blocking.
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) { m_dead = true; OnDeath(); }
    }
    protected virtual void OnDeath() { }

    /// <summary>Shows a message to this character, when it is the local player.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon)
    {
        if (this == Player.m_localPlayer) MessageHud.instance?.ShowMessage(type, msg, amount, icon);
    }
    public void Message(MessageHud.MessageType type, string msg) => Message(type, msg, 0, null);
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected VisEquipment m_visEquipment;
    protected GameObject m_hovering;
    protected bool m_inAttack;

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
    public virtual GameObject GetHoverObject() => m_hovering;
    /// <summary>What the character looks at (set by the game's camera ray; here by the host or a test).</summary>
    public void SetHoverObject(GameObject go) => m_hovering = go;
    public override bool InAttack() => m_inAttack;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable()) return false;
        // Only a helmet slot and a right-hand slot exist: any other equipable type, shields and
        // armour included, takes the right hand, whereas the game has a slot for each type.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet)
        {
            if (m_helmetItem != null) m_helmetItem.m_equipped = false;
            m_helmetItem = item;
        }
        else
        {
            if (m_rightItem != null) m_rightItem.m_equipped = false;
            m_rightItem = item;
        }
        item.m_equipped = true;
        if (triggerEquipEffects) TriggerEquipEffect(item);
        SetupVisEquipment();
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        else if (m_helmetItem == item) m_helmetItem = null;
        else return;
        item.m_equipped = false;
        SetupVisEquipment();
    }

    private void TriggerEquipEffect(ItemDrop.ItemData item)
    {
        if (item?.m_shared?.m_equipEffect != null) item.m_shared.m_equipEffect.Create(transform.position, transform.rotation, transform, 1f, -1, GetZDOID());
    }

    protected void SetupVisEquipment()
    {
        if (m_visEquipment == null) return;
        m_visEquipment.SetRightItem(m_rightItem?.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name.GetStableHashCode() : 0);
        m_visEquipment.SetHelmetItem(m_helmetItem?.m_dropPrefab != null ? m_helmetItem.m_dropPrefab.name.GetStableHashCode() : 0);
    }

    /// <summary>Uses an item from the inventory: equips it, or unequips it when it is held.</summary>
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        // Only equips or unequips; the game also eats food and uses consumables through this call.
        if (item.m_equipped) UnequipItem(item); else EquipItem(item);
    }

    /// <summary>An attack with the held item: hits the piece looked at, else the target.</summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // The hit lands at once and in full; the game plays an attack animation and hits later.
        if (m_inAttack || m_rightItem == null) return false;
        m_inAttack = true;
        var damage = m_rightItem.m_shared.m_damages;
        var hit = new HitData { m_damage = damage, m_hitType = IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit };
        hit.SetAttacker(this);
        var wear = m_hovering != null ? m_hovering.GetComponentInParent<WearNTear>() : null;
        if (wear != null) wear.Damage(hit);
        else if (target != null) target.Damage(hit);
        m_inAttack = false;
        return true;
    }
}

public class PlayerProfile
{
    private readonly long m_playerID;
    public string m_playerName;
    /// <summary>The character's saved data: skills and custom data.</summary>
    internal readonly Dictionary<Skills.SkillType, (float level, float accumulator)> m_skills = new Dictionary<Skills.SkillType, (float, float)>();
    internal readonly Dictionary<string, string> m_customData = new Dictionary<string, string>();
    /// <summary>Time since the character's last death, so a character spawned again keeps its soft-death period.</summary>
    internal float m_hardDeathTimer = 999999f;
    public readonly Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();
    /// <summary>Whether the next save succeeds (a full disk, say, makes it fail).</summary>
    public bool m_canSave = true;
    /// <summary>The helmet the character wears: put on when it spawns, shown at character select.</summary>
    public string m_previewHelmet;

    public PlayerProfile(string name, long playerID) { m_playerName = name; m_playerID = playerID; }
    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;

    /// <summary>Stores the player's data in the profile.</summary>
    public void SavePlayerData(Player player) => player.Save(this);
    public void LoadPlayerData(Player player) => player.Load(this);
    public bool Save()
    {
        // Only copies the player's data into this object and returns m_canSave; the game writes
        // the profile to disk.
        if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == m_playerID) SavePlayerData(Player.m_localPlayer);
        return m_canSave;
    }
    public void IncrementStat(PlayerStatType stat, float amount) => m_playerStats[stat] = (m_playerStats.TryGetValue(stat, out var v) ? v : 0f) + amount;
}

public enum PlayerStatType { Deaths, CraftsOrUpgrades, Builds, Jumps, Cheats, EnemyKills, BeesHarvested, ItemsPickedUp }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private Skills m_skills;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private long m_playerID;
    private float m_hardDeathTimer = 999999f;
    /// <summary>A death within this long after the last costs no skills (the soft-death period).</summary>
    public float m_hardDeathCooldown = 600f;
    public bool m_inCutscene, m_teleporting, m_attached;
    public readonly List<string> m_actionQueue = new List<string>();
    public bool m_radialOpen;

    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>();
    }
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    protected override void Update()
    {
        base.Update();
        m_hardDeathTimer += Time.deltaTime;
        if (this != m_localPlayer) return;
        if (CheckKeyboardRadialPressed()) m_radialOpen = true;
    }

    /// <summary>Whether the emote radial is asked for this frame.</summary>
    private bool CheckKeyboardRadialPressed() => ZInput.GetButtonDown("OpenRadial") || ZInput.GetButtonDown("OpenEmote");

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public void SetPlayerID(long id, string name) { m_playerID = id; m_name = name; }
    public Skills GetSkills() => m_skills;
    public bool InCutscene() => m_inCutscene;
    public bool IsTeleporting() => m_teleporting;
    public bool IsAttached() => m_attached;
    public int GetActionQueueCount() => m_actionQueue.Count;
    public bool HardDeath() => m_hardDeathTimer > m_hardDeathCooldown;
    public void ClearHardDeath() => m_hardDeathTimer = m_hardDeathCooldown + 1f;

    /// <summary>Called when the character has spawned into the world.</summary>
    public void OnSpawned(bool spawnValkyrie) { }

    /// <summary>A death costs skills unless it comes within the soft-death period of the last.</summary>
    protected override void OnDeath()
    {
        bool hard = HardDeath();
        if (hard) m_skills?.OnDeath();
        m_hardDeathTimer = 0f;
        GetSEMan().AddStatusEffect(SEMan.s_statusEffectSoftDeath, m_hardDeathCooldown);
        Game.instance?.GetPlayerProfile()?.IncrementStat(PlayerStatType.Deaths, 1f);
    }

    /// <summary>Writes the character's skills and custom data into its profile.</summary>
    public void Save(PlayerProfile profile)
    {
        profile.m_skills.Clear();
        if (m_skills != null) foreach (var s in m_skills.GetSkillList()) profile.m_skills[s.m_info.m_skill] = (s.m_level, s.m_accumulator);
        profile.m_customData.Clear();
        foreach (var p in m_customData) profile.m_customData[p.Key] = p.Value;
        profile.m_hardDeathTimer = m_hardDeathTimer;
    }

    public void Load(PlayerProfile profile)
    {
        m_customData = new Dictionary<string, string>(profile.m_customData);
        m_hardDeathTimer = profile.m_hardDeathTimer;
        if (!HardDeath()) GetSEMan().AddStatusEffect(SEMan.s_statusEffectSoftDeath, m_hardDeathCooldown - m_hardDeathTimer);
        if (m_skills == null) return;
        foreach (var p in profile.m_skills) { var s = m_skills.GetSkill(p.Key); s.m_level = p.Value.level; s.m_accumulator = p.Value.accumulator; }
    }

    public void UseHotbarItem(int index)
    {
        var item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(m_inventory, item, false);
    }

    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills?.RaiseSkill(skill, value);
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Dodge = 108, Ride = 110, All = 999
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;
        public Skill(SkillDef info) { m_info = info; }
        /// <summary>XP to the next level; reaching it raises the level and drops the overshoot.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor * Game.m_skillGainRate;
            float next = GetNextLevelRequirement();
            if (m_accumulator < next) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }
        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level) + 1f, 1.5f) * 0.5f + 0.5f;
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    /// <summary>Share lost on death at the world's normal setting (5%).</summary>
    public float m_DeathLowerFactor = 0.05f;
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    private Player m_player;

    private void Awake() => m_player = GetComponent<Player>();

    public Skill GetSkill(SkillType type)
    {
        if (m_skillData.TryGetValue(type, out var s)) return s;
        var def = m_skills.FirstOrDefault(d => d.m_skill == type) ?? new SkillDef { m_skill = type };
        return m_skillData[type] = new Skill(def);
    }
    public List<Skill> GetSkillList() => m_skillData.Values.ToList();

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        if (GetSkill(skillType).Raise(factor))
            m_player?.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant());
    }

    /// <summary>The game's loss on death: every skill lowered by the world's share, progress cleared.</summary>
    public void OnDeath()
    {
        float factor = m_DeathLowerFactor * Game.m_skillReductionRate;
        foreach (var s in m_skillData.Values) { s.m_level -= s.m_level * factor; s.m_accumulator = 0f; }
        m_player?.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
    }
}

public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public bool m_isArmorStand;
    public Transform m_rightHand;
    public Transform m_backTool;
    public Transform m_helmet;
    public ZNetView m_nViewOverride;
    private ZNetView m_nview;
    private int m_rightItemHash, m_currentRightItemHash, m_rightBackItemHash, m_currentRightBackItemHash;
    private int m_helmetItemHash, m_currentHelmetItemHash;
    private GameObject m_rightItemInstance, m_rightBackItemInstance, m_helmetItemInstance;
    public int m_hairItemHash;
    public int m_currentHairItemHash;

    private void Awake() => m_nview = m_nViewOverride != null ? m_nViewOverride : GetComponent<ZNetView>();
    private void Update() => CustomUpdate();

    public void CustomUpdate() => UpdateEquipmentVisuals();

    public void SetRightItem(int itemHash) => m_rightItemHash = itemHash;
    public void SetRightBackItem(int itemHash) => m_rightBackItemHash = itemHash;
    public void SetHelmetItem(int itemHash) => m_helmetItemHash = itemHash;

    /// <summary>Shows the equipped items as objects under the character, when they change.</summary>
    private void UpdateEquipmentVisuals()
    {
        if (m_currentRightItemHash != m_rightItemHash) SetRightItemVisual(m_rightItemHash);
        if (m_currentRightBackItemHash != m_rightBackItemHash) Replace(ref m_rightBackItemInstance, ref m_currentRightBackItemHash, m_rightBackItemHash, m_backTool);
        if (m_currentHelmetItemHash != m_helmetItemHash) Replace(ref m_helmetItemInstance, ref m_currentHelmetItemHash, m_helmetItemHash, m_helmet);
        m_currentHairItemHash = GetHairItem(m_hairItemHash);
    }

    private void SetRightItemVisual(int itemHash) => Replace(ref m_rightItemInstance, ref m_currentRightItemHash, itemHash, m_rightHand);

    /// <summary>Swaps the object shown at a joint for the item of the hash.</summary>
    private void Replace(ref GameObject instance, ref int current, int hash, Transform joint)
    {
        if (instance != null) Destroy(instance);
        current = hash;
        instance = AttachItem(hash, joint);
    }

    /// <summary>The hair worn: trimmed ("...Helmet") while a helmet is on.</summary>
    private int GetHairItem(int itemHash) => m_helmetItemHash != 0 && itemHash != 0 ? (itemHash + "Helmet").GetStableHashCode() : itemHash;

    private GameObject AttachItem(int hash, Transform joint)
    {
        if (hash == 0 || ObjectDB.instance == null) return null;
        var prefab = ObjectDB.instance.GetItemPrefab(hash);
        if (prefab == null) return null;
        bool keep = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try
        {
            var go = Instantiate(prefab, joint != null ? joint : transform, false);
            go.name = prefab.name;
            go.SetActive(true);
            foreach (var c in go.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            return go;
        }
        finally { ZNetView.m_forceDisableInit = keep; }
    }
}

public class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;
    private MaterialPropertyBlock m_propertyBlock;
    private void Awake() => instance = this;
    private void Start() => m_propertyBlock ??= new MaterialPropertyBlock();

    /// <summary>Gives a character's renderers the shared property block.</summary>
    public void RegisterRenderers(GameObject gameObject)
    {
        foreach (var r in gameObject.GetComponentsInChildren<Renderer>(true)) r.SetPropertyBlock(m_propertyBlock);
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_walkSpeed = 2f;
    public float m_runSpeed = 4f;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    protected Character m_character;
    protected bool m_moving;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    /// <summary>Moves towards the point; true once within the distance.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (Utils.DistanceXZ(transform.position, point) <= dist) { StopMoving(); return true; }
        if (Pathfinding.instance != null && !Pathfinding.instance.HavePath(transform.position, point, m_pathAgentType)) { StopMoving(); return false; }
        m_moving = true;
        var target = new Vector3(point.x, transform.position.y, point.z);
        // Slides the transform straight at the point; the game steers the character along a
        // navmesh path.
        transform.position = Vector3.MoveTowards(transform.position, target, (run ? m_runSpeed : m_walkSpeed) * dt);
        return Utils.DistanceXZ(transform.position, point) <= dist;
    }

    private void StopMoving() => m_moving = false;
    public bool IsMoving() => m_moving;
}

public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    private ItemDrop m_consumeTarget;
    private float m_consumeSearchTimer;
    private Tameable m_tamable;
    public int m_eaten;

    protected override void Awake() { base.Awake(); m_tamable = GetComponent<Tameable>(); }

    /// <summary>A hungry animal looks for food, walks to it and eats it.</summary>
    private void Update()
    {
        float dt = Time.deltaTime;
        if (m_character != null && m_character.IsDead()) return;
        if (m_tamable == null || !m_tamable.IsHungry()) { m_consumeTarget = null; return; }
        if (m_consumeTarget == null)
        {
            m_consumeSearchTimer += dt;
            if (m_consumeSearchTimer < m_consumeSearchInterval) return;
            m_consumeSearchTimer = 0f;
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
            if (m_consumeTarget == null) return;
        }
        if (MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false))
        {
            var food = m_consumeTarget;
            m_consumeTarget = null;
            if (food == null) return;
            m_eaten++;
            m_tamable?.OnConsumedItem(food);
            if (food.m_itemData.m_stack > 1) food.SetStack(food.m_itemData.m_stack - 1);
            else if (ZNetScene.instance != null) ZNetScene.instance.Destroy(food.gameObject);
            else Destroy(food.gameObject);
        }
    }

    /// <summary>The nearest world item in range that the animal can eat.</summary>
    public ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop best = null;
        float bestDist = float.MaxValue;
        foreach (var item in ItemDrop.GetInstances())
        {
            if (!CanConsume(item.m_itemData)) continue;
            float d = Vector3.Distance(item.transform.position, transform.position);
            if (d <= maxRange && d < bestDist) { best = item; bestDist = d; }
        }
        return best;
    }

    private bool CanConsume(ItemDrop.ItemData item) => m_consumeItems.Any(c => c != null && c.m_itemData.m_shared.m_name == item.m_shared.m_name);
}

public class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f;
    public float m_fedDuration = 30f;
    private ZNetView m_nview;
    private void Awake() => m_nview = GetComponent<ZNetView>();

    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    private bool IsFed() => m_nview != null && m_nview.IsValid() && ZNet.instance != null && ZNet.instance.GetTime().Ticks < m_nview.GetZDO().GetLong("TameLastFeeding") + TimeSpan.FromSeconds(m_fedDuration).Ticks;
    public bool IsHungry() => !IsFed();

    /// <summary>Eating starts (or goes on with) taming.</summary>
    public void OnConsumedItem(ItemDrop item)
    {
        if (m_nview == null || !m_nview.IsValid() || ZNet.instance == null) return;
        m_nview.GetZDO().Set("TameLastFeeding", ZNet.instance.GetTime().Ticks);
    }

    /// <summary>While fed, the taming time left counts down in the ZDO; at 0 the animal is tamed.</summary>
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsTamed() || !IsFed()) return;
        float left = m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) - Time.deltaTime;
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, Math.Max(0f, left));
        if (left <= 0f) m_nview.GetZDO().Set(ZDOVars.s_tamed, true);
    }

    public string GetHoverText()
    {
        var c = GetComponent<Character>();
        string text = Localization.instance.Localize(c != null ? c.m_name : name);
        if (IsTamed()) return text + " ( $hud_tame )";
        return text + (IsHungry() ? " ( $hud_tamehungry )" : " ( $hud_tameinprogress )");
    }
}

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { None, Humanoid, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, HumanoidBig, BigFish, GoblinBruteSize, HumanoidBigNoSwim, Abomination, SeekerQueen }
    public static Pathfinding instance;
    private void Awake() => instance = this;

    /// <summary>A path exists unless a solid piece stands on the straight way.</summary>
    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType) =>
        !Physics.Linecast(from + Vector3.up * 0.5f, to + Vector3.up * 0.5f, LayerMask.GetMask("piece", "static_solid", "Default"));
}
