using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CyroTec.Features
{
  /// <summary>
  /// Small vanilla-flavored building blocks shared by the countdown HUD features: the parchment text
  /// colors, the dark/gold panel behind toast texts, vanilla-font labels cloned from the game, and
  /// UI sounds made in code (no audio asset bundle).
  /// </summary>
  internal static class HudKit
  {
    /// <summary>
    /// Shared palette: Parchment is body text, Gold the accent and border tint, Warn the last two
    /// seconds of a save countdown, Ready and Muted spare tones.
    /// </summary>
    internal static readonly Color Parchment = new Color(0.92f, 0.87f, 0.78f, 1f);
    internal static readonly Color Gold = new Color(0.87f, 0.70f, 0.36f, 1f);
    internal static readonly Color Warn = new Color(1f, 0.69f, 0.25f, 1f);
    internal static readonly Color Ready = new Color(0.62f, 0.86f, 0.45f, 1f);
    internal static readonly Color Muted = new Color(0.72f, 0.66f, 0.56f, 1f);

    /// <summary>The toast panel's background: a dark translucent plate with a hairline gold border.</summary>
    internal static Image ToastBackground(Transform parent)
    {
      var bg = NewImage("bg", parent, new Color(0.05f, 0.035f, 0.025f, 0.8f));
      Stretch(bg.rectTransform);
      // Outline draws a second copy offset by effectDistance, so a 1,-1 offset yields the hairline
      // border rather than a full stroke.
      var border = bg.gameObject.AddComponent<Outline>();
      border.effectColor = new Color(Gold.r, Gold.g, Gold.b, 0.45f);
      border.effectDistance = new Vector2(1f, -1f);
      return bg;
    }

    /// <summary>
    /// Creates a vanilla-font text by cloning an existing TMP_Text (the Player-HUD health text), so the
    /// in-world Valheim typeface comes free. Clones carry behaviours (button text, translation keys...),
    /// so everything but the TMP component itself is stripped.
    /// </summary>
    internal static TMP_Text NewText(TMP_Text template, Transform parent, string name,
      TextAlignmentOptions align, Color color, float size = 18f)
    {
      // worldPositionStays is false so the clone takes the parent's layout space; rotation and
      // scale are still reset below because the template may carry its own.
      var go = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
      go.name = name;
      go.SetActive(true);
      go.transform.localRotation = Quaternion.identity;
      go.transform.localScale = Vector3.one;
      // Children of the template can't stay. Strip every non-TMP component too: clones of a button
      // label carry a Text shim, translation keys, click forwarders... dead weight with inherited refs.
      for (int i = go.transform.childCount - 1; i >= 0; i--)
        UnityEngine.Object.Destroy(go.transform.GetChild(i).gameObject);
      // Destroy is deferred to the end of the frame, so the TMP component fetched below is read
      // before anything is gone; CanvasRenderer stays because TMP needs it to draw.
      foreach (var c in go.GetComponents<Component>())
        if (!(c is Transform || c is TMP_Text || c is CanvasRenderer))
          UnityEngine.Object.Destroy(c);
      var tmp = go.GetComponent<TMP_Text>();
      tmp.enableAutoSizing = false;
      tmp.fontSize = size;
      tmp.color = color;
      tmp.alignment = align;
      // NoWrap plus Overflow keeps the countdown on one line even when the stretched rect is
      // narrower than the text.
      tmp.textWrappingMode = TextWrappingModes.NoWrap; // one line, never clipped
      tmp.overflowMode = TextOverflowModes.Overflow;
      tmp.richText = true;
      // Labels and images never take raycasts, so the HUD overlay never swallows clicks meant for
      // the game.
      tmp.raycastTarget = false;
      var rt = tmp.rectTransform;
      rt.pivot = new Vector2(0.5f, 0.5f);
      Stretch(rt);
      return tmp;
    }

    internal static Image NewImage(string name, Transform parent, Color color)
    {
      var go = new GameObject(name, typeof(RectTransform), typeof(Image));
      go.transform.SetParent(parent, false);
      var img = go.GetComponent<Image>();
      img.color = color;
      img.raycastTarget = false;
      return img;
    }

    internal static void Stretch(RectTransform rt)
    {
      rt.anchorMin = Vector2.zero;
      rt.anchorMax = Vector2.one;
      rt.offsetMin = Vector2.zero;
      rt.offsetMax = Vector2.zero;
    }

    /// <summary>An AudioSource set up for UI blips: GUI mixer group when available, keeps playing while the listener is paused.</summary>
    internal static AudioSource NewAudio(GameObject go)
    {
      var src = go.AddComponent<AudioSource>();
      src.playOnAwake = false;
      src.spatialBlend = 0f;
      // ignoreListenerPause lets a tick or chime still sound while the game pauses the
      // AudioListener.
      src.ignoreListenerPause = true;
      // Without the GUI mixer group the source plays unrouted and ignores the game's UI volume.
      if (AudioMan.instance != null && AudioMan.instance.m_guiMixer != null)
        src.outputAudioMixerGroup = AudioMan.instance.m_guiMixer;
      return src;
    }

    internal struct Note
    {
      public float Freq, Start, Duration, Decay;
      public Note(float freq, float start, float duration, float decay = 9f)
      {
        Freq = freq; Start = start; Duration = duration; Decay = decay;
      }
    }

    /// <summary>
    /// A soft bell tone synthesized into an AudioClip: sine plus an octave partial with exponential
    /// decay and a short fade-in (no click). Overlapping notes are summed into the mono buffer, then normalized.
    /// </summary>
    internal static AudioClip Tone(string name, float length, params Note[] notes)
    {
      const int rate = 44100;
      // Buffer length is truncated: 0.16 s gives 7056 samples; a note running past the end is cut
      // by the loop bound.
      int samples = (int)(rate * length);
      float[] data = new float[samples];
      foreach (var note in notes)
      {
        int start = (int)(note.Start * rate);
        int count = (int)(note.Duration * rate);
        for (int i = 0; i < count && start + i < samples; i++)
        {
          float t = i / (float)rate;
          // Attack ramps linearly from 0 to 1 over 8 ms (about 353 samples), so the first sample
          // is silent.
          float attack = Mathf.Clamp01(t / 0.008f);             // ~8 ms fade-in, no click
          // Decay is per second: at 28 the envelope falls to about 1/e in 36 ms; at 7 in about 143
          // ms.
          float env = Mathf.Exp(-t * note.Decay);
          // The second term is the octave partial at a quarter amplitude.
          float pad = Mathf.Sin(2f * Mathf.PI * note.Freq * t) + 0.25f * Mathf.Sin(4f * Mathf.PI * note.Freq * t);
          data[start + i] += pad * attack * env;
        }
      }
      float peak = 0f;
      foreach (float s in data) peak = Mathf.Max(peak, Mathf.Abs(s));
      // An all-silent buffer is left as zeros to avoid dividing by zero; otherwise the loudest
      // sample lands at 0.8, leaving headroom.
      if (peak > 0f)
        for (int i = 0; i < samples; i++) data[i] = data[i] / peak * 0.8f;
      var clip = AudioClip.Create(name, samples, 1, rate, false);
      clip.SetData(data, 0);
      return clip;
    }
  }
}
