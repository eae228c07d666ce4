// Stand-in for part of the Unity engine (not the engine): UI Toolkit controls (text, buttons, text fields, scroll views).
using System;

namespace UnityEngine.UIElements
{
    public enum ScrollViewMode { Vertical, Horizontal }
    public enum ScrollerVisibility { Auto, Hidden }

    /// <summary>Text without shaping: nothing is measured or laid down, so measuring answers zero.</summary>
    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";

        /// <summary>The text as shown; no rich text is parsed here.</summary>
        public string parsedText => text;

        /// <summary>Kept; never called, since no text is generated.</summary>
        public Action<GlyphsEnumerable> PostProcessTextVertices { get; set; }

        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode, float fontSize = 0f)
            => Vector2.zero;

        public enum GlyphKind { RegularCharacter }

        public struct TextRange
        {
            public int start;
        }

        public struct Glyph
        {
            public GlyphKind kind;
            public int line;
            public TextRange textRange { get; }
        }

        public struct GlyphsEnumerable
        {
            public GlyphsEnumerator GetEnumerator() => default;
        }

        public struct GlyphsEnumerator
        {
            public Glyph Current => default;
            public bool MoveNext() => false;
        }
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    /// <summary>Runs <see cref="clicked"/> on a NavigationSubmitEvent, or on a left press released over it, while enabled.</summary>
    public class Button : TextElement
    {
        public event Action clicked;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            clicked += clickEvent;
            RegisterCallback<NavigationSubmitEvent>(_ => Click());
            RegisterCallback<PointerDownEvent>(e => { if (e.button == 0 && enabledInHierarchy) this.CapturePointer(e.pointerId); });
            RegisterCallback<PointerUpEvent>(e =>
            {
                if (!this.HasPointerCapture(e.pointerId)) return;
                this.ReleasePointer(e.pointerId);
                if (ContainsPoint(this.WorldToLocal(e.position))) Click();
            });
        }

        void Click()
        {
            if (enabledInHierarchy) clicked?.Invoke();
        }
    }

    public abstract class BaseField<TValueType> : VisualElement
    {
        TValueType current;

        /// <summary>Setting a different value sends a ChangeEvent to the field.</summary>
        public TValueType value
        {
            get => current;
            set
            {
                if (Equals(current, value)) return;
                var change = ChangeEvent<TValueType>.GetPooled();
                change.newValue = value;
                current = value;
                SendEvent(change);
            }
        }

        public void SetValueWithoutNotify(TValueType newValue) => current = newValue;
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
    }

    public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>, ITextEdition
    {
        public int maxLength { get; set; } = -1;
        public ITextEdition textEdition => this;
        string ITextEdition.placeholder { get; set; }

        /// <summary>No selection is kept: there is no text editor here.</summary>
        public void SelectAll() { }
    }

    public class TextField : TextInputBaseField<string>
    {
        public TextField() { SetValueWithoutNotify(""); }
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this BaseField<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            control.RegisterCallback(callback);
            return true;
        }
    }

    /// <summary>A scroll bar's value, between 0 and how far the content outgrows its viewport.</summary>
    public class Scroller : VisualElement
    {
        readonly Func<float> range;
        internal float value;

        internal Scroller(Func<float> range) { this.range = range; }

        public event Action<float> valueChanged;
        public float highValue => Mathf.Max(0f, range());

        internal void Set(float to)
        {
            to = Mathf.Clamp(to, 0f, highValue);
            if (to == value) return;
            value = to;
            valueChanged?.Invoke(to);
        }
    }

    /// <summary>
    /// A viewport (filling the view) holding the content container, plus two scrollers. The offset is kept within
    /// the content's overflow and does not move anything (no layout here).
    /// </summary>
    public class ScrollView : VisualElement
    {
        readonly Scroller horizontalScroller;

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            contentViewport = new VisualElement { stretch = true };
            contentContainer = new VisualElement();
            contentViewport.hierarchy.Add(contentContainer);
            hierarchy.Add(contentViewport);
            horizontalScroller = new Scroller(() => contentContainer.layout.width - contentViewport.layout.width);
            verticalScroller = new Scroller(() => contentContainer.layout.height - contentViewport.layout.height);
            hierarchy.Add(horizontalScroller);
            hierarchy.Add(verticalScroller);
        }

        internal override VisualElement Host => contentContainer;

        public ScrollViewMode mode { get; }
        public VisualElement contentViewport { get; }
        public VisualElement contentContainer { get; }
        public Scroller verticalScroller { get; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }

        public Vector2 scrollOffset
        {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
            set
            {
                horizontalScroller.Set(value.x);
                verticalScroller.Set(value.y);
            }
        }

        /// <summary>Scrolls the least that brings the child's box inside the viewport.</summary>
        public void ScrollTo(VisualElement child)
        {
            var box = contentContainer.WorldToLocal(child.worldBound);
            var view = contentViewport.layout;
            var at = scrollOffset;
            if (box.yMin < at.y) at.y = box.yMin;
            else if (box.yMax > at.y + view.height) at.y = box.yMax - view.height;
            if (box.xMin < at.x) at.x = box.xMin;
            else if (box.xMax > at.x + view.width) at.x = box.xMax - view.width;
            scrollOffset = at;
        }
    }
}
