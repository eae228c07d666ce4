// Stand-in for part of the Unity engine (not the engine): the Input System's controls, which hold a device's state (test hook: QueueValue).
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string displayName { get; internal set; }

        /// <summary>Begins a frame: the values queued since the last one take effect (PlayerLoop's EarlyUpdate).</summary>
        internal abstract void BeginFrame();
    }

    /// <summary>
    /// A control's value. Test hook: <see cref="QueueValue"/> stands in for a device event; as with real
    /// events, the value is taken up at the start of the next frame, so per-frame edges are seen in that frame.
    /// </summary>
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        TValue value, queued;
        internal TValue previous;
        /// <summary>Deltas and scrolling count per frame: back to zero once taken up.</summary>
        internal bool perFrame;

        public TValue ReadValue() => value;

        /// <summary>Test hook: the value this control takes at the start of the next frame.</summary>
        public void QueueValue(TValue next) => queued = next;

        internal override void BeginFrame()
        {
            previous = value; value = queued;
            if (perFrame) queued = default;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float> { }

    /// <summary>Pressed at half way or more.</summary>
    public class ButtonControl : AxisControl
    {
        public bool isPressed => ReadValue() >= 0.5f;
        public bool wasPressedThisFrame => isPressed && previous < 0.5f;
        public bool wasReleasedThisFrame => !isPressed && previous >= 0.5f;
    }

    public sealed class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl<Vector2> { }

    /// <summary>A touch; the screen's first one shares its press with the screen.</summary>
    public class TouchControl : InputControl
    {
        public ButtonControl press { get; internal set; }
        internal override void BeginFrame() { }
    }
}
