// Replacement of the Jotunn modding library: its plug-in Jotunn.Main, the managers the add-ons call
// (commands, prefabs, pieces, localization, icon rendering), its entities, configs and attributes.
// Written from the add-ons' calls.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        private static Harmony s_harmony;

        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
            s_harmony ??= new Harmony(ModGuid);
            s_harmony.PatchAll(typeof(Patches));
        }

        private static class Patches
        {
            /// <summary>The game's prefabs exist once ZNetScene and ObjectDB are awake.</summary>
            [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
            private static void ZNetSceneAwake(ZNetScene __instance)
            {
                PrefabManager.RaiseVanillaPrefabsAvailable();
                PieceManager.Instance.RegisterAll(__instance);
            }
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    public enum AdminOnlyStrictness { IfOnServer, Always }

    /// <summary>Keeps the network compatibility the plug-in asks for (no game server is rebuilt here).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public AdminOnlyStrictness EnforceAdminOnly { get; }
        public SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly) => EnforceAdminOnly = enforceAdminOnly;
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item; Amount = amount; AmountPerLevel = amountPerLevel; Recover = recover;
        }

        public Piece.Requirement GetRequirement() => new Piece.Requirement
        {
            m_resItem = ObjectDB.instance?.GetItemPrefab(Item)?.GetComponent<ItemDrop>(),
            m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover,
        };
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];

        /// <summary>Sets the piece from this config.</summary>
        public void Apply(GameObject prefab)
        {
            var piece = prefab.GetComponent<Piece>();
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            if (Category != null && Enum.TryParse(Category, true, out Piece.PieceCategory category)) piece.m_category = category;
            var station = CraftingStation == null ? null : ZNetScene.instance?.GetPrefab(CraftingStation);
            piece.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            piece.m_resources = Requirements.Select(r => r.GetRequirement()).ToArray();
        }
    }
}

namespace Jotunn.Entities
{
    /// <summary>A console command, registered with the game's console by CommandManager.</summary>
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args, Terminal context);
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> m_translations = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Adds a word for a language; the game's Localization gets it when that language is active.</summary>
        public void AddTranslation(string language, string key, string text)
        {
            if (!m_translations.TryGetValue(language, out var words)) m_translations[language] = words = new Dictionary<string, string>();
            words[key] = text;
            LocalizationManager.Instance.Apply(Localization.instance);
        }

        internal IEnumerable<KeyValuePair<string, string>> Words(string language) =>
            m_translations.TryGetValue(language, out var w) ? w : m_translations.TryGetValue("English", out var e) ? e : Enumerable.Empty<KeyValuePair<string, string>>();
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }

        /// <summary>Clones the game's prefab under the new name and sets its piece from the config.</summary>
        public CustomPiece(string name, string baseName, PieceConfig config)
        {
            // The base prefab is looked up only in a live ZNetScene. Jotunn's own clone also finds
            // vanilla prefabs that are already loaded before that scene exists. So a piece built
            // here before the scene wakes gets no prefab, and AddPiece returns false for it.
            var vanilla = ZNetScene.instance?.GetPrefab(baseName);
            if (vanilla == null) return;
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, vanilla);
            Piece = PiecePrefab.GetComponent<Piece>();
            PieceTable = config.PieceTable;
            config.Apply(PiecePrefab);
        }
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        /// <summary>Registers the command with the game's console: typing its name runs it.</summary>
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray(), args.Context), cmd.IsCheat);
        }
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private static bool s_raised;
        private GameObject m_container;

        internal static void RaiseVanillaPrefabsAvailable()
        {
            // s_raised lets the event fire at most once per process. Jotunn fires it again each
            // time the vanilla prefabs load, which is at every main menu start. So a handler that
            // counts on a repeat runs only once here.
            if (s_raised || ObjectDB.instance == null) return;
            s_raised = true;
            OnVanillaPrefabsAvailable?.Invoke();
        }

        /// <summary>A copy of a prefab kept under an inactive holder that outlives the world.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject basePrefab)
        {
            if (m_container == null)
            {
                m_container = new GameObject("_JotunnPrefabs");
                m_container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(m_container);
            }
            bool keep = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                var clone = UnityEngine.Object.Instantiate(basePrefab, m_container.transform);
                clone.name = name;
                return clone;
            }
            finally { ZNetView.m_forceDisableInit = keep; }
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly List<CustomPiece> m_pieces = new List<CustomPiece>();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null) return false;
            m_pieces.Add(customPiece);
            if (ZNetScene.instance != null) Register(ZNetScene.instance, customPiece);
            return true;
        }

        internal void RegisterAll(ZNetScene scene) { foreach (var p in m_pieces) Register(scene, p); }

        /// <summary>Puts the piece into its piece table and the game's prefabs.</summary>
        private static void Register(ZNetScene scene, CustomPiece piece)
        {
            var named = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            if (!scene.m_prefabs.Contains(piece.PiecePrefab)) scene.m_prefabs.Add(piece.PiecePrefab);
            named[piece.PiecePrefab.name.GetStableHashCode()] = piece.PiecePrefab;
            var table = GetPieceTable(piece.PieceTable);
            if (table != null && !table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
        }

        /// <summary>A piece table by the name of its tool ("Hammer") or of the table itself.</summary>
        public static PieceTable GetPieceTable(string name)
        {
            if (name == null || ObjectDB.instance == null) return null;
            var tool = ObjectDB.instance.GetItemPrefab(name);
            var table = tool?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
            return table != null ? table : ObjectDB.instance.m_items.Select(i => i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces).FirstOrDefault(t => t != null && t.name == name);
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization m_localization = new CustomLocalization();
        private static bool s_patched;

        public CustomLocalization GetLocalization()
        {
            if (!s_patched)
            {
                s_patched = true;
                new Harmony("com.jotunn.jotunn.localization").Patch(AccessTools.Method(typeof(Localization), "SetupLanguage"),
                    postfix: new HarmonyMethod(typeof(LocalizationManager), nameof(SetupLanguagePostfix)));
            }
            return m_localization;
        }

        private static void SetupLanguagePostfix(Localization __instance) => Instance.Apply(__instance);

        internal void Apply(Localization localization)
        {
            foreach (var pair in m_localization.Words(localization.GetSelectedLanguage())) localization.AddWord(pair.Key, pair.Value);
        }
    }

    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();

        /// <summary>An icon of the prefab: a blank sprite of the icon size (no renderer is rebuilt).</summary>
        public Sprite Render(GameObject target)
        {
            var texture = new Texture2D(128, 128) { name = target.name + "_icon" };
            return Sprite.Create(texture, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
