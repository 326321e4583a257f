/*
 * Binds the mod-wide settings, upgrades older settings files, and offers shared helpers for text
 * focus, sound volume and the hide toggle. BindConfig first captures the compass offset still
 * stored in the file and then binds the general entries. Migrate must run after every feature has
 * bound its entries, because it writes to Compass and BuildSupport settings. A Harmony postfix on
 * the HUD update flips HiddenByKey when the hide key is pressed outside text entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using CyroTec.Features;
using UnityEngine;

namespace CyroTec
{
    internal static class General
    {
        internal static ConfigEntry<KeyboardShortcut> SettingsKey;
        internal static ConfigEntry<float> WindowScale;
        internal static ConfigEntry<KeyboardShortcut> HideKey;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<bool> ColorblindFriendly;
        internal static ConfigEntry<string> ExpandedSections;
        internal static ConfigEntry<string> WindowRect;
        internal static ConfigEntry<int> ConfigVersion;

        /// <summary>
        /// The null check makes this return false if it is read before BindConfig runs.
        /// </summary>
        internal static bool Colorblind => ColorblindFriendly != null && ColorblindFriendly.Value;

        internal static bool HiddenByKey; // runtime only; toggled by the hide key

        private const string Section = "General";
        private const int CurrentConfigVersion = 2;
        /// <summary>
        /// Raw text of Compass.OffsetY as found in the file, or null when it was absent; only
        /// Migrate reads it.
        /// </summary>
        private static string _rawCompassOffsetY;

        internal static void BindConfig(ConfigFile config)
        {
            _rawCompassOffsetY = RawValue(config, "Compass", "OffsetY"); // before its own binding rewrites it

            SettingsKey = config.Bind(Section, "SettingsKey", new KeyboardShortcut(KeyCode.F7),
                "Opens this window. On a controller, use CyroTec in the pause menu.");
            WindowScale = config.Bind(Section, "WindowScale", 1f, ConfigText.Desc(
                "Size of this window. It also follows the game's GUI scale.",
                new AcceptableValueRange<float>(0.75f, 1.5f), step: 0.05f));
            HideKey = config.Bind(Section, "HideKey", new KeyboardShortcut(KeyCode.None),
                "Hides everything this mod draws until pressed again. Unset by default.");
            Volume = config.Bind(Section, "Volume", 1f, ConfigText.Desc(
                "Volume of all the mod's sounds, on top of each feature's own volume. 0 mutes them.",
                new AcceptableValueRange<float>(0f, 1f), step: 0.05f));
            ColorblindFriendly = config.Bind(Section, "ColorblindFriendly", false,
                "Warning colors that stay distinct with red-green color blindness: orange-red and " +
                "pink instead of orange and red, sky blue instead of green.");
            // These three carry the Hidden tag, so ConfigText.IsHidden reports true for them.
            ExpandedSections = config.Bind(Section, "ExpandedSections", "",
                new ConfigDescription("Settings window sections left open.", null, ConfigText.Hidden.Tag));
            WindowRect = config.Bind(Section, "WindowRect", "",
                new ConfigDescription("Settings window position and size.", null, ConfigText.Hidden.Tag));
            ConfigVersion = config.Bind(Section, "ConfigVersion", 0,
                new ConfigDescription("Settings format version, for upgrades.", null, ConfigText.Hidden.Tag));
        }

        internal static void Migrate()
        {
            var version = ConfigVersion.Value;
            // Steps build on each other by version: a version-0 file with OffsetY 20 ends with
            // OffsetY -20, building support on and version 2, while a version-1 file only gets
            // building support switched on.
            if (version >= CurrentConfigVersion) return;
            // 1: a positive compass offset from older settings is flipped.
            if (version < 1 && float.TryParse(_rawCompassOffsetY, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var oldOffsetY) && oldOffsetY > 0)
                Compass.OffsetY.Value = -oldOffsetY;
            // 2: building support is switched on.
            if (version < 2) BuildSupport.Enabled.Value = true;
            ConfigVersion.Value = CurrentConfigVersion;
        }

        private static string RawValue(ConfigFile config, string section, string key)
        {
            try
            {
                // Reads the private OrphanedEntries dictionary, which holds file values that no
                // Bind has claimed yet; a reflection failure or an absent key yields null.
                if (typeof(ConfigFile).GetProperty("OrphanedEntries",
                        BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(config)
                    is Dictionary<ConfigDefinition, string> orphaned &&
                    orphaned.TryGetValue(new ConfigDefinition(section, key), out var value))
                    return value;
            }
            catch { }

            return null;
        }

        internal static bool TextFocus()
        {
            return Console.IsVisible() || TextInput.IsVisible() ||
                   (Chat.instance != null && Chat.instance.HasFocus());
        }

        internal static float Vol(float feature)
        {
            // The general volume scales each feature volume: a feature at 0.8 with Volume 0.5
            // plays at 0.4, and before binding the factor is 1.
            return feature * (Volume != null ? Volume.Value : 1f);
        }

        [HarmonyPatch(typeof(Hud), "Update")]
        private static class WatchHideKey
        {
            private static void Postfix()
            {
                var key = HideKey.Value;
                // An unset key (None) turns the toggle off entirely.
                if (key.MainKey == KeyCode.None) return;
                if (!key.IsDown()) return;
                // Presses made while typing in the console, chat, a text input or the settings
                // window are ignored, so typing the key's letter does not hide the mod's drawing.
                if (TextFocus() || SettingsWindow.IsCapturing || SettingsWindow.IsTyping) return;
                HiddenByKey = !HiddenByKey;
            }
        }
    }
}
