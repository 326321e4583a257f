using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features
{
    // Each skill that gains experience gets its own small XP bar in a stack on
    // the HUD. Several skills may show at once. A bar shows the fill from the
    // start of the session with the gain layered on top, plus the icon, the name
    // and the level. Bars are drawn as rows or as square tiles, sized and
    // coloured from the settings, and fade out after a while without gains.
    internal class SkillXpBarStack : MonoBehaviour
    {
        /// <summary>
        /// Name of the root object that holds every bar; it is created once under the HUD root.
        /// </summary>
        private const string ObjectName = "CyroTec_SkillXpBars";
        // Distance between neighbouring bars.
        private const float RowGap = 3f;
        private const float TileGap = 6f;
        // Keep-out around anything sharing the bar's corner.
        private const float BlockerMargin = 12f;
        // When anchored with "Below stamina", gap between the stamina bar row and
        // the first row of XP bars.
        private const float StaminaMargin = 6f;
        private const float MaxBelowStamina = 40f;
        private const float EdgeMargin = 20f;
        // Gap between the key-hints block and the bars.
        private const float HintsMargin = 10f;
        // Starting value for the measured key-hints top edge.
        private const float MinHintsTop = 80f;
        private static SkillXpBarStack _instance;
        /// <summary>
        /// Static, so it outlives the stack object: once set, every stack created later also stays
        /// idle.
        /// </summary>
        private static bool _updateFailed;
        private readonly List<Bar> _bars = new List<Bar>();
        internal static bool Failed => _updateFailed;
        private UnityEngine.RectTransform _rect;
        private UnityEngine.CanvasGroup _group;
        private TMP_Text _textTemplate;
        private static readonly Color Parchment = new Color(0.92f, 0.87f, 0.78f, 1f);
        // How many bars actually fit between corner and edge; never more than the
        // configured cap. Recomputed each frame.
        private int _fitBars = int.MaxValue;
        // Top edge of the key-hints block, measured rather than hardcoded, and
        // cached. Only ever ratchets up.
        private float _hintsTop = MinHintsTop;
        /// <summary>
        /// Shared scratch buffer for GetWorldCorners, so no array is allocated per frame. Each
        /// caller reads it right after filling it.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];
        private float _nextHintsScan;
        private class Bar
        {
            public UnityEngine.GameObject Root;
            public UnityEngine.RectTransform Rect;
            public UnityEngine.CanvasGroup Group;
            public UnityEngine.UI.Image Icon;
            public UnityEngine.RectTransform Track;
            public UnityEngine.RectTransform Base;
            public UnityEngine.RectTransform Gain;
            public UnityEngine.UI.Image BaseImage;
            public UnityEngine.UI.Image GainImage;
            public TMPro.TMP_Text Name;
            public TMPro.TMP_Text Level;
            public Skills.SkillType Type;
            public float LastGain;
            public Skills Skills;
            public Skills.Skill Skill;
            public float StartLevel;
            public float StartPercent;
            public bool SessionStarted;
            public float ShownLevel;
            public float TargetBase;
            public float TargetGain;
            public float ShownBase;
            public float ShownGain;
            public float Width;
            public float Height;
            public SkillXpBars.BarStyle Style;
            public SkillXpBars.LabelStyle Labels;
            public bool TileLevel;
        }
        private static bool Tiles => SkillXpBars.Style.Value == SkillXpBars.BarStyle.Tiles;
        /// <summary>
        /// Tiles are three wide by four tall. For example, a tile size of 48 gives 48 by
        /// Mathf.Round(64) = 64.
        /// </summary>
        private static Vector2 ItemSize =>
            Tiles
                ? new Vector2(SkillXpBars.TileSize.Value, Mathf.Round(SkillXpBars.TileSize.Value * 4f / 3f))
                : new Vector2(SkillXpBars.BarWidth.Value, SkillXpBars.BarHeight.Value);
        /// <summary>
        /// Distance from one slot to the next along the stack. For example, a row 20 high with the
        /// 3 gap gives 23, and a 48 tile with the 6 gap gives 54.
        /// </summary>
        private static float Pitch => Tiles ? ItemSize.x + TileGap : ItemSize.y + RowGap;
        /// <summary>
        /// At least one bar always fits, even if MaxBars is 0 or nothing fits on screen.
        /// </summary>
        private int Capacity => Mathf.Max(1, Mathf.Min(SkillXpBars.MaxBars.Value, _fitBars));

        internal static SkillXpBarStack GetOrCreate()
        {
            if (_instance != null)
            {
                return _instance;
            }

            var hud = Hud.instance;
            // Returns null until the HUD and its health text exist, so the caller has to try again
            // later. The health text is the source for every label's font.
            if (hud == null || hud.m_rootObject == null || hud.m_healthText == null)
            {
                return null;
            }

            // A zero size and no raycasts mean the stack never catches clicks meant for the HUD.
            // Place sets the real size.
            var go = new UnityEngine.GameObject(ObjectName, typeof(UnityEngine.RectTransform), typeof(UnityEngine.CanvasGroup));
            go.transform.SetParent(hud.m_rootObject.transform, false);
            _instance = go.AddComponent<SkillXpBarStack>();
            _instance._rect = (UnityEngine.RectTransform)go.transform;
            _instance._rect.sizeDelta = Vector2.zero;
            _instance._group = go.GetComponent<UnityEngine.CanvasGroup>();
            _instance._group.blocksRaycasts = false;
            _instance._group.interactable = false;
            _instance._textTemplate = hud.m_healthText;
            return _instance;
        }

        private void OnDestroy()
        {
            // Clears the static only if it points here, so a newer instance is not dropped.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        // Offset of a bar from the stack's pivot: tiles run along x, rows along y,
        // centred when the pivot is in the middle.
        private Vector2 TargetPos(int index, int count)
        {
            var pivot = _rect.pivot;
            var step = Pitch;
            if (Tiles)
            {
                // A right pivot grows tiles leftwards and a left pivot grows them rightwards. A
                // centred pivot spreads them evenly: with 3 tiles, index 0 sits at -1 step, index
                // 1 at 0 and index 2 at +1.
                var x =
                    pivot.x >= 0.99f ? -index * step :
                    pivot.x <= 0.01f ? index * step :
                    (index - (count - 1) * 0.5f) * step;
                return new Vector2(x, 0f);
            }
            // A bottom pivot stacks rows upwards. Any other pivot hangs them downwards.
            var y = pivot.y <= 0.01f ? index * step : -index * step;
            return new Vector2(0f, y);
        }

        internal void OnXpGained(Skills skills, Skills.Skill skill, SkillXpBars.Snapshot before)
        {
            var bar = GetOrAddBar(skill.m_info.m_skill);
            if (bar == null)
            {
                return;
            }
            if (!bar.SessionStarted)
            {
                if (before.Exists)
                {
                    // The session starts from the snapshot taken before this gain, so the first
                    // gain already shows as gain rather than as base fill.
                    StartSession(bar, before.Level, SkillXpBars.Percent(before.Level, before.Accumulator));
                }
                else
                {
                    // Unseen before this session, so there is no "before" image.
                    StartSession(bar, skill.m_level, 0f);
                }
            }
            Touch(bar, skills, skill);
        }

        // Shows a few real skills, each as if it had just gained 20%.
        internal void Preview(Skills skills)
        {
            var list = new List<Skills.Skill>(skills.GetSkillList());
            // Skills with no info have no type or icon to show, so they are left out.
            list.RemoveAll(s => s?.m_info == null);
            // Highest level first, so the preview shows the ones worth watching
            // rather than whichever happen to be at the top of the skill page.
            list.Sort((a, b) => b.m_level.CompareTo(a.m_level));
            var count = Mathf.Min(Capacity, list.Count);
            for (var i = 0; i < count; i++)
            {
                var skill = list[i];
                var bar = GetOrAddBar(skill.m_info.m_skill);
                if (bar == null)
                {
                    return;
                }
                if (!bar.SessionStarted)
                {
                    // Moves the start back by 20% so a gain is visible. It is clamped at 0, so a
                    // skill at 15% shows all 15% as gain.
                    StartSession(bar, skill.m_level, Mathf.Max(0f, skill.GetLevelPercentage() - 0.2f));
                }
                Touch(bar, skills, skill);
            }
        }

        private Bar GetOrAddBar(Skills.SkillType type)
        {
            var existing = _bars.Find(b => b.Type == type);
            if (existing != null)
            {
                return existing;
            }

            // Place runs first so the capacity check below uses the current _fitBars.
            Place();
            if (_bars.Count >= Capacity)
            {
                // Out of room — reuse the one that has been quiet longest.
                var quiet = _bars[0];
                foreach (var candidate in _bars)
                {
                    if (candidate.LastGain < quiet.LastGain)
                    {
                        quiet = candidate;
                    }
                }
                // The reused bar keeps its place. Clearing SessionStarted makes the new skill take
                // its own starting point.
                quiet.Type = type;
                quiet.SessionStarted = false;
                return quiet;
            }

            var bar = CreateBar(type);
            _bars.Add(bar);
            // Layout comes before Place so the new bar already has its size and pivot when it gets
            // its slot.
            LayoutBar(bar);
            Place();
            // New bars start at their slot rather than sliding in from nowhere.
            bar.Rect.anchoredPosition = TargetPos(_bars.Count - 1, _bars.Count);
            return bar;
        }

        private static void StartSession(Bar bar, float level, float percent)
        {
            bar.SessionStarted = true;
            bar.StartLevel = level;
            bar.ShownLevel = level;
            bar.StartPercent = percent;
            bar.ShownBase = percent;
            bar.ShownGain = 0f;
        }

        private void Touch(Bar bar, Skills skills, Skills.Skill skill)
        {
            bar.Skills = skills;
            bar.Skill = skill;
            UpdateContents(bar, skills, skill);
            // The timestamp and full alpha restart the hold period on every gain.
            bar.LastGain = Time.time;
            bar.Group.alpha = 1f;
        }

        private void Update()
        {
            if (_bars.Count == 0 || _updateFailed)
            {
                return;
            }
            // One failure turns the bars off for the session instead of throwing
            // every frame.
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                // The flag is static, so a new stack made later in the session also stays off.
                _updateFailed = true;
                Plugin.Log.LogError($"Skill XP bars disabled for this session after an error: {e}");
                foreach (var bar in _bars)
                {
                    if (bar.Root != null)
                    {
                        Destroy(bar.Root);
                    }
                }
                _bars.Clear();
            }
        }

        private void Tick()
        {
            // The map, inventory and menu cover the bars.
            var coveredUp = InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible();
            // Hides the whole stack in one step. Each bar's own fade keeps running underneath.
            _group.alpha = coveredUp ? 0f : 1f;
            var hold = SkillXpBars.HoldSeconds.Value;
            var fade = SkillXpBars.FadeSeconds.Value;
            var now = Time.time;
            // Runs backwards so RemoveAt does not shift bars that have not been visited yet.
            for (var i = _bars.Count - 1; i >= 0; i--)
            {
                var bar = _bars[i];
                var age = now - bar.LastGain;
                // Full alpha during the hold, then a linear fade. For example, with hold 3 and
                // fade 2, an age of 4 gives 0.5. A fade of 0 or less removes the bar as soon as
                // the hold ends.
                var alpha = age <= hold ? 1f : fade <= 0f ? 0f : 1f - (age - hold) / fade;
                // Bars at index Capacity or higher are dropped at once when the capacity shrinks,
                // for example after a settings change or when less screen room is left.
                if (alpha <= 0f || bar.Root == null || i >= Capacity)
                {
                    if (bar.Root != null)
                    {
                        Destroy(bar.Root);
                    }
                    _bars.RemoveAt(i);
                    continue;
                }
                bar.Group.alpha = alpha;
            }
            // Surviving bars glide into their rows as neighbours come and go.
            Place();
            // The easing does not depend on frame rate. At 60 fps, 1 - e^(-0.2) is about 0.18 of
            // the remaining distance per frame.
            var lerp = 1f - Mathf.Exp(-12f * Time.deltaTime);
            for (var i = 0; i < _bars.Count; i++)
            {
                var bar = _bars[i];
                // Sizes are live settings; reflow rather than waiting for the next event.
                LayoutBar(bar);
                bar.Rect.anchoredPosition = Vector2.Lerp(bar.Rect.anchoredPosition, TargetPos(i, _bars.Count), lerp);
                // The fill eases towards its target as well.
                bar.ShownBase = Mathf.Lerp(bar.ShownBase, bar.TargetBase, lerp);
                bar.ShownGain = Mathf.Lerp(bar.ShownGain, bar.TargetGain, lerp);
                ApplyFill(bar);
            }
        }

        private void Place()
        {
            var hud = Hud.instance;
            var root = (UnityEngine.RectTransform)_rect.parent;
            // Converts HUD units to world units. The floor keeps the divisions below from dividing
            // by zero when the scale is 0.
            var unit = Mathf.Max(0.0001f, root.lossyScale.y);
            var item = ItemSize;
            var pitch = Pitch;
            var max = SkillXpBars.MaxBars.Value;
            // Bounds of a full stack, used for measuring against blockers.
            var cap = Tiles
                ? new Vector2(pitch * max - TileGap, item.y)
                : new Vector2(item.x, pitch * max - RowGap);
            _rect.sizeDelta = cap;
            var offset = new Vector2(SkillXpBars.OffsetX.Value, SkillXpBars.OffsetY.Value);
            var pos = SkillXpBars.Position.Value;
            // The below-stamina anchor needs the stamina bar; fall back to the
            // corner while it is missing.
            if (pos == SkillXpBars.Placement.BelowStamina && (hud == null || hud.m_staminaBar2Root == null))
            {
                pos = SkillXpBars.Placement.BottomRight;
            }
            switch (pos)
            {
                case SkillXpBars.Placement.BelowStamina:
                    // Centred under the stamina panel, hanging down from its top edge.
                    _rect.anchorMin = _rect.anchorMax = new Vector2(0.5f, 0.5f);
                    _rect.pivot = new Vector2(0.5f, 1f);
                    var panel = hud.m_staminaBar2Root;
                    var bottom = LowestBottom(panel);
                    // The adrenaline bar sits in its own root below stamina, so
                    // it is measured as well.
                    if (hud.m_adrenalineBarRoot != null)
                    {
                        bottom = Mathf.Min(bottom, LowestBottom(hud.m_adrenalineBarRoot));
                    }
                    var y = bottom - StaminaMargin;
                    // Offsets and the measured bottom are in HUD units, so they are scaled by unit
                    // before being added to world positions.
                    _rect.position =
                        new Vector3(
                            panel.position.x + offset.x * unit,
                            panel.position.y + (y + offset.y) * unit,
                            _rect.position.z);
                    break;
                case SkillXpBars.Placement.Custom:
                    _rect.anchorMin = _rect.anchorMax = new Vector2(SkillXpBars.AnchorX.Value, SkillXpBars.AnchorY.Value);
                    _rect.pivot = new Vector2(0.5f, 1f);
                    _rect.anchoredPosition = offset;
                    break;
                case SkillXpBars.Placement.RightSide:
                    _rect.anchorMin = _rect.anchorMax = new Vector2(0.985f, 0.6f);
                    _rect.pivot = new Vector2(1f, 1f);
                    _rect.anchoredPosition = offset;
                    AvoidBlockers(cap.x * unit, cap.y * unit, unit);
                    break;
                default:
                    _rect.anchorMin = _rect.anchorMax = new Vector2(1f, 0f);
                    _rect.pivot = new Vector2(1f, 0f);
                    // Places the stack just above the measured key hints, 20 units in from the
                    // right edge.
                    _rect.anchoredPosition = new Vector2(-EdgeMargin, HintsTop(root, unit) + HintsMargin) + offset;
                    break;
            }
            // Each bar's own rect has to share the root's anchor and pivot, or the
            // root's anchored position stops meaning the bars' bottom corner.
            foreach (var bar in _bars)
            {
                // The bars share the root's pivot, so TargetPos offsets count from the same corner
                // or centre.
                bar.Rect.anchorMin = bar.Rect.anchorMax = _rect.pivot;
                bar.Rect.pivot = _rect.pivot;
            }
            // How many fit between the anchor and the near screen edge.
            root.GetWorldCorners(_corners);
            // Keeps a 4-unit margin inside the screen edges.
            var left = _corners[0].x + 4f * unit;
            var bottomEdge = _corners[0].y + 4f * unit;
            var topEdge = _corners[1].y - 4f * unit;
            var pos2 = _rect.position;
            float reach;
            if (Tiles)
            {
                // With a right pivot, tiles use the full distance to the left edge. Centred tiles
                // spread both ways, so twice that distance is allowed.
                reach = _rect.pivot.x >= 0.99f ? (pos2.x - left) / unit : (pos2.x - left) * 2f / unit;
            }
            else
            {
                reach = _rect.pivot.y <= 0.01f ? (topEdge - pos2.y) / unit : (pos2.y - bottomEdge) / unit;
            }
            var along = Tiles ? TileGap : RowGap;
            // n bars need n*pitch - gap, so the gap is added back before dividing. For example, a
            // reach of 100 with pitch 23 and gap 3 gives floor(103/23) = 4.
            _fitBars = Mathf.Max(1, Mathf.FloorToInt((reach + along) / pitch));
        }

        // Top edge of the visible key hints on the right half of the HUD, above
        // the root's bottom. Re-measured four times a second; only ever grows.
        private float HintsTop(UnityEngine.RectTransform root, float unit)
        {
            // Uses unscaled time, so the 0.25 s scan keeps running while the game is paused.
            if (Time.unscaledTime < _nextHintsScan)
            {
                return _hintsTop;
            }
            _nextHintsScan = Time.unscaledTime + 0.25f;
            var hints = KeyHints.instance;
            if (hints == null)
            {
                // If there are no hints yet, the previous or starting value is kept.
                return _hintsTop; // keep last known-good value
            }
            root.GetWorldCorners(_corners);
            var bottom = _corners[0].y;
            var rootRight = _corners[2].x;
            var blockWidth = (_corners[2].x - _corners[0].x) / unit;
            foreach (var graphic in hints.GetComponentsInChildren<UnityEngine.UI.Graphic>(false))
            {
                if (!graphic.enabled || graphic.canvasRenderer.GetAlpha() <= 0.01f)
                {
                    continue;
                }
                graphic.rectTransform.GetWorldCorners(_corners);
                var rightGap = (rootRight - _corners[2].x) / unit;
                // Skips graphics whose right edge lies more than half the root's width from its
                // right edge, meaning hints on the left half.
                if (rightGap > blockWidth * 0.5f)
                {
                    continue;
                }
                var top = (_corners[1].y - bottom) / unit;
                // Heights of 400 or more are ignored, so one tall or stray graphic cannot push the
                // bars up the screen.
                if (top > _hintsTop && top < 400f)
                {
                    _hintsTop = top;
                }
            }
            return _hintsTop;
        }

        // Lowest extent below the panel's pivot, in the panel's own space,
        // measured off its active children and capped at MaxBelowStamina.
        private static float LowestBottom(UnityEngine.RectTransform panel)
        {
            var bottom = panel.rect.yMin;
            foreach (Transform child in panel)
            {
                if (child is UnityEngine.RectTransform rt && rt.gameObject.activeSelf)
                {
                    bottom = Mathf.Min(
                        bottom,
                        rt.localPosition.y +
                        rt.rect.yMin);
                }
            }
            // Children more than 40 units below the pivot are ignored, so the bars hang at most
            // that far below it.
            return Mathf.Max(bottom, -MaxBelowStamina);
        }

        // Moves the stack down until it clears the minimap and the status-effect
        // icons it overlaps.
        private void AvoidBlockers(float width, float height, float unit)
        {
            var pos = _rect.position;
            var margin = BlockerMargin * unit;
            var left = pos.x - width;
            var right = pos.x;
            var bottom = pos.y;
            // Moving below one blocker can create an overlap with another, so the check runs up to
            // three times and stops early when nothing moved.
            for (var pass = 0; pass < 3; pass++)
            {
                var moved = false;
                foreach (var blocker in Blockers())
                {
                    blocker.GetWorldCorners(_corners);
                    var bl = _corners[0].x;
                    var br = _corners[2].x;
                    var bbottom = _corners[0].y;
                    var btop = _corners[2].y;
                    var overX = bl < right && br > left;
                    var overY = bbottom < bottom && btop > bottom - height;
                    // A blocker is skipped unless it overlaps on both axes, or if the stack
                    // already sits at least the margin below it.
                    if (!overX || !overY || bbottom - margin >= bottom)
                    {
                        continue;
                    }
                    bottom = bbottom - margin;
                    moved = true;
                }
                if (!moved)
                {
                    break;
                }
            }
            // The position is written only if the stack was moved.
            if (bottom != pos.y)
            {
                _rect.position =
                    new Vector3(pos.x, bottom, pos.z);
            }
        }

        private IEnumerable<UnityEngine.RectTransform> Blockers()
        {
            // The small minimap and the status-effect icons.
            var minimap = Minimap.instance;
            if (minimap != null && minimap.m_smallRoot != null && minimap.m_smallRoot.activeInHierarchy)
            {
                yield return (UnityEngine.RectTransform)minimap.m_smallRoot.transform;
            }
            var hud = Hud.instance;
            if (hud != null && hud.m_statusEffectListRoot != null)
            {
                foreach (Transform child in hud.m_statusEffectListRoot)
                {
                    if (child.gameObject.activeInHierarchy &&
                        child is UnityEngine.RectTransform rt)
                    {
                        yield return rt;
                    }
                }
            }
        }

        // ---- construction ----------------------------------------------------

        private Bar CreateBar(Skills.SkillType type)
        {
            var go = new UnityEngine.GameObject("SkillXpBar", typeof(UnityEngine.RectTransform), typeof(UnityEngine.CanvasGroup));
            go.transform.SetParent(transform, false);

            var group = go.GetComponent<UnityEngine.CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;

            var bg = NewImage("bg", go.transform, new Color(0.05f, 0.035f, 0.025f, 0.78f));
            // The background fills the whole bar, so it is drawn first and the other parts sit on
            // top.
            Stretch(bg.rectTransform, 0f);
            var border = bg.gameObject.AddComponent<UnityEngine.UI.Outline>();
            border.effectColor = new Color(0.87f, 0.7f, 0.36f, 0.35f);
            border.effectDistance = new Vector2(1.0f, -1.0f);

            var icon = NewImage("icon", go.transform, Color.white);
            icon.preserveAspect = true;

            var track = NewImage("track", go.transform, new Color(0f, 0f, 0f, 0.55f));
            // The gain fill is drawn over the base fill.
            var baseFill = NewImage("base", track.transform, Color.white);
            var gainFill = NewImage("gain", track.transform, Color.white);

            var name = NewText(go.transform, "name", TextAlignmentOptions.MidlineLeft);
            name.overflowMode = TextOverflowModes.Ellipsis;
            var level = NewText(go.transform, "level", TextAlignmentOptions.MidlineRight);

            return new Bar
            {
                Type = type,
                Root = go,
                Rect = (UnityEngine.RectTransform)go.transform,
                Group = group,
                Icon = icon,
                Track = track.rectTransform,
                Base = baseFill.rectTransform,
                Gain = gainFill.rectTransform,
                BaseImage = baseFill,
                GainImage = gainFill,
                Name = name,
                Level = level,
                Width = -1,
            };
        }

        // Colours the fills and, when the size or style settings changed, sizes
        // the bar's children again.
        private void LayoutBar(Bar bar)
        {
            var item = ItemSize;
            var style = SkillXpBars.Style.Value;
            var labels = SkillXpBars.Labels.Value;
            var tileLevel = SkillXpBars.TileLevel.Value;
            var color = SkillXpBars.BarColor.Value;
            // A darker shade for the fill from before this session, a paler one
            // for the gain.
            Color.RGBToHSV(color, out var hue, out var sat, out var val);
            // For example, a value of 0.8 gives 0.44 for the base fill and min(1, 1.1) = 1 for the
            // gain. Both keep the setting's alpha.
            var baseColor = Color.HSVToRGB(hue, sat, val * 0.55f);
            var gainColor = Color.HSVToRGB(hue, sat * 0.7f, Mathf.Min(1f, val * 1.25f + 0.1f));
            baseColor.a = gainColor.a = color.a;
            if (bar.BaseImage.color != baseColor)
            {
                bar.BaseImage.color = baseColor;
            }
            if (bar.GainImage.color != gainColor)
            {
                bar.GainImage.color = gainColor;
            }
            // When size, style and labels are unchanged, only the colours above are applied.
            if (bar.Width == item.x && bar.Height == item.y && bar.Style == style &&
                bar.Labels == labels && bar.TileLevel == tileLevel)
            {
                return;
            }
            bar.Width = item.x;
            bar.Height = item.y;
            bar.Style = style;
            bar.Labels = labels;
            bar.TileLevel = tileLevel;
            bar.Rect.sizeDelta = item;
            // The fills are sized by anchor fractions of the track alone.
            foreach (var fill in new[] { bar.Base, bar.Gain })
            {
                fill.pivot = new Vector2(0f, 0.5f);
                fill.offsetMin = Vector2.zero;
                fill.offsetMax = Vector2.zero;
            }
            if (style == SkillXpBars.BarStyle.Tiles)
            {
                LayoutTile(bar, item.x, item.y, tileLevel);
            }
            else
            {
                LayoutRow(bar, item.x, item.y, labels);
            }
            // A skill reusing a settled bar left the old skill's labels in place
            // until its next gain; fill them in now that the layout has room.
            if (bar.Skill != null && bar.Skills != null)
            {
                UpdateContents(bar, bar.Skills, bar.Skill);
            }
        }

        // One plaque: icon across the top, bar along the bottom, level over the icon.
        private static void LayoutTile(Bar bar, float w, float h, bool showLevel)
        {
            // For example, a tile 48 wide gets an inset of max(3, round(3.84)) = 4 and a 40 icon.
            // If it is 64 tall, the track is max(4, 64-40-12) = 12.
            var inset = Mathf.Max(3f, Mathf.Round(w * 0.08f));
            var iconSize = w - inset * 2f;

            var iconRt = bar.Icon.rectTransform;
            iconRt.anchorMin = iconRt.anchorMax = new Vector2(0.5f, 1f);
            iconRt.pivot = new Vector2(0.5f, 1f);
            iconRt.sizeDelta = new Vector2(iconSize, iconSize);
            iconRt.anchoredPosition = new Vector2(0f, -inset);

            var trackRt = bar.Track;
            trackRt.anchorMin = new Vector2(0f, 0f);
            trackRt.anchorMax = new Vector2(1f, 0f);
            trackRt.pivot = new Vector2(0.5f, 0f);
            // The track takes the height left under the icon, at least 4 pixels.
            var trackWidth = Mathf.Max(4f, h - iconSize - inset * 3f);
            trackRt.offsetMin = new Vector2(inset, inset);
            trackRt.offsetMax = new Vector2(-inset, inset + trackWidth);

            bar.Name.gameObject.SetActive(false);
            bar.Level.gameObject.SetActive(showLevel);
            bar.Level.alignment = TextAlignmentOptions.TopRight;
            // For example, 48 * 0.24 = 11.52, which rounds to 12. The size stays within 10 to 28.
            bar.Level.fontSize = Mathf.Clamp(Mathf.Round(w * 0.24f), 10f, 28f);
            var levelRt = bar.Level.rectTransform;
            levelRt.anchorMin = new Vector2(0f, 1f);
            levelRt.anchorMax = new Vector2(1f, 1f);
            levelRt.offsetMin = new Vector2(inset, -(inset + iconSize));
            levelRt.offsetMax = new Vector2(-inset - 1f, -inset + 1f);
        }

        // The stock row's shape: icon, bar, then the name and level across it.
        private static void LayoutRow(Bar bar, float w, float h, SkillXpBars.LabelStyle labels)
        {
            // For example, a row 20 high gets an inset of max(2, round(2.4)) = 2, an icon of 18
            // and text of round(12) = 12.
            var inset = Mathf.Max(2f, Mathf.Round(h * 0.12f));
            var iconSize = h - inset * 2f + 2f;

            var iconRt = bar.Icon.rectTransform;
            iconRt.anchorMin = iconRt.anchorMax = new Vector2(0f, 0.5f);
            iconRt.pivot = new Vector2(0f, 0.5f);
            iconRt.sizeDelta = new Vector2(iconSize, iconSize);
            iconRt.anchoredPosition = new Vector2(inset - 1f, 0f);

            var trackRt = bar.Track;
            trackRt.anchorMin = Vector2.zero;
            trackRt.anchorMax = Vector2.one;
            trackRt.pivot = new Vector2(0.5f, 0.5f);
            trackRt.offsetMin = new Vector2(inset + iconSize + inset, inset);
            trackRt.offsetMax = new Vector2(-inset, -inset);

            var namesShown = labels == SkillXpBars.LabelStyle.NameAndLevel;
            bar.Name.gameObject.SetActive(namesShown);
            bar.Level.gameObject.SetActive(namesShown);
            bar.Level.alignment = TextAlignmentOptions.MidlineRight;
            var textSize = Mathf.Clamp(Mathf.Round(h * 0.6f), 9f, 26f);
            foreach (var text in new[] { bar.Name, bar.Level })
            {
                text.fontSize = textSize;
                var textRt = text.rectTransform;
                textRt.anchorMin = Vector2.zero;
                textRt.anchorMax = Vector2.one;
            }
            // The labels start 4px into the track.
            var pad = inset + iconSize + inset + 4f;
            bar.Name.rectTransform.offsetMin = new Vector2(pad, 0f);
            bar.Level.rectTransform.offsetMin = new Vector2(pad, 0f);
            bar.Level.rectTransform.offsetMax = new Vector2(-(inset + 4f), 0f);

            // The name's right edge depends on the level text's width, so it is refitted after the
            // layout.
            FitName(bar);
        }

        private static void ApplyFill(Bar bar)
        {
            // Gain rides on top of the base; a gain running past full stops at the
            // edge instead of pushing the bar off its track.
            var baseFill = Mathf.Clamp01(bar.ShownBase);
            // A negative gain is treated as 0. The top of the gain stops at the full track.
            var gainTop = Mathf.Clamp01(baseFill + Mathf.Max(0f, bar.ShownGain));
            bar.Base.anchorMin = new Vector2(0f, 0f);
            bar.Base.anchorMax = new Vector2(baseFill, 1f);
            bar.Gain.anchorMin = new Vector2(baseFill, 0f);
            bar.Gain.anchorMax = new Vector2(gainTop, 1f);
        }

        private static void UpdateContents(Bar bar, Skills skills, Skills.Skill skill)
        {
            var type = skill.m_info.m_skill;
            var level = skill.m_level;
            var displayLevel = skills.GetSkillLevel(type);
            var percent = skill.GetLevelPercentage();
            // Whole levels gained since the session start. If the level has dropped, this counts
            // as the same level.
            var levels = Mathf.RoundToInt(level - bar.StartLevel);
            if (levels <= 0)
            {
                // Same level: the fill from the session start stays, the gain sits on top.
                bar.TargetBase = bar.StartPercent;
                bar.TargetGain = Mathf.Max(0f, percent - bar.StartPercent);
            }
            else
            {
                // A level-up rolled the bar over: all of the new level's fill is gain.
                bar.TargetBase = 0f;
                bar.TargetGain = percent;
            }
            // Jumps to zero on a level change so the ease starts from an empty bar.
            if (level != bar.ShownLevel)
            {
                // A new level is a new bar — don't tween the old one's fill across it.
                bar.ShownBase = 0f;
                bar.ShownGain = 0f;
            }
            bar.ShownLevel = level;
            bar.Icon.sprite = skill.m_info.m_icon;
            bar.Icon.enabled = bar.Icon.sprite != null;
            bar.Name.text = SkillXpBars.SkillName(type);
            // Any difference between the effective and the base level shows as a bonus.
            var prestige = Mathf.RoundToInt(displayLevel - level);
            var number = ((int)level).ToString();
            if (prestige != 0)
            {
                number += $"<size=80%><color=#9fd27a>{(prestige > 0 ? "+" : "")}{prestige}</color></size>";
            }
            if (SkillXpBars.ShowGainText.Value && bar.Style == SkillXpBars.BarStyle.Rows)
            {
                // For example, starting at 80% and gaining one level to reach 30% gives 1 + 0.3 -
                // 0.8 = 0.5, shown as "+50%". The gain text shows on rows only.
                var gained = levels + percent - bar.StartPercent;
                var hex = ColorUtility.ToHtmlStringRGB(bar.GainImage.color);
                number = $"<size=85%><color=#{hex}>+{gained * 100f:0.#}%</color></size>  {number}";
            }
            // The text is set and the name refitted only when the level string changed, since
            // preferredWidth is costly.
            if (bar.Level.text != number)
            {
                bar.Level.text = number;
                FitName(bar);
            }
        }

        // The name gets whatever the level leaves over, so it can never run under it.
        private static void FitName(Bar bar)
        {
            // Hidden names, as in tiles or level-only rows, need no fitting.
            if (!bar.Name.gameObject.activeSelf)
            {
                return;
            }
            var levelWidth = string.IsNullOrEmpty(bar.Level.text) ? 0f : bar.Level.preferredWidth;
            // The name ends 6 units before the level text's left edge, taken from the level's
            // right offset minus its preferred width.
            bar.Name.rectTransform.offsetMax = new Vector2(bar.Level.rectTransform.offsetMax.x - levelWidth - 6f, 0f);
        }

        private TMP_Text NewText(Transform parent, string name, TextAlignmentOptions align)
        {
            // Cloned from the HUD's health text so the labels share its font and material. Its
            // children and every component except Transform, TMP_Text and CanvasRenderer are then
            // removed.
            var go = UnityEngine.Object.Instantiate(_textTemplate.gameObject, parent, false);
            go.name = name;
            go.SetActive(true);
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            // Goes backwards because destroying a child changes the indexes of the ones after it.
            for (var i = go.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(go.transform.GetChild(i).gameObject);
            }
            foreach (var comp in go.GetComponents<UnityEngine.Component>())
            {
                if (!(comp is Transform || comp is TMP_Text || comp is CanvasRenderer))
                {
                    UnityEngine.Object.Destroy(comp);
                }
            }
            var text = go.GetComponent<TMP_Text>();
            text.enableAutoSizing = false;
            text.color = Parchment;
            text.alignment = align;
            // One line only; a label that does not fit runs past its rect
            // instead of wrapping.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.richText = true;
            text.raycastTarget = false;
            text.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            return text;
        }

        private static UnityEngine.UI.Image NewImage(string name, Transform parent, Color color)
        {
            var go = new UnityEngine.GameObject(name, typeof(UnityEngine.RectTransform), typeof(UnityEngine.UI.Image));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<UnityEngine.UI.Image>();
            image.color = color;
            // No raycast target, so the bars never take input.
            image.raycastTarget = false;
            return image;
        }

        private static void Stretch(UnityEngine.RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }
    }
}
