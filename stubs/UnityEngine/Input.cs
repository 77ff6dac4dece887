// Stand-in of the engine's (Unity's) input and player preferences: keys pressed, held and released
// per frame, set by the host or a test; preferences kept in a file that the game root names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>(), Up = new HashSet<KeyCode>();
        private static readonly Dictionary<KeyCode, float> Held = new Dictionary<KeyCode, float>();

        /// <summary>Presses a key for the coming frame (held until released).</summary>
        public static void Press(KeyCode key) { if (Held.TryAdd(key, Time.time)) Down.Add(key); }
        public static void Release(KeyCode key) { if (Held.Remove(key)) Up.Add(key); }
        /// <summary>How long a key has been held, 0 when it is not.</summary>
        public static float GetKeyHeldTime(KeyCode key) => Held.TryGetValue(key, out var t) ? Time.time - t : 0f;
        internal static void EndFrame() { Down.Clear(); Up.Clear(); }

        public static bool GetKey(KeyCode key) => Held.ContainsKey(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Up.Contains(key);
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, string> s_values;
        /// <summary>The file the preferences are kept in; the game stand-in points it into its root.</summary>
        public static string FilePath = Path.Combine(Path.GetTempPath(), "playerprefs.txt");

        private static Dictionary<string, string> Values
        {
            get
            {
                if (s_values != null) return s_values;
                s_values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                    foreach (var line in File.ReadAllLines(FilePath))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) s_values[line.Substring(0, eq)] = line.Substring(eq + 1);
                    }
                return s_values;
            }
        }
        public static void Reload() => s_values = null;
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && int.TryParse(v, out int i) ? i : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value.ToString(CultureInfo.InvariantCulture);
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue;
        public static void SetFloat(string key, float value) => Values[key] = value.ToString(CultureInfo.InvariantCulture);
        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            File.WriteAllLines(FilePath, Values.Select(p => p.Key + "=" + p.Value));
        }
    }
}
