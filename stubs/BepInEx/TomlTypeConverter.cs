// Replacement of the BepInEx mod loader's library: conversion of config values to and from text,
// and the keyboard shortcut value type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    public static class TomlTypeConverter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Color, Vector2, Vector3, Vector4 and Quaternion have no converter here, so binding them
        /// throws; BepInEx converts them.
        /// </summary>
        private static readonly Dictionary<Type, TypeConverter> Converters = new Dictionary<Type, TypeConverter>
        {
            [typeof(string)] = new TypeConverter { ConvertToString = (o, t) => Escape((string)o), ConvertToObject = (s, t) => Unescape(s) },
            [typeof(bool)] = new TypeConverter { ConvertToString = (o, t) => (bool)o ? "true" : "false", ConvertToObject = (s, t) => bool.Parse(s.Trim()) },
            [typeof(Enum)] = new TypeConverter { ConvertToString = (o, t) => o.ToString(), ConvertToObject = (s, t) => Enum.Parse(t, s, true) },
            [typeof(KeyboardShortcut)] = new TypeConverter { ConvertToString = (o, t) => ((KeyboardShortcut)o).Serialize(), ConvertToObject = (s, t) => KeyboardShortcut.Deserialize(s) },
        };

        static TomlTypeConverter()
        {
            Number<byte>(s => byte.Parse(s, NumberStyles.Integer, Inv));
            Number<sbyte>(s => sbyte.Parse(s, NumberStyles.Integer, Inv));
            Number<short>(s => short.Parse(s, NumberStyles.Integer, Inv));
            Number<ushort>(s => ushort.Parse(s, NumberStyles.Integer, Inv));
            Number<int>(s => int.Parse(s, NumberStyles.Integer, Inv));
            Number<uint>(s => uint.Parse(s, NumberStyles.Integer, Inv));
            Number<long>(s => long.Parse(s, NumberStyles.Integer, Inv));
            Number<ulong>(s => ulong.Parse(s, NumberStyles.Integer, Inv));
            Number<float>(s => float.Parse(s, NumberStyles.Float, Inv), "R");
            Number<double>(s => double.Parse(s, NumberStyles.Float, Inv), "R");
            Number<decimal>(s => decimal.Parse(s, NumberStyles.Float, Inv));
        }

        private static void Number<T>(Func<string, T> parse, string format = null) where T : IFormattable =>
            Converters[typeof(T)] = new TypeConverter { ConvertToString = (o, t) => ((T)o).ToString(format, Inv), ConvertToObject = (s, t) => parse(s.Trim()) };

        public static string ConvertToString(object value, Type valueType) =>
            (GetConverter(valueType) ?? throw new InvalidOperationException($"Cannot convert from type {valueType}")).ConvertToString(value, valueType);

        public static object ConvertToValue(string value, Type valueType) =>
            (GetConverter(valueType) ?? throw new InvalidOperationException($"Cannot convert to type {valueType}")).ConvertToObject(value, valueType);

        public static TypeConverter GetConverter(Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            return Converters.TryGetValue(valueType.IsEnum ? typeof(Enum) : valueType, out var converter) ? converter : null;
        }

        public static bool CanConvert(Type type) => GetConverter(type) != null;

        /// <summary>Adds a converter for a type; a type that already has one keeps it, with a warning.</summary>
        public static void AddConverter(Type type, TypeConverter converter)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (converter == null) throw new ArgumentNullException(nameof(converter));
            if (CanConvert(type))
            {
                Logger.Internal.LogWarning($"Tried to add a TomlConverter when one already exists for type {type.FullName}");
                return;
            }
            Converters.Add(type, converter);
        }

        public static IEnumerable<Type> GetSupportedTypes() => Converters.Keys;

        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t").Replace("\"", "\\\"");
        }

        private static string Unescape(string s)
        {
            var text = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length)
                {
                    text.Append(s[i]);
                    continue;
                }
                char c = s[++i];
                text.Append(c == 'n' ? "\n" : c == 'r' ? "\r" : c == 't' ? "\t" : c == '\\' || c == '"' ? c.ToString() : "\\" + c);
            }
            return text.ToString();
        }
    }

    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] m_modifiers;

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        /// <summary>A main key and the keys held with it; without a main key the shortcut is empty.</summary>
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            // Modifiers given with no main key are dropped; BepInEx throws an ArgumentException in
            // that case.
            m_modifiers = mainKey == KeyCode.None ? null
                : (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => m_modifiers ?? Enumerable.Empty<KeyCode>();

        /// <summary>"Main + Mod1 + Mod2", or "None" for the empty shortcut.</summary>
        public string Serialize() => MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        /// <summary>Reads what Serialize wrote; text that does not name keys gives Empty.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var keys = str.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception)
            {
                // Text that does not parse gives Empty silently; BepInEx also logs an error.
                return Empty;
            }
        }

        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();
        /// <summary>
        /// Only the shortcut's own modifiers are checked; in BepInEx, any other held key outside
        /// the shortcut also makes IsDown false.
        /// </summary>
        private bool ModifiersHeld() => Modifiers.All(Input.GetKey);

        public bool Equals(KeyboardShortcut other) =>
            MainKey == other.MainKey && Modifiers.Count() == other.Modifiers.Count() && !Modifiers.Except(other.Modifiers).Any();
        public override bool Equals(object obj) => obj is KeyboardShortcut other && Equals(other);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h ^ ((int)k * 397));
        public override string ToString() => Serialize();
    }
}
