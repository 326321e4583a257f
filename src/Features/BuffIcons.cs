/*
 * Lays out the game's buff icons again after each HUD status-effect update. The Harmony postfix
 * reads the HUD's private icon list and places the icons in rows that grow leftward and downward
 * from the list's origin, scaled by Size. When Enabled and MakeRoomForCompass are both on,
 * FitBesideCompass can cut the row short so the first row stops before the compass. With the
 * feature off the icons are still placed, but at scale 1 and with the game's own count per row.
 * The gap between rows always follows the rested countdown's settings.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyroTec.Features
{
    // The active-buff icons at the top right: smaller, and never under the compass.
    internal static class BuffIcons
    {
        internal static ConfigEntry<bool> Enabled, MakeRoomForCompass;
        internal static ConfigEntry<float> Size;
        internal static ConfigEntry<int> PerRow;

        private const string Section = "Buffs";
        private const float CompassGap = 12f; // px kept clear between the icons and the compass
        private const float RowGap = 6f;

        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Resolved on the first layout and reused after that. It reads the HUD's private
        /// m_statusEffects list.
        /// </summary>
        private static AccessTools.FieldRef<Hud, List<RectTransform>> _icons;

        internal static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true, "Resize the buff icons at the top right and keep them clear of the compass.");
            Size = config.Bind(Section, "Size", 0.9f, ConfigText.Desc("Buff icon size. 1 is the game's size.",
                new AcceptableValueRange<float>(0.5f, 1f), step: 0.05f));
            // 0.7 was an earlier default; anyone who kept it gets 0.9.
            if (Mathf.Abs(Size.Value - 0.7f) < 0.001f) Size.Value = 0.9f;
            PerRow = config.Bind(Section, "PerRow", 0, ConfigText.Desc("Most buffs in one row before a new row starts. 0 = the game's 7.",
                new AcceptableValueRange<int>(0, 12)));
            MakeRoomForCompass = config.Bind(Section, "MakeRoomForCompass", true, ConfigText.Desc("Start a new row before the buffs reach the compass.",
                when: () => Compass.Enabled.Value, whenText: "the compass is on"));
        }

        // Runs after the game has named and shown every buff for the frame.
        [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
        private static class Relayout
        {
            private static void Postfix(Hud __instance)
            {
                try { Layout(__instance); }
                catch (System.Exception e) { Plugin.Log.LogError($"Buff icons: {e}"); }
            }
        }

        private static void Layout(Hud hud)
        {
            if (_icons == null) _icons = AccessTools.FieldRefAccess<Hud, List<RectTransform>>("m_statusEffects");
            List<RectTransform> icons = _icons(hud);
            if (icons == null || icons.Count == 0) return;

            bool moding = Enabled.Value;
            float scale = moding ? Size.Value : 1f; // off: the game's own sizes, untouched
            float spacing = hud.m_statusEffectSpacing * scale; // one pitch for the columns and the rows
            // A PerRow of 0 falls back to the HUD's m_effectsPerRow. The result is at least 1, so
            // the division and modulo below never see zero.
            int perRow = Mathf.Max(1, moding && PerRow.Value > 0 ? PerRow.Value : hud.m_effectsPerRow);
            // FitBesideCompass returns int.MaxValue when the compass is not in the way, and then
            // Min leaves perRow as it is.
            if (moding && MakeRoomForCompass.Value) perRow = Mathf.Min(perRow, FitBesideCompass(hud, spacing, scale));
            // The rest countdown sits under its icon, so its text size widens the gap between rows.
            float below = RestedCountdown.Enabled.Value ? RestedCountdown.TextSize.Value + 6f : RowGap * scale;
            // For example, if the game's spacing is 36 at scale 0.9 with the countdown off, icons
            // sit 32.4 apart and rows 32.4 + 5.4 = 37.8 apart.
            float rowStep = spacing + below;

            for (int i = 0; i < icons.Count; i++)
            {
                RectTransform icon = icons[i];
                if (icon == null) continue;
                // With perRow 5, icon 7 goes to row 1, column 2, at (-4 - 2 * spacing, -rowStep).
                int row = i / perRow, col = i % perRow;
                Vector2 at = new Vector2(-4f - col * spacing, -row * rowStep);
                // Position and scale are written only when they change, so unchanged icons are not
                // dirtied every frame.
                if (icon.anchoredPosition != at) icon.anchoredPosition = at;
                if (!Mathf.Approximately(icon.localScale.x, scale)) icon.localScale = new Vector3(scale, scale, 1f);
            }
        }

        // How many icons fit in the row that sits beside the compass. Icon k sits 4 + k*spacing + width*pivot.x
        // from the right edge, so the smallest k whose left edge clears the compass is the limit.
        private static int FitBesideCompass(Hud hud, float spacing, float scale)
        {
            // No compass bounds means no limit.
            if (!CompassHud.TryGetBounds(out Vector3 inner, out Vector3 outer)) return int.MaxValue;
            RectTransform list = hud.m_statusEffectListRoot, template = hud.m_statusEffectTemplate;
            if (list == null || template == null) return int.MaxValue;
            // The list's origin and the bottom of one scaled icon give the first row's vertical
            // span in world space. If inner lies above the row's top or outer below its bottom,
            // the compass doesn't touch that row.
            Vector3 top = list.TransformPoint(Vector3.zero);
            Vector3 bottom = list.TransformPoint(new Vector3(0f, -template.rect.height * scale, 0f));
            // The first row only: rows that drop below the compass are left alone.
            if (inner.y > top.y || outer.y < bottom.y) return int.MaxValue;

            // In the list's local space, an icon's left edge must stay right of this line, which
            // is 12 px past the compass's outer x.
            float clear = list.InverseTransformPoint(outer).x + CompassGap; // right edge of the compass
            float width = template.rect.width * scale, pivotX = template.pivot.x;
            for (int k = 0; k < 64; k++)
                if (-4f - k * spacing - width * pivotX < clear) return Mathf.Max(1, k);
            return 64;
        }
    }
}
