/*
 * Hooks into the BlacksmithingExpanded plugin by reflection, when it is loaded, so a reused item
 * keeps its blacksmithing record across a quality change. Install resolves the plugin's item-data
 * accessor, record fields and upgrade-tracking dictionary, then prefixes ApplyCraftingBonuses with
 * BeforeApply. Preserve rewrites the record's stored quality and the tracked entry, and marks the
 * item so that BeforeApply skips the bonus pass while a Begin/End scope is open.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace PotentialReforged;

internal static class BlacksmithingCompatibility
{
    internal const string Guid = "org.bepinex.plugins.blacksmithingexpanded";
    private static MethodInfo? dataMethod, getMethod, saveMethod;
    private static FieldInfo? qualityField, levelField, trackedQualitiesField;
    /// <summary>
    /// ThreadStatic gives each thread its own set. Null means no scope is open, so BeforeApply lets
    /// every call through and Preserve marks nothing.
    /// </summary>
    [ThreadStatic] private static HashSet<ItemDrop.ItemData>? protectedItems;
    internal static void Install(Harmony harmony)
    {
        // When the plugin is absent, every reflected member stays null, which makes Preserve do
        // nothing.
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info)) return;
        var type = info.Instance.GetType();
        var assembly = type.Assembly;
        var blacksmithingItemData = type.GetNestedType("BlacksmithingItemData", BindingFlags.NonPublic);
        var extensions = assembly.GetType("ItemDataManager.ItemExtensions");
        dataMethod = extensions is null ? null : AccessTools.Method(extensions, "Data", new[] { typeof(ItemDrop.ItemData) });
        if (blacksmithingItemData is null || dataMethod is null)
            throw new NotSupportedException("Unsupported BlacksmithingExpanded item-data API.");
        getMethod = AccessTools.Method(dataMethod.ReturnType, "Get", new[] { typeof(string) }, new[] { blacksmithingItemData });
        saveMethod = AccessTools.Method(blacksmithingItemData, "Save", Type.EmptyTypes);
        qualityField = AccessTools.Field(blacksmithingItemData, "lastKnownQuality");
        levelField = AccessTools.Field(blacksmithingItemData, "level");
        trackedQualitiesField = AccessTools.Field(type.GetNestedType("Patch_UpgradeDetection"), "playerItemQualities");
        var applyBonuses = AccessTools.Method(type, "ApplyCraftingBonuses", new[] { typeof(ItemDrop.ItemData), typeof(int) });
        // A missing member or a changed dictionary type stops installation with
        // NotSupportedException, so no patch is applied.
        if (getMethod is null || saveMethod is null || qualityField is null || levelField is null || trackedQualitiesField is null
            || applyBonuses is null || trackedQualitiesField.FieldType != typeof(Dictionary<long, Dictionary<string, int>>))
            throw new NotSupportedException("Unsupported BlacksmithingExpanded bonus/upgrade API.");
        harmony.Patch(applyBonuses, new HarmonyMethod(typeof(BlacksmithingCompatibility), nameof(BeforeApply)));
    }
    /// <summary>
    /// This is a Harmony __state pair. Begin stashes the outer set and opens a fresh one, and End
    /// restores it, so nested scopes keep their own items.
    /// </summary>
    public static void Begin(out HashSet<ItemDrop.ItemData>? __state) { __state = protectedItems; protectedItems = new(); }
    public static void End(HashSet<ItemDrop.ItemData>? __state) => protectedItems = __state;
    /// <summary>
    /// Returning false skips the original ApplyCraftingBonuses for an item that Preserve marked in
    /// the current scope.
    /// </summary>
    public static bool BeforeApply(ItemDrop.ItemData __0) => protectedItems is null || !protectedItems.Contains(__0);
    internal static void Preserve(ItemDrop.ItemData item, int quality)
    {
        if (dataMethod is null) return;
        object data = dataMethod.Invoke(null, new object[] { item })!;
        object? record = getMethod!.Invoke(data, new object[] { "" });
        // Only items whose record exists with a level above zero are changed.
        if (record is null || (int)levelField!.GetValue(record)! <= 0) return;
        protectedItems?.Add(item);
        qualityField!.SetValue(record, quality);
        saveMethod!.Invoke(record, null);
        var tracked = (Dictionary<long, Dictionary<string, int>>)trackedQualitiesField!.GetValue(null)!;
        long playerID = Player.m_localPlayer.GetPlayerID();
        if (!tracked.TryGetValue(playerID, out var items)) tracked[playerID] = items = new();
        // The key joins the shared item name and the instance hash code, stored under the local
        // player's ID.
        items[$"{item.m_shared.m_name}_{item.GetHashCode()}"] = quality;
    }
}
