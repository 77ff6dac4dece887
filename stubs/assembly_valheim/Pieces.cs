// Stand-in of the game's buildings and world objects: Piece, PieceTable, WearNTear (wear, wetness,
// damage), crafting stations, Container, Beehive, Destructible, DropOnDestroyed, PrivateArea.
// Plain behaviour written from the add-ons' calls and comments.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads }
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_primaryTarget;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour { }
public class StationExtension : MonoBehaviour { }
public class Floating : MonoBehaviour { }

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }
    public MaterialType m_materialType;
    public float m_health = 100f;
    public Piece m_piece;
    private ZNetView m_nview;
    private float m_updateTimer;
    /// <summary>Rain on the world, for IsWet; a roof (a piece above) keeps a piece dry.</summary>
    public static bool s_raining;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_health, -1f) < 0f) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
    }
    private void Start() { }

    private void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 1f) return;
        m_updateTimer = 0f;
        UpdateWear();
    }

    /// <summary>A wet piece wears down each second.</summary>
    private void UpdateWear()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (IsWet()) m_nview.GetZDO().Set(ZDOVars.s_health, GetHealth() - 1f);
    }

    /// <summary>Wet in rain without a roof; stone and iron do not take water.</summary>
    private bool IsWet()
    {
        if (!s_raining || m_materialType == MaterialType.Stone || m_materialType == MaterialType.Marble) return false;
        return !Physics.Linecast(transform.position + Vector3.up * 2f, transform.position + Vector3.up * 30f, LayerMask.GetMask("piece"));
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    /// <summary>Lowers health by the hit; at 0 the piece is destroyed.</summary>
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        // The hit's total comes straight off health in this stub, with none of the material damage
        // modifiers the game's WearNTear applies first.
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) ZNetScene.instance?.Destroy(gameObject);
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;
    private ZNetView m_nview;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // The inventory lives only in this component and is never written to the ZDO. The game's
        // container saves its contents in the ZDO, so reloads and other clients see them.
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }
    public Inventory GetInventory() => m_inventory;
    /// <summary>In use while this client has it open.</summary>
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse)
    {
        m_inUse = inUse;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }
}

public class Beehive : MonoBehaviour
{
    public string m_name = "$piece_beehive";
    public ItemDrop m_honeyItem;
    public float m_secPerUnit = 10f;
    public int m_maxHoney = 4;
    public Transform m_spawnPoint;
    public EffectList m_spawnEffect = new EffectList();
    public string m_checkText = "$piece_beehive_check";
    public string m_extractText = "$piece_beehive_extract";
    public string m_areYouOkText = "$piece_beehive_areyouok";
    /// <summary>Whether the hive stands in a biome bees like.</summary>
    public bool m_biomeOk = true;
    public bool m_hasFreeSpace = true;
    private ZNetView m_nview;
    private float m_updateTimer;

    private void Awake() => m_nview = GetComponent<ZNetView>();
    private void Update()
    {
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 1f) return;
        m_updateTimer = 0f;
        UpdateBees();
    }

    private int GetHoneyLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level) : 0;

    /// <summary>On the owner, fills the honey level with the game time that has passed.</summary>
    public void UpdateBees()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !CheckBiome() || !HaveFreeSpace()) return;
        var zdo = m_nview.GetZDO();
        var now = ZNet.instance.GetTime();
        long last = zdo.GetLong(ZDOVars.s_lastTime);
        zdo.Set(ZDOVars.s_lastTime, now.Ticks);
        if (last == 0) return;
        float product = zdo.GetFloat("product") + (float)Math.Max(0, (now - new DateTime(last)).TotalSeconds);
        if (product > m_secPerUnit)
        {
            int units = (int)(product / m_secPerUnit);
            zdo.Set(ZDOVars.s_level, Math.Min(m_maxHoney, GetHoneyLevel() + units));
            product -= units * m_secPerUnit;
        }
        zdo.Set("product", product);
    }

    /// <summary>
    /// This is a fixed flag, not a biome check: the game's beehive checks the biome at its
    /// position. HaveFreeSpace below likewise gives a flag where the game tests for cover above the
    /// hive.
    /// </summary>
    public bool CheckBiome() => m_biomeOk;
    public bool HaveFreeSpace() => m_hasFreeSpace;

    public string GetHoverText()
    {
        if (!PrivateArea.CheckAccess(transform.position, 0f, false, false)) return Localization.instance.Localize(m_name + "\n$piece_noaccess");
        int level = GetHoneyLevel();
        string amount = level > 0 ? $"( {Localization.instance.Localize(m_honeyItem.m_itemData.m_shared.m_name)} x {level} )" : "( $piece_container_empty )";
        return Localization.instance.Localize(m_name + " " + amount + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (level > 0 ? m_extractText : m_checkText));
    }

    /// <summary>With honey, extracts it; without, says how the bees are.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        if (GetHoneyLevel() > 0) { Extract(); Game.instance?.IncrementPlayerStat(PlayerStatType.BeesHarvested, 1f); }
        else character.Message(MessageHud.MessageType.Center, m_areYouOkText);
        return true;
    }

    /// <summary>
    /// This stub runs the extraction in place; the game's Extract sends it as an RPC to the hive's
    /// owner.
    /// </summary>
    private void Extract() => RPC_Extract(0L);

    /// <summary>Drops the stored honey at the spawn point and empties the hive.</summary>
    public void RPC_Extract(long caller)
    {
        int level = GetHoneyLevel();
        if (level <= 0) return;
        m_spawnEffect.Create(m_spawnPoint.position, Quaternion.identity, null, 1f, -1, ZDOID.None);
        for (int i = 0; i < level; i++)
            ItemDrop.DropItem(m_honeyItem.m_itemData, 1, m_spawnPoint.position + Vector3.up * (0.2f * i), Quaternion.identity);
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public List<GameObject> m_drops = new List<GameObject>();
    public float m_spawnYOffset = 0.5f;
    public float m_spawnYStep = 0.3f;

    /// <summary>Drops the object's loot where it stood.</summary>
    public void OnDestroyed()
    {
        Vector3 pos = transform.position + Vector3.up * m_spawnYOffset;
        foreach (var d in m_drops)
        {
            var item = d?.GetComponent<ItemDrop>();
            if (item != null) ItemDrop.DropItem(item.m_itemData, 1, pos, Quaternion.identity);
            pos += Vector3.up * m_spawnYStep;
        }
    }
}

public class Destructible : MonoBehaviour
{
    public float m_health = 10f;
    private ZNetView m_nview;
    private bool m_destroyed;
    private void Awake() => m_nview = GetComponent<ZNetView>();

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    /// <summary>Lowers the stored health; at 0 the object drops its loot and goes.</summary>
    public void Damage(HitData hit)
    {
        if (m_destroyed || m_nview == null || !m_nview.IsValid()) return;
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health > 0f) return;
        m_destroyed = true;
        GetComponent<DropOnDestroyed>()?.OnDestroyed();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    public long m_ownerID;
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>False where a ward that the local player does not own covers the point.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // flash and wardCheck are ignored, and only the owner ID is compared. The game's check
        // also admits permitted players, passes wards that are switched off, and can flash the
        // ward.
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (var area in m_allAreas)
        {
            if (area == null || Vector3.Distance(area.transform.position, point) > area.m_radius + radius) continue;
            if (area.m_ownerID != me) return false;
        }
        return true;
    }
}
