// Stand-in for part of the Unity engine (not the engine): the Input System's enhanced touch API and ReadOnlyArray.
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.EnhancedTouch
{
    public static class EnhancedTouchSupport
    {
        public static void Enable() { }
        public static void Disable() { }
    }

    /// <summary>The current touchscreen's finger, from its press: Began and Ended in the frames they happen.</summary>
    public struct Touch
    {
        public TouchPhase phase { get; private set; }
        public Vector2 screenPosition { get; private set; }

        public static ReadOnlyArray<Touch> activeTouches
        {
            get
            {
                var screen = Touchscreen.current;
                var press = screen?.primaryTouch.press;
                if (press == null || !press.isPressed && !press.wasReleasedThisFrame) return new ReadOnlyArray<Touch>(new Touch[0]);
                var phase = press.wasPressedThisFrame ? TouchPhase.Began : press.wasReleasedThisFrame ? TouchPhase.Ended : TouchPhase.Moved;
                return new ReadOnlyArray<Touch>(new[] { new Touch { phase = phase, screenPosition = screen.position.ReadValue() } });
            }
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue>
    {
        readonly TValue[] items;
        internal ReadOnlyArray(TValue[] items) { this.items = items; }
        public int Count => items?.Length ?? 0;
        public TValue this[int index] => items[index];
    }
}
