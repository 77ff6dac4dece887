// Stand-in of the game's Game object and of its start: GameWorld makes the game root, ZNet (server
// or client), ZDOMan, ZNetScene and ObjectDB filled with the plain content (Content.cs),
// Localization for English, the UI singletons, then Game.Start and Game.SpawnPlayer for a profile;
// GameWorld.End ends that world.
using System.IO;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_skillGainRate = 1f;
    public static float m_skillReductionRate = 1f;
    public static int m_worldLevel;
    public float m_worldLevelMineHPMultiplier = 0.5f;
    /// <summary>The world's drop modifier (1 = normal).</summary>
    public float m_dropMultiplier = 1f;
    public GameObject m_playerPrefab;
    private PlayerProfile m_playerProfile;

    private void Awake() => instance = this;
    public void Start() => Debug.Log("Game started");

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public void SetPlayerProfile(PlayerProfile profile) => m_playerProfile = profile;

    /// <summary>Makes the profile's character in the world as the local player and reads its saved data back, its helmet on.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        var player = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity).GetComponent<Player>();
        player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName());
        Player.m_localPlayer = player;
        m_playerProfile.LoadPlayerData(player);
        var helmet = m_playerProfile.m_previewHelmet != null ? ObjectDB.instance?.GetItemPrefab(m_playerProfile.m_previewHelmet) : null;
        if (helmet != null) player.EquipItem(helmet.GetComponent<ItemDrop>().m_itemData.Clone(), false);
        player.OnSpawned(false);
        return player;
    }

    public void SavePlayerProfile(bool setLogoutPoint) => m_playerProfile?.Save();
    public int ScaleDrops(ItemDrop.ItemData item, int amount) => Mathf.RoundToInt(amount * m_dropMultiplier);
    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) => m_playerProfile?.IncrementStat(stat, amount);
}

/// <summary>The start of the game stand-in, called by the host and the tests.</summary>
public static class GameWorld
{
    public static GameObject Root { get; private set; }
    /// <summary>The prefabs are the game's assets: made once, they outlive every world.</summary>
    private static Content s_content;

    /// <summary>Starts a world: a client with a local player for the profile, or a dedicated server without one.</summary>
    public static Player Start(string gameRoot, bool dedicated, PlayerProfile profile = null, long worldUid = 1234567L)
    {
        PlayerPrefs.FilePath = Path.Combine(gameRoot, "prefs.txt");
        PlayerPrefs.Reload();
        Localization.instance.SetupLanguage("English");
        new ZDOMan(dedicated ? 1L : 2L);
        ZNet.World = new World { m_uid = worldUid };
        Root = new GameObject("_GameMain");
        Root.SetActive(false);
        Root.AddComponent<ZNet>().m_isDedicated = dedicated;
        Root.AddComponent<ZoneSystem>();
        Root.AddComponent<Pathfinding>();
        Root.AddComponent<MaterialMan>();
        var content = s_content ??= Content.Build();
        var db = Root.AddComponent<ObjectDB>();
        db.m_items.AddRange(content.Items);
        var scene = Root.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(content.Items);
        scene.m_prefabs.AddRange(content.Prefabs);
        var game = Root.AddComponent<Game>();
        game.m_playerPrefab = content.PlayerPrefab;
        if (!dedicated) Content.BuildUI(Root, content);
        else Root.AddComponent<Console>();
        Root.SetActive(true);
        Engine.Frame();
        if (dedicated) return null;
        game.SetPlayerProfile(profile ?? DefaultProfile());
        var player = game.SpawnPlayer(Vector3.zero);
        // The default character also holds an item that can be refined at the forge.
        if (profile == null) player.GetInventory().AddItem("SwordIron", 1, 1, 0, 12345L, "Tester", new Vector2i(7, 3), false, false, false);
        return player;
    }

    /// <summary>The character played when no profile is given: one that has learned a few skills.</summary>
    private static PlayerProfile DefaultProfile()
    {
        var profile = new PlayerProfile("Tester", 12345L);
        profile.m_skills[Skills.SkillType.Swords] = (20f, 0f);
        profile.m_skills[Skills.SkillType.WoodCutting] = (12f, 0f);
        profile.m_skills[Skills.SkillType.Run] = (8f, 0f);
        return profile;
    }

    /// <summary>Ends the world: every object goes, the singletons are cleared.</summary>
    public static void End()
    {
        Engine.Clear();
        Player.m_localPlayer = null;
        Game.instance = null; ZNet.instance = null; ZNetScene.instance = null; ObjectDB.instance = null; ZDOMan.instance = null;
        Root = null;
    }
}
