using System;
using KydlCore.Ui;
using UnityEngine.UIElements;

namespace GunPowdered.Ui
{
    // Pure view-model for the example page, free of Valheim types.
    internal sealed class ExamplePage
    {
        internal float Value { get; }
        internal float Min { get; }
        internal float Max { get; }
        internal Action<float> OnValue { get; }

        internal ExamplePage(float value, float min, float max, Action<float> onValue)
        {
            Value = value;
            Min = min;
            Max = max;
            // A null callback becomes a no-op, so the slider handler can call OnValue without
            // checking.
            OnValue = onValue ?? ((float v) => { });
        }
    }

    // An example tab: a heading, a note and one slider that reports its value
    // to the page.
    internal static class ExampleTabView
    {
        /// <summary>
        /// text maps a localization key to display text and is called three times. page must not be
        /// null.
        /// </summary>
        internal static VisualElement Build(Func<string, string> text, ExamplePage page)
        {
            VisualElement root = new VisualElement();
            root.Add(UiControls.Heading(text("gunpowdered_tab_example_section")));
            root.Add(UiControls.Note(text("gunpowdered_tab_example_note")));

            root.Add(UiControls.Row(
                text("gunpowdered_tab_example_slider"),
                UiControls.Slider(page.Min, page.Max, page.Value, "0.0", v =>
                {
                    // Every slider change goes straight to the page callback.
                    page.OnValue(v);
                })));

            UiLog.Verbose("ExampleTabView: built");
            return root;
        }
    }
}
