// Stand-in for TMPro (TextMesh Pro, Unity.TextMeshPro): text components that keep their text and
// settings. Nothing is laid out or drawn.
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
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public abstract class TMP_Text : MaskableGraphic
    {
        string m_Text = "";
        /// <summary>
        /// Setting text here only stores the string, with null kept as empty; the real TMP_Text
        /// also marks its layout and mesh for rebuilding, which this stub never does.
        /// </summary>
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    }
    public class TextMeshProUGUI : TMP_Text { }
}
