/*
 * Draws a strip beside the player's health bar whose width follows the max health the current
 * foods have lost as they wear off. A Harmony postfix on the HUD's health update calls Apply,
 * which sums that loss, converts it to pixels, creates the strip the first time it is needed and
 * afterwards only resizes, hides or recolors it. The strip reference and a failure flag are shared
 * static state, and after an exception the strip is destroyed and the postfix stops working for
 * the session.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features
{
    // Extends the health bar to the right with a segment the size of the food max you have
    // lost to degradation, anchored at the right edge.
    internal static class FoodHealthGhost
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<Color> GhostColor;

        private const string Section = "Food Max Health";
        private const string ObjectName = "CyroTec_FoodHealthGhost";
        /// <summary>
        /// 128 pixels per 100 health gives 1.28 pixels per point, so 25 lost health becomes a 32
        /// pixel strip.
        /// </summary>
        private const float PixelsPerHealth = 128f / 100f;

        private static RectTransform _ghost;
        private static bool _failed;

        internal static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "Extend the health bar with a faint segment showing max health your foods have lost as they wear off.");
            GhostColor = config.Bind(Section, "Color",
                new Color(0.75f, 0.18f, 0.14f, 0.45f),
                "Color of the lost-health segment. Lower the last two digits to make it fainter.");
        }

        /// <summary>
        /// Each food adds its full food value minus its remaining health, clamped at zero; a food
        /// worth 60 with 45 left adds 15. Null foods and items without shared data are skipped.
        /// </summary>
        internal static float MissingHealth(Player player)
        {
            float missing = 0f;
            foreach (Player.Food food in player.GetFoods())
            {
                if (food != null && food.m_item?.m_shared != null)
                    missing += Mathf.Max(0f, food.m_item.m_shared.m_food - food.m_health);
            }
            return missing;
        }

        private static void Apply(Hud hud, Player player)
        {
            RectTransform root = hud.m_healthBarRoot;
            if (root == null || player == null) return;

            float missing = Enabled.Value ? MissingHealth(player) : 0f;
            // Without a lost food there is nothing to show; while the settings tab is open a
            // constant preview keeps the color adjustable at any health level.
            if (SettingsWindow.IsOpen && SettingsWindow.Previewing && missing < 1f) missing = 20f;
            // Small losses round to zero and hide the strip: 0.3 missing gives 0.384 pixels, which
            // rounds to 0.
            float width = Mathf.Round(missing * PixelsPerHealth);

            if (_ghost == null)
            {
                // Nothing is created until there is a visible width.
                if (width < 1f) return;
                _ghost = Create(root);
            }

            bool show = width >= 1f;
            if (_ghost.gameObject.activeSelf != show) _ghost.gameObject.SetActive(show);
            if (!show) return;

            _ghost.sizeDelta = new Vector2(width, 0f);
            var image = _ghost.GetComponent<Image>();
            // The color is only assigned when it differs from the config value.
            if (image.color != GhostColor.Value) image.color = GhostColor.Value;
        }

        private static RectTransform Create(RectTransform root)
        {
            var go = new GameObject(ObjectName, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(root, false);
            // Placed first in the hierarchy so the rest of the bar renders on top.
            go.transform.SetAsFirstSibling();

            var rect = (RectTransform)go.transform;
            // Both anchors sit on the root's right edge and span its full height, so a height
            // delta of 0 matches the bar's height, and the pivot's x of 0 makes the width grow to
            // the right.
            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = Vector2.zero;

            var image = go.GetComponent<Image>();
            // The strip does not intercept pointer events aimed at the bar.
            image.raycastTarget = false;
            image.color = GhostColor.Value;

            var outline = go.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.5f);
            outline.effectDistance = new Vector2(1f, -1f);
            return rect;
        }

        // Refreshes the segment after every health update of the HUD.
        [HarmonyLib.HarmonyPatch(typeof(Hud), "UpdateHealth")]
        private static class AfterHealth
        {
            private static void Postfix(Hud __instance, Player player)
            {
                if (_failed) return;
                try { Apply(__instance, player); }
                catch (Exception e)
                {
                    // Setting the flag first means later health updates skip Apply even before the
                    // strip is removed.
                    _failed = true;
                    Plugin.Log.LogError($"Food max health segment disabled for this session after an error: {e}");
                    if (_ghost != null) UnityEngine.Object.Destroy(_ghost.gameObject);
                }
            }
        }
    }
}
