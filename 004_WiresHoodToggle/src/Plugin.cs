/*
 * Plugin entry point. Awake binds the configuration entries that the other classes read
 * statically, loads the saved hidden-state file and applies all Harmony patches. Each frame,
 * Update first lets HoodVisuals restore, reset and advance the animation, then lets HoodInput read
 * the keys. So a toggle started in one frame begins its animation countdown on the next. OnDestroy
 * cancels any pending toggle without committing it, reactivates hidden helmets and removes the
 * patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;

namespace WiresHoodToggle;

[BepInPlugin(Guid, Name, Version)]
[BepInProcess("valheim.exe")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid    = "wire.valheim.hoodtoggle";
    public const string Name    = "Wire's Helmet Hider";
    public const string Version = "0.2.5";

    /// <summary>
    /// These are nullable because they are assigned only in Awake; code reading them earlier must
    /// cope with null, as HoodInput does for the key and the hold duration.
    /// </summary>
    internal static ConfigEntry<KeyboardShortcut>? CustomToggleKey;
    internal static ConfigEntry<float>? DoubleTapWindow;
    internal static ConfigEntry<float>? EmoteHoldDuration;
    internal static ConfigEntry<bool>? PlayEquipAnimation;
    internal static ConfigEntry<float>? AnimationDuration;
    internal static ConfigEntry<bool>? ResetOnHeadgearChange;

    private Harmony? _harmony;
    internal static ManualLogSource? Log;

    private void Awake()
    {
        // A main key of KeyCode.None selects the emote-button double tap; any bound key switches
        // HoodInput to direct toggling.
        CustomToggleKey = Config.Bind(
            "Input",
            "Custom Toggle Key",
            new KeyboardShortcut(KeyCode.None),
            "Optional direct toggle key. Leave None to use the default emote-button double tap.");

        DoubleTapWindow = Config.Bind(
            "Input",
            "Double Tap Window",
            0.30f,
            new ConfigDescription(
                "Maximum time between two taps when using the emote button.",
                new AcceptableValueRange<float>(0.15f, 0.60f)));

        // A press held this long opens the radial; shorter presses go to double-tap detection.
        EmoteHoldDuration = Config.Bind(
            "Input",
            "Emote Hold Duration",
            0.33f,
            new ConfigDescription(
                "How long the emote button must be held before the emote radial opens when using the default emote-button control.",
                new AcceptableValueRange<float>(0.15f, 1.00f)));

        PlayEquipAnimation = Config.Bind(
            "Animation",
            "Play equip animation",
            true,
            "Play a short, synced visual-only equipping animation when toggling helmet visibility. No equipment action, movement restriction or delay beyond the visual.");

        AnimationDuration = Config.Bind(
            "Animation",
            "Animation duration",
            0.22f,
            new ConfigDescription(
                "Maximum time to play the cosmetic equip animation before applying the visual change. Cancelling the animation applies the change immediately.",
                new AcceptableValueRange<float>(0.08f, 0.40f)));

        ResetOnHeadgearChange = Config.Bind(
            "Visibility",
            "Reset hidden state on headgear change",
            true,
            "Show the headpiece again when actually equipping, unequipping or swapping headgear. Disable to keep the hidden state until manually toggled.");

        // Log is set before the state file loads, so read failures can be logged.
        Log = Logger;
        SavedHelmetStates.Load();
        _harmony = new Harmony(Guid);
        _harmony.PatchAll();
        Logger.LogInfo($"{Name} {Version} loaded.");
    }

    private void Update()
    {
        HoodVisuals.UpdateLocal();
        HoodInput.Update();
    }

    private void OnDestroy()
    {
        // Runtime unload should not leave headgear hidden.
        HoodInput.Reset();
        HelmetToggleAnimation.Cancel(false);
        HoodVisuals.Clear();
        _harmony?.UnpatchSelf();
    }
}
