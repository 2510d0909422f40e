// Stand-in for UnityEngine.UIElements (Unity engine): a tree of visual elements with stored style
// values, class lists and user data; text elements; fields whose value changes reach the
// callbacks registered with RegisterValueChangedCallback; Button clicks through ClickEvent.
// Nothing is laid out or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum Align { Auto = 0, FlexStart = 1, Center = 2, FlexEnd = 3, Stretch = 4 }
    public enum Justify { FlexStart = 0, Center = 1, FlexEnd = 2, SpaceBetween = 3, SpaceAround = 4, SpaceEvenly = 5 }
    public enum FlexDirection { Column = 0, ColumnReverse = 1, Row = 2, RowReverse = 3 }
    public enum Wrap { NoWrap = 0, Wrap = 1, WrapReverse = 2 }
    public enum WhiteSpace { Normal = 0, NoWrap = 1, Pre = 2, PreWrap = 3 }
    public enum DisplayStyle { Flex = 0, None = 1 }
    public enum Visibility { Visible = 0, Hidden = 1 }
    public enum Position { Relative = 0, Absolute = 1 }
    public enum Overflow { Visible = 0, Hidden = 1 }
    public enum PickingMode { Position = 0, Ignore = 1 }
    public enum StyleKeyword { Undefined = 0, Null = 1, Auto = 2, None = 3, Initial = 4 }
    public enum LengthUnit { Pixel = 0, Percent = 1 }
    public enum SliderDirection { Horizontal = 0, Vertical = 1 }
    public enum ScrollViewMode { Vertical = 0, Horizontal = 1, VerticalAndHorizontal = 2 }
    public enum TextOverflow { Clip = 0, Ellipsis = 1 }

    public struct Length : IEquatable<Length>
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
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
        public StyleLength(Length v) : this() { value = v; }
        public StyleLength(StyleKeyword keyword) : this() { this.keyword = keyword; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
    }
    public struct StyleFloat
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) : this() { value = v; }
        public StyleFloat(StyleKeyword keyword) : this() { this.keyword = keyword; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
    }
    public struct StyleInt
    {
        public int value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleInt(int v) : this() { value = v; }
        public StyleInt(StyleKeyword keyword) : this() { this.keyword = keyword; }
        public static implicit operator StyleInt(int v) => new StyleInt(v);
        public static implicit operator StyleInt(StyleKeyword keyword) => new StyleInt(keyword);
    }
    public struct StyleColor
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) : this() { value = v; }
        public StyleColor(StyleKeyword keyword) : this() { this.keyword = keyword; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);
    }
    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) : this() { value = v; }
        public StyleEnum(StyleKeyword keyword) : this() { this.keyword = keyword; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
    }

    public interface IStyle
    {
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength maxHeight { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleLength flexBasis { get; set; }
        StyleEnum<Wrap> flexWrap { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Align> alignContent { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleLength fontSize { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleEnum<TextOverflow> textOverflow { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleFloat opacity { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength minWidth { get; set; }
        public StyleLength minHeight { get; set; }
        public StyleLength maxWidth { get; set; }
        public StyleLength maxHeight { get; set; }
        public StyleEnum<FlexDirection> flexDirection { get; set; }
        public StyleFloat flexGrow { get; set; }
        public StyleFloat flexShrink { get; set; } = 1f;
        public StyleLength flexBasis { get; set; }
        public StyleEnum<Wrap> flexWrap { get; set; }
        public StyleEnum<Align> alignItems { get; set; } = Align.Stretch;
        public StyleEnum<Align> alignSelf { get; set; }
        public StyleEnum<Align> alignContent { get; set; }
        public StyleEnum<Justify> justifyContent { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginRight { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleFloat borderLeftWidth { get; set; }
        public StyleFloat borderRightWidth { get; set; }
        public StyleFloat borderTopWidth { get; set; }
        public StyleFloat borderBottomWidth { get; set; }
        public StyleColor borderLeftColor { get; set; }
        public StyleColor borderRightColor { get; set; }
        public StyleColor borderTopColor { get; set; }
        public StyleColor borderBottomColor { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleColor color { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        public StyleEnum<TextAnchor> unityTextAlign { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleEnum<TextOverflow> textOverflow { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Visibility> visibility { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleEnum<Overflow> overflow { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength right { get; set; }
        public StyleLength bottom { get; set; }
        public StyleFloat opacity { get; set; } = 1f;
    }

    // ---- events ----
    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }
    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public long timestamp { get; } = (long)(Time.realtimeSinceStartup * 1000f);
        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation() => isPropagationStopped = true;
        public void PreventDefault() { }
        public virtual void Dispose() { }
    }
    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }
    public delegate void EventCallback<in TEventType>(TEventType evt);
    public delegate void EventCallback<in TEventType, in TCallbackArgs>(TEventType evt, TCallbackArgs userArgs);

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; protected set; }
        public T newValue { get; protected set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }
    public class ClickEvent : EventBase<ClickEvent> { public int clickCount { get; set; } = 1; public int button { get; set; } }
    public class AttachToPanelEvent : EventBase<AttachToPanelEvent> { }
    public class DetachFromPanelEvent : EventBase<DetachFromPanelEvent> { }
    public class GeometryChangedEvent : EventBase<GeometryChangedEvent> { }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }
    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is VisualElement ve) { ve.RegisterCallback(callback); return true; }
            return false;
        }
        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is VisualElement ve) { ve.UnregisterCallback(callback); return true; }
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
        public object userData { get; set; }
        public string tooltip { get; set; } = "";
        public string viewDataKey { get; set; }
        public IStyle style => m_Style;
        public bool visible { get; set; } = true;
        public bool focusable { get; set; }
        public int tabIndex { get; set; }
        public PickingMode pickingMode { get; set; }
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        public void SetEnabled(bool value) => enabledSelf = value;
        public Rect layout { get; internal set; }
        public Rect contentRect => layout;
        public Rect worldBound => layout;
        public VisualElement parent { get; private set; }
        public Hierarchy hierarchy => new Hierarchy(this);

        // The element's own children, bypassing contentContainer (as Unity's VisualElement.Hierarchy).
        public struct Hierarchy
        {
            readonly VisualElement m_Owner;
            internal Hierarchy(VisualElement owner) { m_Owner = owner; }
            public VisualElement parent => m_Owner.parent;
            public int childCount => m_Owner.m_Children.Count;
            public VisualElement this[int key] => m_Owner.m_Children[key];
            public int IndexOf(VisualElement element) => m_Owner.m_Children.IndexOf(element);
            public VisualElement ElementAt(int index) => m_Owner.m_Children[index];
            public IEnumerable<VisualElement> Children() => m_Owner.m_Children.ToArray();
            public void Add(VisualElement child) => Insert(m_Owner.m_Children.Count, child);
            public void Insert(int index, VisualElement child)
            {
                if (child == null) return;
                child.RemoveFromHierarchy();
                child.parent = m_Owner;
                m_Owner.m_Children.Insert(Mathf.Clamp(index, 0, m_Owner.m_Children.Count), child);
            }
            public void Remove(VisualElement child)
            {
                if (child == null || !m_Owner.m_Children.Remove(child)) throw new ArgumentException("This VisualElement is not my child");
                child.parent = null;
            }
            public void RemoveAt(int index) { VisualElement e = m_Owner.m_Children[index]; m_Owner.m_Children.RemoveAt(index); e.parent = null; }
            public void Clear() { foreach (VisualElement e in m_Owner.m_Children) e.parent = null; m_Owner.m_Children.Clear(); }
        }
        public virtual VisualElement contentContainer => this;
        public StyleSheetSet styleSheets { get; } = new StyleSheetSet();

        public int childCount => contentContainer == this ? m_Children.Count : contentContainer.childCount;
        public VisualElement this[int key] => contentContainer == this ? m_Children[key] : contentContainer[key];
        public IEnumerable<VisualElement> Children() => contentContainer == this ? m_Children.ToArray() : contentContainer.Children();
        public int IndexOf(VisualElement element) => contentContainer == this ? m_Children.IndexOf(element) : contentContainer.IndexOf(element);
        public VisualElement ElementAt(int index) => this[index];

        public void Add(VisualElement child)
        {
            if (child == null) return;
            if (contentContainer != this) { contentContainer.Add(child); return; }
            child.RemoveFromHierarchy();
            child.parent = this;
            m_Children.Add(child);
        }
        public void Insert(int index, VisualElement element)
        {
            if (element == null) return;
            if (contentContainer != this) { contentContainer.Insert(index, element); return; }
            element.RemoveFromHierarchy();
            element.parent = this;
            m_Children.Insert(Mathf.Clamp(index, 0, m_Children.Count), element);
        }
        public void Remove(VisualElement element)
        {
            if (element == null) return;
            if (contentContainer != this) { contentContainer.Remove(element); return; }
            if (!m_Children.Remove(element)) throw new ArgumentException("This VisualElement is not my child");
            element.parent = null;
        }
        public void RemoveAt(int index)
        {
            if (contentContainer != this) { contentContainer.RemoveAt(index); return; }
            VisualElement e = m_Children[index];
            m_Children.RemoveAt(index);
            e.parent = null;
        }
        public void Clear()
        {
            if (contentContainer != this) { contentContainer.Clear(); return; }
            foreach (VisualElement e in m_Children) e.parent = null;
            m_Children.Clear();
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
        public void BringToFront() { if (parent != null) { parent.m_Children.Remove(this); parent.m_Children.Add(this); } }
        public void SendToBack() { if (parent != null) { parent.m_Children.Remove(this); parent.m_Children.Insert(0, this); } }
        public void Sort(Comparison<VisualElement> comp) => m_Children.Sort(comp);

        public void AddToClassList(string className) { if (!string.IsNullOrEmpty(className) && !m_Classes.Contains(className)) m_Classes.Add(className); }
        public void RemoveFromClassList(string className) => m_Classes.Remove(className);
        public void ClearClassList() => m_Classes.Clear();
        public bool ClassListContains(string cls) => m_Classes.Contains(cls);
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }
        public void ToggleInClassList(string className) => EnableInClassList(className, !ClassListContains(className));
        public IEnumerable<string> GetClasses() => m_Classes.ToArray();

        public void MarkDirtyRepaint() { }
        public void Focus() { }
        public void Blur() { }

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
        public UQueryBuilder<VisualElement> Query(string name = null, string className = null) => Query<VisualElement>(name, className);
        IEnumerable<VisualElement> Descendants()
        {
            yield return this;
            foreach (VisualElement c in m_Children.ToArray())
                foreach (VisualElement d in c.Descendants()) yield return d;
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
            => m_Callbacks.Add(new KeyValuePair<Type, Delegate>(typeof(TEventType), callback));
        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
            => m_Callbacks.RemoveAll(kv => kv.Key == typeof(TEventType) && Equals(kv.Value, callback));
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
        public T First() => m_Matches != null && m_Matches.Count > 0 ? m_Matches[0] : null;
        public T Last() => m_Matches != null && m_Matches.Count > 0 ? m_Matches[m_Matches.Count - 1] : null;
        public T AtIndex(int index) => m_Matches != null && index >= 0 && index < m_Matches.Count ? m_Matches[index] : null;
        public void ForEach(Action<T> funcCall) { if (m_Matches != null) foreach (T t in m_Matches.ToArray()) funcCall(t); }
    }

    public class StyleSheet : ScriptableObject { }
    public sealed class StyleSheetSet
    {
        readonly List<StyleSheet> m_Sheets = new List<StyleSheet>();
        public void Add(StyleSheet styleSheet) { if (styleSheet != null && !m_Sheets.Contains(styleSheet)) m_Sheets.Add(styleSheet); }
        public bool Remove(StyleSheet styleSheet) => m_Sheets.Remove(styleSheet);
        public bool Contains(StyleSheet styleSheet) => m_Sheets.Contains(styleSheet);
        public void Clear() => m_Sheets.Clear();
        public int count => m_Sheets.Count;
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
        public bool enableRichText { get; set; } = true;
        public bool displayTooltipWhenElided { get; set; } = true;
    }
    public class Label : TextElement
    {
        public Label() : this("") { }
        public Label(string text) { this.text = text ?? ""; }
    }
    public class Button : TextElement
    {
        public event Action clicked;
        public Button() { }
        public Button(Action clickEvent) { if (clickEvent != null) clicked += clickEvent; }
        internal override void StandInHandleEvent(EventBase e)
        {
            if (e is ClickEvent && e.currentTarget == this && enabledInHierarchy) clicked?.Invoke();
        }
    }
    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public Color tintColor { get; set; } = Color.white;
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType m_Value;
        protected BaseField(string label) { this.label = label; labelElement = new Label(label ?? ""); }
        public string label { get; set; }
        public Label labelElement { get; }
        public bool isReadOnly { get; set; }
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
        public TValueType range => m_High;
        public SliderDirection direction { get; set; }
        public float pageSize { get; set; }
        public bool showInputField { get; set; }
        public bool inverted { get; set; }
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
    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(null, 0, 10) { }
        public SliderInt(int start, int end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : this(null, start, end, direction, pageSize) { }
        public SliderInt(string label, int start = 0, int end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : base(label, start, end, direction, pageSize) { }
    }
    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { }
        public string text { get; set; }
    }
    public class TextField : BaseField<string>
    {
        public TextField() : this(null) { }
        public TextField(string label) : base(label) { SetValueWithoutNotify(""); }
        public TextField(int maxLength, bool multiline, bool isPasswordField, char maskChar) : this(null) { this.maxLength = maxLength; this.multiline = multiline; }
        public bool multiline { get; set; }
        public int maxLength { get; set; } = -1;
        public string text => value;
        internal override string StandInCoerce(string v)
        {
            v = v ?? "";
            return maxLength >= 0 && v.Length > maxLength ? v.Substring(0, maxLength) : v;
        }
    }
    public class IntegerField : BaseField<int>
    {
        public IntegerField() : this(null) { }
        public IntegerField(string label) : base(label) { }
    }
    public class FloatField : BaseField<float>
    {
        public FloatField() : this(null) { }
        public FloatField(string label) : base(label) { }
    }
    public class DropdownField : BaseField<string>
    {
        public DropdownField() : this(null) { }
        public DropdownField(string label) : base(label) { }
        public DropdownField(string label, List<string> choices, int defaultIndex) : base(label) { this.choices = choices ?? new List<string>(); index = defaultIndex; }
        public DropdownField(List<string> choices, int defaultIndex) : this(null, choices, defaultIndex) { }
        public List<string> choices { get; set; } = new List<string>();
        public int index
        {
            get => choices.IndexOf(value);
            set { if (value >= 0 && value < choices.Count) this.value = choices[value]; }
        }
    }
    public class Foldout : VisualElement
    {
        public Foldout() { }
        public string text { get; set; } = "";
        public bool value { get; set; } = true;
    }
    public class ScrollView : VisualElement
    {
        readonly VisualElement m_Content = new VisualElement { name = "unity-content-container" };
        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode scrollViewMode) { mode = scrollViewMode; hierarchy.Add(m_Content); }
        public ScrollViewMode mode { get; set; }
        public Vector2 scrollOffset { get; set; }
        public override VisualElement contentContainer => m_Content;
        public void ScrollTo(VisualElement child) { }
    }
    public class PanelSettings : ScriptableObject
    {
        public float scale { get; set; } = 1f;
        public int sortingOrder { get; set; }
        public StyleSheet themeStyleSheet { get; set; }
    }
    public class VisualTreeAsset : ScriptableObject
    {
        public TemplateContainer Instantiate() => new TemplateContainer();
        public TemplateContainer CloneTree() => new TemplateContainer();
        public void CloneTree(VisualElement target) { }
    }
    public class TemplateContainer : VisualElement { }

    public class UIDocument : MonoBehaviour
    {
        [NonSerialized] VisualElement m_Root;
        public PanelSettings panelSettings { get; set; }
        public VisualTreeAsset visualTreeAsset { get; set; }
        public float sortingOrder { get; set; }
        public VisualElement rootVisualElement => m_Root ??= new TemplateContainer { name = gameObject.name + "-container" };
    }
}
