/*
 * Shows a HUD countdown to the next world or character save, then a short "saving" note, with
 * optional tick sounds. Ensure builds a single instance under the game HUD once the HUD and local
 * player exist, and Unity then calls Update every frame, which runs Tick. Tick takes the remaining
 * time from a looping preview when Preview is on, and otherwise from NextSave, which reads the
 * game's save timer and the static ServerSaveAt. Any exception sets a session-wide fail flag,
 * after which Ensure, Preview and Update all return at once.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features;

/// <summary>Own HUD element that counts down to the next save in 1s steps.</summary>
internal class SaveCountdownHud : MonoBehaviour
{
    private const float Width = 260f;
    private const float Height = 46f;
    /// <summary>
    /// How long the "saving" note stays after a real countdown ends, and also how overdue
    /// ServerSaveAt may be in NextSave before it is dropped.
    /// </summary>
    private const float SavingSeconds = 2f;
    /// <summary>
    /// Length of the "saving" phase inside the preview loop; it is added to the countdown length to
    /// make one loop period.
    /// </summary>
    private const float PreviewSaving = 1.5f;

    private static SaveCountdownHud? _instance;
    /// <summary>
    /// Expected save time on the Time.unscaledTime clock, since NextSave subtracts that clock's
    /// value from it; 0 or less means no time is known.
    /// </summary>
    internal static float ServerSaveAt;
    private static readonly HudKit.FailFlag _failed = new();
    private static AudioClip? _tick;
    private static AudioClip? _lastTick;

    private RectTransform? _rect;
    private CanvasGroup? _group;
    private TMP_Text? _text;
    private AudioSource? _audio;
    /// <summary>
    /// Whole second currently displayed, or -1 when no countdown is showing; a change starts a
    /// tick, and a drop from a positive value to out of range starts the "saving" note.
    /// </summary>
    private int _shown = -1;
    /// <summary>
    /// Time.unscaledTime until which the "saving" note stays visible; 0 while counting down.
    /// </summary>
    private float _savingUntil;
    private bool _previewing;
    private float _previewStart;

    internal static void Ensure()
    {
        // Safe to call every frame: it returns once an instance exists or after a failure.
        if (_instance != null || _failed.IsSet)
            return;
        var hud = Hud.instance;
        // hud.m_healthText is needed because it is passed to HudKit.NewText below.
        if (hud == null || hud.m_rootObject == null || hud.m_healthText == null || Player.m_localPlayer == null)
            return;
        try
        {
            // Clears any save time set before this instance was built.
            ServerSaveAt = 0f;
            var root = new GameObject("CyroTec_SaveCountdown", typeof(RectTransform), typeof(CanvasGroup));
            root.transform.SetParent(hud.m_rootObject.transform, false);
            var self = root.AddComponent<SaveCountdownHud>();
            _instance = self;

            self._rect = (RectTransform)root.transform;
            self._rect.pivot = new Vector2(0.5f, 0.5f);
            self._rect.sizeDelta = new Vector2(Width, Height);
            self._group = root.GetComponent<CanvasGroup>();
            // Starts fully transparent and never catches clicks; Tick sets the alpha.
            self._group.alpha = 0f;
            self._group.blocksRaycasts = false;
            self._group.interactable = false;

            HudKit.ToastBackground(root.transform);
            self._text = HudKit.NewText(hud.m_healthText, root.transform, "text",
                TextAlignmentOptions.Center, HudKit.Parchment, 24f);
            self._audio = HudKit.NewAudio(root);
        }
        catch (Exception e)
        {
            _failed.Set();
            Plugin.Log.LogError($"Save countdown disabled for this session: {e}");
        }
    }

    internal static void Preview(bool on)
    {
        var self = _instance;
        // A call with the state it already has returns early, so calling it repeatedly does not
        // restart the loop.
        if (self == null || _failed.IsSet || self._previewing == on)
            return;
        self._previewing = on;
        self._previewStart = Time.unscaledTime;
        // Resetting _shown and _savingUntil keeps a "saving" note from the earlier mode from
        // showing when the preview starts or stops.
        self._shown = -1;
        self._savingUntil = 0f;
    }

    private void OnDestroy()
    {
        if (_instance == this)
            _instance = null;
    }

    private void Update()
    {
        if (_failed.IsSet)
            return;
        try
        {
            Tick();
        }
        catch (Exception e)
        {
            _failed.Set();
            Plugin.Log.LogError($"Save countdown disabled for this session after an error: {e}");
            // Destroying the object clears _instance through OnDestroy, and the fail flag keeps
            // Ensure from building it again.
            Destroy(gameObject);
        }
    }

    private void Tick()
    {
        if (!SaveCountdown.Enabled.Value || !HudKit.Allowed || Player.m_localPlayer == null)
        {
            _group!.alpha = 0f;
            // Forgetting the shown second means the "saving" branch below will not fire when the
            // feature comes back on.
            _shown = -1;
            return;
        }

        var now = Time.unscaledTime;
        var seconds = SaveCountdown.Seconds.Value;
        var sound = SaveCountdown.Sound.Value;
        float remaining;
        string label;
        if (_previewing)
        {
            // The preview loops; only its first round plays the sound.
            var period = seconds + PreviewSaving;
            var elapsed = now - _previewStart;
            // Example with Seconds 10: the period is 11.5; at elapsed 3 remaining is 7, at elapsed
            // 10.5 it is -0.5 so the "saving" note shows, and at elapsed 11.5 it is back to 10.
            remaining = seconds - elapsed % period;
            label = WorldLabel;
            sound &= elapsed < period;
        }
        else
            NextSave(now, out remaining, out label);

        // Nothing is counted while the save is further away than the configured Seconds, or when
        // no save time is known (remaining is float.MaxValue).
        if (remaining > 0f && remaining <= seconds)
        {
            // Rounds up, so 2.3 seconds shows 3 and the last second (0 to 1] shows 1, which plays
            // the distinct last tick.
            var current = Mathf.CeilToInt(remaining);
            if (current != _shown)
            {
                _shown = current;
                if (sound)
                    PlayTick(current == 1);
            }
            var color = current <= 2 ? HudKit.Warn : HudKit.Gold;
            SetText($"<size=75%><color=#{HudKit.Hex(HudKit.Parchment)}>{label}</color></size>  " +
                   $"<color=#{HudKit.Hex(color)}><size=130%><mspace=0.6em>{current}</mspace></size></color>");
            _savingUntil = 0f;
        }
        else if (_shown > 0)
        {
            _shown = -1;
            _savingUntil = now + (_previewing ? PreviewSaving : SavingSeconds);
            SetText($"<color=#{HudKit.Hex(HudKit.Gold)}>{L10n.T("saving")}</color>");
        }

        var visible = _shown > 0 || now < _savingUntil;
        _group!.alpha = visible ? SaveCountdown.Opacity.Value : 0f;

        if (visible)
        {
            // Re-read every frame.
            var anchor = new Vector2(SaveCountdown.AnchorX.Value, SaveCountdown.AnchorY.Value);
            _rect!.anchorMin = anchor;
            _rect.anchorMax = anchor;
            _rect.anchoredPosition = Vector2.zero;
            var size = SaveCountdown.Size.Value;
            // Approximately avoids rewriting the scale for float noise when the size has not
            // changed.
            if (!Mathf.Approximately(_rect.localScale.x, size))
                _rect.localScale = new Vector3(size, size, 1f);
        }
    }

    private static string WorldLabel => L10n.Game("$msg_worldsavewarning", "World save in");

    private void SetText(string text)
    {
        // Skips unchanged text so the width fitting below runs only when the text changes, not
        // every frame.
        if (_text!.text == text)
            return;
        _text.text = text;
        _rect!.sizeDelta = new Vector2(HudKit.FitWidth(_text, text, Width, 28f), Height);
    }

    // Mirrors Game.UpdateWorldSave/UpdateCharacterSave so the countdown stays in step with saves.
    // The server's real save time wins over the client's own interval when it is known and not later.
    private static void NextSave(float now, out float remaining, out string label)
    {
        // float.MaxValue means no save is known, which Tick's range check treats as nothing to
        // show.
        remaining = float.MaxValue;
        label = WorldLabel;

        var game = Game.instance;
        var zNet = ZNet.instance;
        if (game != null && zNet != null)
        {
            var isServer = zNet.IsServer();
            // A client uses its own timer only when the CharacterSave option is on, and then
            // labels it as a character save.
            if (isServer || SaveCountdown.CharacterSave.Value)
            {
                remaining = Game.m_saveInterval - game.m_saveTimer;
                if (!isServer)
                    label = L10n.T("character_save_in");
            }
        }

        if (ServerSaveAt <= 0f)
            return;
        var wanted = ServerSaveAt - now;
        // Example: ServerSaveAt 100 and now 103 gives -3, more than SavingSeconds overdue, so the
        // stale time is cleared.
        if (wanted < -SavingSeconds)
        {
            ServerSaveAt = 0f;
            return;
        }
        // The server time is dropped when more than half a second later than the local estimate:
        // with local 5, a server 5.4 is used but 6 is not. With no local estimate it always wins.
        if (wanted > remaining + 0.5f)
            return;

        remaining = wanted;
        label = WorldLabel;
    }

    private void PlayTick(bool last)
    {
        if (_audio == null)
            return;
        // Both clips are built lazily on the first tick and kept in static fields.
        _tick ??= HudKit.Tone("CyroTec_SaveTick", 0.16f, new HudKit.Note(784f, 0f, 0.15f, 28f));
        _lastTick ??= HudKit.Tone("CyroTec_SaveTickLast", 0.3f,
            new HudKit.Note(784f, 0f, 0.12f, 28f), new HudKit.Note(1046.5f, 0.1f, 0.2f, 18f));
        // Plays on this instance's AudioSource, with volume from SaveCountdown.SoundVolume passed
        // through General.Vol.
        _audio.PlayOneShot(last ? _lastTick : _tick, General.Vol(SaveCountdown.SoundVolume.Value));
    }
}
