/*
 * Float wrapper for multiplier config entries, rounded to two decimals on construction, with
 * comparison and equality on the rounded value and a TOML converter so BepInEx can store it.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;

namespace MELVINEX.SkillLoss
{
    // Config value for multiplier settings. Rounds every value to 2 decimals.
    public readonly struct Scale : IComparable, IComparable<Scale>, IEquatable<Scale>
    {
        public readonly float Value;

        public Scale(float value)
        {
            // E.g. 1.234 becomes 1.23, so values read from the file compare equal to their printed
            // form.
            Value = (float)Math.Round(value, 2);
        }

        public int CompareTo(Scale other) => Value.CompareTo(other.Value);

        /// <summary>
        /// Anything that is not a Scale compares as smaller.
        /// </summary>
        public int CompareTo(object? obj) => obj is Scale other ? CompareTo(other) : 1;

        public bool Equals(Scale other) => Value.Equals(other.Value);

        public override bool Equals(object? obj) => obj is Scale other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString("0.00", CultureInfo.InvariantCulture);

        // The BepInEx TOML writer only knows builtins and registered converters.
        internal static void RegisterConverter()
        {
            if (TomlTypeConverter.CanConvert(typeof(Scale)))
            {
                return;
            }

            // Parsing accepts a comma as the decimal separator, so "1,5" reads as 1.5;
            // registration happens only once.
            TomlTypeConverter.AddConverter(typeof(Scale), new TypeConverter
            {
                ConvertToString = (obj, type) => ((Scale)obj).ToString(),
                ConvertToObject = (str, type) => new Scale(float.Parse(
                    str.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture)),
            });
        }
    }
}
