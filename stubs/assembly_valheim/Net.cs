// Stand-in of the game's network layer, run in one process: ZDO (values by hashed key, with an
// owner), ZDOMan, ZNetView, ZNet (server or client, the game clock), ZNetScene (prefabs and
// instances) and the hashing helpers. No network is rebuilt.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every process.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public static class Utils
{
    /// <summary>The prefab name of an instance: the text before "(Clone)" or " (".</summary>
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        if (i >= 0) name = name.Substring(0, i);
        i = name.IndexOf(" (", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);
    public static float DistanceXZ(Vector3 a, Vector3 b) { float x = a.x - b.x, z = a.z - b.z; return Mathf.Sqrt(x * x + z * z); }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

public static class ZDOVars
{
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
}

public class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }
    /// <summary>
    /// One dictionary holds every value type in this stub, so setting a float under a key that
    /// holds an int replaces it, and GetInt then gives the default. The game's ZDO keeps ints,
    /// floats and longs in separate stores, where one key can hold a value of each.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public ZDOID m_uid;
    private int m_prefab;
    private Vector3 m_position;
    private long m_owner;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 p) => m_position = p;
    public void SetOwner(long owner) => m_owner = owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    private T Get<T>(int key, T d) => m_values.TryGetValue(key, out var v) && v is T t ? t : d;
    public int GetInt(int key, int defaultValue = 0) => Get(key, defaultValue);
    public int GetInt(string key, int defaultValue = 0) => GetInt(key.GetStableHashCode(), defaultValue);
    public float GetFloat(int key, float defaultValue = 0f) => Get(key, defaultValue);
    public float GetFloat(string key, float defaultValue = 0f) => GetFloat(key.GetStableHashCode(), defaultValue);
    public long GetLong(int key, long defaultValue = 0L) => Get(key, defaultValue);
    public long GetLong(string key, long defaultValue = 0L) => GetLong(key.GetStableHashCode(), defaultValue);
    /// <summary>Bools are kept as ints, 1 for true.</summary>
    public bool GetBool(int key, bool defaultValue = false) => GetInt(key, defaultValue ? 1 : 0) != 0;
    public void Set(int key, int value) => m_values[key] = value;
    public void Set(string key, int value) => Set(key.GetStableHashCode(), value);
    public void Set(int key, float value) => m_values[key] = value;
    public void Set(string key, float value) => Set(key.GetStableHashCode(), value);
    public void Set(int key, long value) => m_values[key] = value;
    public void Set(string key, long value) => Set(key.GetStableHashCode(), value);
    public void Set(int key, bool value) => Set(key, value ? 1 : 0);
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID = 1;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out var z) ? z : null;
    public void DestroyZDO(ZDO zdo) { if (zdo != null) m_objectsByID.Remove(zdo.m_uid); }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private static bool s_ghostInit;
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    private ZDO m_zdo;

    public static void StartGhostInit() => s_ghostInit = true;
    public static void FinishGhostInit() => s_ghostInit = false;

    /// <summary>Makes the object's ZDO, unless init is disabled or ghosted.</summary>
    private void Awake()
    {
        if (m_forceDisableInit || s_ghostInit || ZDOMan.instance == null) return;
        // This stub always makes a new ZDO at the current position. The game's ZNetView first
        // takes the ZDO that ZNetScene is spawning it for, if there is one, and makes a new one
        // only otherwise.
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject.name).GetStableHashCode());
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy() => ZNetScene.instance?.RemoveInstance(m_zdo);

    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
}

public class World
{
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World World { get; set; }
    internal bool m_isServer = true;
    internal bool m_isDedicated;
    /// <summary>Game time at the start of the world; the game clock adds the engine's time.</summary>
    internal DateTime m_startTime = new DateTime(2020, 1, 1);
    internal double m_timeOffset;

    private void Awake() => instance = this;
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public DateTime GetTime() => m_startTime.AddSeconds(Time.time + m_timeOffset);
    /// <summary>Moves the game clock (the world's time passing while nobody is there).</summary>
    public void AddTime(double seconds) => m_timeOffset += seconds;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) { if (zdo != null) m_instances.Remove(zdo); }
    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var v) && v != null ? v.gameObject : null;
    public GameObject FindInstance(ZDOID id) => FindInstance(ZDOMan.instance?.GetZDO(id));

    /// <summary>Removes a networked object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            m_instances.Remove(view.GetZDO());
            ZDOMan.instance?.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>Creates an instance of a prefab in the world, as the game does for spawns.</summary>
    public static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation)
    {
        var prefab = instance?.GetPrefab(prefabName);
        return prefab == null ? null : UnityEngine.Object.Instantiate(prefab, position, rotation);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    /// <summary>Flat ground at this height everywhere.</summary>
    public float m_groundHeight;
    private void Awake() => instance = this;
    /// <summary>
    /// The point is ignored and the one fixed height comes back, unlike the game's ZoneSystem,
    /// which gives the terrain height under the point.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => m_groundHeight;
}

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<string, bool> m_bools = new Dictionary<string, bool>();
    public readonly List<string> m_triggers = new List<string>();
    public void SetBool(string name, bool value) => m_bools[name] = value;
    public bool GetBool(string name) => m_bools.TryGetValue(name, out var v) && v;
    public void SetTrigger(string name) => m_triggers.Add(name);
}

/// <summary>Named buttons read from the engine's keys.</summary>
public static class ZInput
{
    public static readonly Dictionary<string, KeyCode> m_buttons = new Dictionary<string, KeyCode>
    {
        ["Attack"] = KeyCode.Mouse0, ["Block"] = KeyCode.Mouse1, ["SecondaryAttack"] = KeyCode.Mouse2,
        ["Use"] = KeyCode.E, ["OpenEmote"] = KeyCode.T, ["OpenRadial"] = KeyCode.R, ["Jump"] = KeyCode.Space,
    };
    public static bool m_gamepadActive;
    private static KeyCode Key(string name) => m_buttons.TryGetValue(name, out var k) ? k : KeyCode.None;
    public static bool GetButton(string name) => Input.GetKey(Key(name));
    public static bool GetButtonDown(string name) => Input.GetKeyDown(Key(name));
    public static bool GetButtonUp(string name) => Input.GetKeyUp(Key(name));
    public static float GetButtonPressedTimer(string name) => Input.GetKeyHeldTime(Key(name));
    public static bool IsGamepadActive() => m_gamepadActive;
}
