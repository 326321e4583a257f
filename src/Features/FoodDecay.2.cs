using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features
{
    // Faint segments on the three bars showing how much of the foods' bonus
    // has worn off:
    //
    //     <-------------full------------>|<--ghost-->
    //
    // Each segment sits at the right edge of its bar's root and is as wide as
    // the lost maximum, so it shows what eating fresh food would give back.
    internal static class FoodDecay
    {
        private const string Section = "Food Decay";
        private enum Stat { Health, Stamina, Eitr }
        /// <summary>
        /// Fixed scale from stat points to bar pixels: 20 points lost gives Round(25.6) = 26 px.
        /// </summary>
        private const float PixelsPerPoint = 1.28f;
        // The settings window's samples: while it is open and previewing, a
        // bar with nothing lost shows a segment of this many points so the
        // colour can be judged.
        private const float PreviewPoints = 20f;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> Health;
        internal static ConfigEntry<Color> HealthColor;
        internal static ConfigEntry<bool> Stamina;
        internal static ConfigEntry<Color> StaminaColor;
        internal static ConfigEntry<bool> Eitr;
        internal static ConfigEntry<Color> EitrColor;

        private static readonly Segment HealthSegment = new Segment("CyroTec_FoodHealthGhost");
        private static readonly Segment StaminaSegment = new Segment("CyroTec_FoodStaminaGhost");
        private static readonly Segment EitrSegment = new Segment("CyroTec_FoodEitrGhost");

        internal static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind(Section, "Enabled", true,
                "Extend the health, stamina and eitr bars with faint segments showing the max your " +
                "foods have lost as they wear off: what eating fresh food would give back.");
            Health = config.Bind(Section, "Health", true, "Segment on the health bar.");
            HealthColor = config.Bind(Section, "HealthColor", new Color(0.75f, 0.18f, 0.14f, 0.45f),
                "Color of the lost-health segment. Lower the last two digits to make it fainter.");
            Stamina = config.Bind(Section, "Stamina", true,
                "Segment on the stamina bar. Like the bar itself, it shows only while your stamina is not full.");
            StaminaColor = config.Bind(Section, "StaminaColor", new Color(0.92f, 0.72f, 0.2f, 0.45f),
                "Color of the lost-stamina segment.");
            Eitr = config.Bind(Section, "Eitr", true,
                "Segment on the eitr bar (eitr foods only). Shows only while your eitr is not full.");
            EitrColor = config.Bind(Section, "EitrColor", new Color(0.6f, 0.38f, 0.9f, 0.45f),
                "Color of the lost-eitr segment.");
        }

        // Total max lost across ALL foods on the character, NOT one entry per
        // food, and whatever order GetFoods() holds them in.
        private static float Missing(Player player, Stat stat)
        {
            float missing = 0f;
            foreach (Player.Food food in player.GetFoods())
            {
                ItemDrop.ItemData.SharedData shared = food?.m_item?.m_shared;
                if (shared == null)
                {
                    continue;
                }
                switch (stat)
                {
                    case Stat.Health:
                        // Each food adds how far its current value is below its full value, never
                        // less than zero. Two foods down 10 and 5 health give 15.
                        missing += Mathf.Max(0f, shared.m_food - food.m_health);
                        break;
                    case Stat.Stamina:
                        missing += Mathf.Max(0f, shared.m_foodStamina - food.m_stamina);
                        break;
                    case Stat.Eitr:
                        missing += Mathf.Max(0f, shared.m_foodEitr - food.m_eitr);
                        break;
                }
            }
            return missing;
        }

        // The slow bar's parent is the bar's root.
        private static RectTransform BarRoot(Component slowBar)
        {
            // The health bar's root comes straight from the Hud; stamina and eitr reach theirs
            // through the slow bar's parent.
            return slowBar != null ? slowBar.transform.parent as RectTransform : null;
        }

        [HarmonyPatch(typeof(Hud), "UpdateHealth")]
        private static class AfterHealth
        {
            /// <summary>
            /// A postfix, so the segment is sized after the vanilla code has updated the bar each
            /// frame.
            /// </summary>
            private static void Postfix(Hud __instance, Player player)
            {
                HealthSegment.Update(__instance.m_healthBarRoot, player, Stat.Health,
                    FoodDecay.Health, FoodDecay.HealthColor);
            }
        }
        [HarmonyPatch(typeof(Hud), "UpdateStamina")]
        private static class AfterStamina
        {
            private static void Postfix(Hud __instance, Player player)
            {
                StaminaSegment.Update(BarRoot(__instance.m_staminaBar2Slow), player, Stat.Stamina,
                    FoodDecay.Stamina, FoodDecay.StaminaColor);
            }
        }
        [HarmonyPatch(typeof(Hud), "UpdateEitr")]
        private static class AfterEitr
        {
            private static void Postfix(Hud __instance, Player player)
            {
                EitrSegment.Update(BarRoot(__instance.m_eitrBarSlow), player, Stat.Eitr,
                    FoodDecay.Eitr, FoodDecay.EitrColor);
            }
        }

        private class Segment
        {
            private readonly string _objectName;
            private RectTransform _rect;
            private Image _image;
            private bool _failed;

            public Segment(string objectName)
            {
                _objectName = objectName;
            }

            public void Update(RectTransform root, Player player, Stat stat, ConfigEntry<bool> on, ConfigEntry<Color> color)
            {
                if (_failed || root == null || player == null)
                {
                    return;
                }
                try
                {
                    float missing = Enabled.Value && on.Value ? FoodDecay.Missing(player, stat) : 0f;
                    // In preview, a bar with less than one point lost shows 20 points (26 px) so
                    // the colour can be judged. Real losses are shown as they are.
                    if (SettingsWindow.IsOpen && SettingsWindow.Previewing && Enabled.Value && on.Value && missing < 1f)
                    {
                        missing = PreviewPoints;
                    }

                    // Rounded to a pixel so the edge does not shimmer as the
                    // value ticks down between whole points.
                    float px = Mathf.Round(missing * PixelsPerPoint);

                    if (_rect == null)
                    {
                        // Below one pixel before the object exists, nothing is built, so a
                        // character with fresh food adds no objects.
                        if (px < 1f)
                        {
                            return; // nothing lost, so nothing to draw - and no wasted build
                        }
                        Create(root, color.Value);
                    }

                    // Hidden rather than destroyed when the loss falls under a pixel, so it can
                    // come back without being rebuilt.
                    bool show = px >= 1f;
                    if (_rect.gameObject.activeSelf != show)
                    {
                        _rect.gameObject.SetActive(show);
                    }
                    if (!show)
                    {
                        return;
                    }
                    // The height delta is 0 because the anchors span the full height of the root.
                    _rect.sizeDelta = new Vector2(px, 0f);
                    if (_image.color != color.Value)
                    {
                        _image.color = color.Value;
                    }
                }
                catch (System.Exception e)
                {
                    _failed = true;
                    Plugin.Log.LogError($"Food decay {stat} segment disabled for this session after an error: {e}");
                    if (_rect != null)
                    {
                        Object.Destroy(_rect.gameObject); // leaves the vanilla bar whole
                    }
                }
            }

            private void Create(RectTransform root, Color color)
            {
                GameObject go = new GameObject(_objectName, typeof(RectTransform), typeof(Image));
                go.transform.SetParent(root, false);
                // First sibling puts it behind the bar's other children while
                // staying on the bar's own ruler.
                go.transform.SetAsFirstSibling();

                _rect = (RectTransform)go.transform;
                // Left edge on the full bar's right edge, width is the loss.
                _rect.anchorMin = new Vector2(1f, 0f);
                _rect.anchorMax = new Vector2(1f, 1f);
                // A pivot at x 0 on an anchor at x 1 puts the left edge on the root's right edge,
                // so the width grows outward.
                _rect.pivot = new Vector2(0f, 0.5f);
                _rect.anchoredPosition = Vector2.zero;

                _image = go.GetComponent<Image>();
                _image.raycastTarget = false;
                _image.color = color;

                // A thin dark outline keeps the faint segment visible against
                // the background.
                Outline outline = go.AddComponent<Outline>();
                outline.effectColor = new Color(0f, 0f, 0f, 0.5f);
                // An offset of (1, -1) draws the outline down and to the right, one pixel each
                // way.
                outline.effectDistance = new Vector2(1f, -1f);
            }
        }
    }
}
