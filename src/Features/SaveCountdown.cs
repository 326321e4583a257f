using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features;

/// Counts down to the world's auto-save, so the hitch it brings does not catch you mid-fight.
/// The time is taken from the save warning the game itself shows.
internal static class SaveCountdown
{
    internal static ConfigEntry<bool> Enabled, CharacterSave, Sound;
    internal static ConfigEntry<int> Seconds;
    internal static ConfigEntry<float> SoundVolume, Size, Opacity, AnchorX, AnchorY;

    private const string Section = "Save Countdown";
    private const string WarningToken = "$msg_worldsavewarning";

    internal static void BindConfig(ConfigFile config)
    {
        Enabled = config.Bind(Section, "Enabled", true, "Count down to the auto-save, so its lag spike does not catch you mid-fight.");
        Seconds = config.Bind(Section, "Seconds", 5, ConfigText.Desc("Seconds before the save that the countdown starts.", new AcceptableValueRange<int>(3, 30)));
        CharacterSave = config.Bind(Section, "CharacterSave", true, "On a server, also count down to your own character save, which has a smaller hitch.");
        Sound = config.Bind(Section, "Sound", true, ConfigText.Desc("A soft tick each second.", null, "Sound"));
        SoundVolume = config.Bind(Section, "SoundVolume", 0.35f, ConfigText.Desc("Tick volume, on top of the game's own volume.", new AcceptableValueRange<float>(0.05f, 1f), "Sound", () => Sound.Value, "Sound is on", 0.05f));
        Size = config.Bind(Section, "Size", 1f, ConfigText.Desc("1 is the normal size.", new AcceptableValueRange<float>(0.75f, 1.5f), "Look", null, null, 0.05f));
        Opacity = config.Bind(Section, "Opacity", 1f, ConfigText.Desc("1 is solid; lower shows the game through it.", new AcceptableValueRange<float>(0.2f, 1f), "Look", null, null, 0.05f));
        AnchorX = config.Bind(Section, "AnchorX", 0.5f, ConfigText.Desc("Center of the box. 0 is the left of the screen, 1 the right.", new AcceptableValueRange<float>(0f, 1f), "Placement", null, null, 0.01f));
        AnchorY = config.Bind(Section, "AnchorY", 0.72f, ConfigText.Desc("Center of the box. 0 is the bottom of the screen, 1 the top.", new AcceptableValueRange<float>(0f, 1f), "Placement", null, null, 0.01f));
    }

    /// Creates the countdown once the HUD is up.
    [HarmonyPatch(typeof(Hud), "Update")]
    private static class EnsureOnHud
    {
        private static void Postfix() { if (SaveCountdown.Enabled.Value) { SaveCountdownHud.Ensure(); } }
    }

    /// Watches the game's own save warning rather than timing the interval itself. The number
    /// after the token is read in the invariant culture; when it does not parse, 30 seconds is
    /// assumed.
    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.ShowMessage))]
    private static class WatchSaveWarning
    {
        /// <summary>
        /// The prefix returns void, so the game's own message is always shown.
        /// </summary>
        private static void Prefix(string text)
        {
            // Errors are logged instead of being thrown into the game's message call.
            try
            {
                // Only the bare token or the token followed by a space counts, so a longer key
                // that starts with it is ignored.
                if (text == null || (text != WarningToken && !text.StartsWith(WarningToken + " "))) { return; }
                // For example, "$msg_worldsavewarning 30s" yields "30". The bare token yields an
                // empty string, which falls back to 30.
                string number = text.Substring(WarningToken.Length).Trim().TrimEnd('s');
                if (!float.TryParse(number, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float left)) { left = 30f; }
                // Unscaled time keeps the target steady if the game's time scale changes.
                SaveCountdownHud.ServerSaveAt = Time.unscaledTime + left;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Save countdown: {e}");
            }
        }
    }
}
