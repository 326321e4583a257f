using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.Serialization;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features;

internal static class FoodDecay
{
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> Health;
    internal static ConfigEntry<Color> HealthColor;
    internal static ConfigEntry<bool> Stamina;
    internal static ConfigEntry<Color> StaminaColor;
    internal static ConfigEntry<bool> Eitr;
    internal static ConfigEntry<Color> EitrColor;

    private const string Section = "Food Decay";

    // Segment width in pixels for each point of max lost.
    private const float PixelsPerPoint = 1.28f;

    // Drawn while the settings window previews and nothing has decayed yet:
    // the way to see what the segment looks like before eating anything.
    private const float PreviewPoints = 20f;

    internal static void BindConfig(ConfigFile config)
    {
        Enabled = config.Bind(Section, "Enabled", true,
            "A faint segment past the end of the health, stamina and eitr bars: the max your food has lost as it wears off, which fresh food would give back.");
        Health = config.Bind(Section, "Health", true, "Segment on the health bar.");
        HealthColor = config.Bind(Section, "HealthColor", new Color(0.75f, 0.18f, 0.14f, 0.45f),
            ConfigText.Desc("Color of the health segment.", null, null, () => Health.Value, "Health is on"));
        Stamina = config.Bind(Section, "Stamina", true, "Segment on the stamina bar. Like the bar, it shows while stamina is not full.");
        StaminaColor = config.Bind(Section, "StaminaColor", new Color(0.92f, 0.72f, 0.2f, 0.45f),
            ConfigText.Desc("Color of the stamina segment.", null, null, () => Stamina.Value, "Stamina is on"));
        Eitr = config.Bind(Section, "Eitr", true, "Segment on the eitr bar, for eitr foods. Like the bar, it shows while eitr is not full.");
        EitrColor = config.Bind(Section, "EitrColor", new Color(0.6f, 0.38f, 0.9f, 0.45f),
            ConfigText.Desc("Color of the eitr segment.", null, null, () => Eitr.Value, "Eitr is on"));
    }

    private enum Stat { Health, Stamina, Eitr }

    // How much of a stat's maximum the food has lost, summed over every food
    // feeding it. Only the amount that fresh food would give back is counted.
    private static float Missing(Player player, Stat stat)
    {
        float missing = 0f;
        foreach (Player.Food food in player.GetFoods())
        {
            // A food with no item or no shared data is skipped.
            ItemDrop.ItemData.SharedData item = food?.m_item?.m_shared;
            if (item == null)
            {
                continue;
            }
            switch (stat)
            {
                case Stat.Health:
                    // Clamped per food, so a food standing above its listed value cannot cancel
                    // out another food's loss.
                    missing += Mathf.Max(0f, item.m_food - food.m_health);
                    break;
                case Stat.Stamina:
                    missing += Mathf.Max(0f, item.m_foodStamina - food.m_stamina);
                    break;
                case Stat.Eitr:
                    missing += Mathf.Max(0f, item.m_foodEitr - food.m_eitr);
                    break;
            }
        }
        return missing;
    }

    /// <summary>
    /// Stamina and eitr use their slow bar's parent as the root. A parent without a RectTransform
    /// gives null, and Update then skips the frame.
    /// </summary>
    private static RectTransform BarRoot(Component slowBar)
        => slowBar != null ? slowBar.transform.parent as RectTransform : null;

    // One segment per bar: a full-height block anchored at the right edge of
    // the bar's root and growing rightward, as wide as the missing amount at
    // the fixed scale above. Each starts as the root's first child, so it
    // draws behind the bar's own parts.
    private sealed class Segment
    {
        private readonly string _objectName;
        private RectTransform _rect;
        private Image _image;
        private readonly HudKit.FailFlag _failed = new HudKit.FailFlag();

        public Segment(string objectName) => _objectName = objectName;

        public void Update(RectTransform root, Player player, Stat stat,
            ConfigEntry<bool> on, ConfigEntry<Color> color)
        {
            // These checks sit outside the try, so a missing root or player skips the frame
            // without latching a failure.
            if (_failed.IsSet || root == null || player == null)
            {
                return;
            }
            try
            {
                // With the feature or this bar turned off, or the HUD hidden, the loss counts as
                // zero. An existing segment is then hidden, not destroyed.
                float missing = Enabled.Value && on.Value && HudKit.Allowed
                    ? Missing(player, stat) : 0f;
                // The preview replaces only losses under one point; a real loss of a point or more
                // is drawn as it is. It does not check HudKit.Allowed, so it still shows while the
                // HUD is hidden.
                if (SettingsWindow.IsOpen && SettingsWindow.Previewing
                    && Enabled.Value && on.Value && missing < 1f)
                {
                    missing = PreviewPoints;
                }

                // At 1.28 px per point, the 20-point preview is 25.6, rounded to 26 px. Any loss
                // under about 0.39 points rounds to 0 and hides the segment.
                float width = Mathf.Round(missing * PixelsPerPoint);
                // The segment is made only on the first frame with at least one pixel to draw, so
                // food that never decays creates no object. Once Unity has destroyed it, _rect
                // reads as null and it is built again here.
                if (_rect == null)
                {
                    if (width < 1f)
                    {
                        return;
                    }
                    Create(root, color.Value);
                }

                bool show = width >= 1f;
                if (_rect.gameObject.activeSelf != show)
                {
                    _rect.gameObject.SetActive(show);
                }
                if (!show)
                {
                    return;
                }
                // A zero height in sizeDelta keeps the segment as tall as the root, since the
                // anchors span it vertically.
                _rect.sizeDelta = new Vector2(width, 0f);
                // Written only when it changes, so colour edits in the config apply live without a
                // write every frame.
                if (_image.color != color.Value)
                {
                    _image.color = color.Value;
                }
            }
            catch (Exception ex)
            {
                // Latched before logging, so the error is logged once rather than every frame
                // until the Hud is rebuilt.
                _failed.Set();
                Plugin.Log.LogError($"Food decay {stat} segment disabled for this session after an error: {ex}");
                // The object is destroyed while the latch is set. After a Hud rebuild clears the
                // latch, the destroyed _rect reads as null and Create builds a fresh one on the
                // new root.
                if (_rect != null)
                {
                    UnityEngine.Object.Destroy(_rect.gameObject);
                }
            }
        }

        private void Create(RectTransform root, Color color)
        {
            var obj = new GameObject(_objectName, typeof(RectTransform), typeof(Image));
            obj.transform.SetParent(root, false);
            obj.transform.SetAsFirstSibling();

            _rect = (RectTransform)obj.transform;
            _rect.anchorMin = new Vector2(1f, 0f);
            _rect.anchorMax = new Vector2(1f, 1f);
            // With the anchors on the root's right edge and the pivot on the segment's left, a
            // larger width extends past the end of the bar rather than over it.
            _rect.pivot = new Vector2(0f, 0.5f);
            _rect.anchoredPosition = Vector2.zero;

            _image = obj.GetComponent<Image>();
            _image.raycastTarget = false;
            _image.color = color;

            // A dark offset edge that reads against bright or deep colors.
            var outline = obj.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.5f);
            outline.effectDistance = new Vector2(1f, -1f);
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateHealth")]
    private static class AfterHealth
    {
        private static void Postfix(Hud __instance, Player player)
            => HealthSegment.Update(__instance.m_healthBarRoot, player, Stat.Health,
                Health, HealthColor);
    }

    [HarmonyPatch(typeof(Hud), "UpdateStamina")]
    private static class AfterStamina
    {
        private static void Postfix(Hud __instance, Player player)
            => StaminaSegment.Update(BarRoot(__instance.m_staminaBar2Slow), player,
                Stat.Stamina, Stamina, StaminaColor);
    }

    [HarmonyPatch(typeof(Hud), "UpdateEitr")]
    private static class AfterEitr
    {
        private static void Postfix(Hud __instance, Player player)
            => EitrSegment.Update(BarRoot(__instance.m_eitrBarSlow), player, Stat.Eitr,
                Eitr, EitrColor);
    }

    private static readonly Segment HealthSegment = new Segment("CyroTec_FoodHealthGhost");
    private static readonly Segment StaminaSegment = new Segment("CyroTec_FoodStaminaGhost");
    private static readonly Segment EitrSegment = new Segment("CyroTec_FoodEitrGhost");
}

// Shared pieces for the HUD widgets: parchment colors, text and image
// helpers, generated sounds, and a flag that latches off a widget that fails
// once this session.
internal static class HudKit
{
    // Parchment palette.
    internal static readonly Color Parchment = new Color(0.92f, 0.87f, 0.78f, 1f);
    internal static readonly Color Gold = new Color(0.87f, 0.7f, 0.36f, 1f);
    internal static readonly Color Muted = new Color(0.72f, 0.66f, 0.56f, 1f);
    // Default vs colorblind-safe. The safe set swaps the green and red for
    // blue and pink, with a deeper orange for warnings.
    private static readonly Color WarnNormal = new Color(1f, 0.69f, 0.25f, 1f);
    private static readonly Color ReadyNormal = new Color(0.62f, 0.86f, 0.45f, 1f);
    private static readonly Color BadNormal = new Color(0.95f, 0.3f, 0.22f, 1f);
    private static readonly Color WarnSafe = new Color(0.94f, 0.47f, 0.26f, 1f);
    private static readonly Color ReadySafe = new Color(0.45f, 0.75f, 0.98f, 1f);
    private static readonly Color BadSafe = new Color(0.98f, 0.38f, 0.75f, 1f);

    internal static Color Warn => General.Colorblind ? WarnSafe : WarnNormal;
    internal static Color Ready => General.Colorblind ? ReadySafe : ReadyNormal;
    internal static Color Bad => General.Colorblind ? BadSafe : BadNormal;

    /// <summary>
    /// RGB only; the alpha is left out of the hex string.
    /// </summary>
    internal static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);

    internal static bool Allowed => !General.HiddenByKey && !Hud.IsUserHidden();

    // A text box's width for a sample line, read from TMP's own measure: the
    // caller's floor, or the rounded-up width plus some padding.
    internal static float FitWidth(TMP_Text text, string sample, float min, float pad)
        => Mathf.Max(min, Mathf.Ceil(text.GetPreferredValues(sample).x) + pad);

    // Destroys an object if it still exists.
    internal static void Free(UnityEngine.Object o)
    {
        if (o != null)
        {
            UnityEngine.Object.Destroy(o);
        }
    }

    // A dark backing for the toasts: a translucent dark fill with a gold
    // edge, stretched over the parent.
    internal static Image ToastBackground(Transform parent)
    {
        var bg = NewImage("bg", parent, new Color(0.05f, 0.035f, 0.025f, 0.8f));
        Stretch(bg.rectTransform);
        // A translucent gold outline, offset down and to the right by one pixel.
        var edge = bg.gameObject.AddComponent<Outline>();
        edge.effectColor = new Color(Gold.r, Gold.g, Gold.b, 0.45f);
        edge.effectDistance = new Vector2(1f, -1f);
        return bg;
    }

    // A clone of a TMP text object, reset and stripped of its children and
    // extra components. Clones keep the template's font; callers get the
    // size and color they pass.
    internal static TMP_Text NewText(TMP_Text template, Transform parent, string name,
        TextAlignmentOptions align, Color color, float size = 18f)
    {
        var obj = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
        obj.name = name;
        // The clone is switched on even if the template was inactive.
        obj.SetActive(true);
        obj.transform.localRotation = Quaternion.identity;
        obj.transform.localScale = Vector3.one;
        // Destroy is deferred to the end of the frame, so childCount does not shrink inside this
        // loop.
        for (int i = obj.transform.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Object.Destroy(obj.transform.GetChild(i).gameObject);
        }
        // Keep only the transform, the text and its renderer.
        foreach (var c in obj.GetComponents<Component>())
        {
            // The CanvasRenderer stays because the UI text draws through it.
            if (c is Transform || c is TMP_Text || c is CanvasRenderer)
            {
                continue;
            }
            UnityEngine.Object.Destroy(c);
        }

        var text = obj.GetComponent<TMP_Text>();
        // A fixed size, no wrapping, overflow allowed.
        text.enableAutoSizing = false;
        text.fontSize = size;
        text.color = color;
        text.alignment = align;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
        text.richText = true;
        text.raycastTarget = false;

        var rect = text.rectTransform;
        rect.pivot = new Vector2(0.5f, 0.5f);
        Stretch(rect);
        return text;
    }

    // A plain colored rect that ignores raycasts.
    internal static Image NewImage(string name, Transform parent, Color color)
    {
        var obj = new GameObject(name, typeof(RectTransform), typeof(Image));
        obj.transform.SetParent(parent, false);
        var image = obj.GetComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
        return image;
    }

    internal static void Stretch(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    // A source routed to the game's GUI mixer when one exists. 2D spatial
    // blend and pause-proof, so it reads the same wherever the player stands.
    internal static AudioSource NewAudio(GameObject go)
    {
        var audio = go.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 0f;
        // Keeps playing while the audio listener is paused.
        audio.ignoreListenerPause = true;
        // Without the GUI mixer, the source plays through Unity's default output.
        if (AudioMan.instance != null && AudioMan.instance.m_guiMixer != null)
        {
            audio.outputAudioMixerGroup = AudioMan.instance.m_guiMixer;
        }
        return audio;
    }

    // A one-shot clip built in code at 44.1 kHz: overlapping sine notes with
    // a quick per-note ring-out and a short linear fade-in (no click at the
    // start). Notes are {frequency, start, duration, decay}.
    internal struct Note
    {
        public float Freq;
        public float Start;
        public float Duration;
        public float Decay;

        public Note(float freq, float start, float duration, float decay = 9f)
        {
            Freq = freq;
            Start = start;
            Duration = duration;
            Decay = decay;
        }
    }

    internal static AudioClip Tone(string name, float length, params Note[] notes)
    {
        const int rate = 44100;
        // Length in seconds times the rate: 0.25 s gives 11025 samples.
        int n = (int)(rate * length);
        var data = new float[n];
        foreach (var note in notes)
        {
            int start = (int)(note.Start * rate);
            int len = (int)(note.Duration * rate);
            // A note running past the end of the clip is cut off there.
            for (int i = 0; i < len && start + i < n; i++)
            {
                float t = i / (float)rate;
                // An 8 ms linear ramp: 4 ms in, the note is at half level.
                float attack = Mathf.Clamp01(t / 0.008f);
                // With the default decay of 9, a note falls to about 0.41 of its level after 0.1
                // s.
                float env = Mathf.Exp(-t * note.Decay);
                // Fundamental plus a soft octave overtone.
                float s = Mathf.Sin(2f * Mathf.PI * note.Freq * t)
                    + 0.25f * Mathf.Sin(2f * 2f * Mathf.PI * note.Freq * t);
                data[start + i] += s * attack * env;
            }
        }
        // Normalized so the loudest sample sits at 0.8.
        float peak = 0f;
        foreach (float sample in data)
        {
            peak = Mathf.Max(peak, Mathf.Abs(sample));
        }
        // With no notes, or all of them starting past the end, the buffer stays silent instead of
        // being divided by a zero peak.
        if (peak > 0f)
        {
            for (int i = 0; i < n; i++)
            {
                // Quiet clips are scaled up as well as loud ones scaled down, so every clip peaks
                // at 0.8.
                data[i] = data[i] / peak * 0.8f;
            }
        }
        var clip = AudioClip.Create(name, n, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    // Latches off a widget if its Update ever throws: one bad pass must not
    // spam a frame's worth of log entries every frame after. A Hud rebuild
    // clears it, since the widget's objects are parented to the gui.
    internal sealed class FailFlag
    {
        private bool _set;
        private object _hud;

        public bool IsSet
        {
            get
            {
                // _hud is typed object, so this is a plain reference comparison, not Unity's
                // overloaded null check. Any other instance, or none at all, counts as a rebuild
                // and clears the latch.
                if (_set && _hud != Hud.instance)
                {
                    _set = false;
                }
                return _set;
            }
        }

        public void Set()
        {
            _set = true;
            // The Hud current at the time of failure is kept so that a later one can be told
            // apart.
            _hud = Hud.instance;
        }
    }
}
