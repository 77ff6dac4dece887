// The game stand-in's plain content: only the prefabs the add-ons name or their jobs need, built in
// code. Missing art: blank meshes (boxes), materials with a shader name, blank icons.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Content
{
    public readonly List<GameObject> Items = new List<GameObject>();
    public readonly List<GameObject> Prefabs = new List<GameObject>();
    public GameObject PlayerPrefab;
    private GameObject m_holder;

    private static Mesh Box(Vector3 size)
    {
        var mesh = new Mesh { name = "box" };
        var h = size * 0.5f;
        // The mesh has only four vertices and no triangles. The opposite corners -h and h span the
        // size: size (2, 2, 0.3) gives corners (-1, -1, -0.15) and (1, 1, 0.15). The mesh
        // therefore spans the box but has no faces.
        mesh.vertices = new[] { -h, h, new Vector3(-h.x, h.y, h.z), new Vector3(h.x, -h.y, -h.z) };
        return mesh;
    }

    private static Sprite BlankIcon(string name)
    {
        var tex = new Texture2D(64, 64) { name = name };
        return Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
    }

    private GameObject Prefab(string name, int layer, params System.Type[] components)
    {
        var go = new GameObject(name, components) { layer = layer };
        go.transform.SetParent(m_holder.transform, false);
        return go;
    }

    /// <summary>A child with a box mesh and a material on the named shader.</summary>
    private static MeshRenderer Visual(GameObject parent, string name, Vector3 size, string shader, string material, Color color)
    {
        var child = new GameObject(name) { layer = parent.layer };
        child.transform.SetParent(parent.transform, false);
        child.AddComponent<MeshFilter>().sharedMesh = Box(size);
        var renderer = child.AddComponent<MeshRenderer>();
        var mat = new Material(Shader.Find(shader)) { name = material };
        mat.color = color;
        mat.SetFloat("_Glossiness", 0.2f);
        renderer.sharedMaterial = mat;
        return renderer;
    }

    private EffectList Effect(string prefabName)
    {
        var fx = Prefab(prefabName, 0);
        Prefabs.Add(fx);
        return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = fx } } };
    }

    private ItemDrop Item(string name, string token, ItemDrop.ItemData.ItemType type, int maxStack, Skills.SkillType skill = Skills.SkillType.Swords)
    {
        var go = Prefab(name, LayerMask.NameToLayer("item"), typeof(ZNetView), typeof(Rigidbody), typeof(BoxCollider), typeof(ItemDrop));
        Visual(go, "attach", new Vector3(0.2f, 0.2f, 0.2f), "Standard", name + "_attach", Color.white);
        Visual(go, "model", new Vector3(0.3f, 0.2f, 0.3f), "Standard", name, new Color(0.9f, 0.7f, 0.2f));
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = token, m_description = token + "_description", m_itemType = type, m_maxStackSize = maxStack,
            m_icons = new[] { BlankIcon(name) }, m_skillType = skill,
        };
        drop.m_itemData.m_dropPrefab = go;
        go.GetComponent<ZNetView>().m_persistent = true;
        Items.Add(go);
        return drop;
    }

    private GameObject PieceObject(string name, string token, WearNTear.MaterialType material, string shader = "Custom/Piece")
    {
        var go = Prefab(name, LayerMask.NameToLayer("piece"), typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(BoxCollider));
        go.GetComponent<Piece>().m_name = token;
        go.GetComponent<WearNTear>().m_materialType = material;
        go.GetComponent<BoxCollider>().size = new Vector3(2f, 2f, 0.3f);
        Visual(go, "new", new Vector3(2f, 2f, 0.3f), shader, name + "_mat", new Color(0.5f, 0.5f, 0.5f));
        Prefabs.Add(go);
        return go;
    }

    public static Content Build()
    {
        var c = new Content();
        c.m_holder = new GameObject("_Prefabs");
        c.m_holder.SetActive(false);
        Object.DontDestroyOnLoad(c.m_holder);
        c.BuildItems();
        c.BuildPieces();
        c.BuildCreatures();
        return c;
    }

    private void BuildItems()
    {
        var honey = Item("Honey", "$item_honey", ItemDrop.ItemData.ItemType.Consumable, 50);
        honey.m_itemData.m_shared.m_food = 8f;
        Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 50);
        Item("Raspberry", "$item_raspberries", ItemDrop.ItemData.ItemType.Consumable, 50);
        var hoe = Item("Hoe", "$item_hoe", ItemDrop.ItemData.ItemType.Tool, 1);
        hoe.m_itemData.m_shared.m_buildEffect = Effect("sfx_build_hoe");
        var hammer = Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, 1);
        var table = Prefab("_HammerPieceTable", 0, typeof(PieceTable));
        hammer.m_itemData.m_shared.m_buildPieces = table.GetComponent<PieceTable>();
        var knife = Item("KnifeFlint", "$item_knife_flint", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, Skills.SkillType.Knives);
        knife.m_itemData.m_shared.m_animationState = ItemDrop.ItemData.AnimationState.Knives;
        knife.m_itemData.m_shared.m_damages.m_slash = 10f;
        var sword = Item("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
        sword.m_itemData.m_shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
        sword.m_itemData.m_shared.m_maxQuality = 4;
        sword.m_itemData.m_shared.m_useDurability = true;
        sword.m_itemData.m_shared.m_damages.m_slash = 50f;
        var helmet = Item("HelmetLeather", "$item_helmet_leather", ItemDrop.ItemData.ItemType.Helmet, 1);
        helmet.m_itemData.m_shared.m_equipEffect = Effect("sfx_equip");
        helmet.m_itemData.m_shared.m_unequipEffect = Effect("sfx_unequip");
    }

    private void BuildPieces()
    {
        var chest = PieceObject("piece_chest_wood", "$piece_chest_wood", WearNTear.MaterialType.Wood);
        // The piece's default child "new" is replaced by a child "New" holding the chest model, so
        // the chest's visual sits one level deeper than other pieces' visuals.
        Object.DestroyImmediate(chest.transform.Find("new").gameObject);
        var visual = new GameObject("New");
        visual.transform.SetParent(chest.transform, false);
        Visual(visual, "woodchest", new Vector3(1.2f, 0.8f, 0.8f), "Custom/Piece", "woodchest", new Color(0.6f, 0.4f, 0.2f));
        // The chest's collider belongs to its model under New.
        Object.DestroyImmediate(chest.GetComponent<BoxCollider>());
        visual.transform.Find("woodchest").gameObject.AddComponent<BoxCollider>().size = new Vector3(1.2f, 0.8f, 0.8f);
        Visual(chest, "floor_2x2_snow", new Vector3(2f, 0.05f, 2f), "Custom/Piece", "snow", Color.white);
        chest.AddComponent<Container>();
        var workbench = PieceObject("piece_workbench", "$piece_workbench", WearNTear.MaterialType.Wood);
        workbench.AddComponent<CraftingStation>();
        var extension = PieceObject("piece_workbench_ext1", "$piece_workbench_ext1", WearNTear.MaterialType.Wood);
        extension.AddComponent<StationExtension>();
        PieceObject("woodwall", "$piece_woodwall", WearNTear.MaterialType.Wood);
        PieceObject("stone_wall_1x1", "$piece_stonewall", WearNTear.MaterialType.Stone);
        PieceObject("woodiron_beam", "$piece_woodironbeam", WearNTear.MaterialType.Iron);
        var raft = PieceObject("Raft", "$ship_raft", WearNTear.MaterialType.Wood);
        Visual(raft, "sail", new Vector3(1f, 2f, 0.1f), "Custom/Piece", "sail_mat", Color.white);
        Visual(raft, "mast", new Vector3(0.2f, 3f, 0.2f), "Custom/Log", "Firetree_log_mat", new Color(0.5f, 0.35f, 0.2f));
        var hive = PieceObject("piece_beehive", "$piece_beehive", WearNTear.MaterialType.Wood);
        var bees = hive.AddComponent<Beehive>();
        bees.m_honeyItem = Items.Find(i => i.name == "Honey").GetComponent<ItemDrop>();
        var spawn = new GameObject("spawnpoint");
        spawn.transform.SetParent(hive.transform, false);
        spawn.transform.localPosition = new Vector3(0f, 1f, 1f);
        bees.m_spawnPoint = spawn.transform;
        bees.m_spawnEffect = Effect("vfx_beehive_extract");
        var nest = Prefab("Beehive", LayerMask.NameToLayer("static_solid"), typeof(ZNetView), typeof(Destructible), typeof(DropOnDestroyed), typeof(BoxCollider));
        nest.GetComponent<Destructible>().m_health = 20f;
        nest.GetComponent<DropOnDestroyed>().m_drops.Add(Items.Find(i => i.name == "Honey"));
        Visual(nest, "nest", new Vector3(0.6f, 0.8f, 0.6f), "Standard", "nest", new Color(0.5f, 0.4f, 0.2f));
        Prefabs.Add(nest);
    }

    private void BuildCreatures()
    {
        PlayerPrefab = Prefab("Player", LayerMask.NameToLayer("character"), typeof(ZNetView), typeof(ZSyncAnimation), typeof(Skills), typeof(VisEquipment), typeof(CapsuleCollider), typeof(Player));
        foreach (Skills.SkillType t in System.Enum.GetValues(typeof(Skills.SkillType)))
            if (t != Skills.SkillType.None && t != Skills.SkillType.All) PlayerPrefab.GetComponent<Skills>().m_skills.Add(new Skills.SkillDef { m_skill = t });
        var vis = PlayerPrefab.GetComponent<VisEquipment>();
        vis.m_isPlayer = true;
        vis.m_hairItemHash = "Hair1".GetStableHashCode();
        foreach (var joint in new[] { "RightHand", "BackTool", "Helmet" })
            new GameObject(joint).transform.SetParent(PlayerPrefab.transform, false);
        vis.m_rightHand = PlayerPrefab.transform.Find("RightHand");
        vis.m_backTool = PlayerPrefab.transform.Find("BackTool");
        vis.m_helmet = PlayerPrefab.transform.Find("Helmet");
        PlayerPrefab.GetComponent<Player>().m_health = 100f;
        Prefabs.Add(PlayerPrefab);

        // An armour stand shows a character's gear (so its visuals are a player's) on a stand.
        var stand = Prefab("ArmorStand", LayerMask.NameToLayer("piece"), typeof(ZNetView), typeof(VisEquipment));
        var standVis = stand.GetComponent<VisEquipment>();
        standVis.m_isPlayer = standVis.m_isArmorStand = true;
        standVis.m_helmet = new GameObject("Helmet").transform;
        standVis.m_helmet.SetParent(stand.transform, false);
        Prefabs.Add(stand);

        var boar = Prefab("Boar", LayerMask.NameToLayer("character"), typeof(ZNetView), typeof(Character), typeof(Tameable), typeof(MonsterAI), typeof(CapsuleCollider));
        boar.GetComponent<Character>().m_name = "$enemy_boar";
        boar.GetComponent<Tameable>().m_tamingTime = 600f;
        boar.GetComponent<MonsterAI>().m_consumeItems.Add(Items.Find(i => i.name == "Raspberry").GetComponent<ItemDrop>());
        Prefabs.Add(boar);
    }

    private static T UI<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        // The object already has the RectTransform it was made with, so that one is returned; any
        // other T is added.
        return typeof(T) == typeof(RectTransform) ? (T)(Component)go.transform : go.AddComponent<T>();
    }

    /// <summary>A key hint row: a key box (its key in plain UI text) and the row's one TMP label, its title.</summary>
    private static GameObject HintRow(Transform parent, string name, string key, string title)
    {
        var row = UI<RectTransform>(parent, name).gameObject;
        var box = UI<Image>(row.transform, "key_bkg");
        UI<Text>(box.transform, "Key").text = key;
        UI<TextMeshProUGUI>(row.transform, "Text").text = Localization.instance.Localize(title);
        return row;
    }

    /// <summary>The UI singletons: hud, messages, key hints, enemy hud, inventory, console, chat, start screen.</summary>
    public static void BuildUI(GameObject root, Content content)
    {
        var gui = UI<RectTransform>(root.transform, "GUI").gameObject;
        var hud = gui.AddComponent<Hud>();
        hud.m_hoverName = UI<TextMeshProUGUI>(gui.transform, "HoverName");
        hud.m_crosshair = UI<Image>(gui.transform, "Crosshair");
        gui.AddComponent<MessageHud>();
        gui.AddComponent<InventoryGui>();
        gui.AddComponent<Console>();
        gui.AddComponent<Chat>();
        gui.AddComponent<FejdStartup>().m_playerPrefab = content.PlayerPrefab;

        var hints = gui.AddComponent<KeyHints>();
        hints.m_combatHints = UI<RectTransform>(gui.transform, "CombatHints").gameObject;
        var kb = UI<RectTransform>(hints.m_combatHints.transform, "Keyboard");
        hints.m_primaryAttackKB = HintRow(kb, "Attack", "Mouse0", "$settings_attack");
        HintRow(kb, "Block", "Mouse1", "$settings_block");
        hints.m_dodgeKey = HintRow(kb, "Dodge", "Space", "$settings_dodge");
        var gp = UI<RectTransform>(hints.m_combatHints.transform, "Gamepad");
        hints.m_primaryAttackGP = HintRow(gp, "Attack", "RB", "$settings_attack");
        HintRow(gp, "Block", "LB", "$settings_block");
        HintRow(gp, "Dodge", "B", "$settings_dodge");

        var enemyHud = gui.AddComponent<EnemyHud>();
        enemyHud.m_hudRoot = UI<RectTransform>(gui.transform, "EnemyHuds");
        var template = UI<RectTransform>(gui.transform, "BaseHud");
        var health = UI<RectTransform>(template, "Health");
        health.sizeDelta = new Vector2(100f, 10f);
        health.anchoredPosition = new Vector2(0f, 20f);
        foreach (var bar in new[] { "health_fast", "health_slow", "health_fast_friendly" })
        {
            var b = UI<GuiBar>(health, bar);
            b.m_bar = UI<Image>(b.transform, "bar").transform as RectTransform;
            (b.transform as RectTransform).sizeDelta = new Vector2(100f, 10f);
        }
        health.Find("health_fast_friendly").gameObject.SetActive(false);
        UI<TextMeshProUGUI>(health, "HealthText");
        template.gameObject.SetActive(false);
        enemyHud.m_baseHud = template.gameObject;
    }
}
