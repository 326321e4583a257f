// Plain stand-in of the engine's text package (TMPro): a text element keeps its text and look;
// its preferred size is measured at half the font size a character, rich-text tags left out.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    [System.Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool richText { get; set; } = true;
        public float characterSpacing { get; set; }
        public Vector4 margin { get; set; }
        public Color outlineColor { get; set; }
        public float outlineWidth { get; set; }
        public float alpha { get => color.a; set => color = new Color(color.r, color.g, color.b, value); }
        /// <summary>
        /// The material made here has a null shader, while TextMesh Pro's fontMaterial gives an
        /// instance copied from the shared font material.
        /// </summary>
        public Material fontMaterial { get => fontSharedMaterial ??= new Material((Shader)null); set => fontSharedMaterial = value; }

        /// <summary>The text's extent in its own space, from its preferred size and alignment.</summary>
        public Bounds bounds
        {
            get
            {
                Vector2 size = GetPreferredValues(text);
                Rect r = rectTransform != null ? rectTransform.rect : new Rect(0, 0, size.x, size.y);
                return new Bounds(new Vector3(r.center.x, r.center.y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }

        private static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]+>", "");

        public Vector2 GetPreferredValues() => GetPreferredValues(text);

        public Vector2 GetPreferredValues(string sample)
        {
            var lines = Plain(sample).Split('\n');
            int longest = 0;
            foreach (var l in lines) longest = Mathf.Max(longest, l.Length);
            return new Vector2(longest * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }

        /// <summary>
        /// Width and height are ignored in this stub, so no wrapping is measured and the result
        /// equals the one-argument overload. TextMesh Pro wraps the sample within the given width
        /// when it measures.
        /// </summary>
        public Vector2 GetPreferredValues(string sample, float width, float height) => GetPreferredValues(sample);

        public float preferredWidth => GetPreferredValues(text).x;
        public float preferredHeight => GetPreferredValues(text).y;
        public void SetText(string sourceText) => text = sourceText;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
