/*
 * Hides the helmet object of player characters and keeps that choice in step across clients and
 * sessions. The hidden flag lives on the player's ZDO under HiddenKey, so other clients read it
 * through IsHidden, and SavedHelmetStates keeps it on disk per player ID. Apply runs from the
 * VisEquipment update patch: it deactivates the helmet GameObject while hidden and reactivates it
 * when anything changes. CommitToggle writes the flag and forces a refresh. UpdateLocal runs each
 * frame to restore the saved state once per local player and to reset it when the equipped helmet
 * item changes.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace WiresHoodToggle;

internal static class HoodVisuals
{
    /// <summary>
    /// ZDO key for the shared hidden flag; any client reading the player's ZDO sees the same value.
    /// </summary>
    private static readonly int HiddenKey = "wire.hoodtoggle.lowered".GetStableHashCode();

    private static readonly FieldInfo? HelmetInstanceField =
        AccessTools.Field(typeof(VisEquipment), "m_helmetItemInstance");

    private static readonly FieldInfo? CurrentHelmetHashField =
        AccessTools.Field(typeof(VisEquipment), "m_currentHelmetItemHash");

    private static readonly FieldInfo? NViewField =
        AccessTools.Field(typeof(VisEquipment), "m_nview");

    private static readonly FieldInfo? EquippedHelmetField =
        AccessTools.Field(typeof(Humanoid), "m_helmetItem");

    private static readonly MethodInfo? UpdateEquipmentVisualsMethod =
        AccessTools.Method(typeof(VisEquipment), "UpdateEquipmentVisuals");

    private static readonly MethodInfo? TriggerEquipEffectMethod =
        AccessTools.Method(typeof(Humanoid), "TriggerEquipEffect");

    /// <summary>
    /// Per-VisEquipment records keyed by Unity instance ID, holding the helmet object last
    /// deactivated so it can be reactivated later.
    /// </summary>
    private static readonly Dictionary<int, VisualState> States = new();
    private static Player? _trackedPlayer;
    private static ItemDrop.ItemData? _trackedHelmet;
    /// <summary>
    /// Set once the owner's saved state has been applied or found not to need applying; until then
    /// UpdateLocal retries each frame.
    /// </summary>
    private static bool _restoredForPlayer;
    private static VisEquipment? _menuPreviewVis;
    private static long _menuPreviewPlayerId;

    internal static void UpdateLocal()
    {
        Player? local = Player.m_localPlayer;
        if (local == null)
        {
            HelmetToggleAnimation.Cancel(false);
            _trackedPlayer = null;
            _trackedHelmet = null;
            _restoredForPlayer = false;
            return;
        }

        ItemDrop.ItemData? currentHelmet = EquippedHelmetField?.GetValue(local) as ItemDrop.ItemData;
        // A different local player object resets tracking and cancels any pending animation
        // without committing it.
        if (local != _trackedPlayer)
        {
            HelmetToggleAnimation.Cancel(false);
            _trackedPlayer = local;
            _trackedHelmet = currentHelmet;
            _restoredForPlayer = false;
        }
        if (!_restoredForPlayer)
            RestoreLocalSavedState(local);
        // Only a change of the equipped helmet item after the restore counts here. For example,
        // with the reset option on, swapping one helmet for another clears the flag in the saved
        // set and, if it was set, on the ZDO, then redraws.
        if (local == _trackedPlayer && _restoredForPlayer && !ReferenceEquals(_trackedHelmet, currentHelmet))
        {
            _trackedHelmet = currentHelmet;
            HelmetToggleAnimation.Cancel(false);
            if (Plugin.ResetOnHeadgearChange.Value)
            {
                ZNetView? nview = local.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid() && nview.IsOwner())
                {
                    SavedHelmetStates.SetHidden(local.GetPlayerID(), false);
                    ZDO? zdo = nview.GetZDO();
                    if (zdo != null && zdo.GetBool(HiddenKey))
                    {
                        zdo.Set(HiddenKey, false);
                        VisEquipment? vis = local.GetComponent<VisEquipment>();
                        if (vis != null)
                        {
                            RefreshHairAndBeard(vis);
                            Apply(vis, true);
                        }
                    }
                }
            }
        }
        HelmetToggleAnimation.Update(local);
    }

    internal static void ToggleLocal(Player player)
    {
        if (player == null)
            return;

        VisEquipment? vis = player.GetComponent<VisEquipment>();
        ZNetView? nview = player.GetComponent<ZNetView>();
        if (vis == null || nview == null || !nview.IsValid() || !nview.IsOwner())
            return;

        ZDO? zdo = nview.GetZDO();
        if (zdo is null)
            return;

        // While a toggle is pending, the ZDO still holds the old value, so its opposite is the
        // state in flight. With the helmet visible, a second press mid-animation commits hidden
        // and then animates back to visible.
        bool hiddenNow = HelmetToggleAnimation.Pending
            ? !zdo.GetBool(HiddenKey)
            : zdo.GetBool(HiddenKey);
        ItemDrop.ItemData? helmet = EquippedHelmetField?.GetValue(player) as ItemDrop.ItemData;
        if (helmet is null)
            return;

        HelmetToggleAnimation.Start(player, !hiddenNow);
    }

    internal static void CommitToggle(Player player, bool hidden)
    {
        if (player == null)
            return;

        VisEquipment? vis = player.GetComponent<VisEquipment>();
        ZNetView? nview = player.GetComponent<ZNetView>();
        if (vis == null || nview == null || !nview.IsValid() || !nview.IsOwner())
            return;

        ZDO? zdo = nview.GetZDO();
        if (zdo is null)
            return;

        ItemDrop.ItemData? helmet = EquippedHelmetField?.GetValue(player) as ItemDrop.ItemData;
        // The ZDO write shares the flag with other clients; the saved-state call only marks the
        // file dirty for the next profile save.
        zdo.Set(HiddenKey, hidden);
        SavedHelmetStates.SetHidden(player.GetPlayerID(), hidden);
        // Re-runs the game's UpdateEquipmentVisuals, then Apply forces the helmet object to match
        // the new flag.
        RefreshHairAndBeard(vis);
        Apply(vis, true);
        PlayToggleEffects(player, vis, helmet, hidden);
        // The message appears only when a helmet item is equipped, the same condition
        // PlayToggleEffects needs.
        if (helmet is not null)
            ShowNotification(hidden);
    }

    internal static bool IsHidden(VisEquipment? vis)
    {
        if (vis == null || !vis.m_isPlayer || vis.m_isArmorStand)
            return false;
        // The main-menu preview character is matched by reference, and its state is read from the
        // saved set using the previewed profile's ID.
        if (ReferenceEquals(vis, _menuPreviewVis))
            return SavedHelmetStates.IsHidden(_menuPreviewPlayerId);

        ZNetView? nview = GetView(vis);
        ZDO? zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        return zdo is not null && zdo.GetBool(HiddenKey);
    }

    internal static void Apply(VisEquipment? vis, bool force = false)
    {
        if (vis == null || !vis.m_isPlayer || vis.m_isArmorStand ||
            HelmetInstanceField is null || CurrentHelmetHashField is null)
        {
            return;
        }

        int visId = vis.GetInstanceID();
        if (!States.TryGetValue(visId, out VisualState state))
        {
            state = new VisualState();
            States[visId] = state;
        }

        GameObject? helmet = HelmetInstanceField.GetValue(vis) as GameObject;
        int helmetId = helmet != null ? helmet.GetInstanceID() : 0;
        int helmetHash = (int)CurrentHelmetHashField.GetValue(vis);
        bool hidden = IsHidden(vis);

        // Without force, nothing happens unless the helmet object, its item hash or the hidden
        // flag changed since the last call, which keeps this per-frame call cheap.
        if (!force && state.HelmetId == helmetId && state.HelmetHash == helmetHash && state.Hidden == hidden)
            return;

        // The previously tracked helmet is reactivated first, so a replaced or re-shown helmet
        // does not stay inactive.
        Restore(state);
        state.Helmet = helmet;
        state.HelmetId = helmetId;
        state.HelmetHash = helmetHash;
        state.Hidden = hidden;

        // Hiding needs a flagged player, a live helmet object and a non-zero hash; otherwise the
        // helmet is left active.
        if (hidden && helmet != null && helmetHash != 0)
            helmet.SetActive(false);
    }

    /// <summary>
    /// Reactivates every helmet this code deactivated and forgets all tracking, including the menu
    /// preview.
    /// </summary>
    internal static void Clear()
    {
        foreach (VisualState state in States.Values)
            Restore(state);
        States.Clear();
        _trackedPlayer = null;
        _trackedHelmet = null;
        _restoredForPlayer = false;
        _menuPreviewVis = null;
        _menuPreviewPlayerId = 0;
    }

    internal static void RestoreLocalSavedState(Player player)
    {
        if (player == null || player != Player.m_localPlayer)
            return;
        if (player != _trackedPlayer)
        {
            _trackedPlayer = player;
            _trackedHelmet = EquippedHelmetField?.GetValue(player) as ItemDrop.ItemData;
            _restoredForPlayer = false;
        }
        if (_restoredForPlayer)
            return;

        long playerId = player.GetPlayerID();
        ZNetView? nview = player.GetComponent<ZNetView>();
        // Until the player has an ID and an owned, valid view, the restore flag stays false and
        // the restore is retried on the next call.
        if (playerId == 0L || nview == null || !nview.IsValid() || !nview.IsOwner())
            return;

        _restoredForPlayer = true;
        // A saved hidden state is applied only when a helmet item is equipped; without one, the
        // restore still counts as done.
        if (!SavedHelmetStates.IsHidden(playerId) || _trackedHelmet == null)
            return;

        ZDO? zdo = nview.GetZDO();
        if (zdo == null)
            return;

        zdo.Set(HiddenKey, true);

        VisEquipment? vis = player.GetComponent<VisEquipment>();
        if (vis != null)
        {
            RefreshHairAndBeard(vis);
            Apply(vis, true);
        }
    }

    internal static void SetMenuPreview(Player? preview, long playerId)
    {
        _menuPreviewVis = preview != null ? preview.GetComponent<VisEquipment>() : null;
        _menuPreviewPlayerId = playerId;
        if (_menuPreviewVis != null)
        {
            RefreshHairAndBeard(_menuPreviewVis);
            Apply(_menuPreviewVis, true);
        }
    }

    private static void Restore(VisualState? state)
    {
        if (state?.Helmet != null)
            state.Helmet.SetActive(true);
    }

    private static ZNetView? GetView(VisEquipment vis)
    {
        ZNetView? viewByField = NViewField?.GetValue(vis) as ZNetView;
        if (viewByField != null)
            return viewByField;
        if (vis.m_nViewOverride != null)
            return vis.m_nViewOverride;
        return vis.GetComponent<ZNetView>();
    }

    private static void RefreshHairAndBeard(VisEquipment vis)
    {
        if (vis == null || UpdateEquipmentVisualsMethod == null)
            return;

        UpdateEquipmentVisualsMethod.Invoke(vis, null);
    }

    private static void PlayToggleEffects(
        Player player,
        VisEquipment? vis,
        ItemDrop.ItemData? helmetItem,
        bool hidden)
    {
        if (player == null || helmetItem == null)
            return;

        // Hiding plays the item's unequip effect at the player's position. Showing plays the equip
        // effect at the helmet attach point when there is one, otherwise at the player.
        ZDOID sourceId = player.GetZDOID();
        if (hidden)
        {
            helmetItem.m_shared.m_unequipEffect.Create(
                player.transform.position,
                Quaternion.identity,
                null,
                1f,
                -1,
                sourceId);
        }
        else
        {
            Transform? helmetTransform = vis != null ? vis.m_helmet : null;
            Vector3 position = helmetTransform != null
                ? helmetTransform.position
                : player.transform.position;
            Quaternion rotation = helmetTransform != null
                ? helmetTransform.rotation
                : player.transform.rotation;

            helmetItem.m_shared.m_equipEffect.Create(
                position,
                rotation,
                null,
                1f,
                -1,
                sourceId);
        }

        // Afterwards the game's own TriggerEquipEffect is invoked through reflection with the
        // helmet item, if that method was found.
        TriggerEquipEffectMethod?.Invoke(player, new object[] { helmetItem });
    }

    private static void ShowNotification(bool hidden)
    {
        if (MessageHud.instance == null)
            return;

        MessageHud.instance.ShowMessage(
            MessageHud.MessageType.TopLeft,
            hidden ? "Headpiece hidden" : "Headpiece visible");
    }

    /// <summary>
    /// The last applied values for one VisEquipment, which Apply compares to skip repeated work.
    /// </summary>
    private sealed class VisualState
    {
        internal GameObject? Helmet;
        internal int HelmetId;
        internal int HelmetHash;
        internal bool Hidden;
    }
}
