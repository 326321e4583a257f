/*
 * Hooks the game for the build support feature and binds its settings. After each Hud.Update, the
 * note's box is ensured while Enabled is on. After each placement-ghost update, the local player
 * is handed to BuildSupportHud.AfterGhost. After the game resets a piece's highlight,
 * BuildSupportHud.Reapply puts the feature's highlight back. BindConfig has to run before the
 * Hud.Update postfix, which reads Enabled.Value.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace CyroTec.Features
{
    /// <summary>
    /// With the hammer out, warns when a piece you place would break, and
    /// shows what would fall if you removed the piece you point at.
    /// </summary>
    internal static class BuildSupport
    {
        // Creates the note's box once the HUD is up.
        [HarmonyLib.HarmonyPatch(typeof(Hud), "Update")]
        private static class EnsureOnHud
        {
            /// <summary>
            /// Runs after every Hud.Update, but only while the feature is enabled.
            /// </summary>
            private static void Postfix()
            { if (Enabled.Value) BuildSupportHud.Ensure(); }
        }

        [HarmonyLib.HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class AfterGhost
        {
            /// <summary>
            /// Only the local player's ghost is handled; other players' updates are ignored.
            /// </summary>
            private static void Postfix(Player __instance)
            { if (__instance == Player.m_localPlayer) BuildSupportHud.AfterGhost(__instance); }
        }

        // The game resets a piece's highlight here, so put ours back then.
        [HarmonyLib.HarmonyPatch(typeof(WearNTear), "ResetHighlight")]
        private static class AfterResetHighlight
        {
            /// <summary>
            /// Runs for every piece whose highlight is reset, with no filter here.
            /// </summary>
            private static void Postfix(WearNTear __instance)
            { BuildSupportHud.Reapply(__instance); }
        }

        /// <summary>
        /// KeyHeld shows the fall preview while PreviewKey is held; Always shows it whenever you
        /// point at a piece.
        /// </summary>
        internal enum ShowWhen { KeyHeld, Always }

        /// <summary>
        /// Set by BindConfig and null until it runs.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, BreakWarning, SupportColor, FallPreview;
        internal static ConfigEntry<ShowWhen> Show;
        internal static ConfigEntry<KeyboardShortcut> PreviewKey;
        internal static ConfigEntry<bool> ShowWeaker;
        internal static ConfigEntry<bool> Note;
        internal static ConfigEntry<float> Size, Opacity, OffsetX, OffsetY;

        private const string Section = "Build Support";

        internal static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "With the hammer out, warns when a piece you place would break, and shows what would fall if you removed one.");

            BreakWarning = config.Bind(Section, "BreakWarning", true, ConfigText.Desc(
                "A piece that would break as soon as you build it flashes red, with a note above the build menu.",
                group: "Placing"));
            SupportColor = config.Bind(Section, "SupportColor", false, ConfigText.Desc(
                "Color the piece you are placing by the support it will have, in the hammer's colors: blue on the ground, then green to red as support drops.",
                group: "Placing"));

            FallPreview = config.Bind(Section, "FallPreview", true, ConfigText.Desc(
                "Point the hammer at a built piece to see what would fall if you removed it (red) and what would stand with less support (orange).",
                group: "Removing"));
            // The when predicate ties this setting to Fall Preview being on.
            Show = config.Bind(Section, "ShowWhen", ShowWhen.KeyHeld, ConfigText.Desc(
                "Key Held: while you hold Preview Key. Always: whenever you point at a piece. On a controller it always shows.",
                group: "Removing", when: () => FallPreview.Value, whenText: "Fall Preview is on"));
            PreviewKey = config.Bind(Section, "PreviewKey", new KeyboardShortcut(KeyCode.LeftAlt), ConfigText.Desc(
                "Hold to see what would fall.",
                group: "Removing", when: () => FallPreview.Value && Show.Value == ShowWhen.KeyHeld, whenText: "Show When is Key Held"));
            ShowWeaker = config.Bind(Section, "ShowWeaker", true, ConfigText.Desc(
                "Also mark pieces that would stay up with clearly less support, in orange.",
                group: "Removing", when: () => FallPreview.Value, whenText: "Fall Preview is on"));

            Note = config.Bind(Section, "Note", true, ConfigText.Desc(
                "A short note above the build menu: Will break, or how many pieces would fall.",
                group: "Look"));
            // Limited to 0.75 to 1.5 in steps of 0.05, and tied to the note being on.
            Size = config.Bind(Section, "Size", 1f, ConfigText.Desc(
                "1 is the normal size.",
                new AcceptableValueRange<float>(0.75f, 1.5f),
                "Look", () => Note.Value, "Note is on", step: 0.05f));
            // Cannot go below 0.2, so the note never fades out entirely.
            Opacity = config.Bind(Section, "Opacity", 1f, ConfigText.Desc(
                "1 is solid; lower shows the game through it.",
                new AcceptableValueRange<float>(0.2f, 1f),
                "Look", () => Note.Value, "Note is on", step: 0.05f));
            // Both offsets range over plus or minus 400 HUD pixels.
            OffsetX = config.Bind(Section, "OffsetX", 0f, ConfigText.Desc(
                "Move left (-) or right (+), in HUD pixels.",
                new AcceptableValueRange<float>(-400f, 400f), "Placement", () => Note.Value, "Note is on"));
            OffsetY = config.Bind(Section, "OffsetY", 0f, ConfigText.Desc(
                "Move down (-) or up (+), in HUD pixels.",
                new AcceptableValueRange<float>(-400f, 400f), "Placement", () => Note.Value, "Note is on"));
        }
    }
}
