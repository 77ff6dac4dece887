// Stand-in of the other add-on that PotentialReforged is compatible with: its plug-in (GUID
// org.bepinex.plugins.blacksmithingexpanded) with the members that PotentialReforged's
// compatibility code reflects on, doing plainly what their names say: bonus records kept per item,
// and a bonus applied when an item of the local player's inventory is seen at a quality other than
// the one tracked for it.
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using ItemDataManager;

namespace BlacksmithingExpanded
{
    [BepInPlugin(Guid, "BlacksmithingExpanded", "1.0.0")]
    public class BlacksmithingExpandedPlugin : BaseUnityPlugin
    {
        public const string Guid = "org.bepinex.plugins.blacksmithingexpanded";
        /// <summary>How many times a bonus was applied, by item.</summary>
        public static readonly Dictionary<ItemDrop.ItemData, int> s_bonusesApplied = new Dictionary<ItemDrop.ItemData, int>();

        private class BlacksmithingItemData : ItemDataManager.ItemData
        {
            public int level;
            public int lastKnownQuality;
            public int saves;
            public void Save() => saves++;
        }

        public static class Patch_UpgradeDetection
        {
            public static Dictionary<long, Dictionary<string, int>> playerItemQualities = new Dictionary<long, Dictionary<string, int>>();
        }

        private void Update()
        {
            if (Player.m_localPlayer != null) CheckInventory(Player.m_localPlayer);
        }

        /// <summary>An item whose quality differs from the one tracked for it was upgraded: its bonus goes up.</summary>
        private static void CheckInventory(Player player)
        {
            var playerID = player.GetPlayerID();
            if (!Patch_UpgradeDetection.playerItemQualities.TryGetValue(playerID, out var tracked))
                Patch_UpgradeDetection.playerItemQualities[playerID] = tracked = new Dictionary<string, int>();
            foreach (var item in player.GetInventory().GetAllItems())
            {
                if (item.m_shared.m_maxQuality <= 1) continue;
                string key = $"{item.m_shared.m_name}_{item.GetHashCode()}";
                if (tracked.TryGetValue(key, out int quality) && quality != item.m_quality) ApplyCraftingBonuses(item, item.m_quality);
                tracked[key] = item.m_quality;
            }
        }

        public static void ApplyCraftingBonuses(ItemDrop.ItemData item, int quality)
        {
            var record = item.Data().Get<BlacksmithingItemData>("") ?? item.Data().Add<BlacksmithingItemData>("");
            record.level++;
            record.lastKnownQuality = quality;
            record.Save();
            s_bonusesApplied[item] = (s_bonusesApplied.TryGetValue(item, out int n) ? n : 0) + 1;
        }

        /// <summary>The bonus level recorded for an item (0 when none).</summary>
        public static int GetBonusLevel(ItemDrop.ItemData item) => item.Data().Get<BlacksmithingItemData>("")?.level ?? 0;
        public static int GetRecordedQuality(ItemDrop.ItemData item) => item.Data().Get<BlacksmithingItemData>("")?.lastKnownQuality ?? 0;
    }
}

namespace ItemDataManager
{
    /// <summary>A record kept with an item.</summary>
    public abstract class ItemData { }

    /// <summary>The records of one item, by type and key.</summary>
    public class ItemInfo
    {
        public static ItemDrop.ItemData currentlyUpgradingItem;
        private readonly Dictionary<string, ItemData> m_records = new Dictionary<string, ItemData>();
        private static string Key<T>(string key) => typeof(T).FullName + "#" + key;
        public T Get<T>(string key) where T : ItemData => m_records.TryGetValue(Key<T>(key), out var r) ? (T)r : null;
        public T Add<T>(string key) where T : ItemData, new() => (T)(m_records[Key<T>(key)] = new T());
    }

    public static class ItemExtensions
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, ItemInfo> Infos = new System.Runtime.CompilerServices.ConditionalWeakTable<ItemDrop.ItemData, ItemInfo>();
        public static ItemInfo Data(this ItemDrop.ItemData item) => Infos.GetValue(item, _ => new ItemInfo());
    }
}
