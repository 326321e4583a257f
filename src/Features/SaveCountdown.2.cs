/*
 * Binds config and installs two patches: a postfix on Hud.Update that builds a SaveCountdownHud
 * under the HUD root, and a prefix on MessageHud.ShowMessage that turns a server save warning into
 * an absolute time in ServerSaveAt. Each frame the component takes the seconds to the next save
 * from the local Game timer or that server time, whichever NextSave picks, and shows a toast while
 * inside the configured window. It ticks once per whole-second change, uses a second clip on the
 * last second, then shows "Saving..." briefly after the count leaves the window. Statics shared
 * across instances hold the registered instance, the failure latch, the clips and the server time;
 * Preview loops a fake count.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CyroTec.Features
{
  /// <summary>
  /// Every few minutes Valheim writes the world to disk, and that burst of I/O stalls the whole game for
  /// a moment - enough to drop a frame, or get you killed mid-swing. There is no vanilla warning. This
  /// counts the last seconds before the save with a soft ticking countdown.
  ///
  /// Single player and host read Game.m_saveInterval / m_saveTimer. On a dedicated server the client
  /// gets a broadcast ("$msg_worldsavewarning: 30s") ahead of the save; this feature listens to that
  /// message: free, no extra packets.
  /// </summary>
  internal static class SaveCountdown
  {
    internal static ConfigEntry<bool> Enabled;
    /// <summary>
    /// Both the countdown window and the length of the preview's count.
    /// </summary>
    internal static ConfigEntry<int> Seconds;
    internal static ConfigEntry<bool> Sound;
    internal static ConfigEntry<float> SoundVolume;
    internal static ConfigEntry<float> AnchorX;
    internal static ConfigEntry<float> AnchorY;

    private const string Section = "Save Countdown";
    /// <summary>
    /// Matched with StartsWith, so any text after it is read as the delay.
    /// </summary>
    private const string WarningToken = "$msg_worldsavewarning";

    internal static void BindConfig(ConfigFile config)
    {
      Enabled = config.Bind(Section, "Enabled", true,
        "Counts down the last seconds before the auto-save, so its lag spike does not catch you mid-fight. Works in single player, as host, and on a dedicated server.");
      Seconds = config.Bind(Section, "Seconds", 5,
        new ConfigDescription("How many seconds before the save the countdown starts.",
          new AcceptableValueRange<int>(3, 30)));
      Sound = config.Bind(Section, "Sound", true, "A soft tick each second of the countdown.");
      SoundVolume = config.Bind(Section, "SoundVolume", 0.35f,
        new ConfigDescription("Tick volume (also follows the game's sound settings).",
          new AcceptableValueRange<float>(0.05f, 1f)));
      AnchorX = config.Bind(Section, "AnchorX", 0.5f,
        new ConfigDescription("Horizontal position of the countdown's center (0 = left, 1 = right).",
          new AcceptableValueRange<float>(0f, 1f)));
      AnchorY = config.Bind(Section, "AnchorY", 0.72f,
        new ConfigDescription("Vertical position of the countdown's center (0 = bottom, 1 = top).",
          new AcceptableValueRange<float>(0f, 1f)));
    }

    [HarmonyPatch(typeof(Hud), "Update")]
    private static class EnsureOnHud
    {
      private static void Postfix()
      {
        if (Enabled.Value)
          SaveCountdownHud.Ensure();
      }
    }

    /// <summary>
    /// Listens to the dedicated server's save broadcast (30 s ahead when the delay can't be read).
    /// </summary>
    [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
    private static class WatchSaveWarning
    {
      /// <summary>
      /// Harmony binds the parameter by name to ShowMessage's text argument; a prefix reads it
      /// before the message is shown.
      /// </summary>
      private static void Prefix(string text)
      {
        try
        {
          if (text == null || !text.StartsWith(WarningToken)) return;
          // "$msg_worldsavewarning: 30s" -> 30
          float seconds;
          // Example: the remainder ": 30s" becomes " 30" after the trims, which Float style
          // accepts with its leading space; invariant culture keeps the decimal point fixed under
          // any locale, and a failed parse falls back to 30.
          if (!float.TryParse(text.Substring(WarningToken.Length).Trim().TrimStart(':').TrimEnd('s'),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out seconds))
            seconds = 30f;
          // Stored on the unscaled clock, the same one Tick and NextSave compare against.
          SaveCountdownHud.ServerSaveAt = Time.unscaledTime + seconds;
        }
        catch (Exception e)
        {
          Plugin.Log.LogError($"Save countdown: {e}");
        }
      }
    }
  }

  internal class SaveCountdownHud : MonoBehaviour
  {
    private const float Width = 260f;
    private const float Height = 46f;
    private const float SavingSeconds = 2f;     // how long "Saving..." lingers after the final tick
    private const float PreviewSaving = 1.5f;

    /// <summary>
    /// Zero means no pending server warning; NextSave resets it once stale.
    /// </summary>
    internal static float ServerSaveAt; // world-save time per the dedicated server's warning broadcast

    private static SaveCountdownHud _instance;
    private static bool _failed;
    private static AudioClip _tick;
    private static AudioClip _lastTick;

    private RectTransform _rect;
    private CanvasGroup _group;
    private TMP_Text _text;
    private AudioSource _audio;
    /// <summary>
    /// -1 means not counting; otherwise the last whole second shown, used to tick once per change.
    /// </summary>
    private int _shown = -1;
    private float _savingUntil;

    // Settings preview: counts down, then a moment of "Saving...", looping.
    private bool _previewing;
    private float _previewStart;
    internal static void Preview(bool on)
    {
      SaveCountdownHud ui = _instance;
      if (ui == null || _failed || ui._previewing == on) return;
      ui._previewing = on;
      ui._previewStart = Time.unscaledTime;
      // Reset so the first frame in the new mode neither ticks from an old value nor keeps showing
      // "Saving...".
      ui._shown = -1;
      ui._savingUntil = 0f;
    }

    internal static void Ensure()
    {
      if (_instance != null || _failed) return;
      Hud hud = Hud.instance;
      // The health text is the font template; the HUD root is the parent, so all must exist first.
      if (hud == null || hud.m_rootObject == null || hud.m_healthText == null || Player.m_localPlayer == null) return;
      try
      {
        var go = new GameObject("CyroTec_SaveCountdown", typeof(RectTransform), typeof(CanvasGroup));
        // Parented to the HUD root, so the configured anchors are fractions of that rect.
        go.transform.SetParent(hud.m_rootObject.transform, false);
        var instance = go.AddComponent<SaveCountdownHud>();
        _instance = instance;
        instance._rect = (RectTransform)go.transform;
        instance._rect.pivot = new Vector2(0.5f, 0.5f);
        instance._rect.sizeDelta = new Vector2(Width, Height);
        instance._group = go.GetComponent<CanvasGroup>();
        instance._group.alpha = 0f;
        instance._group.blocksRaycasts = false;
        instance._group.interactable = false;
        // Added before the text, so it is the earlier sibling and draws underneath.
        HudKit.ToastBackground(go.transform);
        instance._text = HudKit.NewText(hud.m_healthText, go.transform, "text",
          TextAlignmentOptions.Center, HudKit.Parchment, 24f);
        instance._audio = HudKit.NewAudio(go);
      }
      catch (Exception e)
      {
        _failed = true;
        Plugin.Log.LogError($"Save countdown disabled for this session: {e}");
      }
    }

    private void OnDestroy()
    {
      if (_instance == this) _instance = null;
    }

    private void Update()
    {
      if (_failed) return;
      try { Tick(); }
      catch (Exception e)
      {
        // Destroying the object leaves _failed set, so Ensure never rebuilds it.
        _failed = true;
        Plugin.Log.LogError($"Save countdown disabled for this session after an error: {e}");
        UnityEngine.Object.Destroy(gameObject);
      }
    }

    private void Tick()
    {
      if (!SaveCountdown.Enabled.Value || Player.m_localPlayer == null)
      {
        _group.alpha = 0f;
        // Clearing _shown drops any count in progress, so re-enabling starts fresh without a
        // "Saving..." frame.
        _shown = -1;
        return;
      }
      float now = Time.unscaledTime;
      int seconds = SaveCountdown.Seconds.Value;
      bool createTick = SaveCountdown.Sound.Value;
      float remaining;
      string label;
      if (_previewing)
      {
        float cycle = seconds + PreviewSaving;
        float elapsed = now - _previewStart;
        // Example with Seconds = 5: cycle is 6.5; at elapsed 7, 7 % 6.5 = 0.5, remaining 4.5,
        // shown as 5; for elapsed in [5, 6.5) remaining is at most 0 and "Saving..." shows.
        remaining = seconds - elapsed % cycle;
        label = "World save";
        // Ticks play only during the first preview pass.
        createTick &= elapsed < cycle;
      }
      else
      {
        NextSave(now, out remaining, out label);
      }

      // When no save is known, remaining stays float.MaxValue and never enters this window.
      if (remaining > 0f && remaining <= seconds)
      {
        int show = Mathf.CeilToInt(remaining);
        if (show != _shown)
        {
          _shown = show;
          // The last second gets the two-note clip.
          if (createTick) PlayTick(show == 1);
        }
        // The last two seconds switch to the warning color.
        Color accent = show <= 2 ? HudKit.Warn : HudKit.Gold;
        _text.text =
          $"<size=75%><color=#{ColorUtility.ToHtmlStringRGB(HudKit.Parchment)}>{label} in</color></size>  " +
          $"<color=#{ColorUtility.ToHtmlStringRGB(accent)}><size=130%><mspace=0.6em>{show}</mspace></size></color>";
        // A new count cancels any lingering "Saving...".
        _savingUntil = 0f;
      }
      else if (_shown > 0)
      {
        // This runs on the first frame a running count leaves the window, so "Saving..." appears
        // once per count.
        _shown = -1;
        _savingUntil = now + (_previewing ? PreviewSaving : SavingSeconds);
        _text.text = $"<color=#{ColorUtility.ToHtmlStringRGB(HudKit.Gold)}>Saving...</color>";
      }

      // Visible while counting or until the "Saving..." time runs out.
      bool visible = _shown > 0 || now < _savingUntil;
      _group.alpha = visible ? 1f : 0f;
      if (visible)
      {
        // Reapplied on each visible frame, so anchor changes in config take effect live.
        Vector2 anchor = new Vector2(SaveCountdown.AnchorX.Value, SaveCountdown.AnchorY.Value);
        _rect.anchorMin = anchor;
        _rect.anchorMax = anchor;
        _rect.anchoredPosition = Vector2.zero;
      }
    }

    /// <summary>Seconds until the next world save on this machine, and what to call it.</summary>
    private static void NextSave(float now, out float remaining, out string label)
    {
      // Left at float.MaxValue when neither the local timer nor a server warning is available.
      remaining = float.MaxValue;
      label = "World save";
      Game game = Game.instance;
      ZNet net = ZNet.instance;
      if (game != null && net != null)
      {
        // The local auto-save timer, read when both Game and ZNet exist.
        remaining = Game.m_saveInterval - game.m_saveTimer;
        // On a client the local timer is labelled a character save.
        if (!net.IsServer()) label = "Character save";
      }
      if (ServerSaveAt > 0f)
      {
        float untilServer = ServerSaveAt - now;
        if (untilServer < -SavingSeconds)
          ServerSaveAt = 0f; // stale warning
        else if (untilServer <= remaining + 0.5f)
        {
          // Example: local timer 40 s, server warning 30 s, so 30 wins and is labelled a world
          // save; the 0.5 s margin lets the server time win when the two nearly match.
          remaining = untilServer;
          label = "World save";
        }
      }
    }

    private void PlayTick(bool last)
    {
      if (_audio == null) return;
      // Both clips are built lazily once and kept static, shared by any rebuilt overlay.
      if (_tick == null)
        _tick = HudKit.Tone("CyroTec_SaveTick", 0.16f,
          new HudKit.Note(784f, 0f, 0.15f, 28f)); // G5 - wooden tick
      if (_lastTick == null)
        _lastTick = HudKit.Tone("CyroTec_SaveTickLast", 0.3f,
          new HudKit.Note(784f, 0f, 0.12f, 28f),
          new HudKit.Note(1046.5f, 0.1f, 0.2f, 18f)); // and up on the last second
      // The configured volume is passed as PlayOneShot's volume scale.
      _audio.PlayOneShot(last ? _lastTick : _tick, SaveCountdown.SoundVolume.Value);
    }
  }
}
