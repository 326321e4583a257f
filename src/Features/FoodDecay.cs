/*
 * Draws a faint segment past the right end of the health, stamina and eitr bars, sized by how far
 * the player's eaten foods have fallen below their items' full food values. Harmony postfixes on
 * the three Hud update methods each pass a bar root and the player to one of three Segment
 * instances, which sum the shortfall, turn points into pixels and size an Image they create on
 * first need. BindConfig must run before those postfixes fire, because Segment.Update reads the
 * entries it binds. Each Segment keeps its own failure latch, so an error stops only that bar's
 * segment.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features
{
    /// <summary>
    /// A faint segment past the end of each bar for the max that eaten food has lost to time -
    /// what the current food would give back if eaten fresh. Read from each Player.Food's
    /// remaining values against its item's food values.
    ///
    /// Only draws; it never alters a value. Each bar has its own switch and colour under the
    /// Enabled master switch.
    /// </summary>
    internal static class FoodDecay
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Health, Stamina, Eitr;
        internal static ConfigEntry<Color> HealthColor, StaminaColor, EitrColor;
        private const string Section = "Food Decay";

        // Each segment is sized in raw HUD pixels per lost max point.
        private const float PixelsPerPoint = 1.28f;

        // The settings preview draws this much of each segment, so the colours are visible
        // while the menu is open - even when no food is eaten. Injected, never read as a max.
        private const float PreviewPoints = 20f;

        internal static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "A faint segment past the end of the health, stamina and eitr bars: the max your " +
                "food has lost as it wears off, which fresh food would give back.");
            Health = config.Bind(Section, "Health", true, "Segment on the health bar.");
            HealthColor = config.Bind(Section, "HealthColor", new Color(0.75f, 0.18f, 0.14f, 0.45f),
                ConfigText.Desc("Color of the health segment.", null, null, () => Health.Value, "Health is on", 0f, null));
            Stamina = config.Bind(Section, "Stamina", true,
                "Segment on the stamina bar. Like the bar, it shows while stamina is not full.");
            StaminaColor = config.Bind(Section, "StaminaColor", new Color(0.92f, 0.72f, 0.2f, 0.45f),
                ConfigText.Desc("Color of the stamina segment.", null, null, () => Stamina.Value, "Stamina is on", 0f, null));
            Eitr = config.Bind(Section, "Eitr", true,
                "Segment on the eitr bar, for eitr foods. Like the bar, it shows while eitr is not full.");
            EitrColor = config.Bind(Section, "EitrColor", new Color(0.6f, 0.38f, 0.9f, 0.45f),
                ConfigText.Desc("Color of the eitr segment.", null, null, () => Eitr.Value, "Eitr is on", 0f, null));
        }

        private enum Stat { Health, Stamina, Eitr }

        /// <summary>
        /// Adds up, over every eaten food, the item's listed value minus the food's current value
        /// for the chosen stat. Each food is clamped at zero, so a food above its listed value
        /// never shrinks the total. Foods with a missing item or shared data are skipped, and no
        /// foods gives 0. Example: a food listed at 50 health now at 30 gives 20, and one listed at
        /// 40 now at 45 gives 0, for 20 in all.
        /// </summary>
        private static float Missing(Player player, Stat stat)
        {
            float total = 0f;
            foreach (Player.Food food in player.GetFoods())
            {
                var shared = food?.m_item?.m_shared;
                if (shared == null) continue;
                switch (stat)
                {
                    case Stat.Health: total += Mathf.Max(0f, shared.m_food - food.m_health); break;
                    case Stat.Stamina: total += Mathf.Max(0f, shared.m_foodStamina - food.m_stamina); break;
                    case Stat.Eitr: total += Mathf.Max(0f, shared.m_foodEitr - food.m_eitr); break;
                }
            }
            return total;
        }

        /// <summary>
        /// Stamina and eitr have no root field, so the slow bar's parent stands in. A null slow
        /// bar, or a parent that is not a RectTransform, gives null, and Update then returns
        /// without drawing.
        /// </summary>
        private static RectTransform BarRoot(Component slowBar)
        {
            return slowBar != null ? slowBar.transform.parent as RectTransform : null;
        }

        /// <summary>
        /// One instance per bar, kept for the session so each holds its GameObject and failure
        /// latch across frames.
        /// </summary>
        private static readonly Segment HealthSegment = new("CyroTec_FoodHealthGhost");
        private static readonly Segment StaminaSegment = new("CyroTec_FoodStaminaGhost");
        private static readonly Segment EitrSegment = new("CyroTec_FoodEitrGhost");

        // Our sibling of the bar, parented to the bar's own root, so it shares the bar's scale
        // and placement and hides whenever the root does. raycastTarget is off, so it never
        // catches clicks.
        private class Segment
        {
            private readonly string _objectName;
            private RectTransform _rect;
            private Image _image;
            private readonly HudKit.FailFlag _failed = new();

            public Segment(string objectName) { _objectName = objectName; }

            public void Update(RectTransform root, Player player, Stat stat,
                ConfigEntry<bool> on, ConfigEntry<Color> color)
            {
                // FailFlag is built with its defaults here, so a single failure latches for the
                // rest of the current Hud instance.
                if (_failed.IsSet || root == null || player == null) return;
                try
                {
                    // Zero when the master switch or this bar's switch is off or the HUD is
                    // hidden, which hides the segment below.
                    float points = Enabled.Value && on.Value && HudKit.Allowed ? Missing(player, stat) : 0f;
                    // The preview stands in only when real decay is under one point, so real decay
                    // of a point or more is still shown at its true size.
                    if (SettingsWindow.IsOpen && SettingsWindow.Previewing
                        && Enabled.Value && on.Value && points < 1f)
                    {
                        // Colour preview only - never used as a size anywhere else.
                        points = PreviewPoints;
                    }
                    // Example: 20 points give 25.6, rounded to 26 pixels; 0.3 points give 0.384,
                    // rounded to 0, which hides the segment.
                    float pixels = Mathf.Round(points * PixelsPerPoint);

                    // The object is only built once there is something to draw, so a bar that
                    // never needs a segment never gets one.
                    if (_rect == null)
                    {
                        if (pixels < 1f) return;
                        Create(root, color.Value);
                    }
                    bool show = pixels >= 1f;
                    // SetActive is called only on a change, not every frame.
                    if (_rect.gameObject.activeSelf != show) _rect.gameObject.SetActive(show);
                    if (!show) return;

                    // The anchors share x, so x is the width in pixels; they span the root's full
                    // height, so a y of 0 makes the segment as tall as the bar.
                    _rect.sizeDelta = new Vector2(pixels, 0f);
                    // Read every frame, so a colour change in the config shows at once.
                    if (_image.color != color.Value) _image.color = color.Value;
                }
                catch (System.Exception ex)
                {
                    // Latches first, so later frames return at the top of Update before reaching
                    // this code again.
                    _failed.Set();
                    Plugin.Log.LogError($"Food decay {stat} segment disabled for this session after an error: {ex}");
                    if (_rect != null) Object.Destroy(_rect.gameObject);
                }
            }

            private void Create(RectTransform root, Color color)
            {
                var go = new GameObject(_objectName, typeof(RectTransform), typeof(Image));
                go.transform.SetParent(root, false);
                // First child, so it draws behind the bar's own graphics.
                go.transform.SetAsFirstSibling();
                _rect = (RectTransform)go.transform;
                // Anchored to the root's right edge with a left-centre pivot, so the segment
                // starts where the bar ends and grows rightward.
                _rect.anchorMin = new Vector2(1f, 0f);
                _rect.anchorMax = new Vector2(1f, 1f);
                _rect.pivot = new Vector2(0f, 0.5f);
                _rect.anchoredPosition = Vector2.zero;
                _image = go.GetComponent<Image>();
                _image.raycastTarget = false;
                _image.color = color;

                var outline = go.AddComponent<Outline>();
                outline.effectColor = new Color(0f, 0f, 0f, 0.5f);
                // The shadow-like edge sits one pixel right and one down, at half-opacity black.
                outline.effectDistance = new Vector2(1f, -1f);
            }
        }

        /// <summary>
        /// Health has its own root field on Hud, so it skips BarRoot.
        /// </summary>
        [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateHealth))]
        private static class AfterHealth { private static void Postfix(Hud __instance, Player player) => HealthSegment.Update(__instance.m_healthBarRoot, player, Stat.Health, Health, HealthColor); }

        [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateStamina))]
        private static class AfterStamina { private static void Postfix(Hud __instance, Player player) => StaminaSegment.Update(BarRoot(__instance.m_staminaBar2Slow), player, Stat.Stamina, Stamina, StaminaColor); }

        [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateEitr))]
        private static class AfterEitr { private static void Postfix(Hud __instance, Player player) => EitrSegment.Update(BarRoot(__instance.m_eitrBarSlow), player, Stat.Eitr, Eitr, EitrColor); }
    }
}
