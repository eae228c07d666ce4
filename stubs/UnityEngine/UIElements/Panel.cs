// Stand-in for part of the Unity engine (not the engine): UI Toolkit panels, documents, the scheduler, style sheets and a painter that draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }
        float scaledPixelsPerPoint { get; }
        FocusController focusController { get; }
        VisualElement Pick(Vector2 point);
    }

    /// <summary>
    /// One panel per PanelSettings, as big as its target texture or else the screen, at `scale` pixels a point.
    /// After LateUpdate each frame it runs the due scheduled items of its elements, then sends GeometryChangedEvent
    /// to each element whose layout changed (or was never sent) and calls generateVisualContent where dirty.
    /// </summary>
    internal sealed class Panel : IPanel
    {
        static readonly List<Panel> panels = new List<Panel>();

        static Panel()
        {
            PlayerLoop.PostLateUpdate += () => { foreach (var p in panels.ToArray()) p.Update(); };
            PlayerLoop.Resetting += () => panels.Clear();
        }

        readonly PanelSettings settings;
        readonly MeshGenerationContext context = new MeshGenerationContext();

        internal Panel(PanelSettings settings)
        {
            this.settings = settings;
            visualTree = new VisualElement { ownerPanel = this };
            panels.Add(this);
        }

        public VisualElement visualTree { get; }
        /// <summary>
        /// Only the scale property counts here, so this is plain scale, or 1 with no settings;
        /// Unity also folds the panel settings' scale mode, such as constant physical size or
        /// scaling with screen size, into this value.
        /// </summary>
        public float scaledPixelsPerPoint => settings ? settings.scale : 1f;
        public FocusController focusController { get; } = new FocusController();

        internal void Close() => panels.Remove(this);

        /// <summary>The topmost shown element with PickingMode.Position whose ContainsPoint holds; children before their parent.</summary>
        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);

        static VisualElement Pick(VisualElement e, Vector2 point)
        {
            if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden) return null;
            for (var i = e.hierarchy.childCount - 1; i >= 0; i--)
                if (Pick(e.hierarchy[i], point) is VisualElement hit) return hit;
            return e.pickingMode == PickingMode.Position && e.ContainsPoint(e.WorldToLocal(point)) ? e : null;
        }

        void Update()
        {
            var target = settings ? settings.targetTexture : null;
            visualTree.style.width = (target ? target.width : Screen.width) / scaledPixelsPerPoint;
            visualTree.style.height = (target ? target.height : Screen.height) / scaledPixelsPerPoint;
            var all = new List<VisualElement>();
            void Collect(VisualElement e)
            {
                all.Add(e);
                for (var i = 0; i < e.hierarchy.childCount; i++) Collect(e.hierarchy[i]);
            }
            Collect(visualTree);
            var now = Time.unscaledTime * 1000.0;
            foreach (var e in all)
                foreach (var item in e.scheduled.ToArray())
                    if (e.panel == this) item.Tick(now);
            foreach (var e in all)
            {
                if (e.panel != this) continue;
                var layout = e.layout;
                if (e.lastLayout != layout)
                {
                    e.lastLayout = layout;
                    e.repaint = true;
                    e.SendEvent(GeometryChangedEvent.GetPooled());
                }
                if (!e.repaint || e.generateVisualContent == null) continue;
                e.repaint = false;
                try { e.generateVisualContent(context); }
                catch (Exception error) { Debug.LogException(error); }
            }
        }
    }

    public class PanelSettings : ScriptableObject
    {
        Panel panel;

        public bool clearColor { get; set; }
        public float scale { get; set; } = 1f;
        public RenderTexture targetTexture { get; set; }

        /// <summary>No device input reaches the panel here, so nothing maps through it.</summary>
        public void SetScreenToPanelSpaceFunction(Func<Vector2, Vector2> screentoPanelSpaceFunction) { }

        internal Panel Panel => panel ??= new Panel(this);

        internal override void OnDestroyed() => panel?.Close();
    }

    public sealed class UIDocument : MonoBehaviour
    {
        VisualElement root;

        public PanelSettings panelSettings { get; set; }

        /// <summary>Made on first use; fills its panel, and joins it once panelSettings is set.</summary>
        public VisualElement rootVisualElement
        {
            get
            {
                root ??= new VisualElement { stretch = true };
                if (root.hierarchy.parent == null && panelSettings) panelSettings.Panel.visualTree.hierarchy.Add(root);
                return root;
            }
        }

        internal override void OnDestroyed() => root?.RemoveFromHierarchy();
    }

    // ---- scheduler ----

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        void Pause();
        void Resume();
    }

    /// <summary>Runs on the unscaled clock while its element is on a panel: once, or every interval after its delay.</summary>
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        readonly VisualElement element;
        readonly Action action;
        readonly double created;
        long delay, interval;
        bool repeat;
        double due;

        internal ScheduledItem(VisualElement element, Action action)
        {
            this.element = element;
            this.action = action;
            due = created = Time.unscaledTime * 1000.0;
            element.scheduled.Add(this);
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            interval = intervalMs;
            repeat = true;
            return this;
        }

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            delay = delayMs;
            due = created + delayMs;
            return this;
        }

        public void Pause() => element.scheduled.Remove(this);

        public void Resume()
        {
            if (element.scheduled.Contains(this)) return;
            due = Time.unscaledTime * 1000.0 + delay;
            element.scheduled.Add(this);
        }

        internal void Tick(double now)
        {
            if (now < due || !element.scheduled.Contains(this)) return;
            if (repeat) due = now + interval;
            else element.scheduled.Remove(this);
            try { action(); }
            catch (Exception error) { Debug.LogException(error); }
        }
    }

    // ---- style sheets ----

    /// <summary>
    /// A style sheet Resources can hand back; nothing applies it. It holds the rules Palette reads and writes by
    /// name (rules, AddRule, properties, AddProperty, SetColor, TryGetColor, selectors and their parts).
    /// </summary>
    public class StyleSheet : ScriptableObject
    {
        readonly List<StyleRule> kept = new List<StyleRule>();

        public int contentHash { get; set; }

        internal StyleRule[] rules => kept.ToArray();

        internal StyleRule AddRule(string selector)
        {
            var rule = new StyleRule(selector);
            kept.Add(rule);
            return rule;
        }
    }

    internal enum StyleSelectorType { Class, PseudoClass }
    internal sealed record StyleSelectorPart(string value, StyleSelectorType type);
    internal sealed record StyleSelector(StyleSelectorPart[] parts);
    internal sealed record StyleComplexSelector(StyleSelector[] selectors);

    internal sealed class StyleRule
    {
        readonly List<StyleProperty> kept = new List<StyleProperty>();

        /// <summary>A one-part selector such as ":root" or ".name".</summary>
        internal StyleRule(string selector)
        {
            var part = new StyleSelectorPart(selector.Substring(1), selector[0] == ':' ? StyleSelectorType.PseudoClass : StyleSelectorType.Class);
            complexSelectors = new[] { new StyleComplexSelector(new[] { new StyleSelector(new[] { part }) }) };
        }

        internal StyleComplexSelector[] complexSelectors { get; }
        internal StyleProperty[] properties => kept.ToArray();

        internal StyleProperty AddProperty(string name)
        {
            var property = new StyleProperty(name);
            kept.Add(property);
            return property;
        }
    }

    internal sealed class StyleProperty
    {
        Color? color;
        internal StyleProperty(string name) { this.name = name; }
        internal string name { get; }
        internal void SetColor(StyleSheet sheet, Color value) => color = value;

        internal bool TryGetColor(StyleSheet sheet, out Color value)
        {
            value = color ?? default;
            return color.HasValue;
        }
    }

    // ---- drawing: calls are accepted, nothing is drawn ----

    public enum LineCap { Butt, Round }
    public enum LineJoin { Round = 2 }
    public enum ArcDirection { Clockwise }
    public enum FillRule { OddEven = 1 }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext() { }
        public Painter2D painter2D { get; } = new Painter2D();
    }

    public class Painter2D
    {
        public Color strokeColor { get; set; }
        public Color fillColor { get; set; }
        public float lineWidth { get; set; }
        public LineCap lineCap { get; set; }
        public LineJoin lineJoin { get; set; }
        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void Stroke() { }
        public void Fill(FillRule fillRule) { }
    }
}
