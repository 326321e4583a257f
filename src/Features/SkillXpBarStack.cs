/*
 * Shows a progress bar for each skill that just gained XP, stacked under the HUD root, and fades
 * each one out after a hold time. OnXpGained and Preview find or recycle a bar through
 * GetOrAddBar, record a start level and percent for it, then Touch it, which sets fill targets
 * through UpdateContents and restarts its timer. Each frame, Update runs Tick, which fades and
 * removes expired bars, reruns Place to position the panel and count how many bars fit, then eases
 * each bar toward its slot and its fill targets. LayoutBar rebuilds bar geometry only when size,
 * style or label settings change. Any exception in Tick destroys every bar and sets a static flag
 * that keeps the stack off.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features
{
    // Progress bars for skills that just gained XP, stacked as rows or
    // tiles under the HUD root.
    internal class SkillXpBarStack : MonoBehaviour
    {
        private const string ObjectName = "CyroTec_SkillXpBars";

        /// <summary>
        /// One on-screen widget plus its tween state; Type decides which skill the bar is matched
        /// to, and a recycled bar keeps its objects but gets a new Type and a new session.
        /// </summary>
        private class Bar
        {
            public Skills.SkillType Type;
            public GameObject Root;
            public RectTransform Rect;
            public CanvasGroup Group;
            public Image Icon;
            public RectTransform Track;
            public RectTransform Base;
            public RectTransform Gain;
            public Image BaseImage;
            public Image GainImage;
            public TMP_Text Name;
            public TMP_Text Level;
            /// <summary>
            /// Time.time of the last Touch; it drives the hold and fade in Tick and picks which bar
            /// is recycled when the stack is full.
            /// </summary>
            public float LastGain;
            public Skills Skills;
            public Skills.Skill Skill;
            /// <summary>
            /// Level at session start; UpdateContents measures gains from this and StartPercent
            /// until the bar is recycled.
            /// </summary>
            public float StartLevel;
            public float StartPercent;
            /// <summary>
            /// False on a new or recycled bar, so the next caller records a fresh start point.
            /// </summary>
            public bool SessionStarted;
            /// <summary>
            /// Level the fills are animating for; when it changes, UpdateContents resets the shown
            /// fills to empty.
            /// </summary>
            public float ShownLevel;
            /// <summary>
            /// Targets are fractions of one level that the Shown values ease toward each frame;
            /// ApplyFill clamps them to 0..1.
            /// </summary>
            public float TargetBase;
            public float TargetGain;
            public float ShownBase;
            public float ShownGain;
            /// <summary>
            /// Width through TileLevel cache the settings the geometry was last built for;
            /// LayoutBar compares them to skip rebuilding.
            /// </summary>
            public float Width;
            public float Height;
            public SkillXpBars.BarStyle Style;
            public SkillXpBars.LabelStyle Labels;
            public bool TileLevel;
        }

        private readonly List<Bar> _bars = new List<Bar>();
        private static readonly Color Parchment = HudKit.Parchment;
        /// <summary>
        /// Static, so it outlives any one panel; a panel built later by GetOrCreate still returns
        /// early in Update once this is set.
        /// </summary>
        private static readonly HudKit.FailFlag _updateFailed = new HudKit.FailFlag();
        // Largest bar count that fits on screen; unknown until the
        // first Place.
        private int _fitBars = int.MaxValue;
        /// <summary>
        /// Top of the key hints above the HUD root's bottom edge, in HUD-root units; HintsTop only
        /// ever raises it, starting from MinHintsTop.
        /// </summary>
        private float _hintsTop = MinHintsTop;
        /// <summary>
        /// Scratch array for GetWorldCorners, shared by Place, HintsTop and AvoidBlockers; every
        /// call overwrites it, so values needed later are copied to locals first.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];
        /// <summary>
        /// The single panel; OnDestroy clears it so GetOrCreate builds a new one after the panel is
        /// destroyed.
        /// </summary>
        private static SkillXpBarStack _instance;
        private RectTransform _rect;
        private CanvasGroup _group;
        /// <summary>
        /// Health text from the HUD that NewText clones for every caption.
        /// </summary>
        private TMP_Text _textTemplate;

        // Set once Update has failed; the bars stay off for the session.
        internal static bool Failed
        {
            get { return _updateFailed.IsSet; }
        }

        // Gaps and margins, in HUD-root units.
        private const float RowGap = 3f;
        private const float TileGap = 6f;
        private const float BlockerMargin = 12f;
        private const float StaminaMargin = 6f;
        /// <summary>
        /// Floor used by LowestBottom: the stack's top never sits more than this below the stamina
        /// panel's pivot, before StaminaMargin is taken off.
        /// </summary>
        private const float MaxBelowStamina = 40f;
        private const float EdgeMargin = 20f;
        private const float HintsMargin = 10f;
        private const float MinHintsTop = 80f;
        /// <summary>
        /// Unscaled time before which HintsTop returns its cached reading.
        /// </summary>
        private float _nextHintsScan;

        /// <summary>
        /// Read from config on every use, so a style change shows up in the next frame's layout.
        /// </summary>
        private static bool Tiles
        {
            get { return SkillXpBars.Style.Value == SkillXpBars.BarStyle.Tiles; }
        }

        /// <summary>
        /// Tile height is four thirds of the side, rounded: a side of 60 gives 60 by 80.
        /// </summary>
        private static Vector2 ItemSize
        {
            get
            {
                if (!Tiles)
                    return new Vector2(SkillXpBars.BarWidth.Value, SkillXpBars.BarHeight.Value);
                float side = SkillXpBars.TileSize.Value;
                return new Vector2(side, Mathf.Round(side * 4f / 3f));
            }
        }

        /// <summary>
        /// Distance between neighbouring slots: one item plus its gap along the stacking axis, e.g.
        /// rows 24 high step 27 apart.
        /// </summary>
        private static float Pitch
        {
            get { return Tiles ? ItemSize.x + TileGap : ItemSize.y + RowGap; }
        }

        /// <summary>
        /// Configured maximum limited by what fit on screen at the last Place, never below one;
        /// MaxBars 6 with room for 4 gives 4.
        /// </summary>
        private int Capacity
        {
            get { return Mathf.Max(1, Mathf.Min(SkillXpBars.MaxBars.Value, _fitBars)); }
        }

        // Created on demand under the HUD root, once the HUD exists.
        internal static SkillXpBarStack GetOrCreate()
        {
            if (_instance != null)
                return _instance;

            Hud hud = Hud.instance;
            // The health text is needed as the template for every caption.
            if (hud == null || hud.m_rootObject == null || hud.m_healthText == null)
                return null;

            GameObject root = new GameObject(ObjectName, new[] { typeof(RectTransform), typeof(CanvasGroup) });
            root.transform.SetParent(hud.m_rootObject.transform, false);
            _instance = root.AddComponent<SkillXpBarStack>();
            _instance._rect = (RectTransform)root.transform;
            // Zero size until Place sets the real span.
            _instance._rect.sizeDelta = Vector2.zero;
            _instance._group = root.GetComponent<CanvasGroup>();
            // The panel never catches pointer input.
            _instance._group.blocksRaycasts = false;
            _instance._group.interactable = false;
            _instance._textTemplate = hud.m_healthText;
            return _instance;
        }

        private void OnDestroy()
        {
            if (_instance == this)
                _instance = null;
        }

        // Slot position of a bar within the stack, measured from the
        // panel's pivot.
        private Vector2 TargetPos(int index, int count)
        {
            Vector2 p = _rect.pivot;
            float pitch = Pitch;
            // Tiles with a pitch of 66 and three bars: a right pivot gives x 0, -66 and -132, a
            // centered pivot gives -66, 0 and 66.
            if (Tiles)
            {
                // Newest tile sits at the anchor edge; older tiles
                // extend into the screen away from it. Centered
                // placement centers the whole block.
                float x = p.x >= 0.99f ? -index * pitch
                    : p.x <= 0.01f ? index * pitch
                    : (index - (count - 1) * 0.5f) * pitch;
                return new Vector2(x, 0f);
            }
            // Rows: a bottom pivot stacks upward from index 0; any other pivot stacks downward.
            return new Vector2(0f, p.y <= 0.01f ? index * pitch : -index * pitch);
        }

        internal void OnXpGained(Skills skills, Skills.Skill skill, SkillXpBars.Snapshot before)
        {
            // Looks the bar up by skill type, recycling one if the stack is full.
            Bar bar = GetOrAddBar(skill.m_info.m_skill);
            if (bar == null)
                return;

            // A fresh bar starts from the pre-gain level and percent,
            // so leveling up reads as fill to full, carry, then the
            // gain, instead of a single snapping jump.
            if (!bar.SessionStarted)
            {
                // Without a snapshot the bar starts at the current level with an empty fill, so
                // all current progress shows as gain.
                if (before.Exists)
                    StartSession(bar, before.Level, SkillXpBars.Percent(before.Level, before.Accumulator));
                else
                    StartSession(bar, skill.m_level, 0f);
            }
            // Runs on every gain, not only the first, so targets refresh and the hold timer
            // restarts.
            Touch(bar, skills, skill);
        }

        // Setting preview shows the top skills by level, each with a
        // sample gain.
        internal void Preview(Skills skills)
        {
            // A copy, so filtering and sorting leave the list GetSkillList returned unchanged.
            List<Skills.Skill> list = new List<Skills.Skill>(skills.GetSkillList());
            list.RemoveAll(s => s == null || s.m_info == null || SkillXpBars.IsHidden(s.m_info.m_skill));
            // Highest level first.
            list.Sort((a, b) => b.m_level.CompareTo(a.m_level));

            int count = Mathf.Min(Capacity, list.Count);
            for (int i = 0; i < count; i++)
            {
                Skills.Skill skill = list[i];
                Bar bar = GetOrAddBar(skill.m_info.m_skill);
                if (bar == null)
                    return;
                // A sample gain of 0.2 of a level: at 50% progress the bar starts at 30%; below
                // 20% the start clamps to 0 and the whole progress shows as gain.
                if (!bar.SessionStarted)
                    StartSession(bar, skill.m_level, Mathf.Max(0f, skill.GetLevelPercentage() - 0.2f));
                Touch(bar, skills, skill);
            }
        }

        private Bar GetOrAddBar(Skills.SkillType type)
        {
            Bar bar = _bars.Find(b => b.Type == type);
            if (bar != null)
                return bar;

            // When full, the least recently gained bar is reused.
            Place();
            if (_bars.Count >= Capacity)
            {
                // The smallest LastGain wins; on a tie the earliest in the list, since the
                // comparison is strict. The bar keeps its slot and objects, and clearing
                // SessionStarted makes the caller start a session for the new skill.
                bar = _bars[0];
                foreach (Bar b in _bars)
                {
                    if (b.LastGain < bar.LastGain)
                        bar = b;
                }
                bar.Type = type;
                bar.SessionStarted = false;
                return bar;
            }
            // New bars go to the end of the list, the slot farthest from the anchor edge.
            bar = CreateBar(type);
            _bars.Add(bar);
            // Builds the geometry before Place sets the bar's anchors and pivot.
            LayoutBar(bar);
            // Seed at the target instead of sliding in
            Place();
            bar.Rect.anchoredPosition = TargetPos(_bars.Count - 1, _bars.Count);
            return bar;
        }

        /// <summary>
        /// Shown values begin at the start point: the base fill shows the old percent and the gain
        /// is empty, so the first ease grows the gain from there.
        /// </summary>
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
            // Stored so LayoutBar can refresh the texts after a settings change.
            bar.Skills = skills;
            bar.Skill = skill;
            UpdateContents(bar, skills, skill);
            // Restarts the hold period that Tick fades from.
            bar.LastGain = Time.time;
            bar.Group.alpha = 1f;
        }

        private void Update()
        {
            // Nothing to animate with no bars, and nothing at all after a failure.
            if (_bars.Count == 0 || _updateFailed.IsSet)
                return;
            try { Tick(); }
            catch (Exception e)
            {
                // Every bar is destroyed and the list cleared, so later calls return at once.
                _updateFailed.Set();
                Plugin.Log.LogError("Skill XP bars disabled for this session after an error: " + e);
                foreach (Bar b in _bars)
                {
                    if (b.Root != null)
                        UnityEngine.Object.Destroy(b.Root);
                }
                _bars.Clear();
            }
        }

        private void Tick()
        {
            // Hidden while an inventory, map or menu panel is open
            bool covered = InventoryGui.IsVisible() || Minimap.IsOpen()
                || Menu.IsVisible() || !HudKit.Allowed;
            // Hides the whole panel without touching per-bar alpha, so fades keep running while it
            // is covered.
            _group.alpha = covered ? 0f : SkillXpBars.Opacity.Value;

            float hold = SkillXpBars.HoldSeconds.Value;
            float fade = SkillXpBars.FadeSeconds.Value;
            float now = Time.time;
            // Walks backward so RemoveAt does not skip the next bar.
            for (int i = _bars.Count - 1; i >= 0; i--)
            {
                Bar bar = _bars[i];
                float t = now - bar.LastGain;
                // Hold 3 s and fade 2 s: at 4 s alpha is 1 - 1/2 = 0.5, at 5 s it is 0. A fade of
                // zero or less drops a bar as soon as its hold ends.
                float alpha = t <= hold ? 1f : fade <= 0f ? 0f : 1f - (t - hold) / fade;
                // Bars at index Capacity or beyond are dropped as well, e.g. after MaxBars is
                // lowered; Capacity here still uses the fit from the previous Place.
                if (alpha <= 0f || bar.Root == null || i >= Capacity)
                {
                    if (bar.Root != null)
                        UnityEngine.Object.Destroy(bar.Root);
                    _bars.RemoveAt(i);
                    continue;
                }
                bar.Group.alpha = alpha;
            }
            // Remaining bars slide toward their slots.
            Place();
            // Exponential easing: at 60 fps ease is about 0.18 per frame, and it closes the same
            // share of the remaining distance over a given time at any frame rate.
            float ease = 1f - Mathf.Exp(-12f * Time.deltaTime);
            for (int i = 0; i < _bars.Count; i++)
            {
                Bar bar = _bars[i];
                // Called every frame so settings apply live; its cache check keeps this cheap.
                LayoutBar(bar);
                bar.Rect.anchoredPosition = Vector2.Lerp(bar.Rect.anchoredPosition,
                    TargetPos(i, _bars.Count), ease);
                bar.ShownBase = Mathf.Lerp(bar.ShownBase, bar.TargetBase, ease);
                bar.ShownGain = Mathf.Lerp(bar.ShownGain, bar.TargetGain, ease);
                ApplyFill(bar);
            }
        }

        // Positions the stack for the configured placement and works
        // out how many bars fit on screen, in units of the HUD root's
        // scale.
        private void Place()
        {
            Hud hud = Hud.instance;
            RectTransform root = (RectTransform)_rect.parent;
            // World units per HUD-root unit, floored so the divisions below never divide by zero.
            float unit = Mathf.Max(0.0001f, root.lossyScale.y);
            Vector2 size = ItemSize;
            float pitch = Pitch;
            int max = SkillXpBars.MaxBars.Value;
            // Full panel size for MaxBars items with gaps only between them: rows 24 high with
            // MaxBars 5 give 5 * 27 - 3 = 132.
            Vector2 span = Tiles
                ? new Vector2(pitch * max - TileGap, size.y)
                : new Vector2(size.x, pitch * max - RowGap);
            _rect.sizeDelta = span;
            Vector2 offset = new Vector2(SkillXpBars.OffsetX.Value, SkillXpBars.OffsetY.Value);

            SkillXpBars.Placement mode = SkillXpBars.Position.Value;
            // Falls back to bottom right when there is no stamina bar.
            if (mode == SkillXpBars.Placement.BelowStamina)
            {
                if (hud == null || hud.m_staminaBar2Root == null)
                    mode = SkillXpBars.Placement.BottomRight;
            }

            switch (mode)
            {
                case SkillXpBars.Placement.BelowStamina:
                {
                    _rect.anchorMin = _rect.anchorMax = new Vector2(0.5f, 0.5f);
                    _rect.pivot = new Vector2(0.5f, 1f);
                    // Top edge tucks under the lowest visible part of
                    // the stamina and adrenaline bars.
                    RectTransform stam = hud.m_staminaBar2Root;
                    float lowest = LowestBottom(stam);
                    if (hud.m_adrenalineBarRoot != null)
                        lowest = Mathf.Min(lowest, LowestBottom(hud.m_adrenalineBarRoot));
                    // A lowest point of -30 puts the stack's top edge at -36 relative to the
                    // stamina bar's pivot.
                    float topY = lowest - StaminaMargin;
                    // Written as a world position: HUD-root units are multiplied by unit and added
                    // to the stamina bar's world position.
                    _rect.position = new Vector3(
                        stam.position.x + offset.x * unit,
                        stam.position.y + (topY + offset.y) * unit,
                        _rect.position.z);
                    break;
                }
                case SkillXpBars.Placement.Custom:
                {
                    _rect.anchorMin = _rect.anchorMax = new Vector2(SkillXpBars.AnchorX.Value, SkillXpBars.AnchorY.Value);
                    _rect.pivot = new Vector2(0.5f, 1f);
                    _rect.anchoredPosition = offset;
                    break;
                }
                case SkillXpBars.Placement.RightSide:
                {
                    // Anchored near the right edge at 60% of the height, with the top-right corner
                    // as pivot, then pushed down past the minimap and status icons.
                    _rect.anchorMin = _rect.anchorMax = new Vector2(0.985f, 0.6f);
                    _rect.pivot = new Vector2(1f, 1f);
                    _rect.anchoredPosition = offset;
                    AvoidBlockers(span.x * unit, span.y * unit, unit);
                    break;
                }
                default:
                {
                    // Bottom-right corner, inset by EdgeMargin and raised HintsMargin above the
                    // measured key hints.
                    _rect.anchorMin = _rect.anchorMax = new Vector2(1f, 0f);
                    _rect.pivot = new Vector2(1f, 0f);
                    _rect.anchoredPosition = new Vector2(-EdgeMargin, HintsTop(root, unit) + HintsMargin) + offset;
                    break;
                }
            }

            // Bars anchor to the panel edge they grow from.
            foreach (Bar bar in _bars)
            {
                // Bars take the panel pivot as anchor and pivot, so slot 0 sits at the edge the
                // panel is placed from and TargetPos offsets run inward.
                bar.Rect.anchorMin = bar.Rect.anchorMax = _rect.pivot;
                bar.Rect.pivot = _rect.pivot;
            }

            // The HUD root's corners, inset by 4 units, bound the room that decides how many bars
            // fit.
            root.GetWorldCorners(_corners);
            float rootLeft = _corners[0].x + 4f * unit;
            float rootBottom = _corners[0].y + 4f * unit;
            float rootTop = _corners[1].y - 4f * unit;
            Vector3 pos = _rect.position;
            float extent;
            if (Tiles)
            {
                // Right-pivoted tiles count the space to the left edge; any other pivot counts
                // twice that distance, as a block extending both ways.
                extent = _rect.pivot.x >= 0.99f ? (pos.x - rootLeft) / unit
                    : (pos.x - rootLeft) * 2f / unit;
            }
            else
            {
                // Bottom-pivoted rows grow up to the top edge; the rest grow down to the bottom
                // edge.
                extent = _rect.pivot.y <= 0.01f ? (rootTop - pos.y) / unit : (pos.y - rootBottom) / unit;
            }
            float gap = Tiles ? TileGap : RowGap;
            // One gap is added because the last item needs none: extent 132, gap 3 and pitch 27
            // give floor(135 / 27) = 5 bars.
            _fitBars = Mathf.Max(1, Mathf.FloorToInt((extent + gap) / pitch));
        }

        // Screen height of the top of the keyhints block, measured so
        // the stack clears the hints whatever the window size, font,
        // or hint count. Throttled; falls back to the last reading.
        private float HintsTop(RectTransform root, float unit)
        {
            // Rescans at most every quarter second of unscaled time.
            if (Time.unscaledTime < _nextHintsScan)
                return _hintsTop;
            _nextHintsScan = Time.unscaledTime + 0.25f;

            // With no key hints the last reading stays.
            KeyHints hints = KeyHints.instance;
            if (hints == null)
                return _hintsTop;

            // The root's corners go into locals before the loop reuses _corners for each graphic.
            root.GetWorldCorners(_corners);
            float bottom = _corners[0].y;
            float right = _corners[2].x;
            // Half the root's width, in HUD-root units.
            float half = (_corners[2].x - _corners[0].x) / unit * 0.5f;

            foreach (Graphic g in hints.GetComponentsInChildren<Graphic>(false))
            {
                // Disabled or nearly transparent graphics don't count.
                if (!g.enabled || g.canvasRenderer.GetAlpha() <= 0.01f)
                    continue;
                g.rectTransform.GetWorldCorners(_corners);
                // Only graphics in the right half of the screen count.
                if ((right - _corners[2].x) / unit > half)
                    continue;
                // Graphic's top above the root's bottom edge, in HUD-root units.
                float top = (_corners[1].y - bottom) / unit;
                // Only raises the cached top and ignores readings of 400 or more, so the value
                // never drops when the hints shrink.
                if (top > _hintsTop && top < 400f)
                    _hintsTop = top;
            }
            return _hintsTop;
        }

        // Lowest extent of any active child in the panel's local units;
        // floored so a single small widget can't drag the bars far
        // below the HUD.
        private static float LowestBottom(RectTransform panel)
        {
            // Starts from the panel's own bottom edge, in its local units.
            float lowest = panel.rect.yMin;
            foreach (Transform child in panel)
            {
                RectTransform r = child as RectTransform;
                if (r != null && r.gameObject.activeSelf)
                    lowest = Mathf.Min(lowest, r.localPosition.y + r.rect.yMin);
            }
            return Mathf.Max(lowest, -MaxBelowStamina);
        }

        // Push the stack down until it clears every active blocker
        // overlapping it. Repeated a few times: moving past one blocker
        // can land on another.
        private void AvoidBlockers(float width, float height, float unit)
        {
            // The pivot is the top-right corner here, so bottomY starts as the stack's top edge
            // and the stack spans height below it.
            Vector3 pos = _rect.position;
            float margin = BlockerMargin * unit;
            float left = pos.x - width;
            float right = pos.x;
            float bottomY = pos.y;

            for (int pass = 0; pass < 3; pass++)
            {
                bool lifted = false;
                foreach (RectTransform blocker in Blockers())
                {
                    blocker.GetWorldCorners(_corners);
                    float bl = _corners[0].x, br = _corners[2].x;
                    float bb = _corners[0].y, bt = _corners[2].y;
                    bool overlapX = bl < right && br > left;
                    // Vertical overlap tests the span from bottomY - height up to bottomY.
                    bool overlapY = bb < bottomY && bt > bottomY - height;
                    if (!(overlapX && overlapY))
                        continue;
                    // Moves the top edge to BlockerMargin below the blocker's bottom; it only ever
                    // moves down.
                    float needed = bb - margin;
                    if (needed < bottomY)
                    {
                        bottomY = needed;
                        lifted = true;
                    }
                }
                // Stops early once a pass moves nothing.
                if (!lifted)
                    break;
            }

            // Only the height changes; x and z stay.
            if (bottomY != pos.y)
                _rect.position = new Vector3(pos.x, bottomY, pos.z);
        }

        // HUD elements on the right edge: the small minimap and the
        // status effect list.
        private IEnumerable<RectTransform> Blockers()
        {
            // The small minimap counts only while it is active in the hierarchy.
            Minimap mm = Minimap.instance;
            if (mm != null && mm.m_smallRoot != null && mm.m_smallRoot.activeInHierarchy)
                yield return (RectTransform)mm.m_smallRoot.transform;

            Hud hud = Hud.instance;
            if (hud != null && hud.m_statusEffectListRoot != null)
            {
                // Each active child of the status effect list is its own blocker.
                foreach (Transform t in hud.m_statusEffectListRoot)
                {
                    if (!t.gameObject.activeInHierarchy)
                        continue;
                    RectTransform r = t as RectTransform;
                    if (r != null)
                        yield return r;
                }
            }
        }

        private Bar CreateBar(Skills.SkillType type)
        {
            GameObject root = new GameObject("SkillXpBar", new[] { typeof(RectTransform), typeof(CanvasGroup) });
            // Parented to the panel, so the panel's CanvasGroup alpha hides all bars at once.
            root.transform.SetParent(transform, false);
            var group = root.GetComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;

            // Dark panel with a thin gold outline
            Image bg = NewImage("bg", root.transform, new Color(0.05f, 0.035f, 0.025f, 0.78f));
            // Sibling order sets draw order: background first, then icon, track and captions over
            // it.
            Stretch(bg.rectTransform, 0f);
            Outline trim = bg.gameObject.AddComponent<Outline>();
            trim.effectColor = new Color(0.87f, 0.7f, 0.36f, 0.35f);
            trim.effectDistance = new Vector2(1f, -1f);

            // preserveAspect keeps the icon square whatever the cell.
            Image icon = NewImage("icon", root.transform, Color.white);
            icon.preserveAspect = true;

            // Dark track holding the base and gain fills
            Image track = NewImage("track", root.transform, new Color(0f, 0f, 0f, 0.55f));
            // Both fills are children of the track, so their anchors are fractions of the track;
            // gain is created after base and draws over it.
            Image fillBase = NewImage("base", track.transform, Color.white);
            Image fillGain = NewImage("gain", track.transform, Color.white);

            TMP_Text name = NewText(root.transform, "name", TextAlignmentOptions.MidlineLeft);
            // Set after NewText, which leaves overflow on, so long names end in an ellipsis.
            name.overflowMode = TextOverflowModes.Ellipsis;
            TMP_Text level = NewText(root.transform, "level", TextAlignmentOptions.MidlineRight);

            // A Width of -1 makes the first LayoutBar call see changed settings and build the
            // geometry.
            return new Bar
            {
                Type = type,
                Root = root,
                Rect = (RectTransform)root.transform,
                Group = group,
                Icon = icon,
                Track = track.rectTransform,
                Base = fillBase.rectTransform,
                Gain = fillGain.rectTransform,
                BaseImage = fillBase,
                GainImage = fillGain,
                Name = name,
                Level = level,
                Width = -1f
            };
        }

        // Fill colours follow the config every call; the geometry is
        // rebuilt only when size, style or label settings changed.
        private void LayoutBar(Bar bar)
        {
            Vector2 size = ItemSize;
            SkillXpBars.BarStyle style = SkillXpBars.Style.Value;
            SkillXpBars.LabelStyle labels = SkillXpBars.Labels.Value;
            bool tileLevel = SkillXpBars.TileLevel.Value;

            // Base is a darker shade of the bar colour, the gain a
            // lighter one.
            Color color = SkillXpBars.BarColor.Value;
            float hue, sat, val;
            Color.RGBToHSV(color, out hue, out sat, out val);
            Color baseColor = Color.HSVToRGB(hue, sat, val * 0.55f);
            // A value of 0.8 gives a base value of 0.44 and a gain value of min(1, 1.1) = 1 at 70%
            // saturation; both keep the configured alpha.
            Color gainColor = Color.HSVToRGB(hue, sat * 0.7f, Mathf.Min(1f, val * 1.25f + 0.1f));
            baseColor.a = gainColor.a = color.a;
            // Colours are only written when they differ.
            if (bar.BaseImage.color != baseColor)
                bar.BaseImage.color = baseColor;
            if (bar.GainImage.color != gainColor)
                bar.GainImage.color = gainColor;

            if (bar.Width == size.x && bar.Height == size.y && bar.Style == style
                && bar.Labels == labels && bar.TileLevel == tileLevel)
                return;
            bar.Width = size.x;
            bar.Height = size.y;
            bar.Style = style;
            bar.Labels = labels;
            bar.TileLevel = tileLevel;
            bar.Rect.sizeDelta = size;

            // Fill pivots sit at the left and offsets are zero, so ApplyFill's anchors alone set
            // each fill's extent.
            foreach (RectTransform fill in new[] { bar.Base, bar.Gain })
            {
                fill.pivot = new Vector2(0f, 0.5f);
                fill.offsetMin = Vector2.zero;
                fill.offsetMax = Vector2.zero;
            }

            if (style == SkillXpBars.BarStyle.Tiles)
                LayoutTile(bar, size.x, size.y, tileLevel);
            else
                LayoutRow(bar, size.x, size.y, labels);

            // Refreshes the texts, since the level text depends on style and the fitting helpers
            // need the new layout.
            if (bar.Skill != null && bar.Skills != null)
                UpdateContents(bar, bar.Skills, bar.Skill);
        }

        // Captions are clones of the HUD's health text, stripped of
        // children and of every component but the text itself.
        private TMP_Text NewText(Transform parent, string name, TextAlignmentOptions align)
        {
            // The clone carries the HUD text's font settings.
            GameObject go = UnityEngine.Object.Instantiate(_textTemplate.gameObject, parent, false);
            go.name = name;
            go.SetActive(true);
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;
            // Children of the health text come along with the clone, so they are destroyed.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(go.transform.GetChild(i).gameObject);
            // Only the Transform, the text and its renderer stay; every other component copied
            // from the health text is destroyed.
            foreach (Component comp in go.GetComponents<Component>())
            {
                if (comp is Transform || comp is TMP_Text || comp is CanvasRenderer)
                    continue;
                UnityEngine.Object.Destroy(comp);
            }

            TMP_Text text = go.GetComponent<TMP_Text>();
            text.enableAutoSizing = false;
            text.color = Parchment;
            text.alignment = align;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.richText = true;
            text.raycastTarget = false;
            text.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            return text;
        }

        private static float TilePad(float w)
        {
            // 8% of the tile width, at least 3: a width of 60 gives 5.
            return Mathf.Max(3f, Mathf.Round(w * 0.08f));
        }

        private static void LayoutTile(Bar bar, float w, float h, bool showLevel)
        {
            // With w 60 and h 80: pad 5 and inner 50, so the icon is 50 by 50 at the top and the
            // track is 80 - 50 - 15 = 15 high along the bottom.
            float pad = TilePad(w);
            float inner = w - pad * 2f;

            RectTransform icon = bar.Icon.rectTransform;
            icon.anchorMin = icon.anchorMax = new Vector2(0.5f, 1f);
            icon.pivot = new Vector2(0.5f, 1f);
            icon.sizeDelta = new Vector2(inner, inner);
            icon.anchoredPosition = new Vector2(0f, -pad);

            RectTransform track = bar.Track;
            track.anchorMin = new Vector2(0f, 0f);
            track.anchorMax = new Vector2(1f, 0f);
            track.pivot = new Vector2(0.5f, 0f);
            float trackH = Mathf.Max(4f, h - inner - pad * 3f);
            track.offsetMin = new Vector2(pad, pad);
            track.offsetMax = new Vector2(-pad, pad + trackH);

            bar.Name.gameObject.SetActive(false);
            bar.Level.gameObject.SetActive(showLevel);
            bar.Level.alignment = TextAlignmentOptions.Midline;
            // Level font follows the track height: 15 gives 17, clamped to 10..34.
            bar.Level.fontSize = Mathf.Clamp(Mathf.Round(trackH * 1.15f), 10f, 34f);
            RectTransform level = bar.Level.rectTransform;
            level.anchorMin = level.anchorMax = new Vector2(1f, 0f);
            level.pivot = new Vector2(1f, 0f);
            level.anchoredPosition = new Vector2(-pad, pad);
            level.sizeDelta = new Vector2(0f, trackH);
            // Width is 0 so far; FitTileLevel sizes the badge to its text and shortens the track.
            FitTileLevel(bar);
        }

        // Sizes the tile's level badge to its text and pulls the track
        // in from the right to make room for it.
        private static void FitTileLevel(Bar bar)
        {
            // Only tiles have a badge; rows lay out their level text in LayoutRow.
            if (bar.Style != SkillXpBars.BarStyle.Tiles)
                return;
            float pad = TilePad(bar.Width);
            float outside = 0f;
            if (bar.Level.gameObject.activeSelf)
            {
                // "88" is the widest two-digit skill level.
                float w = Mathf.Ceil(Mathf.Max(bar.Level.GetPreferredValues("88").x, bar.Level.preferredWidth));
                RectTransform level = bar.Level.rectTransform;
                level.sizeDelta = new Vector2(w, level.sizeDelta.y);
                // Badge width plus a gap of 60% of the pad, at least 2.
                outside = w + Mathf.Max(Mathf.Round(pad * 0.6f), 2f);
            }
            // The track's right edge moves in by the badge; with the level hidden it returns to
            // -pad.
            bar.Track.offsetMax = new Vector2(-pad - outside, bar.Track.offsetMax.y);
        }

        private static void LayoutRow(Bar bar, float w, float h, SkillXpBars.LabelStyle labels)
        {
            // Height 24: pad is max(2, round(2.88)) = 3 and fill height is 24 - 6 + 2 = 20.
            float pad = Mathf.Max(2f, Mathf.Round(h * 0.12f));
            float barH = h - pad * 2f + 2f;

            RectTransform icon = bar.Icon.rectTransform;
            icon.anchorMin = icon.anchorMax = new Vector2(0f, 0.5f);
            icon.pivot = new Vector2(0f, 0.5f);
            icon.sizeDelta = new Vector2(barH, barH);
            // Square icon at the left, centered vertically.
            icon.anchoredPosition = new Vector2(pad - 1f, 0f);

            RectTransform track = bar.Track;
            track.anchorMin = Vector2.zero;
            track.anchorMax = Vector2.one;
            track.pivot = new Vector2(0.5f, 0.5f);
            // Track starts after the icon and both pads: 3 + 20 + 3 = 26 from the left.
            track.offsetMin = new Vector2(pad + barH + pad, pad);
            track.offsetMax = new Vector2(-pad, -pad);

            // Any other label style hides both captions, leaving icon and track.
            bool showLabels = labels == SkillXpBars.LabelStyle.NameAndLevel;
            bar.Name.gameObject.SetActive(showLabels);
            bar.Level.gameObject.SetActive(showLabels);
            bar.Level.alignment = TextAlignmentOptions.MidlineRight;
            // Height 24 gives font size 14, clamped to 9..26.
            float fontSize = Mathf.Clamp(Mathf.Round(h * 0.6f), 9f, 26f);
            foreach (TMP_Text t in new[] { bar.Name, bar.Level })
            {
                t.fontSize = fontSize;
                RectTransform r = t.rectTransform;
                r.anchorMin = Vector2.zero;
                r.anchorMax = Vector2.one;
            }
            // Both captions span the bar and start 4 units past the track's left edge; FitName
            // then trims the name's right edge.
            float left = pad + barH + pad + 4f;
            bar.Name.rectTransform.offsetMin = new Vector2(left, 0f);
            bar.Level.rectTransform.offsetMin = new Vector2(left, 0f);
            bar.Level.rectTransform.offsetMax = new Vector2(-(pad + 4f), 0f);
            FitName(bar);
        }

        // Applied every frame during the tween, so it writes anchors
        // directly.
        private static void ApplyFill(Bar bar)
        {
            // Base runs from 0 to baseEnd and gain from there: ShownBase 0.3 and ShownGain 0.9
            // give base 0..0.3 and gain 0.3..1.
            float baseEnd = Mathf.Clamp01(bar.ShownBase);
            float gainEnd = Mathf.Clamp01(baseEnd + Mathf.Max(0f, bar.ShownGain));
            bar.Base.anchorMin = new Vector2(0f, 0f);
            bar.Base.anchorMax = new Vector2(baseEnd, 1f);
            bar.Gain.anchorMin = new Vector2(baseEnd, 0f);
            bar.Gain.anchorMax = new Vector2(gainEnd, 1f);
        }

        // Fill targets: within the starting level the gain extends from
        // the start percent; after a level-up the bar shows only the new
        // level's progress.
        private static void UpdateContents(Bar bar, Skills skills, Skills.Skill skill)
        {
            Skills.SkillType type = skill.m_info.m_skill;
            float now = skill.m_level;
            float effective = skills.GetSkillLevel(type);
            float percent = skill.GetLevelPercentage();

            // Whole levels since the session started; zero or less means still within the starting
            // level.
            int levels = Mathf.RoundToInt(now - bar.StartLevel);
            if (levels <= 0)
            {
                // Start at level 10 and 0.7, now 10 and 0.9: base 0.7, gain 0.2. At 11 and 0.1
                // instead: base 0, gain 0.1.
                bar.TargetBase = bar.StartPercent;
                bar.TargetGain = Mathf.Max(0f, percent - bar.StartPercent);
            }
            else
            {
                bar.TargetBase = 0f;
                bar.TargetGain = percent;
            }
            // On a level change the shown fills restart from empty, so the new level's bar grows
            // from zero.
            if (now != bar.ShownLevel)
            {
                bar.ShownBase = 0f;
                bar.ShownGain = 0f;
            }
            bar.ShownLevel = now;
            bar.Icon.sprite = skill.m_info.m_icon;
            bar.Icon.enabled = bar.Icon.sprite != null;
            bar.Name.text = SkillXpBars.SkillName(type);
            // Difference between GetSkillLevel and m_level, shown in green after the level on rows
            // with its sign: 20 and 23 give 20+3, and a negative delta keeps its minus.
            int delta = Mathf.RoundToInt(effective - now);
            // The level is truncated, not rounded.
            string level = ((int)now).ToString();
            if (delta != 0 && bar.Style == SkillXpBars.BarStyle.Rows)
                level += string.Format("<size=80%><color=#9fd27a>{0}{1}</color></size>",
                    delta > 0 ? "+" : "", delta);
            if (SkillXpBars.ShowGainText.Value && bar.Style == SkillXpBars.BarStyle.Rows)
            {
                // Each whole level counts as 100%: start 0.7, one level up, now 0.1 gives 1 + 0.1
                // - 0.7 = 0.4, shown as +40%.
                float climbed = levels + percent - bar.StartPercent;
                // Uses the gain fill colour that LayoutBar set.
                string gainColor = ColorUtility.ToHtmlStringRGB(bar.GainImage.color);
                level = "<size=85%><color=#" + gainColor + ">+" + L10n.Num(climbed * 100f, "0.#") + "%</color></size>  " + level;
            }
            // Refits only when the text changed, since the preferred widths depend on it.
            if (bar.Level.text != level)
            {
                bar.Level.text = level;
                FitName(bar);
                FitTileLevel(bar);
            }
        }

        // Keeps the name text clear of the right-aligned level text
        // sharing its box.
        private static void FitName(Bar bar)
        {
            if (!bar.Name.gameObject.activeSelf)
                return;
            // Level's preferred width, zero when empty; the name ends 6 units left of it, e.g. a
            // level right offset of -7 and width of 30 put the name's right at -43.
            float levelWidth = string.IsNullOrEmpty(bar.Level.text) ? 0f : bar.Level.preferredWidth;
            bar.Name.rectTransform.offsetMax = new Vector2(bar.Level.rectTransform.offsetMax.x - levelWidth - 6f, 0f);
        }

        private static Image NewImage(string name, Transform parent, Color color)
        {
            GameObject go = new GameObject(name, new[] { typeof(RectTransform), typeof(Image) });
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            image.color = color;
            // Like the captions, images never catch pointer input.
            image.raycastTarget = false;
            return image;
        }

        private static void Stretch(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // A positive inset shrinks the rect equally on all sides.
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }
    }
}
