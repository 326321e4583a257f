/*
 * Keeps a saved map pin at each crafting station the local player builds, and removes or moves
 * that pin when the player hammers the station away. On placement, PinOnPlace filters the station
 * through Pinned and hands it to AddPin. AddPin skips the pin if any saved pin is within the skip
 * radius, then labels it according to the naming mode. On removal, TrackHammerRemove sets the
 * shared _removing flag around Player.RemovePiece, so UnpinOnRemove reacts in WearNTear.Remove
 * only during a local hammer removal. BindConfig must run before any patch fires, because every
 * path reads the config entries it creates.
 */
using System;
using System.Linq;
using Splatform;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyroTec.Features
{
    // Drop a map pin where a crafting station gets built, so you can find your camps again.
    // The pin name comes from a configurable word list.
    internal static class BenchPins
    {
        /// <summary>
        /// Decides what Pinned accepts: only pieces whose m_name is the workbench token, or any
        /// CraftingStation at all.
        /// </summary>
        internal enum Stations { WorkbenchOnly, AllCraftingStations }
        /// <summary>
        /// PinType maps each choice to a Minimap icon slot, and House falls to the default branch
        /// there.
        /// </summary>
        internal enum PinIcon { Fire, House, Hammer, Dot, Portal }

        // RandomName: pick a Norse-sounding name. StationName: the station's own name (Localized).
        // NoName: no label, just the icon.
        internal enum Naming { RandomName, StationName, NoName }

        /// <summary>
        /// These entries stay null until BindConfig assigns them, and all helpers and patches read
        /// their Value.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<Stations> PinStations;
        internal static ConfigEntry<PinIcon> Icon;
        internal static ConfigEntry<Naming> Names;
        internal static ConfigEntry<float> SkipNearPinMeters;
        internal static ConfigEntry<bool> RemoveWithBench;
        internal static ConfigEntry<bool> Announce;
        /// <summary>
        /// NamePrefixes and NameSuffixes are comma lists that Split parses on every use, so edits
        /// take effect without a restart.
        /// </summary>
        internal static ConfigEntry<string> NamePrefixes;
        internal static ConfigEntry<string> NameSuffixes;
        private const string Section = "Bench Pins";
        private const string WorkbenchName = "$piece_workbench";

        /// <summary>
        /// Besides being the bind defaults, these lists are the fallback Split uses when a
        /// configured list yields no entries.
        /// </summary>
        private const string DefaultPrefixes = "Ulf, Hrafn, Jarn, Frost, Grim, Skjold, Bjorn, Eld, Svart, Thor, Odin, Rune, Troll, Mead, Ash, Ygg, Valk, Draugr, Fenris, Storm, Iron, Wolf, Raven, Boar, Elk, Ember, Hel, Njord, Sig, Hjalm, Gunn, Kald, Myrk, Vind, Stein, Gull, Sol, Eikthyr, Bonemass, Greyling, Freyr, Freya, Baldr, Tyr, Loki, Heimdal, Vidar, Skadi, Bragi, Idun, Frigg, Ullr, Mimir, Surt, Ymir, Jotun, Fafnir, Nidhogg, Sleipnir, Hugin, Munin, Geri, Freki, Moder, Yagluth, Fulling, Lox, Serpent, Neck, Blod, Dverg, Alf, Hvit, Raud, Gra, Kol, Haug, Skog, Fjall, Snae, Bear, Orn, Oak, Birch, Pine, Thunder, Bone, Copper, Silver, Amber, Horn, Tusk, Antler, Mist, Ice, Black, Gold, Saga, Skald, Wyrm";
        private const string DefaultSuffixes = "heim, gard, vik, stad, borg, holt, fjord, hall, by, hold, keep, stead, haven, mark, fell, dal, ness, wall, rest, ford, hof, skali, rock, watch, hearth, thorp, tun, vang, berg, havn, sund, ey, lund, mire, moor, mere, strand, haug, stein, garth, helm, hollow, hill, crag, peak, spire, tower, gate, bridge, crossing, ridge, reach, rise, falls, wood, grove, glade, field, vale, marsh, fen, bay, port, harbor, shore, cove, isle, point, cliff, cairn, barrow, howe, mound, ring, forge, mill, lodge, camp, post, fort, bastion, bulwark, rampart, longhouse, steading, saeter, hus, bol, toft, rud, vin, akr, hagi, lid, bekk, foss, hammar, tind, vatn, grip";

        // The earlier defaults. Configs still holding them move to the new lists on
        // startup. Anyone who EDITED the field is left alone.
        private const string OldPrefixes = "Ulf, Hrafn, Jarn, Frost, Grim, Skjold, Bjorn, Eld, Svart, Thor, Odin, Rune, Troll, Mead, Ash, Ygg, Valk, Draugr, Fenris, Storm, Iron, Wolf, Raven, Boar, Elk, Ember, Hel, Njord, Sig, Hjalm, Gunn, Kald, Myrk, Vind, Stein, Gull, Sol, Eikthyr, Bonemass, Greyling";
        private const string OldSuffixes = "heim, gard, vik, stad, borg, holt, fjord, hall, by, hold, keep, stead, haven, mark, fell, dal, ness, wall, rest, ford, hof, skali, rock, watch, hearth";
        /// <summary>
        /// A pin counts as the removed station's own pin only if it lies within this horizontal XZ
        /// distance of the station.
        /// </summary>
        private const float PinMatchMeters = 1f;

        /// <summary>
        /// Cached accessor for Minimap's private m_pins list, created on the first call to Pins.
        /// </summary>
        private static AccessTools.FieldRef<Minimap, System.Collections.Generic.List<Minimap.PinData>> _pins;
        /// <summary>
        /// Cached accessor for CraftingStation's private static m_allStations list, created on the
        /// first call to AllStations.
        /// </summary>
        private static AccessTools.FieldRef<System.Collections.Generic.List<CraftingStation>> _stations;
        // Set while the local player removes a piece with the hammer.
        private static bool _removing;

        private static System.Collections.Generic.List<Minimap.PinData> Pins(Minimap map)
        {
            // The ?? assignment builds the accessor once and reuses it afterwards. The returned
            // list is the live one, so each query sees the current pins.
            return (_pins ?? (_pins = AccessTools.FieldRefAccess<Minimap, System.Collections.Generic.List<Minimap.PinData>>("m_pins"))).Invoke(map);
        }
        private static System.Collections.Generic.List<CraftingStation> AllStations()
        {
            return (_stations ?? (_stations = AccessTools.StaticFieldRefAccess<System.Collections.Generic.List<CraftingStation>>(
                AccessTools.Field(typeof(CraftingStation), "m_allStations")))).Invoke();
        }

        /// <summary>
        /// Registers every setting under one section. It then replaces a name list only if it still
        /// equals the old default exactly, so a list edited by even one character is kept.
        /// </summary>
        internal static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true, "Add a map pin when you build a workbench, so you can find your camps again.");
            PinStations = config.Bind(Section, "PinStations", Stations.WorkbenchOnly,
                "Workbench Only, or every crafting station: forge, stonecutter, artisan table and the rest.");
            SkipNearPinMeters = config.Bind(Section, "SkipNearPinMeters", 50f, ConfigText.Desc(
                "No new pin if one of your pins is this close, in meters, so a base gets one pin. 0 = always pin.",
                range: new AcceptableValueRange<float>(0f, 200f), step: 5f));
            RemoveWithBench = config.Bind(Section, "RemoveWithBench", true,
                "Removing a bench with the hammer removes its pin, or moves it to another bench within Skip Near Pin Meters.");
            Announce = config.Bind(Section, "Announce", true, "Show the new pin's name in the top-left messages.");
            Icon = config.Bind(Section, "Icon", PinIcon.House, ConfigText.Desc("Map pin icon.", group: "Pin"));
            Names = config.Bind(Section, "Names", Naming.RandomName, ConfigText.Desc(
                "Random Name: a Norse-sounding name from the lists below. Station Name: \"Workbench\". No Name: just the icon.", group: "Pin"));
            NamePrefixes = config.Bind(Section, "NamePrefixes", DefaultPrefixes,
                ConfigText.Desc("First halves of random names, separated by commas.", group: "Pin", when: () => Names.Value == Naming.RandomName, whenText: "Names is Random Name"));
            NameSuffixes = config.Bind(Section, "NameSuffixes", DefaultSuffixes,
                ConfigText.Desc("Second halves of random names, separated by commas.", group: "Pin", when: () => Names.Value == Naming.RandomName, whenText: "Names is Random Name"));
            if (NamePrefixes.Value == OldPrefixes) NamePrefixes.Value = DefaultPrefixes;
            if (NameSuffixes.Value == OldSuffixes) NameSuffixes.Value = DefaultSuffixes;
        }

        private static Minimap.PinType PinType()
        {
            switch (Icon.Value)
            {
                case PinIcon.Fire: return Minimap.PinType.Icon0;
                case PinIcon.Hammer: return Minimap.PinType.Icon2;
                case PinIcon.Dot: return Minimap.PinType.Icon3;
                case PinIcon.Portal: return Minimap.PinType.Icon4;
                default: return Minimap.PinType.Icon1;
            }
        }

        /// <summary>
        /// Null-safe. With WorkbenchOnly, a forge returns false and a workbench returns true. With
        /// AllCraftingStations, any non-null station returns true.
        /// </summary>
        private static bool Pinned(CraftingStation station)
        {
            return station != null && (PinStations.Value == Stations.AllCraftingStations || station.m_name == WorkbenchName);
        }

        private static void RemoveOrMovePin(CraftingStation station)
        {
            Minimap map = Minimap.instance;
            Vector3 pos = station.transform.position;
            // Only saved, unowned (owner 0) icon pins within 1 m whose name could have come from
            // this class qualify, and the first match wins.
            Minimap.PinData ours = Pins(map).FirstOrDefault(p =>
                p.m_save && p.m_ownerID == 0 && IsIconPin(p.m_type) &&
                Utils.DistanceXZ(p.m_pos, pos) < PinMatchMeters && CouldBeOurs(p.m_name, station));
            if (ours == null) return;

            // the pin moves to the nearest other pinned station within range
            float near = Mathf.Max(SkipNearPinMeters.Value, 1f);
            CraftingStation other = null;
            float otherDist = float.MaxValue;
            foreach (CraftingStation s in AllStations())
            {
                // Skips the station being removed and stations the current filter would not pin,
                // then keeps the closest one inside the radius.
                if (s == null || s == station || !Pinned(s)) continue;
                float d = Utils.DistanceXZ(s.transform.position, pos);
                if (d < near && d < otherDist) { otherDist = d; other = s; }
            }

            // The old pin is removed before the check below, so it cannot block its own move.
            map.RemovePin(ours);
            if (other == null) return;

            Vector3 to = other.transform.position;
            // If a saved pin already lies within range of the target station, nothing is added, so
            // the base still ends up with a single pin.
            if (Pins(map).Any(p => p.m_save && Utils.DistanceXZ(p.m_pos, to) < near)) return;
            // The pin is re-added with the same icon, label and checked state, as saved and
            // unowned, like pins from AddPin.
            map.AddPin(to, ours.m_type, ours.m_name, true, ours.m_checked, 0L, default(PlatformUserID));
        }

        // our own pins: the station's name (before the setting changed, or Localized), or a roster name
        private static bool CouldBeOurs(string name, CraftingStation station)
        {
            // An empty name matches, which covers pins made under NoName.
            if (string.IsNullOrEmpty(name)) return true;
            // Matches StationName labels stored as the raw token, and also a label equal to the
            // localized name.
            if (name == station.m_name || name == Localization.instance.Localize(station.m_name)) return true;
            string[] prefixes = Split(NamePrefixes.Value, DefaultPrefixes);
            string[] suffixes = Split(NameSuffixes.Value, DefaultSuffixes);
            // For example, "Frostheim" starts with "Frost" and the rest, "heim", is a suffix, so
            // it matches. The check uses the current lists, so a name built from entries since
            // deleted no longer matches.
            foreach (string p in prefixes)
                if (name.StartsWith(p, StringComparison.Ordinal) && suffixes.Contains(name.Substring(p.Length))) return true;
            return false;
        }

        private static bool IsIconPin(Minimap.PinType t)
        {
            return t == Minimap.PinType.Icon0 || t == Minimap.PinType.Icon1 || t == Minimap.PinType.Icon2 ||
                   t == Minimap.PinType.Icon3 || t == Minimap.PinType.Icon4;
        }

        private static void AddPin(CraftingStation station, Vector3 pos)
        {
            Minimap map = Minimap.instance;
            System.Collections.Generic.List<Minimap.PinData> pins = Pins(map);
            // A radius of 0 skips the nearby check entirely. With 50 m, a saved pin 30 m away
            // means no new pin.
            float near = SkipNearPinMeters.Value;
            if (near > 0f && pins.Any(p => p.m_save && Utils.DistanceXZ(p.m_pos, pos) < near)) return;

            // The localized station name is shown in the announcement when the label is empty
            // (NoName).
            string piece = Localization.instance.Localize(station.m_name);
            string label;
            switch (Names.Value)
            {
                // The raw token is stored, and the announcement below localizes it.
                case Naming.StationName: label = station.m_name; break;
                case Naming.NoName: label = ""; break;
                default: label = RandomName(pins); break;
            }
            Minimap.PinData pin = map.AddPin(pos, PinType(), label, true, false, 0L, default(PlatformUserID));
            if (Announce.Value)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "$msg_pin_added: " + (label.Length > 0 ? Localization.instance.Localize(label) : piece), 0, pin != null ? pin.m_icon : null);
        }

        // Re-rolls a few times to avoid an exact name already on the map (and exact repeats).
        internal static string RandomName(System.Collections.Generic.List<Minimap.PinData> pins)
        {
            string[] prefixes = Split(NamePrefixes.Value, DefaultPrefixes);
            string[] suffixes = Split(NameSuffixes.Value, DefaultSuffixes);
            string name = "";
            // Up to 12 rolls. If every roll collides with an existing pin name, the last one is
            // kept anyway.
            for (int i = 0; i < 12; i++)
            {
                name = prefixes[UnityEngine.Random.Range(0, prefixes.Length)] +
                       suffixes[UnityEngine.Random.Range(0, suffixes.Length)];
                // A null pin list accepts the first roll.
                if (pins == null || !pins.Any(p => p.m_name == name)) break;
            }
            return name;
        }

        private static string[] Split(string list, string fallback)
        {
            // Trims each entry and drops empty ones, so "Ulf,, Eld ," gives ["Ulf", "Eld"]. If
            // nothing remains, the fallback is parsed instead, and "x" is used only if the
            // fallback is empty too, so the result is never empty.
            string[] parts = list.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
            if (parts.Length == 0) return Split(fallback, "x");
            return parts;
        }

        // Pin a newly built crafting station.
        [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
        private static class PinOnPlace
        {
            /// <summary>
            /// Runs after PlacePiece and logs any exception instead of letting it escape into the
            /// game's placement code.
            /// </summary>
            private static void Postfix(Player __instance, Piece piece, Vector3 pos)
            {
                try
                {
                    // Nothing is pinned in worlds without a map.
                    if (!Enabled.Value || Game.m_noMap) return;
                    if (__instance != Player.m_localPlayer || piece == null || Minimap.instance == null) return;
                    // The search includes inactive children, so a station on a disabled child
                    // object is still found.
                    CraftingStation station = piece.GetComponentInChildren<CraftingStation>(true);
                    if (!Pinned(station)) return;
                    AddPin(station, pos);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Bench pin: {e}");
                }
            }
        }

        // Only the local player's hammer removals may drop a pin or move one to a neighbor;
        // other removals reach WearNTear.Remove too.
        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        private static class TrackHammerRemove
        {
            /// <summary>
            /// The flag is set only for the local player. Finalizer clears it even when RemovePiece
            /// throws, so a stale true cannot leak into later removals.
            /// </summary>
            private static void Prefix(Player __instance) { _removing = __instance == Player.m_localPlayer; }
            private static void Finalizer() { _removing = false; }
        }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Remove))]
        private static class UnpinOnRemove
        {
            private static void Prefix(WearNTear __instance)
            {
                try
                {
                    // Without _removing, removals outside a local hammer removal would also drop
                    // or move pins.
                    if (!_removing || !Enabled.Value || !RemoveWithBench.Value || Minimap.instance == null) return;
                    CraftingStation station = __instance.GetComponentInChildren<CraftingStation>(true);
                    // The station's pin is looked up and removed or moved in this Prefix, ahead of
                    // WearNTear.Remove's own code.
                    if (Pinned(station)) RemoveOrMovePin(station);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError($"Bench pin removal: {e}");
                }
            }
        }
    }
}
