/*
 * Holds the settings for the materials panel shown with the hammer out, and creates the panel
 * after every Hud.Update while Enabled is on. Each entry of Materials gets its own Show setting,
 * bound into MaterialShow at the same index. CanBuildCount and CommonWithCost are tied to
 * SelectedPiece through their conditions. The anchor settings apply only when Placement is Custom.
 */
using BepInEx.Configuration;
using HarmonyLib;
using CyroTec.UI;
using UnityEngine;

namespace CyroTec.Features
{
    /// <summary>
    /// With the hammer out, a panel that counts the materials the player
    /// carries. The panel itself is BuildMaterialsHud, created from
    /// Hud.Update; this holds its settings.
    /// </summary>
    internal static class BuildMaterials
    {
        /// <summary>
        /// SelectedPiece is the condition both CanBuildCount and CommonWithCost are tied to.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, SelectedPiece, CanBuildCount, CommonWithCost;
        /// <summary>
        /// Same length and order as Materials: MaterialShow[i] is the setting for Materials[i].
        /// </summary>
        internal static ConfigEntry<Show>[] MaterialShow;
        internal static ConfigEntry<string> OtherMaterials;
        internal static ConfigEntry<float> Size, Opacity;
        internal static ConfigEntry<Place> Placement;
        internal static ConfigEntry<float> AnchorX, AnchorY, OffsetX, OffsetY;

        /// <summary>
        /// The materials with a setting of their own: setting key, item
        /// prefab, shown name and default.
        /// </summary>
        internal static readonly (string key, string prefab, string name, Show def)[] Materials =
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

        private const string Section = "Build Materials";

        internal static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "With the hammer out, a panel beside the build menu counts the materials you carry.");
            SelectedPiece = config.Bind(Section, "SelectedPiece", true, ConfigText.Desc(
                "List what the selected piece costs and how many you have. Red when short.", section: "Selected piece"));
            CanBuildCount = config.Bind(Section, "CanBuildCount", true,
                ConfigText.Desc("How many of the selected piece you can build.", null, "Selected piece",
                    () => SelectedPiece.Value, "Selected Piece is on"));
            CommonWithCost = config.Bind(Section, "CommonWithCost", false, ConfigText.Desc(
                "Also list the materials below while a piece is selected. Off: only its cost.", null, "Selected piece",
                () => SelectedPiece.Value, "Selected Piece is on"));

            // Sized from Materials, so the loop fills every slot and a new entry needs no other
            // change here.
            MaterialShow = new ConfigEntry<Show>[Materials.Length];
            for (var i = 0; i < Materials.Length; i++)
            {
                var label = Materials[i].name;
                // The shown name goes in as the display name, while the key stays the stored name.
                MaterialShow[i] = config.Bind(Section, Materials[i].key, Materials[i].def,
                    ConfigText.Desc("When to list " + label + ". When Known: once you have found one. When Carried: while you have some.",
                        section: "Materials (nothing selected)", setting: label));
            }
            // Empty by default, which adds no materials beyond the list above.
            OtherMaterials = config.Bind(Section, "OtherMaterials", "",
                ConfigText.Desc("More materials to list, separated by commas: Copper, Deer Hide. " +
                    "Names as the game shows them, or item names (DeerHide), which work in every language.",
                    section: "Materials (nothing selected)"));

            Size = config.Bind(Section, "Size", 1f, ConfigText.Desc("Panel size. 1 is the normal size.", new AcceptableValueRange<float>(0.75f, 1.5f), "Look", step: 0.05f));
            Opacity = config.Bind(Section, "Opacity", 1f, ConfigText.Desc("1 is solid; lower shows the game through it.", new AcceptableValueRange<float>(0.2f, 1f), "Look", step: 0.05f));

            // Defaults to beside the piece box; the anchors below apply only with Custom.
            Placement = config.Bind(Section, "Placement", Place.BesideBuildInfo, ConfigText.Desc(
                "Beside Build Info: right of the piece box at the bottom of the screen. Custom: at Anchor X and Anchor Y.", section: "Placement"));
            AnchorX = config.Bind(Section, "AnchorX", 0.8f, ConfigText.Desc("Left edge. 0 is the left of the screen, 1 the right.",
                new AcceptableValueRange<float>(0f, 1f), "Placement", () => Placement.Value == Place.Custom, "Placement is Custom", 0.01f));
            AnchorY = config.Bind(Section, "AnchorY", 0.1f, ConfigText.Desc("Bottom edge. 0 is the bottom of the screen, 1 the top.",
                new AcceptableValueRange<float>(0f, 1f), "Placement", () => Placement.Value == Place.Custom, "Placement is Custom", 0.01f));
            // Bound without a condition, unlike the anchors, so the offsets stay available for
            // either placement.
            OffsetX = config.Bind(Section, "OffsetX", 0f, ConfigText.Desc("Move left (-) or right (+), in HUD pixels.",
                new AcceptableValueRange<float>(-400f, 400f), "Placement"));
            OffsetY = config.Bind(Section, "OffsetY", 0f, ConfigText.Desc("Move down (-) or up (+), in HUD pixels.",
                new AcceptableValueRange<float>(-400f, 400f), "Placement"));
        }

        /// <summary>
        /// Where the panel sits: right of the piece box at the bottom of the
        /// screen, or at Anchor X and Anchor Y.
        /// </summary>
        internal enum Place
        {
            BesideBuildInfo,
            Custom,
        }

        /// <summary>
        /// BepInEx stores enum settings by name, so renaming a member changes what saved files must
        /// contain.
        /// </summary>
        internal enum Show
        {
            Always,
            WhenKnown,
            WhenCarried,
            Never,
        }

        /// <summary>Makes sure the panel exists while the feature is on.</summary>
        [HarmonyPatch(typeof(Hud), nameof(Hud.Update))]
        private static class EnsureOnHud
        {
            /// <summary>
            /// Runs after every Hud.Update; while Enabled is off this patch does not create the
            /// panel.
            /// </summary>
            private static void Postfix()
            {
                if (Enabled.Value) BuildMaterialsHud.Ensure();
            }
        }
    }
}
