/*
 * Plays an optional cosmetic equip animation before a helmet visibility change is committed. Start
 * either commits at once through HoodVisuals.CommitToggle, or sets the animator's "equipping" flag
 * and arms a timer. Update, called each frame from HoodVisuals.UpdateLocal, counts the timer down,
 * or ends it early when the player's state changes. Cancel clears the static state, clears the
 * flag and, when asked, commits the stored target, so only one toggle is pending at a time.
 */
using UnityEngine;

namespace WiresHoodToggle;

internal static class HelmetToggleAnimation
{
    private static Player? _player;
    private static ZSyncAnimation? _sync;
    private static float _remaining;
    private static bool _pending;
    private static bool _desiredHidden;

    internal static bool Pending => _pending;

    private static bool IsGrounded(Player player)
        => player.IsOnGround() || player.IsAttached();

    internal static void Start(Player player, bool desiredHidden)
    {
        // Any earlier pending toggle is committed first, so a quick second press applies the first
        // change before the next one starts.
        Cancel(true);

        _player = player;
        _sync = player != null ? player.GetComponent<ZSyncAnimation>() : null;

        // Never let the cosmetic animation touch gameplay.  If the character
        // is not in a safe, already-animation-driven state, toggle immediately.
        if (player == null ||
            _sync == null ||
            !Plugin.PlayEquipAnimation.Value ||
            player.GetActionQueueCount() != 0 ||
            player.InAttack() ||
            player.IsDead() ||
            player.IsStaggering() ||
            !IsGrounded(player))
        {
            HoodVisuals.CommitToggle(player!, desiredHidden);
            return;
        }

        _pending = true;
        _desiredHidden = desiredHidden;
        _remaining = Plugin.AnimationDuration.Value;
        _sync.SetBool("equipping", true);
    }

    internal static void Update(Player player)
    {
        if (!_pending)
            return;

        // Cancellation is deliberately aggressive: any movement/control event
        // completes the visual change immediately and returns the animator to
        // normal control. No action is ever created for this animation.
        if (player == null ||
            player != _player ||
            player.IsDead() ||
            player.InAttack() ||
            player.IsStaggering() ||
            !IsGrounded(player) ||
            player.GetActionQueueCount() > 0 ||
            !Plugin.PlayEquipAnimation.Value)
        {
            Cancel(true);
            return;
        }

        // With the default 0.22 s duration at 60 frames per second, the toggle commits on about
        // the 14th frame.
        _remaining -= Time.deltaTime;
        if (_remaining <= 0f)
            Cancel(true);
    }

    internal static void Cancel(bool commit)
    {
        if (!_pending)
            return;

        Player? player = _player;
        bool desiredHidden = _desiredHidden;
        ZSyncAnimation? sync = _sync;

        // State is cleared before the flag and commit calls, so a re-entrant Cancel returns at
        // once.
        _pending = false;
        _player = null;
        _sync = null;
        _remaining = 0f;

        if (sync != null && (player == null || player.GetActionQueueCount() == 0))
            sync.SetBool("equipping", false);

        if (commit && player != null)
            HoodVisuals.CommitToggle(player, desiredHidden);
    }
}
