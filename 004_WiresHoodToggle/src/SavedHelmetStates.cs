/*
 * Keeps the set of player IDs whose helmet is hidden in a text file in the BepInEx config folder,
 * one decimal ID per line. Load reads the file once; IsHidden and SetHidden work on the in-memory
 * set, and a real change marks it dirty. The file is written only after a successful save of the
 * current local player's own profile, through a temporary file that then takes the old file's
 * place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WiresHoodToggle;

internal static class SavedHelmetStates
{
    private const string FileName = "wire.valheim.helmethider.hidden.txt";
    private static readonly HashSet<long> HiddenIds = new();
    private static string? _path;
    private static bool _loaded;
    private static bool _dirty;

    internal static string? PathToFile => _path;

    internal static void Load()
    {
        if (_loaded)
            return;
        _loaded = true;
        _path = Path.Combine(Paths.ConfigPath, FileName);
        HiddenIds.Clear();
        try
        {
            if (!File.Exists(_path)) { File.WriteAllText(_path, string.Empty); return; }
            foreach (string line in File.ReadAllLines(_path))
            {
                string value = line.Trim();
                // Blank lines, lines starting with # and anything that is not a non-zero integer
                // are skipped: " 123 " yields 123, while "0" and "abc" are ignored.
                if (value.Length != 0 && !value.StartsWith("#", StringComparison.Ordinal) &&
                    long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id) &&
                    id != 0L)
                {
                    HiddenIds.Add(id);
                }
            }
        }
        catch (Exception ex) { Plugin.Log?.LogWarning($"Could not read helmet-hidden state file: {ex.Message}"); }
    }

    internal static bool IsHidden(long playerId) { Load(); return playerId != 0L && HiddenIds.Contains(playerId); }

    internal static void SetHidden(long playerId, bool hidden)
    {
        if (playerId == 0L) return;
        Load();
        // Add and Remove return false when nothing changes, so setting an ID to its current state
        // leaves the file clean.
        if (hidden ? HiddenIds.Add(playerId) : HiddenIds.Remove(playerId)) _dirty = true;
    }

    internal static void AfterCharacterSaved(PlayerProfile? profile, bool saveSucceeded)
    {
        if (!saveSucceeded || !_dirty || profile == null)
            return;
        if (Game.instance == null || Player.m_localPlayer == null ||
            !ReferenceEquals(Game.instance.GetPlayerProfile(), profile) ||
            Player.m_localPlayer.GetPlayerID() != profile.GetPlayerID())
        {
            return;
        }
        try
        {
            string[] lines = new string[HiddenIds.Count];
            var sorted = new List<long>(HiddenIds);
            sorted.Sort();
            for (int i = 0; i < sorted.Count; i++) lines[i] = sorted[i].ToString(CultureInfo.InvariantCulture);
            string temp = _path + ".tmp";
            File.WriteAllLines(temp, lines);
            // File.Replace swaps the temporary file over an existing one; otherwise the temporary
            // file is moved into place. After a failure _dirty stays set, so the next save
            // retries.
            if (File.Exists(_path)) File.Replace(temp, _path, null); else File.Move(temp, _path!);
            _dirty = false;
        }
        catch (Exception ex) { Plugin.Log?.LogWarning($"Could not save helmet-hidden state file: {ex.Message}"); }
    }
}
