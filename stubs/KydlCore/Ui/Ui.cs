// Replacement of the core library (KydlCore), written from the mod's calls: the UI kit the mods
// build their hub tabs with (UIElements): text labels in roles, headings, notes, rows and sliders,
// the UI log, and Track for Unity objects a UI made (destroyed when the core closes).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using KydlCore.Common;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace KydlCore.Ui
{
    public enum TextRole { Title, Value, Body, Max }

    public static class UiKit
    {
        private static readonly List<Object> Tracked = new List<Object>();

        /// <summary>A label styled for its role: Title large and bold, Value bold, Body plain, Max small.</summary>
        public static Label TextLabel(string text, TextRole role)
        {
            var label = new Label(text ?? "");
            label.AddToClassList("ky-text-" + role.ToString().ToLowerInvariant());
            label.style.fontSize = role == TextRole.Title ? 18f : role == TextRole.Max ? 12f : 14f;
            label.style.unityFontStyleAndWeight = role == TextRole.Title || role == TextRole.Value ? FontStyle.Bold : FontStyle.Normal;
            return label;
        }

        /// <summary>Keeps a Unity object that a UI made, so it is destroyed when the core shuts down.</summary>
        public static void Track(Object obj)
        {
            if (obj == null) return;
            Tracked.RemoveAll(o => o == null);
            if (!Tracked.Contains(obj)) Tracked.Add(obj);
        }

        internal static int DestroyTracked()
        {
            int n = 0;
            foreach (Object o in Tracked)
                if (o != null) { Object.Destroy(o); n++; }
            Tracked.Clear();
            return n;
        }
    }

    public static class UiControls
    {
        public static VisualElement Heading(string text)
        {
            Label l = UiKit.TextLabel(text, TextRole.Title);
            l.AddToClassList("ky-heading");
            return l;
        }

        public static VisualElement Note(string text)
        {
            Label l = UiKit.TextLabel(text, TextRole.Body);
            l.AddToClassList("ky-note");
            return l;
        }

        /// <summary>A label on the left and the control beside it.</summary>
        public static VisualElement Row(string label, VisualElement control)
        {
            var row = new VisualElement();
            row.AddToClassList("ky-row");
            row.style.flexDirection = FlexDirection.Row;
            row.Add(UiKit.TextLabel(label, TextRole.Value));
            if (control != null) row.Add(control);
            return row;
        }

        /// <summary>A slider with its value shown beside it in the given format; onChanged gets each new value.</summary>
        public static VisualElement Slider(float min, float max, float value, string format, Action<float> onChanged)
        {
            var box = new VisualElement();
            box.AddToClassList("ky-slider");
            box.style.flexDirection = FlexDirection.Row;
            var slider = new UnityEngine.UIElements.Slider(min, max);
            var shown = UiKit.TextLabel(Format(value, format), TextRole.Value);
            slider.value = value;
            slider.RegisterValueChangedCallback(evt =>
            {
                shown.text = Format(evt.newValue, format);
                onChanged?.Invoke(evt.newValue);
            });
            box.Add(slider);
            box.Add(shown);
            return box;
        }

        private static string Format(float v, string format) =>
            v.ToString(string.IsNullOrEmpty(format) ? "0.##" : format, CultureInfo.InvariantCulture);
    }

    /// <summary>The UI layer's log: debug lines through ModLog under the calling plug-in's name.</summary>
    public static class UiLog
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Verbose(string message)
        {
            if (!ModLog.DebugOn) return;
            ModLog.WriteFrom(Assembly.GetCallingAssembly(), LogLevel.Debug, "UI: " + message);
        }
    }
}
