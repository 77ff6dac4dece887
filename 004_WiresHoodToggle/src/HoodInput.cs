/*
 * Turns key presses into helmet toggles for the local player each frame. With no custom key bound,
 * a second press of the emote button within the double-tap window toggles the helmet. That press
 * is then marked so ShouldOpenEmoteRadial, used by the radial patch, stays false until the button
 * is released. A bound custom key toggles directly. Input is ignored while the player is dead, in
 * a cutscene or teleporting, or while a menu, map, chat or other UI is open.
 */
using UnityEngine;

namespace WiresHoodToggle;

internal static class HoodInput
{
    private const string EmoteButton = "OpenEmote";
    /// <summary>
    /// -10 means no first tap is pending. Time.unscaledTime is never negative, so the &gt; -1
    /// checks tell real taps apart from this marker.
    /// </summary>
    private static float _lastTapAt = -10f;
    private static bool _consumeCurrentPress;

    internal static bool UsingEmoteButton =>
        Plugin.CustomToggleKey is null || Plugin.CustomToggleKey.Value.MainKey == KeyCode.None;

    internal static void Update()
    {
        Player? player = Player.m_localPlayer;
        if (player == null) { Reset(); return; }

        bool canUseInput = CanTakeInput(player);

        if (UsingEmoteButton)
        {
            bool down = ZInput.GetButtonDown(EmoteButton);
            bool up = ZInput.GetButtonUp(EmoteButton);
            float now = Time.unscaledTime;

            // An expired first tap is dropped. With the 0.30 s default, taps at 5.00 s and 5.25 s
            // toggle the helmet, but taps at 5.00 s and 5.40 s only start a new first tap.
            if (_lastTapAt > -1f && now - _lastTapAt > Plugin.DoubleTapWindow.Value)
                _lastTapAt = -10f;

            if (down && canUseInput)
            {
                if (_lastTapAt > -1f && now - _lastTapAt <= Plugin.DoubleTapWindow.Value)
                {
                    _lastTapAt = -10f;
                    _consumeCurrentPress = true;
                    HoodVisuals.ToggleLocal(player);
                }
                else
                {
                    _lastTapAt = now;
                }
            }

            // Releasing the button ends the consumed press, so a later hold can open the radial
            // again.
            if (up)
                _consumeCurrentPress = false;
        }
        else
        {
            _lastTapAt = -10f;
            _consumeCurrentPress = false;
            KeyboardShortcut shortcut = Plugin.CustomToggleKey!.Value;
            if (canUseInput && shortcut.IsDown())
                HoodVisuals.ToggleLocal(player);
        }
    }

    internal static bool ShouldOpenEmoteRadial()
    {
        if (!UsingEmoteButton || _consumeCurrentPress || Plugin.EmoteHoldDuration is null)
            return false;

        // ZInput.GetButtonPressedTimer is the game's own measurement of how
        // long the mapped button has been continuously held.
        return ZInput.GetButton(EmoteButton) &&
               ZInput.GetButtonPressedTimer(EmoteButton) >= Plugin.EmoteHoldDuration.Value;
    }

    internal static void Reset()
    {
        _lastTapAt = -10f;
        _consumeCurrentPress = false;
    }

    private static bool CanTakeInput(Player player)
    {
        if (player == null || player.IsDead() || player.InCutscene() || player.IsTeleporting())
            return false;

        if (InventoryGui.IsVisible() || Menu.IsVisible() || GameCamera.InFreeFly() ||
            Minimap.IsOpen() || Hud.IsPieceSelectionVisible() || StoreGui.IsVisible() ||
            Console.IsVisible() || TextInput.IsVisible() || PlayerCustomizaton.IsBarberGuiVisible() ||
            Hud.InRadial())
        {
            return false;
        }

        if (Chat.instance != null && Chat.instance.HasFocus())
            return false;

        return true;
    }
}
