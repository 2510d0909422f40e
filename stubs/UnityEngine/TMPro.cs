// Stand-in for TMPro (TextMesh Pro, Unity.TextMeshPro): text components that keep their text and
// settings. Nothing is laid out or drawn.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, Converted = 65535
    }
    public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4, Justified = 8, Flush = 16, Geometry = 32 }
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024, Baseline = 2048, Geometry = 4096, Capline = 8192 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }

    public class TMP_Asset : ScriptableObject { }
    public class TMP_FontAsset : TMP_Asset
    {
        public Material material { get; set; }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public void SetText(string sourceText, float arg0) => text = TMP_Format(sourceText, arg0);
        public void SetText(string sourceText, float arg0, float arg1) => text = TMP_Format(sourceText, arg0, arg1);
        public void SetText(string sourceText, float arg0, float arg1, float arg2) => text = TMP_Format(sourceText, arg0, arg1, arg2);
        // TMP's {0:2} style placeholders: argument index and decimal places
        static string TMP_Format(string s, params float[] args)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '{')
                {
                    int end = s.IndexOf('}', i);
                    if (end > i)
                    {
                        string[] p = s.Substring(i + 1, end - i - 1).Split(':');
                        if (int.TryParse(p[0], out int idx) && idx >= 0 && idx < args.Length)
                        {
                            int dec = p.Length > 1 && int.TryParse(p[1], out int d) ? d : 0;
                            sb.Append(args[idx].ToString("F" + dec, System.Globalization.CultureInfo.InvariantCulture));
                            i = end;
                            continue;
                        }
                    }
                }
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
        public string GetParsedText() => System.Text.RegularExpressions.Regex.Replace(m_Text, "<[^>]*>", "");
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public HorizontalAlignmentOptions horizontalAlignment { get => (HorizontalAlignmentOptions)((int)alignment & 0xFF); set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF00) | (int)value); }
        public VerticalAlignmentOptions verticalAlignment { get => (VerticalAlignmentOptions)((int)alignment & 0xFF00); set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF) | (int)value); }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        [Obsolete] public bool enableWordWrapping { get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace; set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap; }
        public TextOverflowModes overflowMode { get; set; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public bool richText { get; set; } = true;
        public bool autoSizeTextContainer { get; set; }
        public bool isTextObjectScaleStatic { get; set; }
        public Vector4 margin { get; set; }
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float wordSpacing { get; set; }
        public Color faceColor { get => color; set => color = value; }
        public Color outlineColor { get; set; } = Color.black;
        public float outlineWidth { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }
        public void ForceMeshUpdate() { }
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing) { }
        public Vector2 GetPreferredValues() => new Vector2(GetParsedText().Length * fontSize * 0.5f, fontSize);
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
    }
    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text
    {
        public new Renderer renderer => GetComponent<Renderer>();
    }
}
