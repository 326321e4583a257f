/*
 * Holds the shared look and plumbing for the mod's HUD code: fixed palette colours, role colours
 * that swap to a colour-blind set, a failure latch, builders for text, images and the notification
 * card, a GUI audio source and a synthesized tone. Every builder turns raycastTarget off, so
 * nothing made here catches clicks. Text is cloned from a game element and pared down to its text,
 * while images are built fresh. Tone mixes notes into one sample buffer and then normalizes it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTec.Features
{
    /// <summary>
    /// Shared look for everything CyroTec draws: the parchment palette, one tone per
    /// event type, and helpers that build text, images and sounds.
    /// </summary>
    internal static class HudKit
    {
        internal static readonly Color Parchment = new(0.92f, 0.87f, 0.78f);
        internal static readonly Color Gold = new(0.87f, 0.70f, 0.36f);
        internal static readonly Color Muted = new(0.72f, 0.66f, 0.56f);
        // Under colorblind assist the same three roles move to a red-vs-blue axis: a
        // terracotta warn, a soft sky for ready, a rose for can't.
        private static readonly Color WarnNormal = new(1f, 0.69f, 0.25f);
        private static readonly Color ReadyNormal = new(0.62f, 0.86f, 0.45f);
        private static readonly Color BadNormal = new(0.95f, 0.30f, 0.22f);
        private static readonly Color WarnSafe = new(0.94f, 0.47f, 0.26f);
        private static readonly Color ReadySafe = new(0.45f, 0.75f, 0.98f);
        private static readonly Color BadSafe = new(0.98f, 0.38f, 0.75f);
        /// <summary>
        /// Read each time rather than cached, so flipping General.Colorblind changes the next
        /// colour drawn without rebuilding anything.
        /// </summary>
        internal static Color Warn => General.Colorblind ? WarnSafe : WarnNormal;
        internal static Color Ready => General.Colorblind ? ReadySafe : ReadyNormal;
        internal static Color Bad => General.Colorblind ? BadSafe : BadNormal;

        /// <summary>
        /// ColorUtility.ToHtmlStringRGB gives six hex digits with no '#' and no alpha.
        /// </summary>
        internal static string Hex(Color c) => ColorUtility.ToHtmlStringRGB(c);

        /// <summary>
        /// Latch for per-frame UI code that has failed: stops the feature before it can
        /// fail every frame.
        ///
        /// retries: opt-in second chance - once retryAfter seconds have passed the latch
        /// lifts again, until more than that many failures arrive with no gap longer than
        /// Quiet seconds between them. Default zero retries: one failure latches for good.
        ///
        /// Scope: per Hud instance - the latch resets itself when Hud.instance changes.
        /// </summary>
        internal sealed class FailFlag
        {
            /// <summary>
            /// Seconds between failures after which the run is treated as over and the count starts
            /// again.
            /// </summary>
            internal const float Quiet = 60f;

            private bool _set;
            /// <summary>
            /// The Hud instance seen at the last failure, compared by reference.
            /// </summary>
            private object _hud;
            /// <summary>
            /// Failures in the current run; it is compared with _retries to decide whether the
            /// latch may lift.
            /// </summary>
            private int _count;
            private float _last;
            private readonly float _retryAfter;
            private readonly int _retries;

            public FailFlag(float retryAfter = 0f, int retries = 0)
            {
                _retryAfter = retryAfter;
                _retries = retries;
            }

            /// <summary>
            /// Not a plain read: Check can clear the latch as a side effect.
            /// </summary>
            public bool IsSet => Check(Time.unscaledTime, Hud.instance);
            public void Set() => Mark(Time.unscaledTime, Hud.instance);

            /// <summary>True while the latched failure still has retries left.</summary>
            public bool WillRetry => _set && _count <= _retries;

            // Same logic with an injected clock and instance.
            internal bool Check(float now, object hud)
            {
                // A new Hud clears both the latch and the count, so a fresh HUD starts with none.
                if (_set && _hud != hud) { _set = false; _count = 0; }
                // Example with retryAfter 5 and retries 2: a failure at t=0 sets count 1 and lifts
                // at t=5; a failure at t=6 sets count 2 and lifts at t=11; a failure at t=12 sets
                // count 3, which exceeds 2, so the latch stays. With the default zero retries,
                // count 1 already exceeds 0 and the latch never lifts.
                if (_set && _count <= _retries && now - _last >= _retryAfter) _set = false;
                return _set;
            }

            internal void Mark(float now, object hud)
            {
                // A gap over Quiet or a different Hud starts a new run, so in the example a
                // failure at t=100 sets count 1 again.
                if (_hud != hud || now - _last > Quiet) _count = 0;
                _set = true; _hud = hud; _count++; _last = now;
            }
        }

        /// <summary>
        /// A text element cloned from one of the game's own - same font, effect and
        /// material - stripped of children and of every component but its text.
        /// </summary>
        internal static TMP_Text NewText(TMP_Text template, Transform parent, string name,
            TextAlignmentOptions align, Color color, float size = 18f)
        {
            // Cloned from a live game element, so it keeps the game's font, material and effect
            // without setting them by hand.
            var go = Object.Instantiate(template.gameObject, parent, false);
            go.name = name;
            go.SetActive(true);
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;

            for (int i = go.transform.childCount - 1; i >= 0; i--)
            {
                Object.Destroy(go.transform.GetChild(i).gameObject);
            }
            // Keeps Transform (which covers RectTransform), the text and the CanvasRenderer it
            // needs to render, so cloned scripts or layout parts do not act on the copy.
            foreach (var comp in go.GetComponents<Component>())
            {
                if (comp is Transform || comp is TMP_Text || comp is CanvasRenderer) continue;
                Object.Destroy(comp);
            }

            var text = go.GetComponent<TMP_Text>();
            text.enableAutoSizing = false;
            text.fontSize = size;
            text.color = color;
            text.alignment = align;
            // No wrapping and free overflow, so text runs past its rect instead of breaking or
            // cutting; FitWidth is the way to size the rect to it.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.richText = true;
            text.raycastTarget = false;

            var rt = text.rectTransform;
            rt.pivot = new Vector2(0.5f, 0.5f);
            // Fills the parent, so callers size the text by sizing the parent.
            Stretch(rt);
            return text;
        }

        internal static Image NewImage(string name, Transform parent, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// The notification card: dark translucent fill stretched over the parent, with a
        /// thin gold outline.
        /// </summary>
        internal static Image ToastBackground(Transform parent)
        {
            var bg = NewImage("bg", parent, new Color(0.05f, 0.035f, 0.025f, 0.8f));
            Stretch(bg.rectTransform);
            var outline = bg.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(Gold.r, Gold.g, Gold.b, 0.45f);
            outline.effectDistance = new Vector2(1f, -1f);
            return bg;
        }

        internal static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        internal static float FitWidth(TMP_Text text, string sample, float min, float pad)
        {
            // Example: a sample 73.2 wide with pad 10 gives 74 + 10 = 84; with min 60 a sample 30
            // wide gives 40, raised to 60.
            return Mathf.Max(min, Mathf.Ceil(text.GetPreferredValues(sample).x) + pad);
        }

        internal static void Free(Object o)
        {
            // The parameter is a Unity Object, so Unity's null check also skips objects that have
            // already been destroyed.
            if (o != null) Object.Destroy(o);
        }

        /// <summary>
        /// False while either General.HiddenByKey or the game's own HUD hide is on; callers use it
        /// to draw nothing.
        /// </summary>
        internal static bool Allowed => !General.HiddenByKey && !Hud.IsUserHidden();

        /// <summary>
        /// A non-spatial AudioSource for UI sounds, routed to the game's GUI mixer group
        /// when there is one.
        /// </summary>
        internal static AudioSource NewAudio(GameObject go)
        {
            var source = go.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // A spatialBlend of 0 is fully 2D, so the sound does not depend on the camera's
            // position.
            source.spatialBlend = 0f;
            // Keeps playing while AudioListener.pause is set. Without the GUI mixer the source
            // stays on the default output.
            source.ignoreListenerPause = true;
            if (AudioMan.instance != null && AudioMan.instance.m_guiMixer != null)
            {
                source.outputAudioMixerGroup = AudioMan.instance.m_guiMixer;
            }
            return source;
        }

        internal struct Note
        {
            public float Freq, Start, Duration, Decay;
            /// <summary>
            /// Decay is an exponent per second: with the default 9, a note is at about 41% after
            /// 0.1 s.
            /// </summary>
            public Note(float freq, float start, float duration, float decay = 9f)
            {
                Freq = freq; Start = start; Duration = duration; Decay = decay;
            }
        }

        /// <summary>
        /// One-shot tone, synthesized at 44100 Hz.
        /// </summary>
        internal static AudioClip Tone(string name, float length, params Note[] notes)
        {
            const int rate = 44100;
            // Truncated, so a length of 0.5 gives 22050 samples.
            int total = (int)(rate * length);
            var samples = new float[total];
            foreach (var note in notes)
            {
                int start = (int)(note.Start * rate);
                int count = (int)(note.Duration * rate);
                // Parts of a note past the clip's end are dropped rather than extending it.
                for (int i = 0; i < count && start + i < total; i++)
                {
                    float t = i / (float)rate;
                    // A linear fade-in over the first 8 ms, about 353 samples.
                    float attack = Mathf.Clamp01(t / 0.008f);
                    float env = Mathf.Exp(-t * note.Decay);
                    // The fundamental plus its second harmonic at a quarter of its strength.
                    float s = Mathf.Sin(2f * Mathf.PI * note.Freq * t)
                              + 0.25f * Mathf.Sin(4f * Mathf.PI * note.Freq * t);
                    // Overlapping notes add together, so the sum can go past 1 before normalizing.
                    samples[start + i] += s * attack * env;
                }
            }
            float peak = 0f;
            foreach (var s in samples) peak = Mathf.Max(peak, Mathf.Abs(s));
            if (peak > 0f)
            {
                // Scales the loudest sample to 0.8, whatever the note count; an all-silent buffer
                // stays at zero, which also avoids dividing by zero.
                for (int i = 0; i < total; i++) samples[i] = samples[i] / peak * 0.8f;
            }
            // Mono and not streamed, so the whole buffer is held by the clip.
            var clip = AudioClip.Create(name, total, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
