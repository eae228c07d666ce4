// Stand-in for part of the Unity engine (not the engine): UI Toolkit events, their registration and dispatch, and pointer capture.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    /// <summary>
    /// This stub names only the left button, while Unity's MouseButton also names the right and
    /// middle buttons.
    /// </summary>
    public enum MouseButton { LeftMouse }

    public static class PointerType
    {
        public static readonly string mouse = "mouse";
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class CallbackEventHandler
    {
        readonly List<(Type type, Delegate callback, TrickleDown phase, Action<EventBase> run)> callbacks =
            new List<(Type, Delegate, TrickleDown, Action<EventBase>)>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
            => callbacks.Add((typeof(TEventType), callback, useTrickleDown, e => callback((TEventType)e)));

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
            => callbacks.RemoveAll(c => c.type == typeof(TEventType) && c.phase == useTrickleDown && c.callback.Equals(callback));

        /// <summary>
        /// Dispatches at once, even off a panel: trickle down (TrickleDown callbacks from the root to the parent),
        /// the target (both kinds), then bubble up (NoTrickleDown callbacks), until StopPropagation. A pointer
        /// event goes to the element that captured its pointer. A callback's exception is logged, as the engine does.
        /// </summary>
        public void SendEvent(EventBase e)
        {
            e.target ??= this;
            if (e is IPointerEvent pointer && PointerCaptureHelper.Holder(pointer.pointerId) is VisualElement holder) e.target = holder;
            var target = (VisualElement)e.target;
            var path = new List<VisualElement>();
            if (e.Propagates)
                for (var p = target.hierarchy.parent; p != null; p = p.hierarchy.parent) path.Add(p);
            for (var i = path.Count - 1; i >= 0 && !e.stopped; i--) path[i].Run(e, true, false);
            if (!e.stopped) target.Run(e, true, true);
            for (var i = 0; i < path.Count && !e.stopped; i++) path[i].Run(e, false, true);
        }

        void Run(EventBase e, bool trickle, bool bubble)
        {
            var type = e.GetType();
            foreach (var c in callbacks.ToArray())
            {
                if (c.type != type || !(c.phase == TrickleDown.TrickleDown ? trickle : bubble)) continue;
                try { c.run(e); }
                catch (Exception error) { Debug.LogException(error); }
            }
        }
    }

    public abstract class EventBase : IDisposable
    {
        internal bool stopped;
        internal virtual bool Propagates => true;
        public CallbackEventHandler target { get; set; }
        public void StopPropagation() => stopped = true;
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// This stub makes a fresh event on each call and its Dispose does nothing, unlike Unity,
        /// which hands out pooled instances and takes them back on Dispose.
        /// </summary>
        public static T GetPooled() => new T();
    }

    internal interface IPointerEvent { int pointerId { get; } }

    /// <summary>Nothing in the stand-in turns devices into pointer events; tests and the game send them, so the fields are settable.</summary>
    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public int button { get; set; }
        public int pointerId { get; set; }
        public string pointerType { get; set; } = PointerType.mouse;
        public Vector2 position { get; set; }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { internal override bool Propagates => false; }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { internal override bool Propagates => false; }
    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent> { internal override bool Propagates => false; }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class FocusInEvent : EventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : EventBase<FocusOutEvent> { }
    public sealed class NavigationMoveEvent : EventBase<NavigationMoveEvent> { }
    public sealed class NavigationSubmitEvent : EventBase<NavigationSubmitEvent> { }
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent> { internal override bool Propagates => false; }
    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent> { internal override bool Propagates => false; }

    /// <summary>
    /// This stub carries only newValue, while Unity's ChangeEvent also carries previousValue.
    /// </summary>
    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T newValue { get; internal set; }
    }

    public static class PointerCaptureHelper
    {
        static readonly Dictionary<int, VisualElement> holders = new Dictionary<int, VisualElement>();

        static PointerCaptureHelper() { PlayerLoop.Resetting += () => holders.Clear(); }

        internal static VisualElement Holder(int pointerId) => holders.TryGetValue(pointerId, out var e) ? e : null;

        public static void CapturePointer(this VisualElement handler, int pointerId)
        {
            var old = Holder(pointerId);
            if (old == handler) return;
            // Only the old holder is told, by a PointerCaptureOutEvent. The new holder gets no
            // PointerCaptureEvent in this stub, unlike Unity, which sends one.
            holders[pointerId] = handler;
            old?.SendEvent(PointerCaptureOutEvent.GetPooled());
        }

        public static bool HasPointerCapture(this VisualElement handler, int pointerId) => Holder(pointerId) == handler;

        public static void ReleasePointer(this VisualElement handler, int pointerId)
        {
            if (Holder(pointerId) != handler) return;
            holders.Remove(pointerId);
            handler.SendEvent(PointerCaptureOutEvent.GetPooled());
        }

        /// <summary>A detached element keeps no capture.</summary>
        internal static void Drop(VisualElement e)
        {
            foreach (var id in new List<int>(holders.Keys)) if (holders[id] == e) holders.Remove(id);
        }
    }
}
