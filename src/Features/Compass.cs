/*
 * Registers every compass setting in a BepInEx config file and hooks the game's Hud.Update so the
 * compass HUD gets created while the setting allows it. BindConfig fills the static config
 * entries, and other code reads the settings through these fields. The Harmony postfix then checks
 * Enabled on each HUD update and calls CompassHud.Ensure. BindConfig has to run before the first
 * patched Hud.Update, because Enabled starts as a null placeholder.
 */
using BepInEx.Configuration;
using HarmonyLib;
using static CyroTec.ConfigText;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features {
    /// <summary>
    /// A compass strip along the top of the screen: heading, friends, nearby pins.
    /// </summary>
    internal static class Compass {
        /// <summary>
        /// Focused is listed first, so it is the zero value and also the default given to Distance
        /// when it is bound.
        /// </summary>
        internal enum DistanceMode { Focused, AllMarkers, Off }
        /// <summary>
        /// Laid out like DistanceMode; FriendNames is bound with Focused as its default.
        /// </summary>
        internal enum NameMode { Focused, Always, Off }

        // ----- config -----
        internal static ConfigEntry<bool> Enabled = null!;
        /// <summary>
        /// These and the toggles on the later shared line have no placeholder initializer, so they
        /// hold null until BindConfig assigns them.
        /// </summary>
        internal static ConfigEntry<bool> Heading, HeadingDirection, FocusInfo;
        internal static ConfigEntry<DistanceMode> Distance = null!;
        internal static ConfigEntry<bool> Friends, Pings, Pins, Bed, Tombstone, Bosses;
        internal static ConfigEntry<NameMode> FriendNames = null!;
        internal static ConfigEntry<float> PinRange = null!;
        internal static ConfigEntry<float> HeightArrowMeters = null!;
        internal static ConfigEntry<int> MaxMarkers = null!;
        internal static ConfigEntry<float> Size = null!;
        internal static ConfigEntry<float> Width = null!;
        internal static ConfigEntry<float> FieldOfView = null!;
        internal static ConfigEntry<float> Opacity = null!;
        internal static ConfigEntry<bool> Animations = null!;
        internal static ConfigEntry<float> OffsetX = null!;
        internal static ConfigEntry<float> OffsetY = null!;

        /// <summary>
        /// Every binding uses this one section, so all keys below sit together under the Compass
        /// heading of the config file.
        /// </summary>
        private const string Section = "Compass";

        internal static void BindConfig(ConfigFile config) {
            // Each Bind passes section, key, default and description; Enabled is the only entry
            // here with a plain string description instead of a Desc call.
            Enabled = config.Bind(Section, "Enabled", true,
                "A compass strip at the top of the screen: your heading, friends and nearby map pins.");
            // Readout
            Heading = config.Bind(Section, "Heading", true, Desc("Your heading under the center mark, for call-outs. 0 is north, 90 east.", group: "Readout"));
            // The lambda reads Heading.Value only when it is invoked, so it follows the current
            // Heading setting rather than its value at bind time; Heading is bound on the line
            // just above.
            HeadingDirection = config.Bind(Section, "HeadingDirection", false, Desc("Add the direction after the number: 212 SW.", group: "Readout", when: () => Heading.Value, whenText: "Heading is on"));
            FocusInfo = config.Bind(Section, "FocusInfo", true, Desc("The name of the marker you look at, beside the heading.", group: "Readout"));
            Distance = config.Bind(Section, "Distance", DistanceMode.Focused, Desc("Focused: the distance of the marker you look at. All Markers: a distance under every marker. Off: none.", group: "Readout"));
            // Markers
            Friends = config.Bind(Section, "Friends", true, Desc("Other players, each in their own color. Far-away players show if they share their position on the map.", group: "Markers"));
            // As with HeadingDirection, this passes a condition that tracks the Friends toggle
            // bound on the previous line.
            FriendNames = config.Bind(Section, "FriendNames", NameMode.Focused, Desc("Focused: a friend's name when you look at them. Always: under every friend. Off: none.", group: "Markers", when: () => Friends.Value, whenText: "Friends is on"));
            Pings = config.Bind(Section, "Pings", true, Desc("Map pings from you and your friends, at any distance.", group: "Markers"));
            Pins = config.Bind(Section, "Pins", true, Desc("Pins you placed on the map, bench pins included.", group: "Markers"));
            Bed = config.Bind(Section, "Bed", true, Desc("Your bed.", group: "Markers"));
            Tombstone = config.Bind(Section, "Tombstone", true, Desc("Where you died.", group: "Markers"));
            Bosses = config.Bind(Section, "Bosses", true, Desc("Boss altars and other boss locations on your map.", group: "Markers"));
            // The condition is true when any of the four pin-like toggles is on; with Pins, Bed,
            // Tombstone and Bosses all false, it yields false. The range keeps PinRange between 50
            // and 2000 around the 300 default.
            PinRange = config.Bind(Section, "PinRange", 300f, Desc("Pins farther than this, in meters, are left off. Friends and pings ignore it.", new AcceptableValueRange<float>(50f, 2000f), "Markers", () => Pins.Value || Bed.Value || Tombstone.Value || Bosses.Value, "Pins, Bed, Tombstone or Bosses is on", 10f));
            // The range is 0 to 50 around a default of 10, and the description names 0 as the off
            // value.
            HeightArrowMeters = config.Bind(Section, "HeightArrowMeters", 10f, Desc("An up or down arrow on markers this many meters above or below you. 0 = off.", new AcceptableValueRange<float>(0f, 50f), "Markers"));
            // An integer range of 3 to 24, with 12 as the default.
            MaxMarkers = config.Bind(Section, "MaxMarkers", 12, Desc("Most markers at once. Pings and friends first, then the nearest.", new AcceptableValueRange<int>(3, 24), "Markers"));
            // Look
            Size = config.Bind(Section, "Size", 1f, Desc("Overall size. 1 is the normal size.", new AcceptableValueRange<float>(0.75f, 2f), "Look", null, null, 0.05f));
            // The default of 520 sits inside the 300 to 1000 range.
            Width = config.Bind(Section, "Width", 520f, Desc("Strip width in HUD pixels. Kept clear of the minimap on narrow screens.", new AcceptableValueRange<float>(300f, 1000f), "Look", null, null, 10f));
            // The default of 120 sits inside the 60 to 240 range.
            FieldOfView = config.Bind(Section, "FieldOfView", 120f, Desc("Degrees the strip covers. Narrower is easier to read.", new AcceptableValueRange<float>(60f, 240f), "Look", null, null, 5f));
            Opacity = config.Bind(Section, "Opacity", 0.9f, Desc("1 is solid; lower shows the game through it.", new AcceptableValueRange<float>(0.2f, 1f), "Look", null, null, 0.05f));
            Animations = config.Bind(Section, "Animations", true, Desc("Markers ease in, grow when you look at them, and pings pulse. Off: plain fades.", group: "Look"));
            // Placement
            OffsetX = config.Bind(Section, "OffsetX", 0f, Desc("Move left (-) or right (+), in HUD pixels.", new AcceptableValueRange<float>(-600f, 600f), "Placement"));
            // The upper bound is 0, so the strip can move down from the top edge by up to 400 but
            // never above it.
            OffsetY = config.Bind(Section, "OffsetY", 0f, Desc("Move down (-) or up (+) from the top of the screen, in HUD pixels.", new AcceptableValueRange<float>(-400f, 0f), "Placement"));
        }

        /// <summary>
        /// The compass is created from Hud.Update while it is enabled.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "Update")]
        private static class EnsureOnHud {
            /// <summary>
            /// Harmony runs this after each Hud.Update call, so Ensure is called on every update
            /// while Enabled is on, not just once. Turning Enabled off only stops these calls;
            /// nothing here removes an existing compass.
            /// </summary>
            private static void Postfix() {
                if (Enabled.Value) CompassHud.Ensure();
            }
        }
    }
}
