/*
 * Puts a refined item back into an inventory. A non-stackable original is reused so that its
 * attached data survives, while stackables, or calls with no original, get a freshly created item.
 */
using System;
using UnityEngine;
namespace PotentialReforged;
public static class ItemPreservation
{
    public static ItemDrop.ItemData? AddRefinedItem(Inventory inventory, string name, int stack, int quality, int variant,
        long crafterID, string? crafterName, Vector2i position, bool cheated, bool pickedUp, bool dropIfFullInv,
        ItemDrop.ItemData? original)
    {
        if (original is null || original.m_shared.m_maxStackSize > 1)
            return inventory.AddItem(name, stack, quality, variant, crafterID, crafterName!, position, cheated, pickedUp, dropIfFullInv);
        // Clears any static currentlyUpgradingItem field in the ItemDataManager or EpicLoot
        // ItemInfo types that still points at this item, before the item is changed.
        ClearPendingTransfers(original);
        BlacksmithingCompatibility.Preserve(original, quality);
        original.m_quality = quality;
        // The OR keeps an earlier cheated flag set.
        original.m_cheated |= cheated;
        original.m_durability = original.GetMaxDurability();
        // It tries the requested slot, then any free slot, and finally drops the item ahead of the
        // local player. The original is returned in all three cases.
        if (inventory.AddItem(original, position)) return original;
        if (inventory.AddItem(original)) return original;
        Player player = Player.m_localPlayer;
        ItemDrop.DropItem(original, original.m_stack, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
        return original;
    }
    private static void ClearPendingTransfers(ItemDrop.ItemData original)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            foreach (string name in new[] { "ItemDataManager.ItemInfo", "EpicLoot.Data.ItemInfo" })
                if (assembly.GetType(name, false)?.GetField("currentlyUpgradingItem",
                      System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static) is { } field
                    && field.FieldType == typeof(ItemDrop.ItemData) && field.GetValue(null) == original)
                    field.SetValue(null, null);
    }
}
