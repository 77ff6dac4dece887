/*
 * Lets the local player seal wooden structures with beeswax and scrape the seal off with a knife,
 * storing the state as an integer under SealedKey in each piece's ZDO. A primary attack while
 * holding beeswax is intercepted in StartAttack. TryApply then checks eligibility and ward access,
 * takes one beeswax, sets the flag and tints the piece. A primary attack while blocking with a
 * knife runs TryUnseal instead, which refunds one beeswax, clears the flag and opens a short
 * window in which the player's own hits on structures are cancelled. Sealed pieces report not wet,
 * and apply and unseal share one frame stamp.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Beeswax;

internal static class Waterproofing
{
    /// <summary>
    /// A value of 1 means sealed. Any other value, including the default 0 when the key is unset,
    /// counts as unsealed.
    /// </summary>
    internal const string SealedKey = "beeswax_sealed";

    /// <summary>
    /// Resolved once by reflection to the Message overload with the most parameters. ShowMessage
    /// falls back to the hud method when this is null.
    /// </summary>
    private static readonly MethodInfo CharacterMessageMethod =
        FindLongestNamedMethod(typeof(Character), "Message");
    private static readonly MethodInfo HudShowMessageMethod =
        FindLongestNamedMethod(typeof(MessageHud), "ShowMessage");
    /// <summary>
    /// Frame of the last successful apply or unseal. The value -1 matches no frame.
    /// </summary>
    private static int _lastApplyFrame = -1;
    /// <summary>
    /// Static, so the recovery in RecoverLocalPlayerState runs once for the lifetime of the
    /// process.
    /// </summary>
    private static bool _recoveredLocalPlayerState;
    /// <summary>
    /// Time.time until which WearNTearDamagePatch cancels the local player's knife hits on
    /// structures.
    /// </summary>
    private static float _suppressStructureDamageUntil;

    /// <summary>
    /// Returns null whenever nothing should be shown. A sealed piece shows the already-waxed label
    /// to a player holding beeswax and the sealed label to anyone else, each behind its own toggle.
    /// An unsealed piece shows the apply prompt only when it can be coated, the player holds
    /// beeswax and the apply label is enabled.
    /// </summary>
    internal static string BuildStructureHoverLine(WearNTear wear, Humanoid player)
    {
        if (wear == null || !BeeswaxConfig.IsHoverTextAllowed())
            return null;

        bool holdingBeeswax = player != null && IsHoldingBeeswax(player);
        if (IsSealed(wear))
        {
            if (holdingBeeswax)
                return BeeswaxConfig.ShowAlreadyWaxedLabel.Value
                    ? "[<color=orange>★</color>] " + Localization.instance.Localize(LocalizationSetup.AlreadyWaxedLabel)
                    : null;

            return BeeswaxConfig.ShowWaxedLabel.Value
                ? "[<color=orange>★</color>] " + Localization.instance.Localize(LocalizationSetup.SealedLabel)
                : null;
        }

        return CanCoat(wear) && holdingBeeswax && BeeswaxConfig.ShowApplyLabel.Value
            ? Localization.instance.Localize("[<color=yellow><b>$KEY_Attack</b></color>] $beeswax_apply")
            : null;
    }

    private static void RepairInventoryBeeswax(Player player)
    {
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            BeeswaxItem.EnsureItemConfigured(item);
    }

    /// <summary>
    /// On the first Update it also unequips and re-equips a held beeswax, configuring the item
    /// before each of those steps.
    /// </summary>
    private static void RecoverLocalPlayerState(Player player)
    {
        if (_recoveredLocalPlayerState)
            return;

        _recoveredLocalPlayerState = true;
        RepairInventoryBeeswax(player);

        ItemDrop.ItemData right = player.GetRightItem();
        if (BeeswaxItem.IsBeeswaxItem(right))
            RefreshEquippedBeeswax(player, right);
    }

    private static void RefreshEquippedBeeswax(Player player, ItemDrop.ItemData item)
    {
        BeeswaxItem.EnsureItemConfigured(item);
        player.UnequipItem(item, false);
        BeeswaxItem.EnsureItemConfigured(item);
        player.EquipItem(item, false);
    }

    /// <summary>
    /// A second call in the same frame as a successful apply or unseal returns false without
    /// acting. The stamp is set only on success.
    /// </summary>
    private static bool TryApplyOnce(Humanoid user, Inventory inventory, ItemDrop.ItemData item)
    {
        if (Time.frameCount == _lastApplyFrame)
            return false;

        if (!TryApply(user, inventory, item))
            return false;

        _lastApplyFrame = Time.frameCount;
        return true;
    }

    /// <summary>
    /// Checks run in order: the arguments, a hovered object, a coatable and unsealed piece with a
    /// valid view, then ward access. A ward denial shows the private-area message and returns true
    /// with nothing consumed. On success, one item is removed before the flag is written.
    /// </summary>
    internal static bool TryApply(Humanoid user, Inventory inventory, ItemDrop.ItemData item)
    {
        if (user == null || inventory == null || item == null)
            return false;

        GameObject hover = user.GetHoverObject();
        if (hover == null)
            return false;

        WearNTear wear = hover.GetComponentInParent<WearNTear>();
        if (!CanCoat(wear) || IsSealed(wear))
            return false;

        ZNetView view = wear.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
            return false;

        if (!PrivateArea.CheckAccess(wear.transform.position, 0f, true, false))
        {
            ShowMessage(user, MessageHud.MessageType.Center, "$msg_privatearea");
            return true;
        }

        inventory.RemoveItem(item, 1);
        // Ownership is taken before writing so the flag is the value that spreads over the network.
        view.ClaimOwnership();
        view.GetZDO().Set(SealedKey, 1);
        StructureVisuals.Apply(wear);
        ApplySound.PlayAt(wear.transform.position);
        ShowMessage(user, MessageHud.MessageType.Center,
            Localization.instance.Localize(LocalizationSetup.SealedLabel));
        user.m_zanim.SetTrigger("interact");
        // Unequips the beeswax once the stack is used up or the item is gone from the inventory.
        CleanupAfterApply(user, inventory, item);

        return true;
    }

    private static bool TryUnsealOnce(Humanoid user, Inventory inventory)
    {
        if (Time.frameCount == _lastApplyFrame)
            return false;

        if (!TryUnseal(user, inventory))
            return false;

        _lastApplyFrame = Time.frameCount;
        return true;
    }

    /// <summary>
    /// The refund happens before the flag is cleared, so if the item is not registered the seal
    /// stays and the method returns false. A ward denial returns true, which still records the
    /// frame and opens the damage window.
    /// </summary>
    private static bool TryUnseal(Humanoid user, Inventory inventory)
    {
        if (user == null || inventory == null)
            return false;

        GameObject hover = user.GetHoverObject();
        if (hover == null)
            return false;

        WearNTear wear = hover.GetComponentInParent<WearNTear>();
        if (!IsSealed(wear))
            return false;

        ZNetView view = wear.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
            return false;

        if (!PrivateArea.CheckAccess(wear.transform.position, 0f, true, false))
        {
            ShowMessage(user, MessageHud.MessageType.Center, "$msg_privatearea");
            return true;
        }

        if (!RefundBeeswax(user, inventory))
            return false;

        view.ClaimOwnership();
        view.GetZDO().Set(SealedKey, 0);

        StructureVisuals.Revert(wear);
        ApplySound.PlayAt(wear.transform.position);
        ShowMessage(user, MessageHud.MessageType.Center,
            Localization.instance.Localize(LocalizationSetup.ScrapedLabel));
        return true;
    }

    /// <summary>
    /// Builds one beeswax from the registered template, with its drop prefab and the current world
    /// level. If the inventory rejects it, one is dropped a unit above the player, so the method
    /// returns true either way once the item is registered.
    /// </summary>
    private static bool RefundBeeswax(Humanoid user, Inventory inventory)
    {
        if (ObjectDB.instance != null)
            BeeswaxItem.Register(ObjectDB.instance);

        if (BeeswaxItem.ItemDrop == null || BeeswaxItem.Prefab == null)
        {
            BeeswaxPlugin.Log.LogWarning("Beeswax refund failed: item is not registered yet.");
            return false;
        }

        ItemDrop.ItemData refund = BeeswaxItem.ItemDrop.m_itemData.Clone();
        refund.m_stack = 1;
        refund.m_dropPrefab = BeeswaxItem.Prefab;
        refund.m_worldLevel = (byte)Game.m_worldLevel;
        BeeswaxItem.EnsureItemConfigured(refund);
        if (inventory.AddItem(refund))
            return true;

        Vector3 dropPosition = user.transform.position + Vector3.up;
        BeeswaxItem.Drop(1, dropPosition, user.transform.rotation);
        return true;
    }

    /// <summary>
    /// On a tie the first overload listed is kept. Returns null when no method has that name.
    /// </summary>
    private static MethodInfo FindLongestNamedMethod(Type type, string name)
    {
        MethodInfo best = null;
        foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
        {
            if (method.Name != name)
                continue;

            if (best == null || method.GetParameters().Length > best.GetParameters().Length)
                best = method;
        }

        return best;
    }

    /// <summary>
    /// The first two arguments are the message type and text, and the rest get defaults: 0 for int,
    /// false for bool, null otherwise. For example, a signature (type, text, int, Sprite) gives
    /// {type, text, 0, null}.
    /// </summary>
    private static object[] BuildMessageArgs(MethodInfo method, MessageHud.MessageType type, string msg)
    {
        ParameterInfo[] parameters = method.GetParameters();
        object[] args = new object[parameters.Length];

        if (parameters.Length > 0) args[0] = type;
        if (parameters.Length > 1) args[1] = msg;

        for (int i = 2; i < parameters.Length; i++)
        {
            Type parameterType = parameters[i].ParameterType;
            if (parameterType == typeof(int)) args[i] = 0;
            else if (parameterType == typeof(bool)) args[i] = false;
            else args[i] = null;
        }

        return args;
    }

    /// <summary>
    /// The player-bound method is used when a user is given; otherwise the hud singleton is used. A
    /// reflection failure is logged as a warning instead of being thrown.
    /// </summary>
    private static void ShowMessage(Character user, MessageHud.MessageType type, string msg)
    {
        if (string.IsNullOrEmpty(msg))
            return;

        try
        {
            if (CharacterMessageMethod != null && user != null)
            {
                CharacterMessageMethod.Invoke(user, BuildMessageArgs(CharacterMessageMethod, type, msg));
                return;
            }

            if (HudShowMessageMethod != null && MessageHud.instance != null)
                HudShowMessageMethod.Invoke(MessageHud.instance, BuildMessageArgs(HudShowMessageMethod, type, msg));
        }
        catch (Exception ex)
        {
            BeeswaxPlugin.Log.LogWarning("Could not show message: " + ex.Message);
        }
    }

    private static void CleanupAfterApply(Humanoid user, Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_stack <= 0 || !inventory.ContainsItem(item))
            user.UnequipItem(item, true);
    }

    /// <summary>
    /// Runs every frame for the local player. It unequips a held beeswax once its stack is empty or
    /// the item has left the inventory.
    /// </summary>
    private static void CleanupDepletedBeeswax(Player player)
    {
        ItemDrop.ItemData right = player.GetRightItem();
        if (!BeeswaxItem.IsBeeswaxItem(right))
            return;

        if (right.m_stack > 0 && player.GetInventory().ContainsItem(right))
            return;

        player.UnequipItem(right, true);
    }

    /// <summary>
    /// Crafting stations and their extensions never count as sealed even when the key is set, and a
    /// piece without a valid view reads as unsealed.
    /// </summary>
    internal static bool IsSealed(WearNTear wear)
    {
        if (wear == null || IsCraftingStationOrExtension(wear))
            return false;

        ZNetView view = wear.GetComponent<ZNetView>();
        return view != null &&
               view.IsValid() &&
               view.GetZDO().GetInt(SealedKey, 0) == 1;
    }

    /// <summary>
    /// The tint is removed on every client, but only the ZDO owner writes the 0 back.
    /// </summary>
    internal static void ClearDisallowedSeal(WearNTear wear)
    {
        if (wear == null || !IsCraftingStationOrExtension(wear))
            return;

        ZNetView view = wear.GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
            return;

        ZDO zdo = view.GetZDO();
        if (zdo.GetInt(SealedKey, 0) != 1)
            return;

        StructureVisuals.Revert(wear);
        if (view.IsOwner())
            zdo.Set(SealedKey, 0);
    }

    private static bool IsCraftingStationOrExtension(WearNTear wear)
    {
        return wear.GetComponentInParent<CraftingStation>() != null ||
               wear.GetComponentInParent<StationExtension>() != null;
    }

    /// <summary>
    /// Stations, extensions, beehives and prefabs with bird or feather in the name are refused.
    /// Wood, HardWood and Timberwood qualify, matched by enum name. Iron qualifies only for a piece
    /// whose prefab name starts with woodiron, wood_iron or ironwood, so woodiron_pole passes and
    /// iron_grate does not. Every other material is refused.
    /// </summary>
    private static bool CanCoat(WearNTear wear)
    {
        if (wear == null)
            return false;

        if (IsCraftingStationOrExtension(wear))
            return false;

        if (wear.GetComponent<Beehive>() != null || wear.GetComponentInParent<Beehive>() != null)
            return false;

        string prefab = Utils.GetPrefabName(wear.gameObject.name);
        if (prefab.IndexOf("bird", StringComparison.OrdinalIgnoreCase) >= 0 ||
            prefab.IndexOf("feather", StringComparison.OrdinalIgnoreCase) >= 0 ||
            prefab.Equals("Beehive", StringComparison.OrdinalIgnoreCase))
            return false;

        string material = wear.m_materialType.ToString();
        if (material == "Wood" || material == "HardWood" || material == "Timberwood")
            return true;

        if (wear.m_materialType != WearNTear.MaterialType.Iron)
            return false;

        Piece piece = wear.m_piece;
        if (piece == null)
            return false;

        string pieceName = Utils.GetPrefabName(piece.gameObject.name);
        return pieceName.StartsWith("woodiron", StringComparison.OrdinalIgnoreCase) ||
               pieceName.StartsWith("wood_iron", StringComparison.OrdinalIgnoreCase) ||
               pieceName.StartsWith("ironwood", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Configures the held item as a side effect, and requires a positive stack that is still in
    /// the inventory.
    /// </summary>
    private static bool IsHoldingBeeswax(Humanoid humanoid)
    {
        ItemDrop.ItemData item = humanoid.GetRightItem();
        if (!BeeswaxItem.IsBeeswaxItem(item))
            return false;

        BeeswaxItem.EnsureItemConfigured(item);
        return item.m_stack > 0 && humanoid.GetInventory().ContainsItem(item);
    }

    internal static bool IsHoldingKnife(Humanoid humanoid)
    {
        ItemDrop.ItemData item = humanoid.GetRightItem();
        return item?.m_shared != null && item.m_shared.m_skillType == Skills.SkillType.Knives;
    }

    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    private static class UseItemPatch
    {
        private static void Prefix(ItemDrop.ItemData item)
        {
            BeeswaxItem.EnsureItemConfigured(item);
        }
    }

    [HarmonyPatch(typeof(Player), "UseHotbarItem")]
    private static class UseHotbarItemPatch
    {
        private static void Prefix(Player __instance, int index)
        {
            // The hotbar index becomes a grid column by subtracting one, on row 0.
            BeeswaxItem.EnsureItemConfigured(__instance.GetInventory().GetItemAt(index - 1, 0));
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class PlayerSpawnedPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
                return;

            RepairInventoryBeeswax(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    private static class StartAttackPatch
    {
        /// <summary>
        /// Holding beeswax always cancels the attack; a primary attack also tries to apply, a
        /// secondary does nothing more. After a successful knife unseal the swing goes on, but
        /// structure damage is cancelled for 0.75 seconds, so an unseal at Time.time 10.0 protects
        /// until 10.75.
        /// </summary>
        private static bool Prefix(Humanoid __instance, Character target, bool secondaryAttack)
        {
            if (__instance != Player.m_localPlayer)
                return true;

            if (IsHoldingBeeswax(__instance))
            {
                if (!secondaryAttack)
                {
                    ItemDrop.ItemData beeswax = __instance.GetRightItem();
                    TryApplyOnce(__instance, __instance.GetInventory(), beeswax);
                }

                return false;
            }

            if (!secondaryAttack && IsHoldingKnife(__instance) && __instance.IsBlocking() &&
                TryUnsealOnce(__instance, __instance.GetInventory()))
                _suppressStructureDamageUntil = Time.time + 0.75f;

            return true;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Damage")]
    private static class WearNTearDamagePatch
    {
        /// <summary>
        /// Inside the window, a hit is cancelled only when the local player holds a knife and the
        /// hit has no attacker or the attacker is that player. Hits from others still land.
        /// </summary>
        private static bool Prefix(HitData hit)
        {
            if (Time.time > _suppressStructureDamageUntil)
                return true;

            Player player = Player.m_localPlayer;
            if (player == null || !IsHoldingKnife(player))
                return true;

            Character attacker = hit?.GetAttacker();
            if (attacker != null && attacker != player)
                return true;

            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    private static class PlayerUpdatePatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
                return;

            RecoverLocalPlayerState(__instance);
            CleanupDepletedBeeswax(__instance);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "IsWet")]
    private static class IsWetPatch
    {
        /// <summary>
        /// Only ever turns a wet result into dry.
        /// </summary>
        private static void Postfix(WearNTear __instance, ref bool __result)
        {
            if (__result && IsSealed(__instance))
                __result = false;
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    private static class HudCrosshairPatch
    {
        private static readonly FieldInfo HoverNameField =
            AccessTools.Field(typeof(Hud), "m_hoverName");
        private static readonly PropertyInfo HoverTextProperty =
            HoverNameField?.FieldType.GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
        private static readonly FieldInfo CrosshairField =
            AccessTools.Field(typeof(Hud), "m_crosshair");
        private static readonly PropertyInfo CrosshairColorProperty =
            CrosshairField?.FieldType.GetProperty("color", BindingFlags.Instance | BindingFlags.Public);

        /// <summary>
        /// Appends the structure line to the hover text through reflection. It skips when either
        /// seal label is already present, and turns the crosshair yellow once the line is added.
        /// </summary>
        private static void Postfix(Hud __instance, Player player)
        {
            if (player != Player.m_localPlayer || HoverNameField == null || HoverTextProperty == null)
                return;

            GameObject hover = player.GetHoverObject();
            if (hover == null)
                return;

            WearNTear wear = hover.GetComponentInParent<WearNTear>();
            string waterproofing = BuildStructureHoverLine(wear, player);
            if (string.IsNullOrEmpty(waterproofing))
                return;

            object hoverText = HoverNameField.GetValue(__instance);
            if (hoverText == null)
                return;

            string current = HoverTextProperty.GetValue(hoverText) as string ?? string.Empty;
            string sealedLabel = Localization.instance.Localize(LocalizationSetup.SealedLabel);
            string alreadyWaxedLabel = Localization.instance.Localize(LocalizationSetup.AlreadyWaxedLabel);
            if (current.Contains(sealedLabel) || current.Contains(alreadyWaxedLabel))
                return;

            string combined = string.IsNullOrEmpty(current)
                ? waterproofing
                : current + "\n" + waterproofing;
            HoverTextProperty.SetValue(hoverText, combined);

            if (combined.Length > 0 && CrosshairField != null && CrosshairColorProperty != null)
            {
                object crosshair = CrosshairField.GetValue(__instance);
                CrosshairColorProperty.SetValue(crosshair, Color.yellow);
            }
        }
    }
}
