/*
 * Holds the settings for a carry-weight bar on the HUD and keeps that bar attached to the HUD.
 * BindConfig creates or loads every entry in the "Weight" section of the config file. It also
 * replaces a stored fill colour equal to the retired gold with the new default. A Harmony postfix
 * on Hud.Update reads Enabled and, while it is true, calls WeightHud.Ensure. Because the entries
 * are static fields that are null until BindConfig runs, BindConfig must run before the first
 * patched Hud.Update.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features
{
    // A weight bar on the HUD, placed and behaving like the food bars: grows left
    // from the crosshair, left of the food icons, text above.
    internal static class WeightDisplay
    {
        /// <summary>
        /// These three enums are stored in the config file by member name, so renaming a member
        /// leaves existing saved values unmatched.
        /// </summary>
        internal enum ShowMode { Always, NearLimit, WhenChanged }
        internal enum TextMode { CurrentAndMax, Current, Percent, None }
        internal enum ColorMode { Thresholds, Gradient, Single }

        /// <summary>
        /// Each entry stays null until BindConfig assigns it, and it is shared by every reader of
        /// these settings.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<ShowMode> Mode;
        internal static ConfigEntry<float> NearLimitPercent;
        internal static ConfigEntry<float> ChangedSeconds;

        internal static ConfigEntry<ColorMode> Colors;
        internal static ConfigEntry<Color> FillColor;
        internal static ConfigEntry<Color> NearColor;
        internal static ConfigEntry<Color> OverColor;

        internal static ConfigEntry<TextMode> Text;
        internal static ConfigEntry<float> TextSize;

        // Size and position.
        internal static ConfigEntry<float> BarLength;    // HUD px at the normal 300 max weight
        internal static ConfigEntry<float> BarThickness; // HUD px (the health bar is 32)
        internal static ConfigEntry<bool> ScaleWithMaxWeight;
        internal static ConfigEntry<float> OffsetX;
        internal static ConfigEntry<float> OffsetY;

        /// <summary>
        /// This is the reference max weight at which BarLength applies. With scaling on, a max of
        /// 450 is described as giving a bar 50% longer.
        /// </summary>
        internal const float BaseMaxWeight = 300f;

        private const string Section = "Weight";
        private static readonly Color DefaultFill = new Color(0.98f, 0.78f, 0.38f, 1f);
        // The colour this mod shipped before; stored values of it roll to the
        // current default once, anything else is a deliberate pick.
        private static readonly Color OldDefaultFill = new Color(0.8f, 0.62f, 0.3f, 1f);

        /// <summary>
        /// Compares all four channels, including alpha, within 0.005 each. A stored red of 0.802
        /// against 0.8 differs by 0.002 and still matches.
        /// </summary>
        private static bool Approximately(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) < 0.005f && Mathf.Abs(a.g - b.g) < 0.005f
                && Mathf.Abs(a.b - b.b) < 0.005f && Mathf.Abs(a.a - b.a) < 0.005f;
        }

        /// <summary>
        /// Most keys come from nameof. Mode is stored as "Show" and NearColor as "NearLimitColor",
        /// so renaming those two fields keeps their saved values. Renaming any other field would
        /// leave its saved value behind under the old key.
        /// </summary>
        internal static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind(Section, nameof(Enabled), true,
                "Show your carry weight on the HUD, left of the food icons.");

            Mode = config.Bind(Section, "Show", ShowMode.Always,
                "Always. Near Limit: only at or above Near Limit Percent. When Changed: for a " +
                "few seconds after your weight changes.");
            // AcceptableValueRange makes BepInEx clamp a stored or edited value into 10–100, so a
            // hand-edited 5 in the file is read as 10.
            NearLimitPercent = config.Bind(Section, nameof(NearLimitPercent), 80f,
                new ConfigDescription(
                    "Percent of max weight where the bar turns to the near-limit color (and " +
                    "where it appears, in Near Limit mode).",
                    new AcceptableValueRange<float>(10f, 100f)));
            // Clamped to 1–15 seconds and used only by the WhenChanged show mode.
            ChangedSeconds = config.Bind(Section, nameof(ChangedSeconds), 3f,
                new ConfigDescription(
                    "When Changed mode: seconds the bar stays after a change.",
                    new AcceptableValueRange<float>(1f, 15f)));

            Colors = config.Bind(Section, nameof(Colors), ColorMode.Thresholds,
                "Thresholds: fill color, near-limit color past Near Limit Percent, over color " +
                "when overweight. Gradient: blends from fill to near-limit to over as you fill " +
                "up. Single: always the fill color.");
            // The check below runs on every load, not just the first. Picking the old gold again
            // by hand is therefore replaced with the default at each startup.
            FillColor = config.Bind(Section, nameof(FillColor), DefaultFill,
                "Bar color under the limit.");
            // A stored value is the user's pick; roll only the retired old gold.
            if (Approximately(FillColor.Value, OldDefaultFill))
                FillColor.Value = DefaultFill;
            NearColor = config.Bind(Section, "NearLimitColor", new Color(1f, 0.55f, 0.12f, 1f),
                "Bar color near the limit.");
            OverColor = config.Bind(Section, "OverColor", new Color(0.86f, 0.16f, 0.12f, 1f),
                "Bar color when overweight.");

            Text = config.Bind(Section, nameof(Text), TextMode.CurrentAndMax,
                "Numbers above the bar: current over max, current only, percent, or none.");
            TextSize = config.Bind(Section, nameof(TextSize), 16f,
                new ConfigDescription("Font size of the numbers.",
                    new AcceptableValueRange<float>(10f, 28f)));

            // Clamped to 40–220 HUD pixels and measured at BaseMaxWeight.
            BarLength = config.Bind(Section, nameof(BarLength), 110f,
                new ConfigDescription(
                    "Bar length in HUD pixels at the normal 300 max weight.",
                    new AcceptableValueRange<float>(40f, 220f)));
            BarThickness = config.Bind(Section, nameof(BarThickness), 16f,
                new ConfigDescription(
                    "Bar thickness in HUD pixels (the health bar is 32).",
                    new AcceptableValueRange<float>(6f, 32f)));
            ScaleWithMaxWeight = config.Bind(Section, nameof(ScaleWithMaxWeight), true,
                "Grow the bar with your max weight: a Megingjord (+150) makes it 50% longer.");
            // Both offsets are clamped to ±200 HUD pixels and are applied on top of the default
            // placement by the food icons.
            OffsetX = config.Bind(Section, nameof(OffsetX), 0f,
                new ConfigDescription(
                    "Nudge left (-) or right (+), in HUD pixels.",
                    new AcceptableValueRange<float>(-200f, 200f)));
            OffsetY = config.Bind(Section, nameof(OffsetY), 0f,
                new ConfigDescription(
                    "Nudge down (-) or up (+), in HUD pixels.",
                    new AcceptableValueRange<float>(-200f, 200f)));
        }

        // Keeps the bar visible while the HUD is up.
        [HarmonyPatch(typeof(Hud), "Update")]
        private static class EnsureOnHud
        {
            /// <summary>
            /// Runs after every Hud.Update and re-reads Enabled each time. Toggling the setting
            /// while playing starts or stops the calls to WeightHud.Ensure without a restart.
            /// </summary>
            private static void Postfix()
            {
                if (Enabled.Value)
                    WeightHud.Ensure();
            }
        }
    }
}
