using System;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features;

/// <summary>
/// Sun and moon above the minimap: where you are in the day, how long until dusk or
/// dawn, what time it is. The bar shades from the night colour to the day colour around
/// dawn and dusk, and a marker shows where the day stands now.
/// It is driven by the world clock, so it needs no server support.
/// </summary>
internal static class DayNightBar
{
    internal static ConfigEntry<bool> Enabled, Countdown, DayNumber, Clock;
    internal static ConfigEntry<float> DuskWarningSeconds;
    internal static ConfigEntry<int> BarHeight;
    internal static ConfigEntry<Color> DayColor, NightColor;

    private const string Section = "Day Night Bar";

    /// <summary>Dawn and dusk, as fractions of the day.</summary>
    internal const float Dawn = 0.15f, Dusk = 0.85f;

    internal static void BindConfig(ConfigFile config)
    {
        Enabled = config.Bind(Section, "Enabled", true,
            "A day and night bar above the minimap: where you are in the day, and how long until dusk or dawn.");
        Countdown = config.Bind(Section, "Countdown", true,
            "Show the time left until dusk (by day) or dawn (by night).");
        DayNumber = config.Bind(Section, "DayNumber", true, "Show the day number.");
        Clock = config.Bind(Section, "Clock", false,
            "Show the time of day as a 24-hour clock: 06:00 is sunrise, 18:00 sunset.");
        DuskWarningSeconds = config.Bind(Section, "DuskWarningSeconds", 60f,
            new ConfigDescription("The dusk countdown turns orange this many seconds before night. 0 = never.",
                new AcceptableValueRange<float>(0f, 300f)));
        BarHeight = config.Bind(Section, "BarHeight", 10,
            new ConfigDescription("Bar height in HUD pixels.",
                new AcceptableValueRange<int>(6, 18)));
        DayColor = config.Bind(Section, "DayColor",
            new Color(0.86f, 0.68f, 0.32f, 0.85f),
            "Color of the day part.");
        NightColor = config.Bind(Section, "NightColor", new Color(0.13f, 0.17f, 0.36f, 0.9f),
            "Color of the night part.");
    }

    /// <summary>
    /// Where we are: seconds elapsed in the world clock, as a fraction of day length
    /// (0 is midnight, 0.15 dawn, 0.85 dusk).
    /// </summary>
    internal static bool TryGetTime(out float fraction, out float dayLength, out int day)
    {
        fraction = 0f;
        dayLength = 0f;
        day = 0;

        EnvMan env = EnvMan.instance;
        ZNet net = ZNet.instance;
        // A zero or negative day length would divide by zero below, so those cases report no time.
        if (env == null || net == null || env.m_dayLengthSec <= 0)
        {
            return false;
        }

        double seconds = net.GetTimeSeconds();
        dayLength = env.m_dayLengthSec;
        // The remainder of world seconds over one day length gives the position in the current
        // day, 0 up to but not including 1. For example, 2250 s with a 1800 s day gives 450/1800 =
        // 0.25.
        fraction = (float)(seconds % dayLength / dayLength);
        day = env.GetDay();
        return true;
    }

    /// <summary>
    /// The day fraction mapped onto a 24-hour day: 0.25 at dawn, 0.5 at noon, 0.75 at
    /// dusk, with the night spells stretched over the rest.
    /// </summary>
    internal static float SunFraction(float f)
    {
        if (f >= Dawn && f <= Dusk)
        {
            // Daytime maps Dawn..Dusk onto 0.25..0.75. Noon, fraction 0.5, lands on 0.5: 0.25 +
            // 0.35/0.7 * 0.5.
            return 0.25f + (f - Dawn) / (Dusk - Dawn) * 0.5f;
        }

        // Night before dawn maps 0..Dawn onto 0..0.25 and night after dusk maps Dusk..1 onto
        // 0.75..1. With Dawn 0.15, f = 0.075 gives 0.125 (03:00), and f = 0.925 gives 0.875
        // (21:00).
        return f < 0.5f ? f / Dawn * 0.25f : 0.75f + (f - Dusk) / (1f - Dusk) * 0.25f;
    }

    // Created on a minimap update once the minimap is ready (see DayNightBarHud.Ensure).
    [HarmonyPatch(typeof(Minimap), "Update")]
    private static class EnsureOnMinimap
    {
        private static void Postfix(Minimap __instance)
        {
            if (Enabled.Value)
            {
                DayNightBarHud.Ensure(__instance);
            }
        }
    }
}

/// <summary>
/// The bar itself: one RawImage for the two colours, a sun, two moons, a marker for
/// now, and three small labels, anchored to the top of the small minimap.
/// </summary>
internal class DayNightBarHud : MonoBehaviour
{
    private const float Inset = 6f, Above = 6f, TextHeight = 18f, TextGap = 1f;
    private const int StripWidth = 256;

    private static DayNightBarHud _instance;
    private static bool _failed;
    private static Texture2D _sun, _moon;

    private RectTransform _rect;
    private RawImage _strip;
    private Texture2D _stripTex;
    private Color _stripDay, _stripNight;
    private int _height = -1;
    private RectTransform _sunIcon, _moonLeft, _moonRight, _marker;
    private TMP_Text _left, _center, _right;

    internal static void Ensure(Minimap map)
    {
        // _failed stops any rebuild after a failure for the rest of the session. The null checks
        // wait until the minimap's small view and its biome label exist.
        if (_instance != null || _failed || map.m_smallRoot == null || map.m_biomeNameSmall == null)
        {
            return;
        }

        try
        {
            var go = new GameObject("CyroTec_DayNightBar", typeof(RectTransform));
            go.transform.SetParent(map.m_smallRoot.transform, false);
            _instance = go.AddComponent<DayNightBarHud>();
            // The biome label serves as the font and style template for the bar's labels.
            _instance.Build(map.m_biomeNameSmall);
        }
        catch (Exception e)
        {
            // Failing once is cheap. Without this flag, Ensure would retry, and throw, on every
            // minimap update.
            _failed = true;
            Plugin.Log.LogError($"Day night bar disabled for this session: {e}");
        }
    }

    private void OnDestroy()
    {
        // Only the live instance clears the static, so a stray destroyed copy cannot drop the
        // reference to the real one.
        if (ReferenceEquals(_instance, this))
        {
            _instance = null;
        }
        if (_stripTex != null) Destroy(_stripTex);
    }

    private void Build(TMP_Text template)
    {
        _rect = (RectTransform)transform;
        _rect.anchorMin = new Vector2(0f, 1f);
        _rect.anchorMax = new Vector2(1f, 1f);
        // Pivot at the bottom, so the bar grows upwards from the minimap's top edge.
        _rect.pivot = new Vector2(0.5f, 0f);

        var stripGo = new GameObject("strip", typeof(RectTransform), typeof(RawImage));
        stripGo.transform.SetParent(transform, false);
        _strip = stripGo.GetComponent<RawImage>();
        _strip.raycastTarget = false;
        var shadow = stripGo.AddComponent<Outline>();
        shadow.effectColor = new Color(0f, 0f, 0f, 0.6f);
        shadow.effectDistance = new Vector2(1f, -1f);

        // Pinned to the bottom edge and stretched across the full width.
        var rect = _strip.rectTransform;
        rect.anchorMin = new Vector2(0f, 0f);
        rect.anchorMax = new Vector2(1f, 0f);
        rect.pivot = new Vector2(0.5f, 0f);
        rect.anchoredPosition = Vector2.zero;

        // The icon textures are static and shared, so they are built once and reused by any later
        // bar.
        if (_sun == null)
        {
            _sun = SunTexture();
        }

        if (_moon == null)
        {
            _moon = MoonTexture();
        }

        _sunIcon = Icon("sun", _sun, new Color(1f, 0.86f, 0.45f, 1f));
        _moonLeft = Icon("moon", _moon, new Color(0.82f, 0.88f, 1f, 1f));
        _moonRight = Icon("moon", _moon, new Color(0.82f, 0.88f, 1f, 1f));

        var marker = HudKit.NewImage("now", transform, Color.white);
        marker.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.85f);
        _marker = marker.rectTransform;
        _marker.anchorMin = _marker.anchorMax = new Vector2(0f, 0f);
        _marker.pivot = new Vector2(0.5f, 0.5f);

        _left = Label(template, "day", TextAlignmentOptions.BottomLeft);
        _center = Label(template, "clock", TextAlignmentOptions.Bottom);
        _right = Label(template, "countdown", TextAlignmentOptions.BottomRight);
    }

    private RectTransform Icon(string name, Texture2D tex, Color color)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(RawImage));
        go.transform.SetParent(transform, false);
        var img = go.GetComponent<RawImage>();
        img.texture = tex;
        img.color = color;
        img.raycastTarget = false;
        var rect = img.rectTransform;
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 0f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        return rect;
    }

    private TMP_Text Label(TMP_Text template, string name, TextAlignmentOptions align)
    {
        TMP_Text text = HudKit.NewText(template, transform, name, align, HudKit.Parchment, 14f);
        var rect = text.rectTransform;
        rect.anchorMin = new Vector2(0f, 0f);
        rect.anchorMax = new Vector2(1f, 0f);
        rect.pivot = new Vector2(0.5f, 0f);
        return text;
    }

    private void LateUpdate()
    {
        if (_failed)
        {
            return;
        }

        try
        {
            Tick();
        }
        catch (Exception e)
        {
            _failed = true;
            Plugin.Log.LogError($"Day night bar disabled for this session after an error: {e}");
            // After an error the object is destroyed. OnDestroy then clears _instance, while
            // _failed keeps Ensure from building the bar again.
            Destroy(gameObject);
        }
    }

    private void Tick()
    {
        bool show = DayNightBar.Enabled.Value && Player.m_localPlayer != null
            && DayNightBar.TryGetTime(out float f, out float dayLength, out int day);
        // Hiding the children rather than this object keeps LateUpdate running, so the bar comes
        // back on its own once a player and the world clock exist.
        for (int i = 0; i < transform.childCount; i++)
        {
            transform.GetChild(i).gameObject.SetActive(show);
        }

        if (!show)
        {
            return;
        }

        // This reads the clock a second time, because the out values from the short-circuited call
        // above are not definitely assigned on every path. The fresh values are the ones used from
        // here on.
        DayNightBar.TryGetTime(out float fraction, out float length, out day);

        Layout();
        UpdateStrip();

        _marker.anchorMin = _marker.anchorMax = new Vector2(fraction, 0f);

        bool daytime = fraction >= DayNightBar.Dawn && fraction < DayNightBar.Dusk;

        // By night the target is the next dawn. Before midnight that dawn is in the next day,
        // hence 1 + Dawn. For example, at 0.95 the wait is (1.15 - 0.95) * length.
        float seconds = daytime
            ? (DayNightBar.Dusk - fraction) * length
            : ((fraction < DayNightBar.Dawn ? DayNightBar.Dawn : 1f + DayNightBar.Dawn) - fraction) * length;

        _left.text = DayNightBar.DayNumber.Value ? DayText(day) : "";

        if (DayNightBar.Clock.Value)
        {
            // The % 1440 folds a value of exactly 24:00 back to 00:00.
            int minutes = Mathf.FloorToInt(DayNightBar.SunFraction(fraction) * 24f * 60f) % 1440;
            _center.text = $"<mspace=0.55em>{minutes / 60:00}:{minutes % 60:00}</mspace>";
        }
        else
        {
            _center.text = "";
        }

        if (DayNightBar.Countdown.Value)
        {
            // The warning colour applies only by day and only within DuskWarningSeconds of dusk. A
            // setting of 0 still turns the colour at the moment seconds reaches 0.
            Color body = daytime && seconds <= DayNightBar.DuskWarningSeconds.Value
                ? HudKit.Warn
                : daytime ? HudKit.Gold : new Color(0.7f, 0.78f, 1f, 1f);
            _right.text = $"{(daytime ? "Dusk" : "Dawn")} in <color=#{ColorUtility.ToHtmlStringRGB(body)}>"
                + $"<mspace=0.55em>{Clock(seconds)}</mspace></color>";
        }
        else
        {
            _right.text = "";
        }
    }

    private static string DayText(int day)
    {
        string text = Localization.instance is null
            ? "" : Localization.instance.Localize("$msg_newday", day.ToString());
        // The game's text is used only when it resolved. An empty result, or a bracketed key the
        // localizer left unresolved, falls back to "Day N".
        return string.IsNullOrEmpty(text) || text.StartsWith("[") ? $"Day {day}" : text;
    }

    private static string Clock(float seconds)
    {
        // Rounding up means the countdown shows 0:01 until the last fraction of a second has
        // passed. The clamp keeps the value from going negative. For example, 61.2 s shows as
        // 1:02.
        int total = Mathf.Max(0, Mathf.CeilToInt(seconds));
        return $"{total / 60}:{total % 60:00}";
    }

    /// <summary>Rewrites the size and position only when the height setting changed.</summary>
    private void Layout()
    {
        int height = DayNightBar.BarHeight.Value;
        // Comparing against the cached height skips the RectTransform writes on most frames. The
        // starting value of -1 forces the first layout.
        if (height == _height)
        {
            return;
        }

        _height = height;

        _rect.anchoredPosition = new Vector2(0f, Above);
        // The negative width trims Inset from each side of the stretched parent, so the bar is 12
        // px narrower than the minimap.
        _rect.sizeDelta = new Vector2(-Inset * 2f, height);
        _strip.rectTransform.sizeDelta = new Vector2(0f, height);

        // Sun at noon, a moon in each night part. Icons sit a little taller
        // than the bar.
        float icon = height + 8f;
        Place(_sunIcon, 0.5f, icon);
        // 0.075 and 0.925 are the midpoints of the two night spans, 0..0.15 and 0.85..1.
        Place(_moonLeft, 0.075f, icon - 2f);
        Place(_moonRight, 0.925f, icon - 2f);

        _marker.sizeDelta = new Vector2(2f, height + 6f);
        _marker.anchoredPosition = new Vector2(0f, height * 0.5f);

        // Labels sit just above the bar.
        foreach (TMP_Text text in new[] { _left, _center, _right })
        {
            var rect = text.rectTransform;
            rect.sizeDelta = new Vector2(0f, TextHeight);
            // The labels sit on the bar's top edge plus a small gap, so they track the height
            // setting.
            rect.anchoredPosition = new Vector2(0f, height + TextGap + 2f);
        }
    }

    private void Place(RectTransform icon, float at, float size)
    {
        icon.anchorMin = icon.anchorMax = new Vector2(at, 0f);
        icon.sizeDelta = new Vector2(size, size);
        // This uses _height, so _height must be set before Place is called, as Layout does.
        icon.anchoredPosition = new Vector2(0f, _height * 0.5f);
    }

    /// <summary>
    /// A one pixel high texture stretched over the bar with bilinear filtering. Rebuilt
    /// only when the day or night colour changes, which is when the config does.
    /// </summary>
    private void UpdateStrip()
    {
        Color day = DayNightBar.DayColor.Value;
        Color night = DayNightBar.NightColor.Value;
        if (_stripTex != null && day == _stripDay && night == _stripNight)
        {
            return;
        }

        _stripDay = day;
        _stripNight = night;

        if (_stripTex == null)
        {
            // HideAndDontSave keeps the texture out of scene saves and unloads, so OnDestroy frees
            // it.
            _stripTex = new Texture2D(StripWidth, 1, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
        }

        var pixels = new Color[StripWidth];
        for (int i = 0; i < StripWidth; i++)
        {
            // Sampling at the pixel centre, (i + 0.5)/256, keeps the gradient symmetric under
            // bilinear stretching.
            float at = (i + 0.5f) / StripWidth;
            // The strip rises from night to day across 0.13..0.17 around dawn, and falls across
            // 0.83..0.87 around dusk, each over a width of 0.04. Taking the minimum of the two
            // ramps gives a plateau in between.
            float amount = Mathf.Min(Mathf.SmoothStep(0f, 1f, (at - DayNightBar.Dawn + 0.02f) / 0.04f),
                Mathf.SmoothStep(0f, 1f, (0.87f - at) / 0.04f));
            pixels[i] = Color.Lerp(night, day, amount);
        }

        _stripTex.SetPixels(pixels);
        _stripTex.Apply();
        _strip.texture = _stripTex;
    }

    /// <summary>A 32px sun: a core and eight rays, white so the icon's colour tints it.</summary>
    private static Texture2D SunTexture()
    {
        var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave
        };

        var pixels = new Color[32 * 32];
        Vector2 center = new(15.5f, 15.5f);
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                Vector2 d = new(x, y);
                Vector2 rel = d - center;
                float dist = rel.magnitude;
                // Core
                float core = Mathf.Clamp01(8.5f - dist);
                // Rays: 8 of them
                float ang = Mathf.Atan2(rel.y, rel.x);
                // |cos(4θ)| peaks eight times per turn. The power of 12 narrows each peak into a
                // thin ray.
                float ray = Mathf.Pow(Mathf.Abs(Mathf.Cos(ang * 4f)), 12f);
                // Rays are drawn only in the ring from 10 to 15 px, fading out over the last
                // pixel. This leaves a gap between the rays and the core.
                float reach = dist > 10f && dist < 15f ? ray * Mathf.Clamp01(15f - dist) : 0f;
                float a = Mathf.Clamp01(core + reach);
                pixels[y * 32 + x] = new Color(1f, 1f, 1f, a);
            }
        }

        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    /// <summary>A 32px crescent moon: a circle minus one slightly up and to the right.</summary>
    private static Texture2D MoonTexture()
    {
        var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave
        };

        var pixels = new Color[32 * 32];
        Vector2 center = new(15.5f, 15.5f);
        Vector2 cut = center + new Vector2(5f, 3f);
        for (int y = 0; y < 32; y++)
        {
            for (int x = 0; x < 32; x++)
            {
                Vector2 d = new(x, y);
                float outer = Mathf.Clamp01(12f - (d - center).magnitude);
                // The offset circle is subtracted from the outer disc. Clamping keeps the alpha
                // within 0..1 where the inner circle extends outside the outer one.
                float inner = Mathf.Clamp01(11f - (d - cut).magnitude);
                pixels[y * 32 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(outer - inner));
            }
        }

        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }
}
