using System.Collections.Generic;
using KydlCore.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace GunPowdered.Ui
{
    // View-model for one group of inspector rows. Plain and UIElements-free.
    internal sealed class DetailGroup
    {
        internal readonly string Title;
        internal readonly List<DetailRow> Rows = new List<DetailRow>();

        internal DetailGroup(string title)
        {
            // A null title becomes empty, so the heading and ToString never receive null.
            Title = title ?? "";
        }

        internal DetailRow Add(string label, string value, string maxValue = "")
        {
            DetailRow r = new DetailRow(label, value, maxValue);
            Rows.Add(r);
            return r;
        }

        public override string ToString()
        {
            return Title + " (" + Rows.Count + " rows)";
        }
    }

    // One row: a label, its value, and (when HasMax) its value at maximum quality.
    internal sealed class DetailRow
    {
        internal readonly string Label;
        internal readonly string Value;
        internal readonly string MaxValue;

        internal bool HasMax
        {
            // An empty max value means the row does not scale with quality. The constructor turns
            // null into empty, so Length cannot throw here.
            get { return MaxValue.Length > 0; }
        }

        internal DetailRow(string label, string value, string maxValue = "")
        {
            Label = label ?? "";
            Value = value ?? "";
            MaxValue = maxValue ?? "";
        }

        public override string ToString()
        {
            return Label + " = " + Value + (HasMax ? " -> " + MaxValue : "");
        }
    }

    // Value inspector: each group's rows sit under one shared column header that
    // reads "<current quality> | <maximum quality>". Built as plain UIElements.
    internal static class DetailsView
    {
        private const float LabelWidth = 210f;
        private const float ValueWidth = 140f;

        internal static VisualElement Build(IList<DetailGroup> groups, string qualityHeader, string maxQualityHeader)
        {
            VisualElement root = new VisualElement { name = "kydl-details" };
            // Keeps the panel at full height inside a scrolling parent instead of letting it be
            // squeezed.
            root.style.flexShrink = 0.0f;

            int rows = 0;
            if (groups != null)
            {
                foreach (DetailGroup g in groups)
                {
                    root.Add(UiControls.Heading(g.Title));

                    // The shared column header appears only if some row in this
                    // group scales with quality.
                    bool anyMax = false;
                    foreach (DetailRow r in g.Rows)
                    {
                        if (r.HasMax) { anyMax = true; break; }
                    }
                    // One header per group, above its rows. A group whose rows all lack a max gets
                    // no header and no column split.
                    if (anyMax) root.Add(ColumnHeader(qualityHeader, maxQualityHeader));

                    foreach (DetailRow r in g.Rows)
                    {
                        root.Add(StatRow(r, anyMax));
                        rows++;
                    }
                }
            }
            // A null group list gives an empty root and logs 0 groups.
            UiLog.Verbose("DetailsView: " + (groups != null ? groups.Count : 0) + " group(s), " + rows + " row(s)");
            return root;
        }

        // The header: a blank slot over the labels, then "quality" and
        // "max quality" over the two value columns.
        private static VisualElement ColumnHeader(string q, string max)
        {
            VisualElement box = RowBox();
            box.Add(Cell("", LabelWidth, TextRole.Title));
            box.Add(Cell(q ?? "", ValueWidth, TextRole.Title));
            box.Add(Cell(max ?? "", ValueWidth, TextRole.Title));
            return box;
        }

        // A label with its value; when the group has a max column, the value
        // sits under "quality" and the max under "max quality".
        private static VisualElement StatRow(DetailRow row, bool blockHasMax)
        {
            VisualElement box = RowBox();
            box.Add(Cell(row.Label, LabelWidth, TextRole.Value));
            // In a group with a max column, a row without its own max gets width -1. Its value
            // then flexes across both value columns instead of leaving the max column blank.
            box.Add(Cell(row.Value, blockHasMax && row.HasMax ? ValueWidth : -1f, TextRole.Body));
            // The max cell needs both conditions. Outside a max group, a row's max is dropped even
            // if set.
            if (blockHasMax && row.HasMax)
                box.Add(Cell(row.MaxValue, ValueWidth, TextRole.Max));
            return box;
        }

        private static VisualElement RowBox()
        {
            return new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.FlexStart,
                    flexShrink = 0.0f,
                    marginTop = 2f,
                    marginBottom = 2f
                }
            };
        }

        // A text label. An exact-width cell holds its column; a width of -1
        // flexes to fill the row instead.
        private static Label Cell(string content, float width, TextRole role)
        {
            Label l = UiKit.TextLabel(content, role);
            // Lets long text wrap inside its fixed width instead of pushing later columns
            // sideways.
            l.style.whiteSpace = WhiteSpace.Normal;
            if (width >= 0f)
            {
                l.style.width = width;
                // Fixed cells never shrink, so rows stay aligned under the header: 210 + 140 + 140
                // = 490 wide.
                l.style.flexShrink = 0.0f;
            }
            else
            {
                l.style.flexGrow = 1f;
                l.style.flexShrink = 1f;
            }
            return l;
        }
    }
}
