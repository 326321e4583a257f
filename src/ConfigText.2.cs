/*
 * Formats BepInEx config entries as readable text and hosts the plugin's entry point. ConfigText
 * turns keys, values and allowed-value descriptions into labels and tooltips, using the Hidden tag
 * to flag entries. Plugin.Awake publishes the instance and logger, binds every feature's config on
 * the same file, adds the settings window, and then applies the assembly's Harmony patches.
 * OnDestroy removes those patches.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;

namespace CyroTec
{
    /// <summary>Readable config entry names, descriptions, default/option lines, and hex colors.</summary>
    internal static class ConfigText
    {
        /// <summary>
        /// Marker put into a description's Tags; the single shared Tag instance is enough because
        /// IsHidden only tests the type.
        /// </summary>
        internal sealed class Hidden
        {
            internal static readonly Hidden Tag = new Hidden();
        }

        /// <summary>
        /// A missing description or tag list gives null, which the == true comparison turns into
        /// false.
        /// </summary>
        internal static bool IsHidden(ConfigEntryBase entry)
            => entry.Description?.Tags?.Any(t => t is Hidden) == true;

        /// <summary>PascalCase/camelCase key to words ("CaveMineDepth" to "Cave Mine Depth").</summary>
        internal static string Pretty(string key)
            => Regex.Replace(key, "(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");

        internal static string Value(object value)
        {
            switch (value)
            {
                case bool b: return b ? "On" : "Off";
                // Keeps at most three decimals with a dot separator, so 1.23456f gives "1.235" and
                // 2f gives "2".
                case float f: return f.ToString("0.###", CultureInfo.InvariantCulture);
                case Color c: return Hex(c);
                case Enum e: return Pretty(e.ToString());
                case null: return "";
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Range checks come before the type checks, so a ranged entry always shows its range; the
        /// result is empty when nothing about the allowed values is known.
        /// </summary>
        internal static string Options(ConfigEntryBase entry)
        {
            var accept = entry.Description?.AcceptableValues;
            if (accept is AcceptableValueRange<float> fr) return Value(fr.MinValue) + " to " + Value(fr.MaxValue);
            if (accept is AcceptableValueRange<int> ir) return $"{ir.MinValue} to {ir.MaxValue}";
            if (entry.SettingType.IsEnum) return string.Join(", ", Enum.GetNames(entry.SettingType).Select(Pretty));
            if (entry.SettingType == typeof(Color)) return "Hex RRGGBBAA (AA = opacity)";
            if (entry.SettingType == typeof(KeyboardShortcut)) return "Any key";
            return "";
        }

        /// <summary>The hover tooltip: description plus the default and, when known, the allowed range.</summary>
        internal static string Tooltip(ConfigEntryBase entry)
        {
            var desc = entry.Description?.Description ?? "";
            desc += "\n\nDefault: " + Value(entry.DefaultValue);
            var options = Options(entry);
            // Range text is appended only when acceptable values are declared; Color entries
            // without them get the hex hint instead.
            if (entry.Description?.AcceptableValues != null) desc += "    Range: " + options;
            else if (entry.SettingType == typeof(Color)) desc += "    (hex RRGGBBAA, AA = opacity)";
            // Trim strips the leading blank lines when the description is empty, leaving for
            // example "Default: On".
            return desc.Trim();
        }

        internal static string Hex(Color c)
        {
            // Scales a 0..1 channel to a byte with rounding and clamping, so 0.5 gives 127.5,
            // which rounds to 128 (hex 80), and out-of-range channels saturate.
            int B(float v) => Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
            return $"{B(c.r):X2}{B(c.g):X2}{B(c.b):X2}{B(c.a):X2}";
        }
    }

    [BepInEx.BepInPlugin(Guid, Name, Version)]
    public class Plugin : BepInEx.BaseUnityPlugin
    {
        public const string Guid = "fenrebex.cyrotec";
        public const string Name = "CyroTec";
        public const string Version = "0.9.3";
        public const string Flavor = "";

        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        private HarmonyLib.Harmony _harmony;

        /// <summary>
        /// Instance and Log are set first so that config binding and patched code can reach them.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            BindAll(Config);

            gameObject.AddComponent<SettingsWindow>();

            _harmony = new HarmonyLib.Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);

            Log.LogInfo($"{Name} {Version} loaded");
        }

        /// <summary>
        /// All bindings share one ConfigFile, so every setting lands in the plugin's single config.
        /// </summary>
        internal static void BindAll(BepInEx.Configuration.ConfigFile config)
        {
            SettingsWindow.BindConfig(config);
            Features.SkillXpBars.BindConfig(config);
            Features.WeightDisplay.BindConfig(config);
            Features.FoodDecay.BindConfig(config);
            Features.FoodCallout.BindConfig(config);
            Features.BuildMaterials.BindConfig(config);
            Features.DayNightBar.BindConfig(config);
            Features.RestedCountdown.BindConfig(config);
            Features.SaveCountdown.BindConfig(config);
            Features.BenchPins.BindConfig(config);
        }

        private void OnDestroy()
        {
            // The null check covers a failed Awake that never created the Harmony instance.
            _harmony?.UnpatchSelf();
        }
    }
}
