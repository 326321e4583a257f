/*
 * Binds three config entries and, through a Harmony postfix on Hud.Update, builds a
 * RestedCountdownHud inside the status-effect row once the HUD and local player exist, only while
 * no instance is registered. Each frame the component subtracts the resting effect's GetDuration()
 * from its delay, shows the rounded-up seconds while that is positive, and plays a synthesized
 * chime on the frame the count runs out while still resting. Static state shared across instances
 * (_instance, _failed, the cached chime and field accessor) keeps Ensure from rebuilding while one
 * is alive and stops all work for the session after any exception. Preview swaps the real timer
 * for a looping fake cycle.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CyroTec.Features
{
  /// <summary>
  /// While you are resting (sitting or under a roof, near a fire - the SE_Cozy / Resting state), shows how
  /// many seconds are left until you become Rested, as a small gold countdown right above the Resting
  /// status icon (anchored in the icon row, so it tracks the HUD scale and repositions as icons come and
  /// go). A soft chime plays when you cross the line.
  ///
  /// The timer is SE_Cozy's public m_delay.
  /// </summary>
  internal static class RestedCountdown
  {
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> Sound;
    internal static ConfigEntry<float> SoundVolume;

    private const string Section = "Rested Countdown";

    /// <summary>
    /// Must run before the first Hud.Update, since the postfix and every Tick read these entries'
    /// values directly.
    /// </summary>
    internal static void BindConfig(ConfigFile config)
    {
      Enabled = config.Bind(Section, "Enabled", true,
        "While you are resting (sitting or under a roof, near a fire), counts down the seconds until you become Rested, above the Resting buff icon.");
      Sound = config.Bind(Section, "Sound", true, "A soft chime when you become Rested.");
      SoundVolume = config.Bind(Section, "SoundVolume", 0.35f,
        new ConfigDescription("Chime volume (also follows the game's sound settings).",
          new AcceptableValueRange<float>(0.05f, 1f)));
    }

    [HarmonyPatch(typeof(Hud), "Update")]
    private static class EnsureOnHud
    {
      /// <summary>
      /// Runs after every Hud.Update; once the overlay exists or has failed, Ensure returns at its
      /// first check.
      /// </summary>
      private static void Postfix()
      {
        if (Enabled.Value)
          RestedCountdownHud.Ensure();
      }
    }
  }

  internal class RestedCountdownHud : MonoBehaviour
  {
    internal static void Ensure()
    {
      // _failed latches for the session, so one exception while building stops every later
      // attempt.
      if (_instance != null || _failed) return;
      Hud hud = Hud.instance;
      // The health text is the font template for NewText, and the status root is the parent, so
      // all must exist first.
      if (hud == null || hud.m_statusEffectListRoot == null || hud.m_statusEffectTemplate == null
        || hud.m_healthText == null || Player.m_localPlayer == null) return;
      try
      {
        // Cached accessor to Hud's private icon list, reused by PlaceAbove every frame.
        if (_icons == null)
          _icons = AccessTools.FieldRefAccess<Hud, List<RectTransform>>("m_statusEffects");
        var go = new GameObject("CyroTec_RestedCountdown", typeof(RectTransform), typeof(CanvasGroup));
        go.transform.SetParent(hud.m_statusEffectListRoot, false);
        var instance = go.AddComponent<RestedCountdownHud>();
        _instance = instance;
        var template = hud.m_statusEffectTemplate;
        instance._rect = (RectTransform)go.transform;
        instance._rect.anchorMin = template.anchorMin;
        instance._rect.anchorMax = template.anchorMax;
        // Bottom-centre pivot, so the point PlaceAbove sets is the text's bottom edge and the
        // label grows upward.
        instance._rect.pivot = new Vector2(0.5f, 0f);
        // Copies the icon template's width unless it is under 10 (for example 0 with stretched
        // anchors), then uses 50; the height is fixed at 20.
        instance._rect.sizeDelta = new Vector2(template.sizeDelta.x >= 10f ? template.sizeDelta.x : 50f, 20f);
        instance._group = go.GetComponent<CanvasGroup>();
        // Hidden through alpha rather than SetActive, so Update keeps running and Tick alone
        // decides visibility.
        instance._group.alpha = 0f;
        instance._group.blocksRaycasts = false;
        instance._group.interactable = false;
        instance._text = HudKit.NewText(hud.m_healthText, go.transform, "text",
          TextAlignmentOptions.Bottom, HudKit.Parchment, 15f);
        instance._audio = HudKit.NewAudio(go);
      }
      catch (Exception e)
      {
        _failed = true;
        Plugin.Log.LogError($"Rested countdown disabled for this session: {e}");
      }
    }

    private void OnDestroy()
    {
      // Clears only when the registered object dies, letting Ensure build a fresh one on a later
      // Hud.Update.
      if (_instance == this) _instance = null;
    }

    /// <summary>
    /// One preview cycle is 10 s of counting plus a 2 s gap, 12 s in all.
    /// </summary>
    private const float PreviewDelay = 10f;
    private const float PreviewGap = 2f;

    private static RestedCountdownHud _instance;
    private static bool _failed;
    private static AudioClip _chime;
    private static AccessTools.FieldRef<Hud, List<RectTransform>> _icons;
    private readonly static List<StatusEffect> _effects = new List<StatusEffect>();
    private readonly static Vector3[] Corners = new Vector3[4];

    private RectTransform _rect;
    private CanvasGroup _group;
    private TMP_Text _text;
    private AudioSource _audio;
    private bool _counting;

    // Settings preview: fake "Rested in N s", repeating every 12 s.
    private bool _previewing;
    private float _previewStart;
    internal static void Preview(bool on)
    {
      RestedCountdownHud ui = _instance;
      // A repeated call with the same state is ignored, so it does not restart the cycle.
      if (ui == null || _failed || ui._previewing == on) return;
      ui._previewing = on;
      ui._previewStart = Time.unscaledTime;
      // Reset so the first frame after the switch cannot reach the else-if branch and chime for a
      // count from the other mode.
      ui._counting = false;
    }

    private void Update()
    {
      if (_failed) return;
      try { Tick(); }
      catch (Exception e)
      {
        // The object is destroyed but _failed stays true, so Ensure never rebuilds it this
        // session.
        _failed = true;
        Plugin.Log.LogError($"Rested countdown disabled for this session after an error: {e}");
        UnityEngine.Object.Destroy(gameObject);
      }
    }

    private void Tick()
    {
      Player player = Player.m_localPlayer;
      Hud hud = Hud.instance;
      if (!RestedCountdown.Enabled.Value || player == null || hud == null)
      {
        _group.alpha = 0f;
        // Dropping _counting here means a count hidden by disabling never chimes when it ends.
        _counting = false;
        return;
      }
      bool createChime = RestedCountdown.Sound.Value;
      float delay, elapsed;
      bool resting;
      // Read in preview too, because PlaceAbove uses it to find the Resting icon; when absent it
      // is null and the first icon is used.
      var cozy = player.GetSEMan().GetStatusEffect(SEMan.s_statusEffectResting) as SE_Cozy;
      if (_previewing)
      {
        float t = Time.unscaledTime - _previewStart;
        const float cycle = PreviewDelay + PreviewGap;
        delay = PreviewDelay;
        // Example: at t = 13.5, elapsed is 1.5 and remaining 8.5, shown as "9s"; for t in [10, 12)
        // remaining is at most 0 and the label hides; the chime can fire only before t = 12.
        elapsed = t % cycle;
        resting = true;
        createChime &= t < cycle; // preview chime just the first time
      }
      else
      {
        resting = cozy != null;
        delay = cozy != null ? cozy.m_delay : 0f;
        elapsed = cozy != null ? cozy.GetDuration() : 0f;
      }
      float remaining = delay - elapsed;
      if (resting && remaining > 0f)
      {
        _counting = true;
        // Rounded up, so 0.2 s left reads "1s" and 0 is never shown.
        int seconds = Mathf.CeilToInt(remaining);
        _text.text = $"<size=85%>Rested in</size> <color=#{ColorUtility.ToHtmlStringRGB(HudKit.Gold)}>{seconds}s</color>";
      }
      else if (_counting)
      {
        // This is the one frame where a running count ends; leaving the rest early hides the label
        // silently.
        _counting = false;
        if (resting && createChime)
          PlayChime();
      }
      _group.alpha = _counting ? 1f : 0f;
      if (_counting)
        PlaceAbove(hud, player, cozy);
    }

    /// <summary>
    /// Centered above the Resting status icon, tracking its pulsing and the icon-row scaling. When the
    /// icon can't be found, the first icon of the row is used instead.
    /// </summary>
    private void PlaceAbove(Hud hud, Player player, StatusEffect target)
    {
      var icons = _icons.Invoke(hud);
      if (icons == null || icons.Count == 0)
      {
        // With no icons in the row, a fixed offset from the anchor is used instead.
        _rect.anchoredPosition = new Vector2(-4f, 40f);
        return;
      }
      _effects.Clear();
      player.GetSEMan().GetHUDStatusEffects(_effects);
      // The effect's index in GetHUDStatusEffects is used as its index into the icon list, pairing
      // them by position; an index out of range falls back to icon 0.
      int index = target != null ? _effects.IndexOf(target) : -1;
      var icon = icons[index >= 0 && index < icons.Count ? index : 0];
      if (icon == null) return;

      icon.GetWorldCorners(Corners);
      // World corners come bottom-left, top-left, top-right, bottom-right, so corners 0 and 2 give
      // the horizontal centre and corner 1 the top.
      float centerX = (Corners[0].x + Corners[2].x) * 0.5f;
      float top = Corners[1].y;
      // Anchor above whichever is higher, the resting icon or its timer text.
      var label = icon.GetComponentInChildren<TMP_Text>();
      if (label != null && label.gameObject.activeInHierarchy && !string.IsNullOrEmpty(label.text))
        top = Mathf.Max(top, label.transform.TransformPoint(label.bounds.max).y);
      float pixel = 2f * _rect.lossyScale.y; // ~2 logical px above, for this frame's HUD scale
      // Sets the world position directly, overriding the anchored position while keeping the
      // current z.
      _rect.position = new Vector3(centerX, top + pixel, _rect.position.z);
    }

    private void PlayChime()
    {
      if (_audio == null) return;
      // Built once and kept static, so rebuilt overlays reuse the same clip.
      if (_chime == null)
        _chime = HudKit.Tone("CyroTec_RestedChime", 0.6f,
          new HudKit.Note(523.25f, 0f, 0.5f, 7f),      // C5
          new HudKit.Note(659.25f, 0.12f, 0.45f, 7f)); // E5
      _audio.PlayOneShot(_chime, RestedCountdown.SoundVolume.Value);
    }
  }
}
