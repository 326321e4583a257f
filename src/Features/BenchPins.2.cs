/*
 * Adds a map pin when the local player places a crafting station. A Harmony postfix on piece
 * placement filters by player, by the station and by config, then hands off to AddPin. AddPin
 * skips the pin if a saved pin is already close by. Otherwise it picks a name and an icon, adds
 * the pin through the minimap and can announce it. BindConfig has to run first, since every step
 * reads the entries it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace CyroTec.Features
{
    /// <summary>
    /// Builds a map pin when you place a workbench, so you can find your camps again.
    /// Adds a pin only; removing the bench leaves the pin.
    /// </summary>
    internal static class BenchPins
    {
        /// <summary>
        /// With WorkbenchOnly, the postfix compares the station's unlocalized m_name against
        /// WorkbenchName, so other stations are skipped.
        /// </summary>
        internal enum Stations { WorkbenchOnly, AllCraftingStations }
        internal enum PinIcon { Fire, House, Hammer, Dot, Portal }
        /// <summary>
        /// RandomName builds names from the prefix and suffix lists. StationName uses the localized
        /// station name. NoName gives an empty label.
        /// </summary>
        internal enum Naming { RandomName, StationName, NoName }

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<Stations> PinStations;
        internal static ConfigEntry<PinIcon> Icon;
        internal static ConfigEntry<Naming> Names;
        /// <summary>
        /// Measured on the ground plane only. 0 turns the nearby-pin check off altogether.
        /// </summary>
        internal static ConfigEntry<float> SkipNearPinMeters;
        internal static ConfigEntry<bool> Announce;
        internal static ConfigEntry<string> NamePrefixes;
        internal static ConfigEntry<string> NameSuffixes;

        private const string Section = "Bench Pins";
        /// <summary>
        /// Raw localization token, compared before any translation, so the check works in every
        /// language.
        /// </summary>
        private const string WorkbenchName = "$piece_workbench";
        /// <summary>
        /// Also the fallback when the configured prefix list has no usable entries. 40 prefixes
        /// times 25 default suffixes gives 1000 possible names.
        /// </summary>
        private const string DefaultPrefixes =
            "Ulf, Hrafn, Jarn, Frost, Grim, Skjold, Bjorn, Eld, Svart, Thor, Odin, Rune, Troll, Mead, Ash, Ygg, Valk, Draugr, Fenris, " +
            "Storm, Iron, Wolf, Raven, Boar, Elk, Ember, Hel, Njord, Sig, Hjalm, Gunn, Kald, Myrk, Vind, Stein, Gull, Sol, Eikthyr, " +
            "Bonemass, Greyling";
        private const string DefaultSuffixes =
            "heim, gard, vik, stad, borg, holt, fjord, hall, by, hold, keep, stead, haven, mark, fell, dal, ness, wall, rest, " +
            "ford, hof, skali, rock, watch, hearth";

        /// <summary>
        /// Accessor for the minimap's private m_pins list, created on first use and then cached.
        /// </summary>
        private static AccessTools.FieldRef<Minimap, List<Minimap.PinData>> _pins;
        private static List<Minimap.PinData> Pins(Minimap map) =>
            (_pins ??= AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins"))(map);

        /// <summary>
        /// Creates every entry the patch and AddPin read. Without it their .Value reads throw, and
        /// the postfix catches and logs the error.
        /// </summary>
        internal static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "Adds a map pin when you build a workbench, so you can find your camps again. This adds a pin to your map like you would by hand; removing the bench leaves the pin.");
            PinStations = config.Bind(Section, "PinStations", Stations.WorkbenchOnly,
                "Workbench Only, or every crafting station (forge, stonecutter, artisan table, and so on).");
            Icon = config.Bind(Section, "Icon", PinIcon.House, "Which map pin icon to use.");
            Names = config.Bind(Section, "Names", Naming.RandomName,
                "Random Name: a Norse-sounding name from Name Prefixes + Name Suffixes. Station Name: \"Workbench\". No Name: just the icon.");
            SkipNearPinMeters = config.Bind(Section, "SkipNearPinMeters", 50f,
                new ConfigDescription(
                    "No new pin if one is already on your map this close (meters), so a base gets one pin, not one per bench. 0 = always pin.",
                    new AcceptableValueRange<float>(0f, 200f)));
            Announce = config.Bind(Section, "Announce", true,
                "Show the new pin's name in the top-left messages.");
            NamePrefixes = config.Bind(Section, "NamePrefixes", DefaultPrefixes, "First halves of random names, separated by commas.");
            NameSuffixes = config.Bind(Section, "NameSuffixes", DefaultSuffixes, "Second halves of random names, separated by commas.");
        }

        // --- The work -------------------------------------------------------------------

        private static void AddPin(CraftingStation station, Vector3 pos)
        {
            // Called only from the postfix, which has already checked that Minimap.instance is not
            // null.
            Minimap map = Minimap.instance;
            List<Minimap.PinData> pins = Pins(map);

            float near = SkipNearPinMeters.Value;
            // Only pins with m_save set count. With the default 50 m, a saved pin 30 m away
            // horizontally stops the new pin, whatever the height difference.
            if (near > 0f && pins.Any(p => p.m_save && Utils.DistanceXZ(p.m_pos, pos) < near))
            {
                return;
            }

            // Kept even when another naming mode is chosen, because the announcement falls back to
            // it when the pin name is empty.
            string station_name = Localization.instance.Localize(station.m_name);
            string name = Names.Value switch
            {
                Naming.StationName => station_name,
                Naming.NoName => "",
                _ => RandomName(pins)
            };

            // The icon enum value is cast straight to the game's pin type, so the order of PinIcon
            // must keep matching the values it is meant to pick. Portal is the game's Icon4, which
            // comes after Death and Bed.
            Minimap.PinType type = Icon.Value == PinIcon.Portal ? Minimap.PinType.Icon4 : (Minimap.PinType)Icon.Value;
            // The pin's world position is the placement position, not the station's transform.
            Minimap.PinData pin = map.AddPin(pos, type, name, true, false);

            if (Announce.Value)
            {
                // With NoName the message shows the station name instead of an empty label. The
                // icon goes in only if the pin came back non-null.
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "$msg_pin_added: " + (name.Length > 0 ? name : station_name), 0,
                    pin?.m_icon);
            }
        }

        /// <summary>
        /// Draws one random prefix and one random suffix, for example "Ulf" + "heim". Range
        /// excludes its upper bound, so every index is valid.
        /// </summary>
        internal static string RandomName(List<Minimap.PinData> pins)
        {
            string[] prefixes = Split(NamePrefixes.Value, DefaultPrefixes);
            string[] suffixes = Split(NameSuffixes.Value, DefaultSuffixes);

            string name = "";
            // Up to 12 draws to avoid a name already on the map. If all 12 collide, the last draw
            // is returned, even though it duplicates an existing pin.
            for (int i = 0; i < 12; i++)
            {
                name = prefixes[UnityEngine.Random.Range(0, prefixes.Length)] + suffixes[UnityEngine.Random.Range(0, suffixes.Length)];
                // A null pin list accepts the first draw without checking.
                if (pins == null || !pins.Any(p => p.m_name == name))
                {
                    break;
                }
            }

            return name;
        }

        private static string[] Split(string list, string fallback)
        {
            // Entries are trimmed and blanks dropped, so "Ulf, , Grim" yields two names.
            string[] parts = list.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            // An empty configured list falls back to the defaults, so RandomName always has at
            // least one entry to index.
            return parts.Length > 0 ? parts : Split(fallback, "x");
        }

        /// <summary>
        /// Postfix, so it runs only after PlacePiece has finished.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        private static class PinOnPlace
        {
            private static void Postfix(Player __instance, Piece piece, Vector3 pos)
            {
                try
                {
                    // Another player's placement must not pin this player's map. A missing minimap
                    // means there is nowhere to add the pin.
                    if (!Enabled.Value || __instance != Player.m_localPlayer || piece == null || Minimap.instance == null)
                    {
                        return;
                    }

                    // Searches inactive children too, so a station component on a disabled child
                    // still counts.
                    CraftingStation station = piece.GetComponentInChildren<CraftingStation>(true);
                    if (station == null)
                    {
                        return;
                    }

                    if (PinStations.Value == Stations.WorkbenchOnly && station.m_name != WorkbenchName)
                    {
                        return;
                    }

                    AddPin(station, pos);
                }
                catch (Exception e)
                {
                    // Any failure is logged and swallowed, so an error here never propagates into
                    // the game's placement.
                    Plugin.Log.LogError("Bench pin: " + e);
                }
            }
        }
    }
}
