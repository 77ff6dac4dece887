// Stand-in of the game's user interface: InventoryGui (with the forge's refinement step), Hud,
// MessageHud, KeyHints, EnemyHud and GuiBar, the console (Terminal, Console), Localization and the
// menus' visibility checks. Nothing is drawn; what they show is kept as state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public static bool s_visible;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private void Awake() => instance = this;
    public static bool IsVisible() => s_visible;

    /// <summary>The player presses craft with an item chosen for refinement at the forge.</summary>
    public void CraftUpgrade(Player player, ItemDrop.ItemData item)
    {
        m_craftUpgradeItem = item;
        DoCrafting(player);
        m_craftUpgradeItem = null;
    }

    /// <summary>The refinement step: one roll against the item's upgrade chance, then its break chance.</summary>
    private void DoCrafting(Player player)
    {
        if (m_craftUpgradeItem == null) return;
        ItemDrop.ItemData item = m_craftUpgradeItem;
        Inventory inventory = player.GetInventory();
        int targetQuality = item.m_quality + 1;
        string prefabName = item.m_dropPrefab.name;
        float roll = UnityEngine.Random.value;
        if (roll < item.m_shared.m_upgradeChance)
        {
            inventory.RemoveItem(item);
            player.Message(MessageHud.MessageType.Center, "$msg_upgrader_success");
            inventory.AddItem(prefabName, item.m_stack, targetQuality, item.m_variant, player.GetPlayerID(), player.m_name, item.m_gridPos, item.m_cheated, false, true);
        }
        else if (roll < item.m_shared.m_breakChance)
        {
            inventory.RemoveItem(item);
            player.Message(MessageHud.MessageType.Center, "$msg_upgrader_broke");
        }
        else
        {
            string message = "$msg_upgrader_failed";
            int failedLevel = targetQuality - 2;
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize(message) + " " + failedLevel);
            Debug.Log(string.Format("Upgrader <color=orange>FAILED</color> {0} at level {1}", item.m_shared.m_name, failedLevel));
            inventory.RemoveItem(item);
            inventory.AddItem(prefabName, item.m_stack, targetQuality - 2, item.m_variant, item.m_crafterID, item.m_crafterName, item.m_gridPos, item.m_cheated, false, true);
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// <summary>Every message shown, localized.</summary>
    public readonly List<string> m_messages = new List<string>();
    private void Awake() => instance = this;
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text);
        // The icon is ignored here, while the game shows it beside the message.
        m_messages.Add(amount > 0 ? $"{shown} x{amount}" : shown);
        Debug.Log($"[Message:{type}] {m_messages[m_messages.Count - 1]}");
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public static bool s_pieceSelectionVisible, s_inRadial;
    public TextMeshProUGUI m_hoverName;
    public Image m_crosshair;
    private void Awake() => instance = this;
    public static bool IsPieceSelectionVisible() => s_pieceSelectionVisible;
    public static bool InRadial() => s_inRadial;
    private void Update() { if (Player.m_localPlayer != null) UpdateCrosshair(Player.m_localPlayer, 0f); }

    /// <summary>Shows the name of what the player looks at under the crosshair.</summary>
    private void UpdateCrosshair(Player player, float bowDrawPercentage)
    {
        // bowDrawPercentage is ignored and the text is only the piece's name. The game's crosshair
        // also shows the bow's draw and takes its hover text from the hovered object.
        var hover = player.GetHoverObject();
        var piece = hover != null ? hover.GetComponentInParent<Piece>() : null;
        m_hoverName.text = piece != null ? Localization.instance.Localize(piece.m_name) : "";
        m_crosshair.color = hover != null ? Color.white : new Color(1f, 1f, 1f, 0.5f);
    }
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_combatHints;
    public GameObject m_primaryAttackKB;
    public GameObject m_primaryAttackGP;
    public GameObject m_dodgeKey;
    private void Awake() => instance = this;
    private void Update() => UpdateHints();

    /// <summary>The combat hints show while the player holds a weapon or tool.</summary>
    private void UpdateHints()
    {
        var player = Player.m_localPlayer;
        bool combat = player != null && player.GetRightItem() != null;
        if (m_combatHints != null && m_combatHints.activeSelf != combat) m_combatHints.SetActive(combat);
        if (m_primaryAttackKB != null) m_primaryAttackKB.SetActive(!ZInput.IsGamepadActive());
        if (m_primaryAttackGP != null) m_primaryAttackGP.SetActive(ZInput.IsGamepadActive());
    }
}

public class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    private float m_value = 1f, m_maxValue = 1f;
    private Color m_color = Color.red;
    public void SetMaxValue(float max) => m_maxValue = max;
    /// <summary>
    /// This only stores the value; the game's GuiBar also resizes m_bar to match it.
    /// </summary>
    public void SetValue(float value) => m_value = value;
    public float GetValue() => m_value;
    public float GetMaxValue() => m_maxValue;
    public void SetColor(Color color) { m_color = color; if (m_bar != null && m_bar.GetComponent<Image>() is Image i) i.color = color; }
    public Color GetColor() => m_color;
}

public class EnemyHud : MonoBehaviour
{
    private class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public GuiBar m_healthFast;
        public float m_hoverTimer;
    }
    public static EnemyHud instance;
    public GameObject m_baseHud;
    public Transform m_hudRoot;
    public float m_hoverShowDuration = 60f;
    private readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();
    private void Awake() => instance = this;

    /// <summary>Shows a character's HUD, made from the template, or keeps an open one open.</summary>
    public void ShowHud(Character c, bool isMount)
    {
        if (m_huds.TryGetValue(c, out var data)) { data.m_hoverTimer = 0f; return; }
        var gui = Instantiate(m_baseHud, m_hudRoot);
        gui.SetActive(true);
        gui.name = c.name + " hud";
        m_huds[c] = new HudData { m_character = c, m_gui = gui, m_healthFast = gui.transform.Find("Health/health_fast")?.GetComponent<GuiBar>() };
    }

    /// <summary>Closes a HUD once its hover timer runs out or its character is gone.</summary>
    private void Update()
    {
        foreach (var pair in m_huds.ToArray())
        {
            var data = pair.Value;
            data.m_hoverTimer += Time.deltaTime;
            if (data.m_character == null || data.m_character.IsDead() || data.m_hoverTimer > m_hoverShowDuration)
            {
                Destroy(data.m_gui);
                m_huds.Remove(pair.Key);
                continue;
            }
            data.m_healthFast?.SetValue(data.m_character.GetHealth());
        }
    }
    public GameObject GetHud(Character c) => m_huds.TryGetValue(c, out var d) ? d.m_gui : null;
}

public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public Action<ConsoleEventArgs> Action;
        /// <summary>Registers the command with the console.</summary>
        public ConsoleCommand(string command, string description, Action<ConsoleEventArgs> action, bool isCheat = false)
        {
            Command = command.ToLowerInvariant(); Description = description; Action = action; IsCheat = isCheat;
            commands[Command] = this;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    protected static bool m_cheat;
    /// <summary>Every line the console printed.</summary>
    public readonly List<string> m_chatBuffer = new List<string>();
    public static event Action<string> LineAdded;

    public static void InitTerminal()
    {
        if (commands.ContainsKey("devcommands")) return;
        new ConsoleCommand("devcommands", "toggles cheats", args =>
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { args.Context.AddString("Only the server's admin may use devcommands."); return; }
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("help", "lists the commands", args =>
        {
            foreach (var c in commands.Values.OrderBy(c => c.Command)) args.Context.AddString($"{c.Command} - {c.Description}");
        });
    }


    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        LineAdded?.Invoke(text);
    }

    /// <summary>Runs a typed line: its first word names the command; a cheat runs only with cheats on.</summary>
    public void TryRunCommand(string text)
    {
        string[] args = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        AddString(text);
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out var command)) { AddString("Unknown command: " + args[0]); return; }
        if (command.IsCheat && !m_cheat) { AddString($"'{command.Command}' is a cheat: type devcommands first."); return; }
        command.Action(new ConsoleEventArgs { Args = args, Context = this });
    }
}

public class Console : Terminal
{
    public static Console instance;
    public static bool s_visible;
    private void Awake() { instance = this; InitTerminal(); }
    public static bool IsVisible() => s_visible;
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_hasFocus;
    private void Awake() => instance = this;
    public bool HasFocus() => m_hasFocus;
}

public static class Menu { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class Minimap { public static bool s_open; public static bool IsOpen() => s_open; }
public static class StoreGui { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class TextInput { public static bool s_visible; public static bool IsVisible() => s_visible; }
public static class PlayerCustomizaton { public static bool s_barberVisible; public static bool IsBarberGuiVisible() => s_barberVisible; }
public static class GameCamera { public static bool s_freeFly; public static bool InFreeFly() => s_freeFly; }

public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ??= new Localization();
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    /// <summary>The game's own words (English; another language falls back to them).</summary>
    private static readonly Dictionary<string, string> GameWords = new Dictionary<string, string>
    {
        ["item_honey"] = "Honey", ["item_wood"] = "Wood", ["item_raspberries"] = "Raspberries", ["item_hoe"] = "Hoe",
        ["item_hammer"] = "Hammer", ["item_knife_flint"] = "Flint knife", ["item_helmet_leather"] = "Leather helmet",
        ["item_sword_iron"] = "Iron sword", ["item_onehanded"] = "One-handed", ["item_twohanded"] = "Two-handed",
        ["piece_beehive"] = "Beehive", ["piece_container_empty"] = "Empty", ["piece_beehive_check"] = "Check beehive",
        ["piece_beehive_extract"] = "Extract honey", ["piece_beehive_areyouok"] = "The bees are busy",
        ["piece_chest_wood"] = "Chest", ["piece_workbench"] = "Workbench", ["piece_woodwall"] = "Wood wall",
        ["piece_noaccess"] = "No access", ["msg_privatearea"] = "This area is private",
        ["msg_skills_lowered"] = "Skills lowered", ["msg_skillup"] = "Skill improved",
        ["msg_upgrader_success"] = "Refinement succeeded", ["msg_upgrader_failed"] = "Refinement failed",
        ["msg_upgrader_broke"] = "The item broke", ["settings_block"] = "Block", ["KEY_Attack"] = "Mouse0",
        ["KEY_Use"] = "E", ["enemy_boar"] = "Boar", ["hud_tame"] = "Tame", ["hud_tamehungry"] = "Hungry",
        ["hud_tameinprogress"] = "Taming",
    };

    private Localization() => SetupLanguage("English");
    public string GetSelectedLanguage() => m_language;

    /// <summary>Loads the game's word table for a language.</summary>
    public bool SetupLanguage(string language)
    {
        // The language is only recorded, and every language gets the same English table, whereas
        // the game loads the chosen language's translations.
        m_language = language;
        m_translations.Clear();
        foreach (var pair in GameWords) m_translations[pair.Key] = pair.Value;
        foreach (Skills.SkillType t in Enum.GetValues(typeof(Skills.SkillType)))
            m_translations["skill_" + t.ToString().ToLowerInvariant()] = t.ToString();
        return true;
    }

    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Replaces every $token; an unknown token comes back bracketed.</summary>
    public string Localize(string text) =>
        text == null ? null : Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out var w) ? w : "[" + m.Groups[1].Value + "]");

    /// <summary>Texts are not kept for re-localizing here, so there is nothing to drop.</summary>
    public void RemoveTextFromCache(TMP_Text text) { }
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_playerPrefab;
    private GameObject m_playerInstance;
    private void Awake() => instance = this;

    /// <summary>Shows the character of a profile at character select (no network object).</summary>
    private void SetupCharacterPreview(PlayerProfile profile)
    {
        if (m_playerInstance != null) Destroy(m_playerInstance);
        ZNetView.m_forceDisableInit = true;
        try { m_playerInstance = Instantiate(m_playerPrefab, Vector3.zero, Quaternion.identity); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_playerInstance.SetActive(true);
        var player = m_playerInstance.GetComponent<Player>();
        player.SetPlayerID(profile.GetPlayerID(), profile.GetName());
        var helmet = profile.m_previewHelmet != null ? ObjectDB.instance.GetItemPrefab(profile.m_previewHelmet) : null;
        if (helmet != null) player.EquipItem(helmet.GetComponent<ItemDrop>().m_itemData.Clone(), false);
        m_playerInstance.GetComponent<VisEquipment>()?.CustomUpdate();
    }
    public void ShowCharacter(PlayerProfile profile) => SetupCharacterPreview(profile);
    public Player GetPreviewPlayer() => m_playerInstance != null ? m_playerInstance.GetComponent<Player>() : null;
}
