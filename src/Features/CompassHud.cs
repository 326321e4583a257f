/*
 * Draws a heading strip under the game HUD root with ticks, bearing labels and markers for
 * friends, pings and chosen map pins. Ensure builds the single instance once the HUD, its health
 * text and the local player exist. After that, Unity calls Update every frame, which runs Tick
 * inside a guard that turns the compass off for the session on any exception. Tick fades and sizes
 * the widget, places ticks and labels by their angle to the camera yaw, rebuilds the target list
 * every quarter second, then places, merges and animates pooled marker views before updating the
 * heading and focus readout. Views are keyed by target key, so a marker keeps its animation state
 * when targets are rebuilt.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features;

/// <summary>
/// A compact read-only strip showing the camera heading with cardinal bearings, and ping, boss and
/// friend pins around it with their direction. Only informs; clicking on the strip is passed through.
/// </summary>
internal class CompassHud : MonoBehaviour
{
    /// <summary>
    /// The one live compass. Create sets it, OnDestroy clears it, and Ensure does nothing while it
    /// is set.
    /// </summary>
    private static CompassHud? _instance;
    /// <summary>
    /// Generated sprites and band texture are static and filled with ??=, so they are built at most
    /// once and reused by any later instance.
    /// </summary>
    private static Sprite? _triangle;
    private static Sprite? _ring;
    private static Texture2D? _band;

    // Vertical layout, from the top: marker row, labels, ticks, pointer and heading.
    private const float MarkerRowPlain = 24f;
    // With a distance line.
    private const float MarkerRowDistance = 34f;
    // Distance and second name line.
    private const float MarkerRowTwoLines = 44f;
    /// <summary>
    /// Layout stacks these heights under the marker row: the pointer top is marker row + label row
    /// + tick row, and the total height adds the pointer size and the heading row.
    /// </summary>
    private const float LabelRow = 18f;
    private const float TickRow = 7f;
    private const float PointerSize = 9f;
    private const float HeadingRow = 18f;
    /// <summary>
    /// Side of a marker icon in pixels; it also sets the edge inset for clamped markers and the gap
    /// used for merging.
    /// </summary>
    private const float IconSize = 20f;
    /// <summary>
    /// Fraction of the half field where fading begins. With a half field of 45 degrees, fading
    /// starts at 31.5 and reaches zero at 45.
    /// </summary>
    private const float EdgeFadeStart = 0.7f;

    /// <summary>
    /// Targets are rebuilt at this interval. The same value sets how long the count punch takes to
    /// decay and how long the focus readout takes to fade out.
    /// </summary>
    private const float RefreshInterval = 0.25f;
    /// <summary>
    /// Only a kept marker within this many degrees of the centre can become the focus, which is
    /// then drawn FocusScale times larger when animations are on.
    /// </summary>
    private const float FocusDegrees = 6f;
    private const float FocusScale = 1.3f;
    // Longer frames are clamped so that a hitch does not make motion lurch forward.
    private const float MaxDt = 0.05f;

    /// <summary>
    /// A friend's colour is picked from this palette by a hash of their name, so the same name
    /// always gets the same colour.
    /// </summary>
    private static readonly Color[] FriendColors =
    {
        new Color(0.40f, 0.78f, 1.00f), new Color(0.55f, 0.90f, 0.45f), new Color(1.00f, 0.60f, 0.85f),
        new Color(0.75f, 0.60f, 1.00f), new Color(1.00f, 0.85f, 0.35f), new Color(0.45f, 0.95f, 0.85f),
    };

    /// <summary>
    /// Once this flag is set, both Ensure and Update return at once for the rest of the session.
    /// </summary>
    private static readonly HudKit.FailFlag _failed = new();
    /// <summary>
    /// Scratch array filled by every GetWorldCorners call in this class. Its contents are only
    /// valid right after the call that filled them.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    /// <summary>
    /// Keys run clockwise from north in 45 degree steps, so the index is degrees / 45.
    /// </summary>
    private static readonly string[] WindKeys = { "dir_n", "dir_ne", "dir_e", "dir_se", "dir_s", "dir_sw", "dir_w", "dir_nw" };

    /// <summary>
    /// One thing to point at. Collect rebuilds these on every refresh, and UpdateMarkers fills the
    /// placement fields each frame.
    /// </summary>
    private class Target
    {
        /// <summary>
        /// Key ties a target to its view across rebuilds. For friends it is "friend:" plus the
        /// name, whether they come from a live player or a map pin. For every other pin it is the
        /// PinData object itself.
        /// </summary>
        public object Key = null!;
        public Transform? Live;
        public Minimap.PinData? Pin;
        public Sprite? Icon;
        public Color Color;
        public string? Name;
        public bool Friend, Ping;
        /// <summary>
        /// Position cached by UpdateMarkers at the start of each frame.
        /// </summary>
        public Vector3 Pos;
        // Filled while placing
        public float Delta, Distance, X, Alpha, Scale;
        /// <summary>
        /// True when the marker is held at the strip edge because its raw x lay beyond the inset
        /// limit.
        /// </summary>
        public bool Clamped;
        /// <summary>
        /// Number of candidates merged into this marker. It is reset to 1 every frame before
        /// merging.
        /// </summary>
        public int Count;

        /// <summary>
        /// Uses the live transform first (Unity's null check catches a destroyed one), then the pin
        /// position, then the last cached Pos.
        /// </summary>
        public Vector3 Position => Live != null ? Live.position : Pin != null ? Pin.m_pos : Pos;
    }

    // One pooled set of widgets per tracked target.
    private class View
    {
        /// <summary>
        /// All of a view's widgets hang under Rect, so hiding Rect's GameObject hides the whole
        /// marker.
        /// </summary>
        public RectTransform Rect = null!, CountRect = null!;
        public Image Icon = null!, Arrow = null!, Chevron = null!, Ring = null!;
        public TMP_Text Count = null!, Dist = null!;
        /// <summary>
        /// Last world position. A view that is no longer kept uses it to keep drifting at its
        /// bearing while it fades out.
        /// </summary>
        public Vector3 WorldPos;
        public bool Friend, Ping;
        /// <summary>
        /// Cleared for every view at the start of placement and set again for kept ones. Unseen
        /// views fade out and go back to the pool.
        /// </summary>
        public bool Seen;
        public float Alpha, TargetAlpha;
        /// <summary>
        /// Scale and ScaleVel form a spring that Animate drives towards TargetScale.
        /// </summary>
        public float Scale, ScaleVel, TargetScale;
        public float ArrowAlpha, ChevronAlpha, CountPunch;
        /// <summary>
        /// ShownCount and ShownDist hold the text last written, so the text is only assigned when
        /// it changes.
        /// </summary>
        public int ShownCount;
        public string? ShownDist;
        /// <summary>
        /// Random start between 0 and 1 for each new view, so the rings of different pings are out
        /// of step.
        /// </summary>
        public float PulsePhase;
    }

    // 72 ticks (every 5 degrees) and 24 labels (every 15)
    private readonly List<Image> _ticks = new(72);
    private readonly List<TMP_Text> _labels = new(24);
    /// <summary>
    /// Each label's alpha as created. It serves as the label's full alpha before edge fading is
    /// applied.
    /// </summary>
    private readonly float[] _labelBase = new float[24];

    /// <summary>Height of the marker row above the band: room for a distance line and a friend name line.</summary>
    private static float MarkerRow =>
        Compass.Distance.Value == Compass.DistanceMode.AllMarkers
        && (Compass.Friends.Value && Compass.FriendNames.Value == Compass.NameMode.Always) ? MarkerRowTwoLines
        : Compass.Distance.Value == Compass.DistanceMode.AllMarkers
        || (Compass.Friends.Value && Compass.FriendNames.Value == Compass.NameMode.Always) ? MarkerRowDistance
        : MarkerRowPlain;

    /// <summary>
    /// Marker row height last applied by Layout. Starting at -1 makes the first Layout call place
    /// every part.
    /// </summary>
    private float _markerRow = -1f;

    private RectTransform _rect = null!;
    private CanvasGroup _group = null!;
    private RectTransform _strip = null!;
    private RectTransform _pointer = null!;
    private TMP_Text _heading = null!;
    private TMP_Text _focus = null!;
    private RectTransform _focusRect = null!;
    /// <summary>
    /// Heading text last written. _headingWidth at 0 means the next readout update measures it
    /// again.
    /// </summary>
    private string? _shownHeading;
    private float _headingWidth;
    private bool _headingMeasuredWithDirection;
    private string? _shownFocus;
    private object? _focusKey;
    /// <summary>
    /// _focusAlpha runs from 0 to 1 and is eased into the readout alpha. _focusSlide runs from 1 to
    /// 0 and eases the readout 10 px in from the left.
    /// </summary>
    private float _focusAlpha;
    private float _focusSlide;
    /// <summary>
    /// Visibility progress from 0 to 1. It is eased into the canvas group alpha so the whole widget
    /// fades in and out.
    /// </summary>
    private float _shown;

    /// <summary>
    /// _targets is refilled by Collect. _candidates is reused every frame and compacted in place so
    /// that its first entries are the kept markers.
    /// </summary>
    private readonly List<Target> _targets = new();
    private readonly List<Target> _candidates = new();
    private readonly Dictionary<object, View> _views = new();
    private readonly Stack<View> _pool = new();
    /// <summary>
    /// Keys of views to release, gathered first because a dictionary cannot be changed while it is
    /// being enumerated.
    /// </summary>
    private readonly List<object> _released = new();
    /// <summary>
    /// Can be called every frame. It returns at once while an instance exists or after a failure,
    /// and waits until the HUD root, health text and local player exist. A throw while building
    /// turns the compass off for the session.
    /// </summary>
    internal static void Ensure()
    {
        if (_instance != null || _failed.IsSet) return;
        var hud = Hud.instance;
        if (hud == null || hud.m_rootObject == null || hud.m_healthText == null || Player.m_localPlayer == null) return;
        try { Create(hud); }
        catch (Exception e) { _failed.Set(); Plugin.Log.LogError("Compass disabled for this session: " + e); }
    }

    /// <summary>
    /// Accessor for Minimap's private m_pins list, bound once in Create.
    /// </summary>
    private static AccessTools.FieldRef<Minimap, List<Minimap.PinData>>? _pins;


    /// <summary>
    /// Builds the widget under the HUD root, anchored at top centre. The canvas group starts at
    /// alpha 0 and blocks no raycasts, so clicks pass through the strip.
    /// </summary>
    private static void Create(Hud hud)
    {
        _pins ??= AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        _triangle ??= TriangleSprite();
        _ring ??= RingSprite();

        var go = new GameObject("CyroTec_Compass", typeof(RectTransform), typeof(CanvasGroup));
        go.transform.SetParent(hud.m_rootObject.transform, false);
        var c = _instance = go.AddComponent<CompassHud>();
        c._hud = hud;
        c._rect = (RectTransform)go.transform;
        c._rect.anchorMin = c._rect.anchorMax = new Vector2(0.5f, 1f);
        c._rect.pivot = new Vector2(0.5f, 1f);
        c._group = go.GetComponent<CanvasGroup>();
        c._group.alpha = 0f;
        c._group.blocksRaycasts = false;
        c._group.interactable = false;

        // The dark band behind the ticks and labels, fading out towards both ends.
        var bandGo = new GameObject("band", typeof(RectTransform), typeof(RawImage));
        // The band stretches across the full widget width through its anchors. Its height covers
        // only the label and tick rows.
        bandGo.transform.SetParent(go.transform, false);
        c._strip = (RectTransform)bandGo.transform;
        c._strip.anchorMin = new Vector2(0f, 1f);
        c._strip.anchorMax = new Vector2(1f, 1f);
        c._strip.pivot = new Vector2(0.5f, 1f);
        c._strip.sizeDelta = new Vector2(0f, LabelRow + TickRow);
        var band = bandGo.GetComponent<RawImage>();
        _band ??= BandTexture();
        band.texture = _band;
        band.raycastTarget = false;

        // 72 ticks at 5 degree steps. Major ticks fall on multiples of 15: i=3 gives 15 degrees
        // (major, 2 px), while i=4 gives 20 degrees (minor, 1 px wide and 55% of the tick row
        // high).
        for (var i = 0; i < 72; i++)
        {
            var tick = HudKit.NewImage("tick" + i * 5, c._strip, HudKit.Parchment);
            var r = tick.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0f);
            r.pivot = new Vector2(0.5f, 0f);
            var major = i * 5 % 15 == 0;
            r.sizeDelta = new Vector2(major ? 2f : 1f, major ? TickRow : TickRow * 0.55f);
            c._ticks.Add(tick);
        }
        for (var i = 0; i < 24; i++)
        {
            // Label styles: 0 is gold; cardinal labels are 18 pt; other multiples of 45 are
            // parchment at 14 pt; every remaining 15 degree step is muted at 12 pt.
            var deg = i * 15;
            var cardinal = deg % 90 == 0;
            var label = HudKit.NewText(hud.m_healthText, c._strip, "label" + deg, TextAlignmentOptions.Bottom,
                deg == 0 ? HudKit.Gold : cardinal || deg % 45 == 0 ? HudKit.Parchment : HudKit.Muted,
                cardinal ? 18f : deg % 45 == 0 ? 14f : 12f);
            var r = label.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0f);
            r.pivot = new Vector2(0.5f, 0f);
            r.sizeDelta = new Vector2(48f, 18f);
            // Raised by the tick row so labels sit on top of the ticks.
            r.anchoredPosition = new Vector2(0f, TickRow);
            c._labels.Add(label);
            c._labelBase[i] = label.color.a;
        }
        // Fills the label text now and again whenever the language changes. OnDestroy removes the
        // handler.
        c.SetLabels();
        L10n.Changed += c.SetLabels;

        // Triangle below the strip at its centre
        var ptr = HudKit.NewImage("pointer", go.transform, HudKit.Gold);
        // The triangle sprite comes to a point at its top, so the pointer points up at the strip.
        // Its width is 1.4 times its height.
        ptr.sprite = _triangle;
        var pr = ptr.rectTransform;
        pr.anchorMin = pr.anchorMax = new Vector2(0.5f, 1f);
        pr.pivot = new Vector2(0.5f, 1f);
        pr.sizeDelta = new Vector2(PointerSize * 1.4f, PointerSize);
        c._pointer = pr;

        c._heading = HudKit.NewText(hud.m_healthText, go.transform, "heading", TextAlignmentOptions.Top, HudKit.Parchment, 15f);
        var hr = c._heading.rectTransform;
        hr.anchorMin = hr.anchorMax = new Vector2(0.5f, 1f);
        hr.pivot = new Vector2(0.5f, 1f);
        hr.sizeDelta = new Vector2(80f, 18f);

        c._focus = HudKit.NewText(hud.m_healthText, go.transform, "focus", TextAlignmentOptions.TopLeft, HudKit.Parchment, 13f);
        c._focusRect = c._focus.rectTransform;
        c._focusRect.anchorMin = c._focusRect.anchorMax = new Vector2(0.5f, 1f);
        // Left pivot, so the readout grows to the right of the heading. UpdateReadout switches it
        // to centred when the heading is off.
        c._focusRect.pivot = new Vector2(0f, 1f);
        c._focusRect.sizeDelta = new Vector2(300f, 18f);
        c._focus.alpha = 0f;
    }

    /// <summary>
    /// Reuses a pooled view by turning it back on, or builds a new set under this widget anchored
    /// to the top centre. UpdateMarkers sets its y position every frame.
    /// </summary>
    private View NewView()
    {
        if (_pool.Count > 0)
        {
            var pooled = _pool.Pop();
            pooled.Rect.gameObject.SetActive(true);
            return pooled;
        }

        var icon = HudKit.NewImage("marker", transform, Color.white);
        icon.preserveAspect = true;
        var rect = icon.rectTransform;
        rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(IconSize, IconSize);
        // Outline with a small down-right offset, acting as a drop shadow.
        var shadow = icon.gameObject.AddComponent<Outline>();
        shadow.effectColor = new Color(0f, 0f, 0f, 0.6f);
        shadow.effectDistance = new Vector2(1f, -1f);

        var ring = HudKit.NewImage("pulse", rect, Color.white);
        ring.sprite = _ring;
        ring.rectTransform.sizeDelta = new Vector2(IconSize, IconSize);
        // First sibling, so the pulse ring is drawn behind the icon.
        ring.transform.SetAsFirstSibling();

        // Points up or down towards the height
        var arrow = HudKit.NewImage("height", rect, HudKit.Parchment);
        // Anchored to the icon's top-right corner. UpdateMarkers turns it 180 degrees for targets
        // below the player.
        arrow.sprite = _triangle;
        var ar = arrow.rectTransform;
        ar.anchorMin = ar.anchorMax = new Vector2(1f, 1f);
        ar.sizeDelta = new Vector2(8f, 6f);
        ar.anchoredPosition = new Vector2(1f, -2f);

        // Points outwards while the marker is held at the edge
        var chevron = HudKit.NewImage("edge", rect, HudKit.Parchment);
        chevron.sprite = _triangle;
        chevron.rectTransform.sizeDelta = new Vector2(9f, 7f);

        // Merge counter at the bottom-right corner, pushed slightly outward.
        var count = HudKit.NewText(_hud.m_healthText, rect, "count", TextAlignmentOptions.BottomRight, HudKit.Parchment, 11f);
        var cr = count.rectTransform;
        cr.anchorMin = cr.anchorMax = new Vector2(1f, 0f);
        cr.pivot = new Vector2(1f, 0f);
        cr.sizeDelta = new Vector2(20f, 12f);
        cr.anchoredPosition = new Vector2(6f, -4f);

        // Top pivot on a bottom anchor, so the distance or name lines hang below the icon.
        var dist = HudKit.NewText(_hud.m_healthText, rect, "distance", TextAlignmentOptions.Top, HudKit.Muted, 10f);
        var dr = dist.rectTransform;
        dr.anchorMin = dr.anchorMax = new Vector2(0.5f, 0f);
        dr.pivot = new Vector2(0.5f, 1f);
        dr.sizeDelta = new Vector2(90f, 11f);
        dr.anchoredPosition = new Vector2(0f, 0f);

        return new View { Rect = rect, Icon = icon, Ring = ring, Arrow = arrow, Chevron = chevron, Count = count, CountRect = cr, Dist = dist };
    }

    /// <summary>
    /// Clears the static instance only if it still points here, so Ensure can build a new compass
    /// afterwards.
    /// </summary>
    private void OnDestroy()
    {
        L10n.Changed -= SetLabels;
        if (_instance == this) _instance = null;
    }
    /// <summary>
    /// Resets the heading width so the next UpdateReadout measures again with the new language's
    /// direction words. Name turns multiples of 45 into wind words, for example 90 into
    /// WindKeys[2]; other labels show the number.
    /// </summary>
    private void SetLabels()
    {
        for (var i = 0; i < _labels.Count; i++)
            if (_labels[i] != null) _labels[i].text = Name(i * 15);
        _headingWidth = 0f;
    }

    /// <summary>World-space corners of the compass, for code that needs to keep clear of it.</summary>
    internal static bool TryGetBounds(out Vector3 min, out Vector3 max)
    {
        // Returns false when no instance exists or the compass is off in the config. The corners
        // cover the whole scaled widget, including the marker row and the heading.
        min = max = Vector3.zero;
        var i = _instance;
        if (i == null || !Compass.Enabled.Value) return false;
        // Corners[0] is the bottom left, Corners[2] the top right
        i._rect.GetWorldCorners(Corners);
        min = Corners[0];
        max = Corners[2];
        return true;
    }

    // --- Update ---

    private void Update()
    {
        // After one failure the widget is destroyed and Ensure will not rebuild it.
        if (_failed.IsSet) return;
        try { Tick(); }
        catch (Exception e)
        {
            _failed.Set();
            Plugin.Log.LogError("Compass disabled for this session after an error: " + e);
            Destroy(gameObject);
        }
    }
    private void Tick()
    {
        // Clamped delta: a 0.2 s hitch advances animations by only 0.05 s.
        var dt = Mathf.Min(Time.unscaledDeltaTime, MaxDt);
        var p = Player.m_localPlayer;
        var cam = GameCamera.instance;
        bool wanted = Compass.Enabled.Value && HudKit.Allowed && p != null && !p.IsDead()
            && cam != null && !Minimap.IsOpen() && !Menu.IsVisible();

        // Full fade takes 0.18 s. At dt 0.016 each frame moves about 0.089.
        _shown = Mathf.MoveTowards(_shown, wanted ? 1f : 0f, dt / 0.18f);
        _group.alpha = Compass.Opacity.Value * Ease(_shown);
        // Fading runs even while the widget is hidden, but everything below is skipped once it is
        // fully hidden or the player or camera is gone.
        if (_shown <= 0f || p == null || cam == null) return;

        var size = Compass.Size.Value;
        // Pixels per degree drive all placement. Example: width 600 with a 120 degree field gives
        // half=60 and 5 px per degree.
        var width = FitWidth(Compass.Width.Value, size);
        var fov = Compass.FieldOfView.Value;
        var half = fov * 0.5f;
        var pxPerDeg = width / fov;

        Layout(MarkerRow, width);
        _rect.localScale = new Vector3(size, size, 1f);

        // Top edge moves below the event bar while one is showing
        var target = TopOffset(size);
        // The first frame jumps straight to the target, so the widget does not glide down from 0.
        if (!_offsetSet) { _offset = target; _offsetSet = true; }
        _offset = Mathf.SmoothDamp(_offset, target, ref _offsetVel, 0.15f, float.PositiveInfinity, dt);
        _rect.anchoredPosition = new Vector2(Compass.OffsetX.Value, _offset);

        // atan2(x, z): atan2(z, x) would show east up
        var fwd = cam.transform.forward;
        // Yaw 0 is +z (north) and 90 is +x (east). A forward vector of (1,0,0) gives atan2(1,0) =
        // 90.
        var yaw = Mathf.Repeat(Mathf.Atan2(fwd.x, fwd.z) * Mathf.Rad2Deg, 360f);
        var animate = Compass.Animations.Value;
        // DeltaAngle gives a signed offset from -180 to 180. Ticks are drawn at 0.8 alpha before
        // edge fading.
        for (var i = 0; i < _ticks.Count; i++)
            PlaceScale(_ticks[i], Mathf.DeltaAngle(yaw, i * 5f), half, pxPerDeg, 0.8f, 1f);

        for (var i = 0; i < _labels.Count; i++)
        {
            var delta = Mathf.DeltaAngle(yaw, i * 15f);
            // Labels grow up to 1.18 at the centre and return to 1 at 14 degrees. At a delta of 7,
            // the smoothstep gives 0.5, so the scale is 1.09.
            var s = animate ? 1f + 0.18f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Abs(delta) / 14f)) : 1f;
            PlaceScale(_labels[i], delta, half, pxPerDeg, _labelBase[i], s);
        }

        // Refresh timing uses Time.time, while motion uses the clamped unscaled delta.
        if (Time.time >= _nextRefresh)
        {
            _nextRefresh = Time.time + RefreshInterval;
            Collect(p);
        }

        // The readout depends on the focus that marker placement picked in this same frame.
        var focus = UpdateMarkers(p, yaw, half, pxPerDeg, width, dt, animate);
        UpdateReadout(yaw, focus, dt, animate);
    }

    /// <summary>
    /// Smoothstep easing: 0.25 maps to 0.156, 0.5 to 0.5, and 1 to 1.
    /// </summary>
    private static float Ease(float t) => t * t * (3f - 2f * t);

    // --- Setup ---

    /// <summary>
    /// Shrinks the widget so that, centred, it keeps clear of the minimap in the corner.
    /// </summary>
    private float FitWidth(float width, float size)
    {
        // Returns the width as asked if there is no RectTransform parent or the size is not
        // positive.
        var parent = _rect.parent as RectTransform;
        if (parent == null || size <= 0f) return width;

        // Keep the minimap's width free on both sides
        float reserved;
        // When the small minimap is active, the reserve is the distance from its left edge to the
        // parent's right edge, plus 16. Otherwise it is a flat 24.
        var map = Minimap.instance;
        if (map != null && map.m_smallRoot != null && map.m_smallRoot.activeInHierarchy)
        {
            ((RectTransform)map.m_smallRoot.transform).GetWorldCorners(Corners);
            // Corners[0] is the minimap's bottom-left corner, taken into the parent's local space.
            var local = parent.InverseTransformPoint(Corners[0]);
            reserved = Mathf.Max(0f, parent.rect.xMax - local.x) + 16f;
        }
        else reserved = 24f;

        // The reserve is kept on both sides and the horizontal offset is counted twice, then the
        // result is divided by the scale. Example: parent 1920 wide, reserve 300, offset 0, size 1
        // gives 1320. The result never goes below 200.
        var limit = (parent.rect.width - 2f * reserved - 2f * Mathf.Abs(Compass.OffsetX.Value)) / size;
        return Mathf.Max(200f, Mathf.Min(width, limit));
    }

    // --- Placement ---

    /// <summary>Places a tick or label by its angle to the view: hidden outside the field, faded towards its edges.</summary>
    private static void PlaceScale(Graphic g, float delta, float half, float pxPerDeg, float alpha, float scale)
    {
        // Edge is 0 at the centre and 1 at the field edge. Past 1 the graphic is switched off.
        // Only x moves; y stays as Create set it.
        var edge = Mathf.Abs(delta) / half;
        var show = edge <= 1f;
        var go = g.gameObject;
        if (go.activeSelf != show) go.SetActive(show);
        if (!show) return;

        var rt = g.rectTransform;
        rt.anchoredPosition = new Vector2(delta * pxPerDeg, rt.anchoredPosition.y);
        rt.localScale = new Vector3(scale, scale, 1f);
        var c = g.color;
        c.a = alpha * EdgeFade(edge);
        g.color = c;
    }

    /// <summary>
    /// 1 up to EdgeFadeStart, then eases to 0 at the field edge. An edge of 0.85 lies halfway
    /// through the band and gives 0.5.
    /// </summary>
    private static float EdgeFade(float edge) =>
        1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(EdgeFadeStart, 1f, edge));

    // --- Markers ---

    private void Collect(Player player)
    {
        // Live players are added first, so their names can stop their map pins from adding a
        // second marker.
        _targets.Clear();

        var map = Minimap.instance;
        // Names of players in view, so their map pins are not added a second time
        var names = new HashSet<string>();

        // Dead players and the local player are skipped.
        if (Compass.Friends.Value)
            foreach (var other in Player.GetAllPlayers())
            {
                if (other == null || other == player || other.IsDead()) continue;
                var name = other.GetPlayerName();
                names.Add(name);
                _targets.Add(new Target
                {
                    Key = "friend:" + name,
                    Live = other.transform,
                    Icon = PlayerIcon(map),
                    Color = FriendColor(name),
                    Name = name,
                    Friend = true,
                });
            }

        // With no minimap or with Game.m_noMap set, only live friends are tracked.
        if (map == null || Game.m_noMap) return;
        var range = Compass.PinRange.Value;
        var here = player.transform.position;

        // Pins without an icon are skipped.
        foreach (var pin in _pins!(map))
        {
            if (pin == null || pin.m_icon == null) continue;
            bool show;
            switch (pin.m_type)
            {
                case Minimap.PinType.Player:
                    // A player pin gets the same "friend:" key as the live player would, so its
                    // view carries on if the player leaves view. It is skipped while that name is
                    // already tracked live.
                    if (!Compass.Friends.Value || names.Contains(pin.m_name)) continue;
                    _targets.Add(new Target { Key = "friend:" + pin.m_name, Pin = pin, Icon = pin.m_icon,
                        Color = FriendColor(pin.m_name), Name = pin.m_name, Friend = true });
                    continue;
                // Pings and friend pins bypass the range check.
                case Minimap.PinType.Ping:
                    if (!Compass.Pings.Value) continue;
                    _targets.Add(new Target { Key = pin, Pin = pin, Icon = pin.m_icon, Color = Color.white,
                        Name = Localization.instance.Localize(pin.m_name), Ping = true });
                    continue;
                case Minimap.PinType.Bed: show = Compass.Bed.Value; break;
                case Minimap.PinType.Death: show = Compass.Tombstone.Value; break;
                case Minimap.PinType.Boss: show = Compass.Bosses.Value; break;
                case Minimap.PinType.Icon0:
                case Minimap.PinType.Icon1:
                case Minimap.PinType.Icon2:
                case Minimap.PinType.Icon3:
                case Minimap.PinType.Icon4: show = Compass.Pins.Value; break;
                // Any pin type not listed is ignored.
                default: continue;
            }
            // The 5% margin keeps pins just past range, so UpdateMarkers can fade them through the
            // 85% to 100% band.
            if (!show || Utils.DistanceXZ(pin.m_pos, here) > range * 1.05f) continue;
            _targets.Add(new Target { Key = pin, Pin = pin, Icon = pin.m_icon, Color = Color.white, Name = PinName(pin) });
        }
    }

    /// <summary>Positions all markers, merges overlapping ones and returns the one nearest the centre of view.</summary>
    private Target? UpdateMarkers(Player player, float heading, float half, float pxPerDeg, float width, float dt, bool animate)
    {
        // Screen x is clamped to edgeX. With width 600, that is 300 - 10 - 6 = 284.
        var here = player.transform.position;
        var range = Compass.PinRange.Value;
        var edgeX = width * 0.5f - IconSize * 0.5f - 6f;

        _candidates.Clear();
        foreach (var t in _targets)
        {
            // Drops targets whose live transform is destroyed (Unity null) and that have no pin.
            if (t.Live == null && t.Pin == null) {
                continue; 
            }

            t.Pos = t.Position;
            var d = t.Pos - here;
            // Distance is horizontal only; height is handled by the arrow.
            t.Distance = new Vector2(d.x, d.z).magnitude;
            t.Delta = Mathf.DeltaAngle(heading, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);

            // Outside the field only friends stay, held at the edge
            var edge = Mathf.Abs(t.Delta) / half;
            // Friends outside the field are kept and clamped to the edge. Everything else outside
            // it is dropped.
            if (edge > 1f && !t.Friend) {
                continue;
            }

            var raw = t.Delta * pxPerDeg;
            t.Clamped = Mathf.Abs(raw) > edgeX;
            t.X = Mathf.Clamp(raw, -edgeX, edgeX);
            // Friends never fall below 0.8 alpha.
            t.Alpha = t.Friend ? Mathf.Max(0.8f, EdgeFade(edge)) : EdgeFade(edge);
            // Ordinary pins fade over the last 15% of range. With range 100, a pin at 92.5 m gets
            // half its alpha.
            if (!t.Friend && !t.Ping) t.Alpha *= 1f - Mathf.InverseLerp(range * 0.85f, range, t.Distance);
            // Ordinary pins shrink from 1 to 0.75 as distance reaches the range. Friends and pings
            // stay at 1.
            t.Scale = t.Friend || t.Ping ? 1f : Mathf.Lerp(1f, 0.75f, Mathf.Clamp01(t.Distance / range));
            t.Count = 1;
            if (t.Alpha <= 0.02f) {
                 continue; 
            }
            _candidates.Add(t);
        }

        // Ping stays on top at any distance, friends above pins
        _candidates.Sort((a, b) =>
        {
            // Order is pings first, then friends, then pins, with the nearest first inside each
            // group.
            int Order(Target x) => x.Ping ? 0 : x.Friend ? 1 : 2;
            var od = Order(a).CompareTo(Order(b));
            return od != 0 ? od : a.Distance.CompareTo(b.Distance);
        });

        // Overlapping icons collapse into a counter on the one that is kept
        var cap = Compass.MaxMarkers.Value;
        // Greedy merge in that order. Each candidate joins the first kept marker within minGap and
        // raises its count. Otherwise it is kept while under the cap, and dropped beyond it. The
        // gap is 25 px plain, 45 with distances, 46 with names (IconSize 20).
        var showingDist = Compass.Distance.Value == Compass.DistanceMode.AllMarkers;
        var namesInRow = Compass.FriendNames.Value == Compass.NameMode.Always;
        var minGap = namesInRow ? 46f : showingDist ? IconSize * 2f + 5f : IconSize + 5f;
        var kept = 0;
        for (var i = 0; i < _candidates.Count; i++)
        {
            var c = _candidates[i];
            var merged = -1;
            for (var k = 0; k < kept; k++)
                if (Mathf.Abs(_candidates[k].X - c.X) < minGap) { merged = k; break; }
            if (merged >= 0) _candidates[merged].Count++;
            else if (kept < cap) _candidates[kept++] = c;
        }

        // The kept markers are candidates[0..kept), the same objects that the loop below stores into their views
        Target? focus = null;
        // Focus is the kept marker closest to the centre, and only if it lies within FocusDegrees.
        var closest = FocusDegrees;
        for (var i = 0; i < kept; i++)
        {
            if (Mathf.Abs(_candidates[i].Delta) < closest) { closest = Mathf.Abs(_candidates[i].Delta); focus = _candidates[i]; }
        }

        foreach (var v in _views.Values) v.Seen = false;

        var heightMeters = Compass.HeightArrowMeters.Value;
        for (var i = 0; i < kept; i++)
        {
            var t = _candidates[i];
            // A new view starts invisible at scale 0.4 when animating, so the spring pops it in.
            if (!_views.TryGetValue(t.Key, out var v))
            {
                v = NewView();
                _views[t.Key] = v;
                v.Alpha = 0f;
                v.Scale = animate ? 0.4f : t.Scale;
                v.ScaleVel = 0f;
                v.ArrowAlpha = v.ChevronAlpha = 0f;
                v.ShownCount = 1; v.Count.text = "";
                v.ShownDist = ""; v.Dist.text = "";
                v.PulsePhase = UnityEngine.Random.value;
            }

            v.Seen = true;
            v.WorldPos = t.Pos;
            v.Friend = t.Friend;
            v.Ping = t.Ping;
            v.TargetAlpha = t.Alpha;
            // The focus marker is drawn larger only while animations are on.
            v.TargetScale = t.Scale * (animate && t == focus ? FocusScale : 1f);
            if (v.Icon.sprite != t.Icon) v.Icon.sprite = t.Icon;
            // Keeps the icon's current alpha, which Animate drives on its own.
            v.Icon.color = new Color(t.Color.r, t.Color.g, t.Color.b, v.Icon.color.a);

            // The icon centre sits half an icon plus 2 px below the widget's top.
            v.Rect.anchoredPosition = new Vector2(t.X, -IconSize * 0.5f - 2f);

            // Little arrows for above and below, only beside the marker
            var dy = t.Pos.y - here.y;
            // The arrow shows only if it is turned on (above 0), both points share the same
            // interior state, and the height gap reaches the setting. With a setting of 10 and dy
            // of -12, it shows pointing down.
            var above = dy > 0f;
            var sameLevel = Character.InInterior(t.Pos) == Character.InInterior(here);
            var wantArrow = heightMeters > 0f && sameLevel && Mathf.Abs(dy) >= heightMeters ? 1f : 0f;
            v.ArrowAlpha = Mathf.MoveTowards(v.ArrowAlpha, wantArrow, dt / 0.2f);
            v.Arrow.rectTransform.localEulerAngles = new Vector3(0f, 0f, above ? 0f : 180f);

            // The chevron fades in while clamped and sits 16 px out on the clamped side, rotated
            // to point outward.
            v.ChevronAlpha = Mathf.MoveTowards(v.ChevronAlpha, t.Clamped ? 1f : 0f, dt / 0.2f);
            const float pad = 16f;
            var toRight = t.X > 0f;
            var cr = v.Chevron.rectTransform;
            cr.anchoredPosition = new Vector2(toRight ? pad : -pad, 0f);
            cr.localEulerAngles = new Vector3(0f, 0f, toRight ? -90f : 90f);

            // Distance under the marker when there is room for it, the name with it for a friend
            var distText = showingDist ? FormatDistance(t.Distance) : "";
            // In two-line mode the name goes above the distance, or stands alone when distances
            // are off.
            var twoLines = namesInRow && t.Friend;
            if (twoLines) distText = distText.Length > 0 ? t.Name + "\n" + distText : t.Name!;
            var wantColor = twoLines ? t.Color : HudKit.Muted;
            // Only RGB is compared and copied, so the alpha that Animate sets is kept.
            if (v.Dist.color.r != wantColor.r || v.Dist.color.g != wantColor.g || v.Dist.color.b != wantColor.b)
                v.Dist.color = new Color(wantColor.r, wantColor.g, wantColor.b, v.Dist.color.a);
            if (distText != v.ShownDist)
            {
                v.ShownDist = distText;
                v.Dist.text = distText;
            }

            // The count shows only above 1. A change starts a punch that scales the counter up to
            // 1.5.
            if (t.Count != v.ShownCount)
            {
                v.ShownCount = t.Count;
                v.Count.text = t.Count > 1 ? t.Count.ToString() : "";
                v.CountPunch = animate ? 1f : 0f;
            }
        }

        // Markers no longer kept fade out where their target lies, then go back to the pool.
        _released.Clear();
        // Unkept views aim for alpha 0 and, when animating, scale 0.6. Their x follows their last
        // world bearing, clamped to half the width.
        foreach (var kv in _views)
        {
            var v = kv.Value;
            if (v.Seen) continue;

            v.TargetAlpha = 0f;
            v.TargetScale = animate ? 0.6f : v.TargetScale;
            var d = v.WorldPos - here;
            var delta = Mathf.DeltaAngle(heading, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg);
            v.Rect.anchoredPosition = new Vector2(Mathf.Clamp(delta * pxPerDeg, -width * 0.5f, width * 0.5f), -IconSize * 0.5f - 2f);
            v.ArrowAlpha = Mathf.MoveTowards(v.ArrowAlpha, 0f, dt / 0.2f);
            v.ChevronAlpha = Mathf.MoveTowards(v.ChevronAlpha, 0f, dt / 0.2f);
        }
        foreach (var kv in _views)
        {
            // Every view is animated. Unseen ones are marked for release once their alpha is down
            // to 0.01.
            Animate(kv.Value, dt, animate);
            if (!kv.Value.Seen && kv.Value.Alpha <= 0.01f) _released.Add(kv.Key);
        }
        foreach (var k in _released)
        {
            var v = _views[k];
            _views.Remove(k);
            v.Rect.gameObject.SetActive(false);
            _pool.Push(v);
        }

        return focus;
    }

    /// <summary>
    /// Alpha uses frame-rate independent smoothing, faster in (10) than out (8). At dt 0.016,
    /// fading in covers about 15% of the gap per frame. Within 0.003 it snaps to the target.
    /// </summary>
    private static void Animate(View v, float dt, bool animate)
    {
        var speed = v.TargetAlpha > v.Alpha ? 10f : 8f;
        v.Alpha = Mathf.Lerp(v.Alpha, v.TargetAlpha, 1f - Mathf.Exp(-speed * dt));
        if (Mathf.Abs(v.Alpha - v.TargetAlpha) < 0.003f) v.Alpha = v.TargetAlpha;

        if (animate)
        {
            // Spring with stiffness 240 and damping exp(-20 dt). It can overshoot, which gives the
            // pop. Without animations the scale is set at once.
            v.ScaleVel += (v.TargetScale - v.Scale) * 240f * dt;
            v.ScaleVel *= Mathf.Exp(-20f * dt);
            v.Scale += v.ScaleVel * dt;
        }
        else v.Scale = v.TargetScale;
        v.Rect.localScale = new Vector3(v.Scale, v.Scale, 1f);

        var c = v.Icon.color;
        c.a = v.Alpha;
        v.Icon.color = c;
        // Arrow and chevron alpha are scaled by the marker's alpha, so they fade along with it.
        SetAlpha(v.Arrow, v.ArrowAlpha * v.Alpha);
        SetAlpha(v.Chevron, v.ChevronAlpha * v.Alpha * 0.9f);

        // The punch decays to 0 over RefreshInterval.
        v.CountPunch = Mathf.MoveTowards(v.CountPunch, 0f, dt / RefreshInterval);
        var punch = 1f + 0.5f * Ease(v.CountPunch);
        v.CountRect.localScale = new Vector3(punch, punch, 1f);
        v.Count.alpha = v.Alpha;
        v.Dist.alpha = v.Alpha * 0.9f;

        // A ring around a ping that keeps expanding and fading
        var pulsing = v.Ping && animate;
        // One cycle takes 1.4 s. The ring eases out from scale 1 to 2.3 while its alpha falls from
        // 0.7 by (1-e)^2.
        if (v.Ring.gameObject.activeSelf != pulsing) v.Ring.gameObject.SetActive(pulsing);
        if (pulsing)
        {
            v.PulsePhase = Mathf.Repeat(v.PulsePhase + dt / 1.4f, 1f);
            var e = v.PulsePhase;
            var ringScale = 1f + 1.3f * (1f - (1f - e) * (1f - e));
            v.Ring.rectTransform.localScale = new Vector3(ringScale, ringScale, 1f);
            SetAlpha(v.Ring, 0.7f * (1f - e) * (1f - e) * v.Alpha);
        }
    }

    private static void SetAlpha(Graphic g, float a)
    {
        // Graphics at or below 0.005 alpha are switched off instead of drawn transparent.
        var show = a > 0.005f;
        if (g.gameObject.activeSelf != show) g.gameObject.SetActive(show);
        if (!show) return;
        var c = g.color;
        c.a = a;
        g.color = c;
    }

    // --- Readout: heading and nearest pinged thing ---

    private readonly List<string> _focusParts = new(3);

    private void UpdateReadout(float heading, Target? focus, float dt, bool animate)
    {
        var showHeading = Compass.Heading.Value;
        if (_heading.gameObject.activeSelf != showHeading) _heading.gameObject.SetActive(showHeading);

        if (showHeading)
        {
            // Rounding can give 360, and % 360 turns it into 0. For example, 359.6 becomes 0.
            var deg = Mathf.RoundToInt(heading) % 360;
            var text = Compass.HeadingDirection.Value
                ? deg + " <size=80%><color=#" + ColorUtility.ToHtmlStringRGB(HudKit.Muted) + ">" + Direction(deg) + "</color></size>"
                : deg.ToString();
            if (text != _shownHeading)
            {
                _shownHeading = text;
                _heading.text = text;
            }
        }

        // Measured at the widest direction, so the readout beside it does not jump as the text changes
        var description = Compass.HeadingDirection.Value;
        // The width is taken from the widest of "000" and each direction word, so the readout
        // beside it stays put. It is measured again when the direction setting changes or
        // SetLabels resets it.
        if (description != _headingMeasuredWithDirection || _headingWidth <= 0f)
        {
            _headingMeasuredWithDirection = description;
            _headingWidth = _heading.GetPreferredValues("000").x;
            if (description)
                foreach (var key in WindKeys)
                    _headingWidth = Mathf.Max(_headingWidth, _heading.GetPreferredValues("000 <size=80%>" + L10n.T(key) + "</size>").x);
        }

        // The readout starts 10 px right of the heading's half width, or at the centre when the
        // heading is hidden.
        var offset = showHeading ? _headingWidth * 0.5f + 10f : 0f;

        var distMode = Compass.Distance.Value;
        // Needs a focus and either focus info or a distance mode. Without a focus the key is
        // cleared, so the next focus slides in again.
        var showReadout = focus != null && (Compass.FocusInfo.Value || distMode != Compass.DistanceMode.Off);
        if (showReadout)
        {
            // A new focus restarts the slide, and a bright readout drops to 0.35 so the change is
            // visible.
            if (!Equals(focus!.Key, _focusKey))
            {
                _focusKey = focus.Key;
                _focusSlide = animate ? 1f : 0f;
                if (_focusAlpha > 0.5f && animate) _focusAlpha = 0.35f;
            }

            var muted = ColorUtility.ToHtmlStringRGB(HudKit.Muted);
            // A friend's name only while friend names are not turned off
            string? name = Compass.FocusInfo.Value && (!focus.Friend || Compass.FriendNames.Value != Compass.NameMode.Off) ? focus.Name : null;
            string? dist = distMode != Compass.DistanceMode.Off ? FormatDistance(focus.Distance) : null;
            // Count 3 reports two more.
            string? extra = Compass.FocusInfo.Value && focus.Count > 1 ? L10n.T("compass_more", (focus.Count - 1).ToString()) : null;
            _focusParts.Clear();
            if (!string.IsNullOrEmpty(name)) _focusParts.Add(name);
            // The distance is muted only when it follows a name.
            if (dist != null) _focusParts.Add(_focusParts.Count > 0 ? "<color=#" + muted + ">" + dist + "</color>" : dist);
            if (extra != null) _focusParts.Add("<color=#" + muted + "><size=85%>" + extra + "</size></color>");
            var text = string.Join("  ", _focusParts);
            if (text != _shownFocus)
            {
                _shownFocus = text;
                _focus.text = text;
            }
            _focus.color = focus.Friend ? focus.Color : HudKit.Parchment;
        }
        else _focusKey = null;

        // Fades in over 0.15 s and out over RefreshInterval.
        _focusAlpha = Mathf.MoveTowards(_focusAlpha, showReadout ? 1f : 0f, dt / (showReadout ? 0.15f : RefreshInterval));
        _focusSlide = Mathf.MoveTowards(_focusSlide, 0f, dt / 0.2f);
        _focus.alpha = Ease(_focusAlpha);
        // Sits right of the heading, or centred in its place when that is turned off
        _focusRect.pivot = new Vector2(showHeading ? 0f : 0.5f, 1f);
        _focus.alignment = showHeading ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Top;
        _focusRect.anchoredPosition = new Vector2(offset - 10f * Ease(_focusSlide), _focusRect.anchoredPosition.y);
    }

    // Lowest screen y of a rect's corners.
    private static float ScreenBottom(RectTransform? rt)
    {
        // float.MaxValue stands for no rect. Overlay canvases use a null camera for the screen
        // conversion.
        if (rt == null) return float.MaxValue;
        var canvas = rt.GetComponentInParent<Canvas>();
        var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        rt.GetWorldCorners(Corners);
        var bottom = float.MaxValue;
        foreach (var c in Corners) bottom = Mathf.Min(bottom, RectTransformUtility.WorldToScreenPoint(cam, c).y);
        return bottom;
    }

    private float _offsetVel;
    private float _offset;
    private bool _offsetSet;

    /// <summary>Top offset of the widget, pushed down below the event bar while one is showing.</summary>
    private float TopOffset(float size)
    {
        // Default offset is -8 plus the configured OffsetY. It is kept when there is no event bar
        // or the screen point cannot be converted.
        var offset = -8f + Compass.OffsetY.Value;
        if (_rect.parent is not RectTransform parent) return offset;

        var screenTop = float.MaxValue;
        var hudRef = Hud.instance;
        if (hudRef != null && hudRef.m_eventBar != null && hudRef.m_eventBar.activeInHierarchy)
            screenTop = Mathf.Min(screenTop, ScreenBottom(hudRef.m_eventBar.transform as RectTransform));
        if (screenTop == float.MaxValue) return offset;

        var canvas = _rect.GetComponentInParent<Canvas>();
        var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        // The event bar's bottom, at mid screen, is taken into parent space. Example: with parent
        // yMax 540 and local.y 460, the result is -86, below the default -8, so the lower one
        // wins.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, new Vector2(Screen.width * 0.5f, screenTop), cam, out var local)) return offset;
        // Local coordinates grow upwards and this widget hangs down from its top edge
        return Mathf.Min(offset, local.y - parent.rect.yMax - 6f);
    }

    private void Layout(float markerRow, float width)
    {
        // Size is set every frame because the width can change. Parts move only when the marker
        // row changes. A marker row of 24 gives pointerTop 49 and a height of 76.
        var pointerTop = markerRow + LabelRow + TickRow;
        var height = pointerTop + PointerSize + HeadingRow;
        _rect.sizeDelta = new Vector2(width, height);
        if (Mathf.Approximately(markerRow, _markerRow)) return;
        _markerRow = markerRow;

        _strip.anchoredPosition = new Vector2(0f, -markerRow);
        _pointer.anchoredPosition = new Vector2(0f, -pointerTop);
        var headingY = -(pointerTop + PointerSize);
        _heading.rectTransform.anchoredPosition = new Vector2(0f, headingY);
        // The focus readout sits 1 px above the heading's top.
        _focusRect.anchoredPosition = new Vector2(_focusRect.anchoredPosition.x, headingY - 1f);
    }

    internal static string FormatDistance(float meters)
    {
        // From 1000 m up it shows km with one decimal, so 1234 reads as 1.2. Below that, metres
        // are rounded to steps of 10, 5 or 1: 237 gives 240, 73 gives 75, 12 stays 12.
        if (meters >= 1000f) return L10n.T("unit_km", L10n.Num(meters / 1000f, "0.0"));
        var step = meters >= 200f ? 10f : meters >= 50f ? 5f : 1f;
        return L10n.T("unit_m", (Mathf.RoundToInt(meters / step) * (int)step).ToString());
    }

    private static string Name(int deg) => deg % 45 == 0 ? L10n.T(WindKeys[deg / 45]) : deg.ToString();
    /// <summary>
    /// Rounds to the nearest 45 degree wind: 100 gives index 2; 350 gives 8, which % 8 turns into
    /// 0.
    /// </summary>
    private static string Direction(int deg) => L10n.T(WindKeys[Mathf.RoundToInt(deg / 45f) % 8]);

    private static string PinName(Minimap.PinData pin)
    {
        // Pins without a name fall back to the localised bed name for beds, and to an empty string
        // otherwise.
        if (!string.IsNullOrEmpty(pin.m_name)) return Localization.instance.Localize(pin.m_name);
        return pin.m_type == Minimap.PinType.Bed ? Localization.instance.Localize("$piece_bed") : "";
    }

    private Sprite? _playerIcon;
    private Hud _hud = null!;
    private float _nextRefresh;

    private Sprite PlayerIcon(Minimap? map)
    {
        // The minimap's Player icon is cached once found. Until then the triangle is returned
        // without being cached, so the search is repeated.
        if (_playerIcon != null || map == null) return _playerIcon != null ? _playerIcon! : _triangle!;
        foreach (var icon in map!.m_icons)
            if (icon.m_name == Minimap.PinType.Player) { _playerIcon = icon.m_icon; return icon.m_icon; }
        return _triangle!;
    }

    private static Color FriendColor(string name)
    {
        // Hash that multiplies by 31. It may wrap on overflow; the mask keeps the index
        // non-negative. A null name hashes as empty, giving the first colour.
        var h = 0;
        foreach (var ch in name ?? "") h = h * 31 + ch;
        return FriendColors[(h & 0x7fffffff) % FriendColors.Length];
    }

    private static Sprite TriangleSprite()
    {
        var tex = new Texture2D(32, 24, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        for (var y = 0; y < 24; y++)
            for (var x = 0; x < 32; x++)
            {
                // d is the triangle's half width at this row minus the pixel's distance from the
                // centre. The bottom row is widest and it narrows to a point at the top; clamping
                // d gives a one-pixel soft edge.
                var d = (1f - (y + 0.5f) / 24f) * 32f * 0.5f - Mathf.Abs(x + 0.5f - 16f);
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(d)));
            }
        tex.Apply();
        return Sprite.Create(tex, new Rect(0f, 0f, 32f, 24f), new Vector2(0.5f, 0.5f));
    }

    // --- Textures ---

    private static Sprite RingSprite()
    {
        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        const float Radius = 30f, Width = 3f;
        for (var y = 0; y < 64; y++)
            for (var x = 0; x < 64; x++)
            {
                var d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(32f, 32f));
                // Alpha is 2 minus the distance from radius 28.5, clamped. It is full within 1 px
                // of that circle and zero 2 px away.
                var a = Mathf.Clamp01(Width * 0.5f - Mathf.Abs(d - (Radius - Width * 0.5f)) + 0.5f);
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
        tex.Apply();
        return Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
    }

    // A dark horizontal gradient, solid through the middle and fading out towards both ends.
    private static Texture2D BandTexture()
    {
        // Clamp wrap keeps the edge pixels from bleeding across when the 128x1 gradient is
        // stretched.
        var tex = new Texture2D(128, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
        for (var x = 0; x < 128; x++)
        {
            // 0 through the middle, 1 at the end
            var end = Mathf.Abs((x + 0.5f) / 128f * 2f - 1f);
            // Alpha stays 0.35 across the middle half (end up to 0.5) and eases to 0 at both ends.
            var a = 0.35f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 1f, end)));
            tex.SetPixel(x, 0, new Color(0f, 0f, 0f, a));
        }
        tex.Apply();
        return tex;
    }
}
