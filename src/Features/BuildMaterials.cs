/*
 * Holds the build materials panel's settings and creates the panel while the feature is on. The
 * Materials table drives the per-material settings. BindConfig binds one Show entry per row, keyed
 * by its first field and defaulting to its fourth. MaterialShow keeps these entries in table
 * order, so index i in one matches index i in the other. A Harmony postfix on the HUD's Update
 * calls BuildMaterialsHud.Ensure every frame while Enabled is on.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyroTec.Features
{
    internal static class BuildMaterials
    {
        /// <summary>
        /// BesideBuildInfo places the panel next to the piece box. Custom uses AnchorX and AnchorY.
        /// </summary>
        internal enum Place { BesideBuildInfo, Custom }
        internal enum Show { Always, WhenKnown, WhenCarried, Never }

        internal static ConfigEntry<bool> Enabled, SelectedPiece, CanBuildCount, CommonWithCost;
        // Wood, stone, core wood, fine wood: usually built from, so listed once you have found one.
        // Resin up to Ashwood: listed only while carried, so the early game does not crowd the panel.
        internal static readonly (string key, string gameName, string label, Show def)[] Materials =
        {
            ("Wood", "Wood", "Wood", Show.WhenKnown),
            ("Stone", "Stone", "Stone", Show.WhenKnown),
            ("CoreWood", "RoundLog", "Corewood", Show.WhenKnown),
            ("FineWood", "FineWood", "Finewood", Show.WhenKnown),
            ("Resin", "Resin", "Resin", Show.WhenCarried),
            ("BronzeNails", "BronzeNails", "Bronze Nails", Show.WhenCarried),
            ("IronNails", "IronNails", "Iron Nails", Show.WhenCarried),
            ("BlackMarble", "BlackMarble", "Black Marble", Show.WhenCarried),
            ("YggdrasilWood", "YggdrasilWood", "Yggdrasil Wood", Show.WhenCarried),
            ("Grausten", "Grausten", "Grausten", Show.WhenCarried),
            ("Ashwood", "Blackwood", "Ashwood", Show.WhenCarried),
        };
        /// <summary>
        /// MaterialShow[i] is the setting for Materials[i], so reordering the table changes which
        /// material each index refers to. The config keys come from the table's first field, and
        /// the second field names the game item, which can differ from the key: CoreWood reads
        /// RoundLog, Ashwood reads Blackwood.
        /// </summary>
        internal static ConfigEntry<Show>[] MaterialShow;
        /// <summary>
        /// A comma-separated list that may mix displayed names and item names. It is empty by
        /// default.
        /// </summary>
        internal static ConfigEntry<string> OtherMaterials;
        internal static ConfigEntry<float> Size, Opacity;
        internal static ConfigEntry<Place> Placement;
        internal static ConfigEntry<float> AnchorX, AnchorY, OffsetX, OffsetY;

        private const string Section = "Build Materials";

        /// <summary>
        /// All options share one section with one key each, so renaming a key, including a
        /// Materials key, makes that setting start again at its default.
        /// </summary>
        internal static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "With the hammer out, a panel beside the build menu counts the materials you carry.");
            SelectedPiece = config.Bind(Section, "SelectedPiece", true, ConfigText.Desc(
                "List what the selected piece costs and how many you have. Red when short.", group: "Selected piece"));
            CanBuildCount = config.Bind(Section, "CanBuildCount", true, ConfigText.Desc(
                "How many of the selected piece you can build.", group: "Selected piece",
                when: () => SelectedPiece.Value, whenText: "Selected Piece is on"));
            CommonWithCost = config.Bind(Section, "CommonWithCost", false, ConfigText.Desc(
                "Also list the materials below while a piece is selected. Off: only its cost.", group: "Selected piece",
                when: () => SelectedPiece.Value, whenText: "Selected Piece is on"));
            // Sized from the table and filled in order. Each label goes both into the description
            // and in as Desc's last argument.
            MaterialShow = new ConfigEntry<Show>[Materials.Length];
            for (int i = 0; i < Materials.Length; i++)
            {
                string label = Materials[i].label;
                MaterialShow[i] = config.Bind(Section, Materials[i].key, Materials[i].def, ConfigText.Desc(
                    $"When to list {label}. When Known: once you have found one. When Carried: while you have some.",
                    null, "Materials (nothing selected)", null, null, 0f, label));
            }
            OtherMaterials = config.Bind(Section, "OtherMaterials", "", ConfigText.Desc(
                "More materials to list, separated by commas: Copper, Deer Hide. Names as the game shows them, " +
                "or item names (DeerHide), which work in every language.", group: "Materials (nothing selected)"));
            Size = config.Bind(Section, "Size", 1f, ConfigText.Desc("Panel size. 1 is the normal size.",
                new AcceptableValueRange<float>(0.75f, 1.5f), "Look", step: 0.05f));
            Opacity = config.Bind(Section, "Opacity", 1f, ConfigText.Desc("1 is solid; lower shows the game through it.",
                new AcceptableValueRange<float>(0.2f, 1f), "Look", step: 0.05f));
            Placement = config.Bind(Section, "Placement", Place.BesideBuildInfo,
                ConfigText.Desc("Beside Build Info: right of the piece box at the bottom of the screen. Custom: at Anchor X and Anchor Y.",
                group: "Placement"));
            // AnchorX and AnchorY give the panel's left and bottom edges as screen fractions and
            // apply only when Placement is Custom. OffsetX and OffsetY, each within plus or minus
            // 400 HUD pixels, have no such condition.
            AnchorX = config.Bind(Section, "AnchorX", 0.8f, ConfigText.Desc(
                "Left edge. 0 is the left of the screen, 1 the right.", new AcceptableValueRange<float>(0f, 1f),
                "Placement", when: () => Placement.Value == Place.Custom, whenText: "Placement is Custom", step: 0.01f));
            AnchorY = config.Bind(Section, "AnchorY", 0.1f, ConfigText.Desc(
                "Bottom edge. 0 is the bottom of the screen, 1 the top.", new AcceptableValueRange<float>(0f, 1f),
                "Placement", when: () => Placement.Value == Place.Custom, whenText: "Placement is Custom", step: 0.01f));
            OffsetX = config.Bind(Section, "OffsetX", 0f, ConfigText.Desc(
                "Move left (-) or right (+), in HUD pixels.", new AcceptableValueRange<float>(-400f, 400f), "Placement"));
            OffsetY = config.Bind(Section, "OffsetY", 0f, ConfigText.Desc(
                "Move down (-) or up (+), in HUD pixels.", new AcceptableValueRange<float>(-400f, 400f), "Placement"));
        }

        /// <summary>
        /// Runs after every HUD Update. With Enabled off nothing is created, but a panel built
        /// earlier is not removed here.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "Update")]
        private static class EnsureOnHud
        {
            private static void Postfix()
            {
                if (Enabled.Value) BuildMaterialsHud.Ensure();
            }
        }
    }
}
