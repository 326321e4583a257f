/*
 * While the local player rests by a fire, shows the whole seconds left until Rested above the
 * Resting icon and chimes once it is reached. A postfix on Hud.Update calls Ensure each frame
 * until one RestedCountdownHud exists under the status effect list. Each frame Update runs Tick,
 * which takes the Resting effect's delay minus its elapsed duration (or a looping preview),
 * updates the text and moves the box above the matching icon. Any exception sets a shared fail
 * flag that stops creation and updating for the session.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features;

/// While you rest by a fire, shows how many seconds are left until you are Rested, inside the HUD,
/// above the Resting icon. The time is read from the Resting effect's own delay.
internal static class RestedCountdown
{
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> TextSize, SoundVolume;
    internal static ConfigEntry<bool> Sound;

    private const string Section = "Rested Countdown";

    internal static void BindConfig(ConfigFile config)
    {
        Enabled = config.Bind(Section, "Enabled", true, "While you rest by a fire, count down the seconds until you are Rested, above the Resting icon.");
        // The font size is kept between 11 and 26; Tick reapplies it whenever it changes.
        TextSize = config.Bind(Section, "TextSize", 15f, ConfigText.Desc("Font size of the countdown.", new AcceptableValueRange<float>(11f, 26f)));
        Sound = config.Bind(Section, "Sound", true, "A soft chime when you become Rested.");
        SoundVolume = config.Bind(Section, "SoundVolume", 0.35f, ConfigText.Desc("Chime volume, on top of the game's own volume.", new AcceptableValueRange<float>(0.05f, 1f), null, () => Sound.Value, "Sound is on", 0.05f));
    }

    [HarmonyPatch(typeof(Hud), "Update")]
    private static class EnsureOnHud
    {
        /// <summary>
        /// This runs on every HUD update, but Ensure returns at once after the first success.
        /// </summary>
        private static void Postfix() { if (Enabled.Value) { RestedCountdownHud.Ensure(); } }
    }
}

internal class RestedCountdownHud : MonoBehaviour
{
    /// <summary>
    /// Preview cycles every 12 seconds: a 10-second countdown, then a 2-second gap.
    /// </summary>
    private const float PreviewDelay = 10f, PreviewGap = 2f;
    /// <summary>
    /// The single live instance, cleared in OnDestroy.
    /// </summary>
    private static RestedCountdownHud _instance;
    private static AudioClip _chime;
    private static readonly HudKit.FailFlag _failed = new();
    private RectTransform _rect;
    private CanvasGroup _group;
    private TMP_Text _text;
    private AudioSource _audio;
    /// <summary>
    /// Accessor for the HUD's private list of status effect icons, resolved once.
    /// </summary>
    private static AccessTools.FieldRef<Hud, List<RectTransform>> _icons;
    /// <summary>
    /// Reused every frame; it is cleared before each fill.
    /// </summary>
    private static readonly List<StatusEffect> _effects = new();
    /// <summary>
    /// True while a countdown is visible; its change from true to false is what can trigger the
    /// chime.
    /// </summary>
    private bool _counting;

    internal static void Ensure()
    {
        if (_instance != null || _failed.IsSet) { return; }
        Hud hud = Hud.instance;
        // Until the HUD parts and the local player exist this returns quietly and is retried next
        // frame.
        if (hud == null || hud.m_statusEffectListRoot == null || hud.m_statusEffectTemplate == null || hud.m_healthText == null || Player.m_localPlayer == null) { return; }

        try
        {
            _icons ??= AccessTools.FieldRefAccess<Hud, List<RectTransform>>("m_statusEffects");
            GameObject go = new("CyroTec_RestedCountdown", typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(hud.m_statusEffectListRoot, false);
            RestedCountdownHud self = go.AddComponent<RestedCountdownHud>();
            _instance = self;
            RectTransform template = hud.m_statusEffectTemplate;
            self._rect = (RectTransform)go.transform;
            self._rect.anchorMin = template.anchorMin;
            self._rect.anchorMax = template.anchorMax;
            // A bottom-center pivot lets PlaceAbove set the box's bottom edge just over the icon.
            self._rect.pivot = new Vector2(0.5f, 0f);
            // Takes the template's width if it is at least 10, else 50; the height becomes font
            // size + 6 once Tick applies a size.
            self._rect.sizeDelta = new Vector2(template.sizeDelta.x >= 10f ? template.sizeDelta.x : 50f, 20f);
            self._group = go.GetComponent<CanvasGroup>();
            // The box starts hidden and lets clicks pass through.
            self._group.alpha = 0f;
            self._group.blocksRaycasts = false;
            self._group.interactable = false;
            self._text = HudKit.NewText(hud.m_healthText, go.transform, "text", TextAlignmentOptions.Bottom, HudKit.Parchment, 15f);
            self._audio = HudKit.NewAudio(go);
        }
        catch (Exception e)
        {
            _failed.Set();
            Plugin.Log.LogError($"Rested countdown disabled for this session: {e}");
        }
    }

    private void OnDestroy() { if (_instance == this) { _instance = null; } }

    /// Preview loops a ten-second countdown with a short pause, so the settings show the number
    /// and its chime without resting by a fire.
    private bool _previewing;
    private float _previewStart;

    internal static void Preview(bool on)
    {
        RestedCountdownHud instance = _instance;
        // Does nothing without an instance, after a failure, or when already in the requested
        // mode.
        if (instance == null || _failed.IsSet || instance._previewing == on) { return; }
        instance._previewing = on;
        instance._previewStart = Time.unscaledTime;
        // Clearing _counting keeps a mode switch from being read as a finished countdown and
        // chiming.
        instance._counting = false;
    }

    private void Update()
    {
        if (_failed.IsSet) { return; }
        try { Tick(); }
        catch (Exception e)
        {
            _failed.Set();
            Plugin.Log.LogError($"Rested countdown disabled for this session after an error: {e}");
            // Destroying the object clears _instance via OnDestroy, and the fail flag keeps Ensure
            // from rebuilding it.
            Destroy(gameObject);
        }
    }

    private void Tick()
    {
        Player player = Player.m_localPlayer;
        Hud hud = Hud.instance;
        // Hides the box and resets counting whenever the feature is off, the HUD is not allowed,
        // or the player or HUD is gone.
        if (!RestedCountdown.Enabled.Value || !HudKit.Allowed || player == null || hud == null) { _group.alpha = 0f; _counting = false; return; }

        // The cast yields null when Resting is absent or not an SE_Cozy, which reads as not
        // resting.
        SE_Cozy cozy = player.GetSEMan().GetStatusEffect(SEMan.s_statusEffectResting) as SE_Cozy;
        bool chime = RestedCountdown.Sound.Value;
        float delay, elapsed;
        bool restingNow;
        if (_previewing)
        {
            float t = Time.unscaledTime - _previewStart;
            // At t=15, elapsed is 3 and 7 seconds remain. The chime is allowed only while t < 12,
            // so a preview chimes once.
            delay = PreviewDelay; elapsed = t % (PreviewDelay + PreviewGap); restingNow = true; chime &= t < PreviewDelay + PreviewGap;
        }
        else { restingNow = cozy != null; delay = cozy != null ? cozy.m_delay : 0f; elapsed = cozy != null ? cozy.GetDuration() : 0f; }
        float remaining = delay - elapsed;
        if (restingNow && remaining > 0f)
        {
            _counting = true;
            // Rounding up means 0.2 s left shows 1, and 0 is never shown.
            int seconds = Mathf.CeilToInt(remaining);
            // The seconds are drawn in gold, the whole line at 85% of the text size.
            string label = "<size=85%>" + L10n.T("rested_in", "<color=#" + HudKit.Hex(HudKit.Gold) + ">" + L10n.T("seconds_short", seconds.ToString()) + "</color>") + "</size>";
            // The text and width are rebuilt only when the label changes, about once a second.
            if (_text.text != label)
            {
                _text.text = label;
                _rect.sizeDelta = new Vector2(HudKit.FitWidth(_text, label, 40f, 10f), _rect.sizeDelta.y);
            }
            if (!Mathf.Approximately(_text.fontSize, RestedCountdown.TextSize.Value))
            {
                _text.fontSize = RestedCountdown.TextSize.Value;
                _rect.sizeDelta = new Vector2(HudKit.FitWidth(_text, label, 40f, 10f), _text.fontSize + 6f);
            }
        }
        else if (_counting)
        {
            _counting = false;
            // Only chimes if still resting; leaving the fire before zero ends the countdown
            // silently.
            if (restingNow && chime) { PlayChime(); }
        }
        _group.alpha = _counting ? 1f : 0f;
        if (_counting) { PlaceAbove(hud, player, cozy); }
    }

    /// Finds the Resting icon by the effect's index among the HUD's status effects and places the
    /// countdown above it; without icons it falls back to a fixed position.
    private static readonly Vector3[] Corners = new Vector3[4];

    private void PlaceAbove(Hud hud, Player player, StatusEffect target)
    {
        List<RectTransform> icons = _icons(hud);
        if (icons == null || icons.Count == 0) { _rect.anchoredPosition = new Vector2(-4f, 40f); return; }
        _effects.Clear();
        player.GetSEMan().GetHUDStatusEffects(_effects);
        // The Resting effect's index among the HUD effects is taken as its icon's index. A missing
        // effect (as in preview) or an index out of range falls back to the first icon.
        int index = target != null ? _effects.IndexOf(target) : -1;
        RectTransform icon = icons[index >= 0 && index < icons.Count ? index : 0];
        if (icon == null) { return; }
        icon.GetWorldCorners(Corners);
        float x = (Corners[0].x + Corners[2].x) * 0.5f;
        // The icon's own text may reach above the icon, so the countdown clears it as well.
        float topY = Corners[1].y;
        TMP_Text iconText = icon.GetComponentInChildren<TMP_Text>();
        if (iconText != null && iconText.gameObject.activeInHierarchy && !string.IsNullOrEmpty(iconText.text)) { topY = Mathf.Max(topY, iconText.transform.TransformPoint(iconText.bounds.max).y); }
        // A 2-unit gap in UI units is converted to world units by the box's scale.
        float gap = 2f * _rect.lossyScale.y;
        // Keeps the countdown inside the right edge of the HUD root.
        if (hud.m_rootObject.transform is RectTransform root)
        {
            root.GetWorldCorners(Corners);
            float halfWidth = _rect.rect.width * 0.5f * _rect.lossyScale.x;
            // Pulls x left so the box's right edge stays 4 units inside the HUD root's right edge.
            x = Mathf.Min(x, Corners[2].x - halfWidth - 4f * _rect.lossyScale.x);
        }
        _rect.position = new Vector3(x, topY + gap, _rect.position.z);
    }

    private void PlayChime()
    {
        if (_audio == null) { return; }
        // The two-note clip is built on first use and shared by all instances.
        if (_chime == null) { _chime = HudKit.Tone("CyroTec_RestedChime", 0.6f, new HudKit.Note(523.25f, 0f, 0.5f, 7f), new HudKit.Note(659.25f, 0.12f, 0.45f, 7f)); }
        _audio.PlayOneShot(_chime, General.Vol(RestedCountdown.SoundVolume.Value));
    }
}
