/*
 * Builds and reads the extra display data attached to BepInEx config entries, and turns entries
 * and their values into text. Desc packs a Meta into the description's tags. Name, IsActive and
 * Describe read that Meta back through MetaOf, while IsHidden looks for the Hidden marker among
 * the same tags. Value, Options and Hex format current values and allowed ranges, and Pretty
 * splits camel-case keys and enum names into words.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace CyroTec
{
    internal static class ConfigText
    {
        /// <summary>
        /// Stored as a description tag and found again by MetaOf; a null Label makes Name fall back
        /// to Pretty of the key.
        /// </summary>
        internal sealed class Meta
        {
            public string Label;
            public string Group;
            public Func<bool> When;
            public string WhenText;
            public float Step;
        }

        /// <summary>
        /// Only its type is checked by IsHidden, so the single shared Tag instance serves every
        /// entry.
        /// </summary>
        internal sealed class Hidden
        {
            internal static readonly Hidden Tag = new Hidden();
        }

        internal static ConfigDescription Desc(string text, AcceptableValueBase range = null,
            string group = null, Func<bool> when = null, string whenText = null, float step = 0f,
            string label = null)
        {
            return new ConfigDescription(text, range, new Meta
            {
                Group = group,
                When = when,
                WhenText = whenText,
                Step = step,
                Label = label,
            });
        }

        internal static string Name(ConfigEntryBase entry)
        {
            return MetaOf(entry)?.Label ?? Pretty(entry.Definition.Key);
        }

        internal static Meta MetaOf(ConfigEntryBase entry)
        {
            return entry.Description?.Tags?.OfType<Meta>().FirstOrDefault();
        }

        internal static bool IsHidden(ConfigEntryBase entry)
        {
            return entry.Description?.Tags?.Any(t => t is Hidden) == true;
        }

        internal static bool IsActive(ConfigEntryBase entry)
        {
            var when = MetaOf(entry)?.When;
            if (when == null) return true;
            // A condition that throws counts as active, so a failing check does not hide the
            // entry.
            try { return when(); } catch { return true; }
        }

        internal static string Pretty(string key)
        {
            // Inserts a space between a lowercase and an uppercase letter, and before the last
            // capital of a run that is followed by a lowercase letter: "SettingsKey" becomes
            // "Settings Key" and "HUDScale" becomes "HUD Scale".
            return Regex.Replace(key, "(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        }

        internal static string Value(object value)
        {
            switch (value)
            {
                case bool b: return b ? "On" : "Off";
                // Up to three decimals with a dot whatever the locale: 1.23456 gives "1.235" and
                // 1f gives "1".
                case float f: return f.ToString("0.###", CultureInfo.InvariantCulture);
                case Color c: return Hex(c);
                case Enum e: return Pretty(e.ToString());
                case null: return "";
                default: return value.ToString();
            }
        }

        internal static string Options(ConfigEntryBase entry)
        {
            var acceptable = entry.Description?.AcceptableValues;
            switch (acceptable)
            {
                case AcceptableValueRange<float> fr:
                    return Value(fr.MinValue) + " to " + Value(fr.MaxValue);
                case AcceptableValueRange<int> ir:
                    return $"{ir.MinValue} to {ir.MaxValue}";
            }
            if (entry.SettingType.IsEnum)
                return string.Join(", ", Enum.GetNames(entry.SettingType).Select(Pretty));
            if (entry.SettingType == typeof(Color))
                return "Hex RRGGBBAA (AA = opacity)";
            if (entry.SettingType == typeof(KeyboardShortcut))
                return "Any key";
            return "";
        }

        internal static string Describe(ConfigEntryBase entry)
        {
            var text = entry.Description?.Description ?? "";
            var whenText = MetaOf(entry)?.WhenText;
            return string.IsNullOrEmpty(whenText) ? text : text + " Used when " + whenText + ".";
        }

        internal static string Hex(Color c)
        {
            // Each channel is scaled to 0–255 and clamped, so Color(1, 0, 0, 1) gives "FF0000FF".
            int B(float v) => Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
            return $"{B(c.r):X2}{B(c.g):X2}{B(c.b):X2}{B(c.a):X2}";
        }
    }
}
