// Stand-in for part of the Unity engine (not the engine): UI Toolkit's element tree, classes, enabled state, plain layout and focus.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }
    public enum LanguageDirection { LTR, RTL }

    public class FocusController
    {
        internal FocusController() { }
        public Focusable focusedElement { get; internal set; }
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public void Focus()
        {
            // Focus here never checks focusable or canGrabFocus and sends only FocusOut and
            // FocusIn events, unlike Unity, which refuses elements that cannot take focus and also
            // sends Blur and Focus events.
            if (!((this as VisualElement)?.panel?.focusController is FocusController f) || f.focusedElement == this) return;
            var old = f.focusedElement;
            f.focusedElement = this;
            old?.SendEvent(FocusOutEvent.GetPooled());
            SendEvent(FocusInEvent.GetPooled());
        }

        public void Blur()
        {
            if (!((this as VisualElement)?.panel?.focusController is FocusController f) || f.focusedElement != this) return;
            f.focusedElement = null;
            SendEvent(FocusOutEvent.GetPooled());
        }
    }

    public class VisualElement : Focusable, IVisualElementScheduler
    {
        public enum MeasureMode { Undefined, Exactly }

        readonly List<VisualElement> children = new List<VisualElement>();
        readonly List<string> classes = new List<string>();
        VisualElement physicalParent, logicalParent;
        internal Panel ownerPanel;
        internal bool stretch;
        internal Rect? lastLayout;
        internal bool repaint = true;
        internal readonly List<ScheduledItem> scheduled = new List<ScheduledItem>();
        List<StyleSheet> sheets;

        public VisualElement() { resolvedStyle = new ResolvedStyle(this); }

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public LanguageDirection languageDirection { get; set; }
        public IStyle style { get; } = new InlineStyle();
        public IResolvedStyle resolvedStyle { get; }
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public IVisualElementScheduler schedule => this;
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(sheets ??= new List<StyleSheet>());
        /// <summary>
        /// visible is read-only in this stub, unlike Unity, whose setter writes style.visibility.
        /// </summary>
        public bool visible => resolvedStyle.visibility == Visibility.Visible;

        /// <summary>Where Add puts children; a ScrollView hands them to its content container.</summary>
        internal virtual VisualElement Host => this;

        // Pseudo-states, read and written by name (Palette.Hover); nothing restyles from them here.
        [Flags] internal enum PseudoStates { Hover = 1 }
        internal PseudoStates pseudoStates { get; set; }

        // ---- tree ----

        public IPanel panel
        {
            get
            {
                var e = this;
                while (e.physicalParent != null) e = e.physicalParent;
                return e.ownerPanel;
            }
        }

        public VisualElement parent => logicalParent ?? physicalParent;
        public Hierarchy hierarchy => new Hierarchy(this);
        public int childCount => Host.children.Count;
        public VisualElement this[int index] => Host.children[index];
        public IEnumerable<VisualElement> Children() => Host.children.ToArray();
        public int IndexOf(VisualElement element) => Host.children.IndexOf(element);

        public void Add(VisualElement child) => Insert(childCount, child);

        public void Insert(int index, VisualElement child)
        {
            if (child.physicalParent == Host && Host.children.IndexOf(child) < index) index--;
            child.RemoveFromHierarchy();
            Host.children.Insert(index, child);
            child.physicalParent = Host;
            child.logicalParent = Host == this ? null : this;
        }

        public void RemoveFromHierarchy()
        {
            var from = physicalParent;
            if (from == null) return;
            if (panel != null) Detach(this);
            from.children.Remove(this);
            physicalParent = logicalParent = null;
        }

        public void Clear()
        {
            foreach (var child in Host.children.ToArray()) child.RemoveFromHierarchy();
        }

        public void BringToFront()
        {
            if (physicalParent == null) return;
            physicalParent.children.Remove(this);
            physicalParent.children.Add(this);
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (var p = physicalParent; p != null; p = p.physicalParent)
                if (p is T found) return found;
            return null;
        }

        static void Detach(VisualElement e)
        {
            foreach (var child in e.children.ToArray()) Detach(child);
            PointerCaptureHelper.Drop(e);
            if (e.panel.focusController.focusedElement == e) e.panel.focusController.focusedElement = null;
            e.SendEvent(DetachFromPanelEvent.GetPooled());
        }

        /// <summary>The physical tree, as UI Toolkit's hierarchy: a ScrollView's viewport, scrollers and content container show here.</summary>
        public readonly struct Hierarchy
        {
            readonly VisualElement owner;
            internal Hierarchy(VisualElement owner) { this.owner = owner; }
            public VisualElement parent => owner.physicalParent;
            public int childCount => owner.children.Count;
            public VisualElement this[int index] => owner.children[index];
            public IEnumerable<VisualElement> Children() => owner.children.ToArray();
            internal void Add(VisualElement child)
            {
                child.RemoveFromHierarchy();
                owner.children.Add(child);
                child.physicalParent = owner;
            }
        }

        // ---- classes, enabled ----

        public void AddToClassList(string className)
        {
            if (!classes.Contains(className)) classes.Add(className);
        }

        public void RemoveFromClassList(string className) => classes.Remove(className);
        public bool ClassListContains(string cls) => classes.Contains(cls);
        public IEnumerable<string> GetClasses() => classes.ToArray();

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (physicalParent?.enabledInHierarchy ?? true);
        public void SetEnabled(bool value) => enabledSelf = value;

        // ---- plain layout: inline position and size only ----

        /// <summary>
        /// Left/top (plus margins) and width/height from the inline style, percentages of the parent's layout;
        /// unset sizes are zero, except an element that fills its parent (a document root, a scroll viewport).
        /// </summary>
        public Rect layout
        {
            get
            {
                Vector2? whole = null;
                Vector2 Whole() => whole ??= physicalParent?.layout.size ?? Vector2.zero;
                var s = style;
                float Size(StyleLength v, float fill) => v.keyword == StyleKeyword.Undefined ? v.value.Of(fill) : stretch ? fill : 0f;
                float Bound(StyleLength v, float whole1, float otherwise) => v.keyword == StyleKeyword.Undefined ? v.value.Of(whole1) : otherwise;
                var w = Size(s.width, Whole().x);
                w = Mathf.Max(Mathf.Min(w, Bound(s.maxWidth, Whole().x, float.MaxValue)), Bound(s.minWidth, Whole().x, 0f));
                // Height is clamped only by minHeight here, so maxHeight is ignored, unlike
                // Unity's layout, which also caps height at maxHeight.
                var h = Mathf.Max(Size(s.height, Whole().y), Bound(s.minHeight, Whole().y, 0f));
                var x = Bound(s.left, Whole().x, 0f) + Bound(s.marginLeft, Whole().x, 0f);
                var y = Bound(s.top, Whole().y, 0f) + Bound(s.marginTop, Whole().x, 0f);
                return new Rect(x, y, w, h);
            }
        }

        public Rect contentRect => new Rect(0f, 0f, layout.width, layout.height);

        public Rect worldBound
        {
            get
            {
                var r = layout;
                // worldBound adds only the layout offsets of physical ancestors, unlike Unity,
                // where element transforms such as scale and translate also change it.
                for (var p = physicalParent; p != null; p = p.physicalParent) { var at = p.layout; r.x += at.x; r.y += at.y; }
                return r;
            }
        }

        public virtual bool ContainsPoint(Vector2 localPoint) => new Rect(0f, 0f, layout.width, layout.height).Contains(localPoint);

        public void MarkDirtyRepaint() => repaint = true;

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action timerUpdateEvent) => new ScheduledItem(this, timerUpdateEvent);
    }

    public static class VisualElementExtensions
    {
        public static Vector2 WorldToLocal(this VisualElement ele, Vector2 p) => p - ele.worldBound.position;
        public static Rect WorldToLocal(this VisualElement ele, Rect r) => new Rect(ele.WorldToLocal(r.position), r.size);
    }

    /// <summary>The style sheets added to an element; kept, never applied (there is no USS here).</summary>
    public readonly struct VisualElementStyleSheetSet
    {
        readonly List<StyleSheet> sheets;
        internal VisualElementStyleSheetSet(List<StyleSheet> sheets) { this.sheets = sheets; }
        public void Add(StyleSheet styleSheet) => sheets.Add(styleSheet);
        public bool Remove(StyleSheet styleSheet) => sheets.Remove(styleSheet);
        public bool Contains(StyleSheet styleSheet) => sheets.Contains(styleSheet);
    }
}
