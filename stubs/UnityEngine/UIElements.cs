// Stand-in for UnityEngine.UIElements (Unity engine): a tree of visual elements with stored style
// values, class lists and user data; text elements; fields whose value changes reach the
// callbacks registered with RegisterValueChangedCallback. Nothing is laid out or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates a slice of Unity's UI Toolkit with plain lists for children, classes and callbacks.
    /// Setting BaseField.value first passes the value through StandInCoerce (the slider clamps it,
    /// and the text field turns null into an empty string and cuts it to maxLength). If the value
    /// changed, it builds a ChangeEvent and calls SendEvent, which runs the matching callbacks on
    /// the field and then on each parent in turn. Q and Query walk the element itself first, then
    /// its children depth-first.
    /// </summary>
    public enum Align { Auto = 0, FlexStart = 1, Center = 2, FlexEnd = 3, Stretch = 4 }
    public enum FlexDirection { Column = 0, ColumnReverse = 1, Row = 2, RowReverse = 3 }
    public enum WhiteSpace { Normal = 0, NoWrap = 1, Pre = 2, PreWrap = 3 }
    public enum StyleKeyword { Undefined = 0, Null = 1, Auto = 2, None = 3, Initial = 4 }
    public enum LengthUnit { Pixel = 0, Percent = 1 }
    public enum SliderDirection { Horizontal = 0, Vertical = 1 }

    public struct Length : IEquatable<Length>
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public static implicit operator Length(float value) => new Length(value);
        public bool Equals(Length other) => value == other.value && unit == other.unit;
        public override bool Equals(object obj) => obj is Length l && Equals(l);
        public override int GetHashCode() => value.GetHashCode() ^ (int)unit;
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }
    public struct StyleLength
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this() { value = v; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
    }
    public struct StyleFloat
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) : this() { value = v; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
    }
    public struct StyleInt
    {
        public int value { get; set; }
    }
    public struct StyleColor
    {
        public Color value { get; set; }
    }
    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) : this() { value = v; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
    }

    public interface IStyle
    {
        StyleLength width { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength fontSize { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength left { get; set; }
        StyleLength right { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleLength width { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat flexShrink { get; set; } = 1f;
        public StyleEnum<Align> alignItems { get; set; } = Align.Stretch;
        public StyleLength marginTop { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleLength left { get; set; }
        public StyleLength right { get; set; }
    }

    // ---- events ----
    public interface IEventHandler
    {
    }
    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public virtual void Dispose() { }
    }
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
    }
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; protected set; }
        public T newValue { get; protected set; }
        /// <summary>
        /// Each call builds a new event here, and Dispose does nothing; Unity takes the event from
        /// a pool, and disposing it puts it back.
        /// </summary>
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
    }
    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is VisualElement ve) { ve.RegisterCallback(callback); return true; }
            return false;
        }
    }

    // ---- elements ----
    public class VisualElement : IEventHandler
    {
        readonly List<VisualElement> m_Children = new List<VisualElement>();
        readonly List<string> m_Classes = new List<string>();
        readonly List<KeyValuePair<Type, Delegate>> m_Callbacks = new List<KeyValuePair<Type, Delegate>>();
        readonly InlineStyle m_Style = new InlineStyle();

        public VisualElement() { }
        public string name { get; set; } = "";
        public IStyle style => m_Style;
        public VisualElement parent { get; private set; }

        public virtual VisualElement contentContainer => this;

        public int childCount => contentContainer == this ? m_Children.Count : contentContainer.childCount;
        public VisualElement this[int key] => contentContainer == this ? m_Children[key] : contentContainer[key];
        public IEnumerable<VisualElement> Children() => contentContainer == this ? m_Children.ToArray() : contentContainer.Children();
        public int IndexOf(VisualElement element) => contentContainer == this ? m_Children.IndexOf(element) : contentContainer.IndexOf(element);

        public void Add(VisualElement child)
        {
            // A null child is ignored here; Unity's Add throws ArgumentNullException.
            if (child == null) return;
            if (contentContainer != this) { contentContainer.Add(child); return; }
            child.RemoveFromHierarchy();
            child.parent = this;
            m_Children.Add(child);
        }
        public void RemoveFromHierarchy()
        {
            if (parent == null) return;
            parent.m_Children.Remove(this);
            parent = null;
        }
        public bool Contains(VisualElement child)
        {
            for (VisualElement p = child; p != null; p = p.parent) if (p == this) return true;
            return false;
        }

        public void AddToClassList(string className) { if (!string.IsNullOrEmpty(className) && !m_Classes.Contains(className)) m_Classes.Add(className); }
        public bool ClassListContains(string cls) => m_Classes.Contains(cls);

        // Q: first descendant (or self) of type T with the name and class given (null = any).
        public T Q<T>(string name = null, string className = null) where T : VisualElement
        {
            foreach (VisualElement e in Descendants())
                if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className))) return t;
            return null;
        }
        public VisualElement Q(string name = null, string className = null) => Q<VisualElement>(name, className);
        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement
        {
            var l = new List<T>();
            foreach (VisualElement e in Descendants())
                if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className))) l.Add(t);
            return new UQueryBuilder<T>(l);
        }
        IEnumerable<VisualElement> Descendants()
        {
            yield return this;
            foreach (VisualElement c in m_Children.ToArray())
                foreach (VisualElement d in c.Descendants()) yield return d;
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
            => m_Callbacks.Add(new KeyValuePair<Type, Delegate>(typeof(TEventType), callback));
        // Delivers the event to this element's callbacks, then to its parents' (bubbling).
        public void SendEvent(EventBase e)
        {
            if (e.target == null) e.target = this;
            for (VisualElement el = this; el != null && !e.isPropagationStopped; el = el.parent)
            {
                e.currentTarget = el;
                foreach (var kv in el.m_Callbacks.ToArray())
                    if (kv.Key.IsInstanceOfType(e)) kv.Value.DynamicInvoke(e);
                el.StandInHandleEvent(e);
            }
        }
        internal virtual void StandInHandleEvent(EventBase e) { }
    }

    // The matches of VisualElement.Query, in tree order.
    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly List<T> m_Matches;
        internal UQueryBuilder(List<T> matches) { m_Matches = matches; }
        public List<T> ToList() => new List<T>(m_Matches ?? new List<T>());
    }

    public class StyleSheet : ScriptableObject { }
    public sealed class StyleSheetSet
    {
        readonly List<StyleSheet> m_Sheets = new List<StyleSheet>();
        /// <summary>
        /// Nothing in this stub fills m_Sheets, so Contains always gives false; Unity's gives true
        /// for a style sheet added to the element.
        /// </summary>
        public bool Contains(StyleSheet styleSheet) => m_Sheets.Contains(styleSheet);
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
    }
    public class Label : TextElement
    {
        public Label() : this("") { }
        public Label(string text) { this.text = text ?? ""; }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType m_Value;
        protected BaseField(string label) { this.label = label; labelElement = new Label(label ?? ""); }
        public string label { get; set; }
        public Label labelElement { get; }
        public virtual TValueType value
        {
            get => m_Value;
            set
            {
                TValueType v = StandInCoerce(value);
                if (EqualityComparer<TValueType>.Default.Equals(m_Value, v)) return;
                TValueType previous = m_Value;
                m_Value = v;
                using (ChangeEvent<TValueType> e = ChangeEvent<TValueType>.GetPooled(previous, v))
                {
                    e.target = this;
                    SendEvent(e);
                }
            }
        }
        public virtual void SetValueWithoutNotify(TValueType newValue) { m_Value = StandInCoerce(newValue); }
        internal virtual TValueType StandInCoerce(TValueType v) => v;
    }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        TValueType m_Low, m_High;
        protected BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : base(label)
        {
            m_Low = start; m_High = end; this.direction = direction; this.pageSize = pageSize;
        }
        public TValueType lowValue { get => m_Low; set { m_Low = value; SetValueWithoutNotify(this.value); } }
        public TValueType highValue { get => m_High; set { m_High = value; SetValueWithoutNotify(this.value); } }
        public SliderDirection direction { get; set; }
        public float pageSize { get; set; }
        internal override TValueType StandInCoerce(TValueType v)
        {
            TValueType lo = m_Low, hi = m_High;
            if (lo.CompareTo(hi) > 0) { TValueType t = lo; lo = hi; hi = t; }
            if (v.CompareTo(lo) < 0) return lo;
            if (v.CompareTo(hi) > 0) return hi;
            return v;
        }
    }
    public class Slider : BaseSlider<float>
    {
        public Slider() : this(null, 0f, 10f) { }
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : this(null, start, end, direction, pageSize) { }
        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : base(label, start, end, direction, pageSize) { }
    }
    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { }
    }
    public class TextField : BaseField<string>
    {
        public TextField() : this(null) { }
        public TextField(string label) : base(label) { SetValueWithoutNotify(""); }
        public int maxLength { get; set; } = -1;
        internal override string StandInCoerce(string v)
        {
            v = v ?? "";
            return maxLength >= 0 && v.Length > maxLength ? v.Substring(0, maxLength) : v;
        }
    }
    public class Foldout : VisualElement
    {
        public bool value { get; set; } = true;
    }
}
