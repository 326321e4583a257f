/*
 * Shows a day and night bar on the HUD: a colored strip for the whole day cycle, a marker at the
 * current time, sun and moon icons, and up to three labels for the day number, a 24-hour clock and
 * a countdown to dusk or dawn. DayNightBar binds the settings and turns network time into a
 * fraction of the day. A Harmony postfix on Hud.Update calls DayNightBarHud.Ensure every frame,
 * which builds one HUD object once the HUD and the local player exist. That object's LateUpdate
 * fades the bar in or out, redoes sizes and the strip texture only when their settings change,
 * places the bar, and refreshes the text. A shared fail flag turns the feature off for the rest of
 * the session after any exception while building or updating.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CyroTec.Features;

internal static class DayNightBar
{
    /// <summary>
    /// Every entry stays null until BindConfig runs, and the Hud patch and Tick read them through
    /// .Value each frame.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> Countdown;
    internal static ConfigEntry<float> DuskWarningSeconds;
    internal static ConfigEntry<bool> DayNumber;
    internal static ConfigEntry<bool> Clock;
    internal static ConfigEntry<int> BarHeight;
    internal static ConfigEntry<float> Size;
    internal static ConfigEntry<float> Opacity;
    internal static ConfigEntry<Color> DayColor;
    internal static ConfigEntry<Color> NightColor;
    internal static ConfigEntry<Place> Placement;
    internal static ConfigEntry<float> Width;
    internal static ConfigEntry<float> AnchorX;
    internal static ConfigEntry<float> AnchorY;
    internal static ConfigEntry<float> OffsetX;
    internal static ConfigEntry<float> OffsetY;

    private const string Section = "Day Night Bar";

    // Fractions of the day at which day begins and ends.
    internal const float Dawn = 0.15f;
    /// <summary>
    /// With a 1800-second day, the day part lasts 0.7 * 1800 = 1260 seconds and the night 540,
    /// split into 270 before dawn and 270 after dusk.
    /// </summary>
    internal const float Dusk = 0.85f;

    /// <summary>
    /// AboveMinimap falls back to the top right corner whenever the small minimap is not active in
    /// the hierarchy.
    /// </summary>
    internal enum Place
    {
        AboveMinimap,
        TopCenter,
        Custom,
    }

    internal static void BindConfig(ConfigFile config)
    {
        Enabled = config.Bind(Section, "Enabled", true,
            "A day and night bar on the minimap: the time of day and how long until dusk or dawn.");
        Countdown = config.Bind(Section, "Countdown", true,
            ConfigText.Desc("Time left until dusk by day, or dawn by night.", null, "Text"));
        // A value of 0 never triggers, because by day the seconds left until dusk are always above
        // zero.
        DuskWarningSeconds = config.Bind(Section, "DuskWarningSeconds", 60f,
            ConfigText.Desc("The dusk countdown turns orange this many seconds before night. 0 = never.",
                new AcceptableValueRange<float>(0, 300), "Text", () => Countdown.Value, "Countdown is on", 5f));
        DayNumber = config.Bind(Section, "DayNumber", true, ConfigText.Desc("The day number.", null, "Text"));
        Clock = config.Bind(Section, "Clock", false,
            ConfigText.Desc("The time as a 24-hour clock. 06:00 is sunrise, 18:00 sunset.", null, "Text"));
        BarHeight = config.Bind(Section, "BarHeight", 10,
            ConfigText.Desc("Bar height in HUD pixels.", new AcceptableValueRange<int>(6, 18), "Look"));
        Size = config.Bind(Section, "Size", 1f,
            ConfigText.Desc("Text and icon size.", new AcceptableValueRange<float>(0.75f, 1.5f), "Look", null, null, 0.05f));
        Opacity = config.Bind(Section, "Opacity", 1f,
            ConfigText.Desc("1 is solid; lower shows the game through it.", new AcceptableValueRange<float>(0.2f, 1f), "Look", null, null, 0.05f));
        DayColor = config.Bind(Section, "DayColor", new Color(0.86f, 0.68f, 0.32f, 0.85f),
            ConfigText.Desc("Color of the day part.", null, "Look"));
        NightColor = config.Bind(Section, "NightColor", new Color(0.13f, 0.17f, 0.36f, 0.9f),
            ConfigText.Desc("Color of the night part.", null, "Look"));
        Placement = config.Bind(Section, "Placement", Place.AboveMinimap,
            ConfigText.Desc("Above Minimap: along its top edge, or the top right corner without a minimap. " +
              "Top Center: under the compass. Custom: at Anchor X and Anchor Y.", null, "Placement"));
        // Ignored while the bar sits on the minimap, where Place derives the width from the map's
        // own rect.
        Width = config.Bind(Section, "Width", 220f,
            ConfigText.Desc("Bar width in HUD pixels. On the minimap it matches the minimap instead.",
                new AcceptableValueRange<float>(120, 600), "Placement", null, null, 10f));
        AnchorX = config.Bind(Section, "AnchorX", 0.85f,
            ConfigText.Desc("Center of the bar. 0 is the left of the screen, 1 the right.",
                new AcceptableValueRange<float>(0, 1), "Placement", () => Placement.Value == Place.Custom,
                "Placement is Custom", 0.01f));
        AnchorY = config.Bind(Section, "AnchorY", 0.95f,
            ConfigText.Desc("Bottom of the bar. 0 is the bottom of the screen, 1 the top.",
                new AcceptableValueRange<float>(0, 1), "Placement", () => Placement.Value == Place.Custom,
                "Placement is Custom", 0.01f));
        OffsetX = config.Bind(Section, "OffsetX", 0f,
            ConfigText.Desc("Move left (-) or right (+), in HUD pixels.", new AcceptableValueRange<float>(-400, 400), "Placement"));
        OffsetY = config.Bind(Section, "OffsetY", 0f,
            ConfigText.Desc("Move down (-) or up (+), in HUD pixels.", new AcceptableValueRange<float>(-400, 400), "Placement"));
    }

    /// Time of day in game seconds, so the bar matches the sky it reads.
    internal static bool TryGetTime(out float fraction, out float dayLength, out int day)
    {
        // The outputs are zeroed first so callers get defined values even when this returns false.
        fraction = 0;
        dayLength = 0;
        day = 0;
        var env = EnvMan.instance;
        var net = ZNet.instance;
        // A zero or negative day length is refused here, so the division below never divides by
        // zero.
        if (env == null || net == null || env.m_dayLengthSec <= 0)
        {
            return false;
        }
        double seconds = net.GetTimeSeconds();
        dayLength = env.m_dayLengthSec;
        // Modulo and division run left to right: 4500 seconds with a 1800-second day gives 900 /
        // 1800 = 0.5, midday.
        fraction = (float)(seconds % dayLength / dayLength);
        day = env.GetDay();
        return true;
    }

    /// The day's fraction mapped onto a clock: dawn at a quarter, noon at a half, dusk at
    /// three quarters. Linear between dawn and dusk and across each part of the night.
    internal static float SunFraction(float f)
    {
        // Both bounds are inclusive; f = 0.5 gives 0.25 + 0.35 / 0.7 * 0.5 = 0.5 (noon), and f =
        // Dusk gives 0.75, the same value the last branch gives there, so the mapping is
        // continuous.
        if (f >= Dawn && f <= Dusk)
        {
            return 0.25f + (f - Dawn) / (Dusk - Dawn) * 0.5f;
        }
        // Only reached for f below Dawn: f = 0.075 gives 0.125, three o'clock.
        if (f < 0.5f)
        {
            return f / Dawn * 0.25f;
        }
        // After dusk: f = 0.925 gives 0.75 + 0.075 / 0.15 * 0.25 = 0.875, and f near 1 approaches
        // 1.
        return 0.75f + (f - Dusk) / (1 - Dusk) * 0.25f;
    }

    /// Called from Hud.Update, like the other HUD pieces.
    [HarmonyPatch(typeof(Hud), "Update")]
    private static class EnsureOnHud
    {
        /// <summary>
        /// Runs every HUD frame; Ensure returns at once when a bar exists or the fail flag is set.
        /// Turning Enabled off later does not remove the bar; Tick fades it out.
        /// </summary>
        private static void Postfix()
        {
            if (Enabled.Value)
            {
                DayNightBarHud.Ensure();
            }
        }
    }
}

/// <summary>
/// Only one instance is kept in _instance; it owns its strip texture and font materials, while the
/// sun and moon textures are shared by every instance.
/// </summary>
internal class DayNightBarHud : MonoBehaviour
{
    private static readonly Color NightText = new Color(0.70f, 0.78f, 1f, 1f);

    private static DayNightBarHud _instance;
    /// <summary>
    /// Shared by Ensure and LateUpdate: once set, no new bar is built and an existing one stops
    /// updating.
    /// </summary>
    private static readonly HudKit.FailFlag _failed = new HudKit.FailFlag();
    /// <summary>
    /// Reused buffer for GetWorldCorners, which fills it as bottom-left, top-left, top-right,
    /// bottom-right.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];

    /// <summary>
    /// Shrinks the bar on each side when it takes the minimap's width.
    /// </summary>
    private const float Inset = 6f;
    private const float Above = 6f;
    private const float TextHeight = 18f;
    private const float TextGap = 1f;
    /// <summary>
    /// Least free space kept between neighbouring labels before FitLabels hides one.
    /// </summary>
    private const float LabelGap = 10f;
    private const float CornerMargin = 24f;

    /// <summary>
    /// Texels across the strip; each stands for 1/256 of the day.
    /// </summary>
    private const int StripWidth = 256;

    /// Shared for the whole session.
    private static Texture2D _sun;
    private static Texture2D _moon;

    private RectTransform _rect;
    private CanvasGroup _group;
    private RawImage _strip;
    private Texture2D _stripTex;
    /// <summary>
    /// The colors the current strip texture was built from, compared each frame to skip rebuilding.
    /// </summary>
    private Color _stripDay;
    private Color _stripNight;
    private RectTransform _sunIcon;
    private RectTransform _moonLeft;
    private RectTransform _moonRight;
    private RectTransform _marker;
    private TMP_Text _left;
    private TMP_Text _center;
    private TMP_Text _right;
    /// <summary>
    /// Per-label material instances, kept so OnDestroy can free them.
    /// </summary>
    private readonly List<Material> _materials = new List<Material>();

    /// <summary>
    /// Start at -1 so the first Layout call always runs; the configured ranges never produce these
    /// values.
    /// </summary>
    private int _height = -1;
    private float _size = -1;

    internal static void Ensure()
    {
        if (_instance != null || _failed.IsSet)
        {
            return;
        }
        var hud = Hud.instance;
        // Waits until the HUD root, the health text used as the label template, and the local
        // player all exist; until then each frame tries again.
        if (hud == null || hud.m_rootObject == null || hud.m_healthText == null || Player.m_localPlayer == null)
        {
            return;
        }
        try
        {
            var go = new GameObject("CyroTec_DayNightBar", typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(hud.m_rootObject.transform, false);
            _instance = go.AddComponent<DayNightBarHud>();
            _instance.Build(hud.m_healthText);
        }
        catch (System.Exception ex)
        {
            // A failure while building sets the flag so Ensure stops retrying for the session.
            _failed.Set();
            Plugin.Log.LogError($"Day night bar disabled for this session: {ex}");
        }
    }

    /// <summary>
    /// Frees only what this instance owns; the shared sun and moon textures stay for the session.
    /// </summary>
    private void OnDestroy()
    {
        HudKit.Free(_stripTex);
        foreach (var mat in _materials)
        {
            HudKit.Free(mat);
        }
        // Clearing the static reference lets Ensure build a new bar on a later frame unless the
        // fail flag is set.
        if (_instance == this)
        {
            _instance = null;
        }
    }

    private void Build(TMP_Text template)
    {
        _rect = (RectTransform)transform;
        // Bottom-center pivot: every position Place sets marks the bottom edge of the bar, with
        // the text above it.
        _rect.pivot = new Vector2(0.5f, 0);
        _group = GetComponent<CanvasGroup>();
        // Starts invisible so Tick fades it in, and never takes mouse clicks or focus.
        _group.alpha = 0;
        _group.blocksRaycasts = false;
        _group.interactable = false;

        // The day and night strip stretches to whatever width the anchors give it.
        var stripGo = new GameObject("strip", typeof(RectTransform), typeof(RawImage));
        stripGo.transform.SetParent(transform, false);
        _strip = stripGo.GetComponent<RawImage>();
        _strip.raycastTarget = false;
        var stripOutline = stripGo.AddComponent<Outline>();
        stripOutline.effectColor = new Color(0, 0, 0, 0.6f);
        // A one-pixel dark offset to the lower right, giving the strip a drop shadow.
        stripOutline.effectDistance = new Vector2(1, -1);
        var stripRect = _strip.rectTransform;
        stripRect.anchorMin = new Vector2(0, 0);
        stripRect.anchorMax = new Vector2(1, 0);
        stripRect.pivot = new Vector2(0.5f, 0);
        stripRect.anchoredPosition = Vector2.zero;

        // Shared for the whole session.
        if (_sun == null)
        {
            _sun = SunTexture();
        }
        if (_moon == null)
        {
            _moon = MoonTexture();
        }
        // The sun sits at 0.5 of the width, midday on the strip.
        _sunIcon = Icon("sun", _sun, new Color(1, 0.86f, 0.45f));
        // The moons sit at 0.075 and 0.925, the middle of the night before dawn and the night
        // after dusk.
        _moonLeft = Icon("moon", _moon, new Color(0.82f, 0.88f, 1));
        _moonRight = Icon("moon", _moon, new Color(0.82f, 0.88f, 1));

        // Where the day stands now.
        var markerImage = HudKit.NewImage("now", transform, Color.white);
        markerImage.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, 0.85f);
        _marker = markerImage.rectTransform;
        // Anchored at a single point so Tick can move it along the width by setting only the
        // anchor's x to the day fraction.
        _marker.anchorMin = _marker.anchorMax = new Vector2(0, 0);
        _marker.pivot = new Vector2(0.5f, 0.5f);

        _left = Label(template, "day", TextAlignmentOptions.BottomLeft);
        _center = Label(template, "clock", TextAlignmentOptions.Bottom);
        _right = Label(template, "countdown", TextAlignmentOptions.BottomRight);
    }

    private RectTransform Icon(string name, Texture2D tex, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(RawImage));
        go.transform.SetParent(transform, false);
        var raw = go.GetComponent<RawImage>();
        raw.texture = tex;
        raw.color = color;
        raw.raycastTarget = false;
        var rect = raw.rectTransform;
        rect.anchorMin = rect.anchorMax = new Vector2(0, 0);
        rect.pivot = new Vector2(0.5f, 0.5f);
        return rect;
    }

    private TMP_Text Label(TMP_Text template, string name, TextAlignmentOptions align)
    {
        // The three labels all stretch across the full width on one row; only their alignment
        // separates left, center and right.
        var text = HudKit.NewText(template, transform, name, align, HudKit.Parchment, 14);
        var rect = text.rectTransform;
        rect.anchorMin = new Vector2(0, 0);
        rect.anchorMax = new Vector2(1, 0);
        rect.pivot = new Vector2(0.5f, 0);
        // Reading fontMaterial gives this label its own material instance, so the outline keyword
        // affects only it and OnDestroy can free it.
        var mat = text.fontMaterial;
        _materials.Add(mat);
        mat.EnableKeyword("OUTLINE_ON");
        text.outlineWidth = 0.2f;
        text.outlineColor = new Color32(0, 0, 0, 220);
        return text;
    }

    /// <summary>
    /// Any exception in Tick sets the fail flag and destroys the bar; OnDestroy then clears
    /// _instance, and Ensure will not rebuild it.
    /// </summary>
    private void LateUpdate()
    {
        if (_failed.IsSet)
        {
            return;
        }
        try
        {
            Tick();
        }
        catch (System.Exception ex)
        {
            _failed.Set();
            Plugin.Log.LogError($"Day night bar disabled for this session after an error: {ex}");
            Destroy(gameObject);
        }
    }

    private void Tick()
    {
        // Hidden while the feature is off, HudKit disallows it, there is no local player, the
        // large map or the menu is open, or time cannot be read.
        bool show = DayNightBar.Enabled.Value && HudKit.Allowed && Player.m_localPlayer != null &&
                    !Minimap.IsOpen() && !Menu.IsVisible() &&
                    DayNightBar.TryGetTime(out float fraction, out float dayLength, out int day);
        // Fades toward the configured opacity or toward zero at 6 per second in unscaled time, so
        // a full fade takes about a sixth of a second, even when game time is paused.
        _group.alpha = Mathf.MoveTowards(_group.alpha, show ? DayNightBar.Opacity.Value : 0, Time.unscaledDeltaTime * 6);
        if (!show)
        {
            return;
        }
        // Out variables from a short-circuited && chain are not definitely assigned after it in
        // C#, so the time is read again here; show guarantees this call succeeds.
        DayNightBar.TryGetTime(out fraction, out dayLength, out day);

        // Layout must come first: it sets _height, which Place and TotalHeight read and which is
        // -1 before the first call.
        Layout();
        Place();
        UpdateStrip();

        // Where the day stands.
        _marker.anchorMin = _marker.anchorMax = new Vector2(fraction, 0);

        // Day is from Dawn inclusive up to Dusk exclusive, so exactly at dusk the countdown
        // switches to dawn.
        bool isDay = fraction >= DayNightBar.Dawn && fraction < DayNightBar.Dusk;
        // With an 1800-second day: f = 0.8 leaves 0.05 * 1800 = 90 seconds to dusk; f = 0.1 leaves
        // 90 seconds to dawn; f = 0.9 counts to the next day's dawn, (1.15 - 0.9) * 1800 = 450
        // seconds.
        float secondsLeft = isDay
            ? (DayNightBar.Dusk - fraction) * dayLength
            : ((fraction < DayNightBar.Dawn ? DayNightBar.Dawn : 1 + DayNightBar.Dawn) - fraction) * dayLength;

        SetText(_left, DayNightBar.DayNumber.Value ? L10n.Game("$msg_newday", "Day $1", day.ToString()) : "");
        if (DayNightBar.Clock.Value)
        {
            // f = 0.5 gives 720 minutes, 12:00. The modulo turns 1440 at the very end of the day
            // into 00:00.
            int minutes = Mathf.FloorToInt(DayNightBar.SunFraction(fraction) * 24 * 60) % (24 * 60);
            // Monospaced digits keep the label from changing width as the minutes change.
            SetText(_center, $"<mspace=0.55em>{minutes / 60:00}:{minutes % 60:00}</mspace>");
        }
        else
        {
            SetText(_center, "");
        }
        if (DayNightBar.Countdown.Value)
        {
            // Orange only by day, inside the warning window; otherwise gold by day and pale blue
            // by night.
            var warn = isDay && secondsLeft <= DayNightBar.DuskWarningSeconds.Value ? HudKit.Warn : (isDay ? HudKit.Gold : NightText);
            string time = "<color=#" + HudKit.Hex(warn) + "><mspace=0.55em>" + Clock(secondsLeft) + "</mspace></color>";
            SetText(_right, L10n.T(isDay ? "dusk_in" : "dawn_in", time));
        }
        else
        {
            SetText(_right, "");
        }

        // Runs after the texts are set so the preferred widths describe the current strings.
        FitLabels();
    }

    /// Writes only on change.
    private static void SetText(TMP_Text t, string s)
    {
        if (t.text != s)
        {
            t.text = s;
        }
    }

    /// The clock, then the day number, disappears when the labels no longer fit the width.
    private void FitLabels()
    {
        // The center label is centered, so its left edge also gives its space on the right: width
        // 220 and a 40-wide clock give 90, enough beside labels 50 and 70 wide with the 10-pixel
        // gap.
        float width = _rect.rect.width;
        float l = _left.text.Length > 0 ? _left.preferredWidth : 0;
        float r = _right.text.Length > 0 ? _right.preferredWidth : 0;
        float cw = _center.text.Length > 0 ? _center.preferredWidth : 0;
        float centerLeft = width * 0.5f - cw * 0.5f;
        bool showCenter = cw <= 0 || (centerLeft >= l + LabelGap && centerLeft >= r + LabelGap);
        if (_center.gameObject.activeSelf != showCenter)
        {
            _center.gameObject.SetActive(showCenter);
        }
        // The countdown on the right is never hidden; the day number goes when both side labels
        // plus the gap exceed the width.
        bool showLeft = l + r + LabelGap <= width;
        if (_left.gameObject.activeSelf != showLeft)
        {
            _left.gameObject.SetActive(showLeft);
        }
    }

    private static string Clock(float seconds)
    {
        // Rounds up and never below zero: 90.3 seconds shows 1:31, and 0.2 still shows 0:01.
        int s = Mathf.Max(0, Mathf.CeilToInt(seconds));
        return $"{s / 60}:{s % 60:00}";
    }

    /// Above the minimap from the game's own rect, or the top right corner when there is
    /// no map.
    private void Place()
    {
        // Needs the HUD root as a RectTransform to convert world points into its space.
        if (_rect.parent is not RectTransform hudRoot)
        {
            return;
        }
        var off = new Vector2(DayNightBar.OffsetX.Value, DayNightBar.OffsetY.Value);
        float width = DayNightBar.Width.Value;
        float height = _height;

        var map = Minimap.instance;
        // The small map counts only while its root is active in the hierarchy, so closing or
        // hiding the minimap moves the bar to the corner.
        bool above = map != null && map.m_smallRoot != null && map.m_smallRoot.activeInHierarchy;
        switch (DayNightBar.Placement.Value)
        {
            case DayNightBar.Place.AboveMinimap when above:
                ((RectTransform)map.m_smallRoot.transform).GetWorldCorners(Corners);
                var bl = hudRoot.InverseTransformPoint(Corners[0]);
                var tr = hudRoot.InverseTransformPoint(Corners[2]);
                _rect.anchorMin = _rect.anchorMax = new Vector2(0.5f, 0.5f);
                // A map spanning -300 to -50 gives a 250 - 12 = 238 wide bar centered at -175; the
                // width never drops below 80.
                _rect.sizeDelta = new Vector2(Mathf.Max(80, tr.x - bl.x - Inset * 2), height);
                // With the bottom pivot, the bar's bottom edge sits Above pixels over the map's
                // top edge.
                _rect.localPosition = new Vector3((bl.x + tr.x) * 0.5f + off.x, tr.y + Above + off.y, 0);
                break;

            case DayNightBar.Place.AboveMinimap:
                _rect.anchorMin = _rect.anchorMax = new Vector2(1, 1);
                _rect.sizeDelta = new Vector2(width, height);
                // The pivot's x is the bar's center, hence the half width: width 220, bar 10, Size
                // 1 gives TotalHeight 31 and a position of (-134, -55), leaving CornerMargin above
                // the text.
                _rect.anchoredPosition = new Vector2(-CornerMargin - width * 0.5f, -CornerMargin - TotalHeight()) + off;
                break;

            case DayNightBar.Place.TopCenter:
                _rect.anchorMin = _rect.anchorMax = new Vector2(0.5f, 1);
                _rect.sizeDelta = new Vector2(width, height);
                float top = -CornerMargin - TotalHeight();
                // Under the compass rather than on it.
                if (CompassHud.TryGetBounds(out var cLo, out var cHi))
                {
                    // The compass bottom is taken relative to the top of the HUD root, to match
                    // the top anchor; the lower of the two positions wins, so the bar never rises
                    // over the compass.
                    top = Mathf.Min(top, hudRoot.InverseTransformPoint(cLo).y - hudRoot.rect.yMax - Above - TotalHeight());
                }
                _rect.anchoredPosition = new Vector2(0, top) + off;
                break;

            default:
                // Custom anchors are fractions of the HUD root; the bottom pivot makes AnchorY the
                // bar's bottom edge and AnchorX its center.
                _rect.anchorMin = _rect.anchorMax = new Vector2(DayNightBar.AnchorX.Value, DayNightBar.AnchorY.Value);
                _rect.sizeDelta = new Vector2(width, height);
                _rect.anchoredPosition = off;
                break;
        }
    }

    /// The whole block: the bar, its gap, and the text above it, scaled with Size.
    private float TotalHeight() => _height + TextGap + 2 + TextHeight * DayNightBar.Size.Value;

    private void Layout()
    {
        // Sizes that depend on bar height and Size, redone only when one of them changes.
        int height = DayNightBar.BarHeight.Value;
        float size = DayNightBar.Size.Value;
        // Approximately avoids redoing the layout for float noise in the Size setting.
        if (height == _height && Mathf.Approximately(size, _size))
        {
            return;
        }
        // Stored before the icons are placed, since PlaceIcon reads _height.
        _height = height;
        _size = size;

        _strip.rectTransform.sizeDelta = new Vector2(0, height);

        // At height 10 and Size 1 the sun is 18 pixels and each moon 16.
        float iconSize = (height + 8) * size;
        PlaceIcon(_sunIcon, 0.5f, iconSize);
        PlaceIcon(_moonLeft, 0.075f, iconSize - 2);
        PlaceIcon(_moonRight, 0.925f, iconSize - 2);

        // A thin mark, a little taller than the bar.
        _marker.sizeDelta = new Vector2(2, height + 6);
        // Centered on the bar's middle, the 2-wide marker reaches 3 pixels above and below it.
        _marker.anchoredPosition = new Vector2(0, height * 0.5f);

        foreach (var label in new[] { _left, _center, _right })
        {
            label.fontSize = 14 * size;
            var r = label.rectTransform;
            r.sizeDelta = new Vector2(0, TextHeight * size);
            // Labels start TextGap plus 2 pixels above the bar, the same offset TotalHeight
            // counts.
            r.anchoredPosition = new Vector2(0, height + TextGap + 2);
        }
    }

    /// <summary>
    /// Centers the icon vertically on the bar at the fraction `at` of its width; needs _height set
    /// first.
    /// </summary>
    private void PlaceIcon(RectTransform icon, float at, float size)
    {
        icon.anchorMin = icon.anchorMax = new Vector2(at, 0);
        icon.sizeDelta = new Vector2(size, size);
        icon.anchoredPosition = new Vector2(0, _height * 0.5f);
    }

    /// A strip texture: night, a short blend at dawn, day, a short blend at dusk, night.
    /// Rebuilt only when a color changes.
    private void UpdateStrip()
    {
        var day = DayNightBar.DayColor.Value;
        var night = DayNightBar.NightColor.Value;
        // Only when the texture exists and both colors still match is the rebuild skipped.
        if (_stripTex != null && day == _stripDay && night == _stripNight)
        {
            return;
        }
        _stripDay = day;
        _stripNight = night;
        if (_stripTex == null)
        {
            // Created once and reused; Clamp keeps bilinear sampling from blending the two ends
            // across the wrap.
            _stripTex = new Texture2D(StripWidth, 1, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
        }
        var pixels = new Color[StripWidth];
        for (int x = 0; x < StripWidth; x++)
        {
            // Samples each texel at its center, so texel 0 stands for 0.5 / 256.
            float f = (x + 0.5f) / StripWidth;
            // Each SmoothStep spans 0.04 of the day centered on dawn or dusk, and the minimum
            // keeps full day only between them: f = 0.15 gives 0.5, f = 0.5 gives 1, f = 0.05
            // gives 0.
            float blend = Mathf.Min(Mathf.SmoothStep(0, 1, (f - DayNightBar.Dawn + 0.02f) / 0.04f),
                Mathf.SmoothStep(0, 1, (DayNightBar.Dusk + 0.02f - f) / 0.04f));
            pixels[x] = Color.Lerp(night, day, blend);
        }
        _stripTex.SetPixels(pixels);
        _stripTex.Apply();
        _strip.texture = _stripTex;
    }

    /// A disc with eight rays.
    private static Texture2D SunTexture()
    {
        // White pixels with alpha only, so the RawImage color tints the icon.
        const int S = 32;
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        var pixels = new Color[S * S];
        var center = new Vector2((S - 1) * 0.5f, (S - 1) * 0.5f);
        for (int y = 0; y < S; y++)
        {
            for (int x = 0; x < S; x++)
            {
                var v = new Vector2(x, y) - center;
                float r = v.magnitude;
                // Fully opaque out to radius 7.5, fading to clear by 8.5.
                float disc = Mathf.Clamp01(8.5f - r);
                // |cos(4θ)| peaks every 45 degrees, giving eight rays; the power of 12 narrows
                // them.
                float rays = Mathf.Pow(Mathf.Abs(Mathf.Cos(Mathf.Atan2(v.y, v.x) * 4)), 12);
                // Rays show only between radius 10 and 15, fading out over the last pixel.
                float rayFade = r > 10 && r < 15 ? rays * Mathf.Clamp01(15 - r) : 0;
                pixels[y * S + x] = new Color(1, 1, 1, Mathf.Clamp01(disc + rayFade));
            }
        }
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    /// A crescent: a disc with a smaller, offset one taken away.
    private static Texture2D MoonTexture()
    {
        const int S = 32;
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        var pixels = new Color[S * S];
        var center = new Vector2((S - 1) * 0.5f, (S - 1) * 0.5f);
        // The cut disc is shifted 5 right and 3 up, so the crescent that remains faces the lower
        // left.
        var cut = center + new Vector2(5, 3);
        for (int y = 0; y < S; y++)
        {
            for (int x = 0; x < S; x++)
            {
                var p = new Vector2(x, y);
                // A radius-12 disc with one pixel of fade, minus a radius-11 disc; alpha is
                // clamped so overlaps go clear.
                float disc = Mathf.Clamp01(12 - (p - center).magnitude);
                float minus = Mathf.Clamp01(11 - (p - cut).magnitude);
                pixels[y * S + x] = new Color(1, 1, 1, Mathf.Clamp01(disc - minus));
            }
        }
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

}
