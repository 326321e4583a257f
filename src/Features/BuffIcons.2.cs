/*
 * Re-lays the buff icons after the game's own status-effect update each time that update runs.
 * Icons go right to left in rows at the Size scale, with a per-row count taken from PerRow or the
 * game's own value. FitBesideCompass lowers that count when the compass sits beside the first row.
 * With the feature off, icons are still re-laid, but at scale 1 and with the game's count.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using CyroTec.UI;
using UnityEngine;

namespace CyroTec.Features
{
    /// <summary>
    /// Resizes the buff icons at the top right and lays them out in rows that
    /// keep clear of the compass. Runs after Hud.UpdateStatusEffects, which
    /// sets each icon's position and scale.
    /// </summary>
    internal static class BuffIcons
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Size;
        internal static ConfigEntry<bool> MakeRoomForCompass;
        internal static ConfigEntry<int> PerRow;

        private const string Section = "Buffs";

        /// <summary>Gap between the last icon and the compass.</summary>
        private const float CompassGap = 12f;

        private const float RowGap = 6f;

        /// <summary>Filled on first use.</summary>
        private static AccessTools.FieldRef<Hud, List<RectTransform>> _icons;

        internal static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true, "Resize the buff icons at the top right and keep them clear of the compass.");
            Size = config.Bind(Section, "Size", 0.9f, ConfigText.Desc("Buff icon size. 1 is the game's size.",
                new AcceptableValueRange<float>(0.5f, 1f), step: 0.05f));
            // 0.7 was an earlier default; it is moved to the current one.
            if (Mathf.Abs(Size.Value - 0.7f) < 0.001f) Size.Value = 0.9f;
            PerRow = config.Bind(Section, "PerRow", 0, ConfigText.Desc("Most buffs in one row before a new row starts. 0 = the game's 7.",
                new AcceptableValueRange<int>(0, 12)));
            MakeRoomForCompass = config.Bind(Section, "MakeRoomForCompass", true, ConfigText.Desc("Start a new row before the buffs reach the compass.",
                null, null, () => Compass.Enabled.Value, "the compass is on"));
        }

        private static void Layout(Hud hud)
        {
            if (_icons == null) _icons = AccessTools.FieldRefAccess<Hud, List<RectTransform>>("m_statusEffects");

            var icons = _icons(hud);
            if (icons == null || icons.Count == 0) return;

            var on = Enabled.Value;
            var scale = on ? Size.Value : 1f;
            var spacing = hud.m_statusEffectSpacing * scale;

            // At least 1, since the row and column below divide by it.
            var perRow = Mathf.Max(1, on && PerRow.Value > 0 ? PerRow.Value : hud.m_effectsPerRow);
            if (on && MakeRoomForCompass.Value) perRow = Mathf.Min(perRow, FitBesideCompass(hud, spacing, scale));
            // With RestedCountdown on, rows are spaced by its text size plus 6, unscaled;
            // otherwise by 6 times the icon scale.
            var rowGap = RestedCountdown.Enabled.Value ? RestedCountdown.TextSize.Value + 6f : RowGap * scale;
            var rowHeight = spacing + rowGap;

            for (var i = 0; i < icons.Count; i++)
            {
                var icon = icons[i];
                if (icon == null) continue;

                var row = i / perRow;
                var col = i % perRow;
                // Example with spacing 36 and 7 per row: icon 9 is row 1, column 2, placed at x =
                // -4 - 72 = -76, one rowHeight down.
                var want = new Vector2(-4f - col * spacing, -row * rowHeight);
                // Writes only on a change, so unchanged icons are not touched each time.
                if (icon.anchoredPosition != want) icon.anchoredPosition = want;
                if (!Mathf.Approximately(icon.localScale.x, scale)) icon.localScale = new Vector3(scale, scale, 1f);
            }
        }

        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// The most icons per row that still end before the compass. No limit
        /// while the compass has no bounds or does not reach the height of the
        /// first buff row.
        /// </summary>
        private static int FitBesideCompass(Hud hud, float spacing, float scale)
        {
            // Returns int.MaxValue for "no limit", which the Mathf.Min in Layout leaves unchanged.
            if (!CompassHud.TryGetBounds(out var min, out var max)) return int.MaxValue;

            var list = hud.m_statusEffectListRoot;
            var template = hud.m_statusEffectTemplate;
            if (list == null || template == null) return int.MaxValue;

            // World-space top and bottom of the first row: the list origin, and one scaled icon
            // height below it.
            var right = list.TransformPoint(Vector3.zero);
            var bottom = list.TransformPoint(new Vector3(0f, -template.rect.height * scale, 0f));
            // A compass wholly above or below that band does not limit the row.
            if (min.y > right.y || max.y < bottom.y) return int.MaxValue;

            // The compass's max corner, taken into the list's space plus the gap, is the leftmost
            // x an icon may reach.
            var compassLeft = list.InverseTransformPoint(max).x + CompassGap;
            var width = template.rect.width * scale;
            var pivot = template.pivot.x;

            var perRow = 0;
            for (; perRow < 64; perRow++)
            {
                // Counts icons while the next one's left edge stays at or right of that limit,
                // with a cap of 64. Example with spacing and width 36, pivot 0 and limit -200:
                // icon 5 ends at -184, icon 6 at -220, so 6 fit.
                if (-4f - perRow * spacing - width * pivot < compassLeft) break;
            }
            return Mathf.Max(1, perRow);
        }

        [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateStatusEffects))]
        private static class Relayout
        {
            /// <summary>
            /// Errors are logged rather than thrown into Hud.UpdateStatusEffects.
            /// </summary>
            private static void Postfix(Hud __instance)
            {
                try { Layout(__instance); }
                catch (Exception e) { Plugin.Log.LogError($"Buff icons: {e}"); }
            }
        }
    }
}
