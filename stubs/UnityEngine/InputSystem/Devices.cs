// Stand-in for part of the Unity engine (not the engine): the Input System's devices; none exists until one is added.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange { ConfigurationChanged = 7 }

    public static class InputSystem
    {
        static readonly List<InputDevice> devices = new List<InputDevice>();
        static bool hooked;

#pragma warning disable CS0067 // raised when a layout changes, which never happens here
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
#pragma warning restore CS0067

        /// <summary>Adds a device (the Player adds none; tests may) and makes it its kind's current one.</summary>
        public static T AddDevice<T>() where T : InputDevice, new()
        {
            if (!hooked)
            {
                hooked = true;
                PlayerLoop.EarlyUpdate += () => { foreach (var d in devices) d.BeginFrame(); };
                PlayerLoop.Resetting += () => { devices.Clear(); Keyboard.current = null; Pointer.current = null; Mouse.current = null; Pen.current = null; Touchscreen.current = null; };
            }
            var device = new T();
            devices.Add(device);
            device.MakeCurrent();
            return device;
        }
    }

    public class InputDevice : InputControl
    {
        readonly List<InputControl> controls = new List<InputControl>();

        internal T Add<T>(T control, string name = null) where T : InputControl
        {
            control.displayName = name;
            controls.Add(control);
            return control;
        }

        internal override void BeginFrame() { foreach (var c in controls) c.BeginFrame(); }
        internal virtual void MakeCurrent() { }
    }

    public class Keyboard : InputDevice
    {
        readonly KeyControl[] keys = new KeyControl[(int)Key.NumpadMinus + 1];

        public static Keyboard current { get; internal set; }

        public Keyboard()
        {
            for (int i = 1; i < keys.Length; i++) keys[i] = Add(new KeyControl(), Label((Key)i));
            // either-side modifiers take up after their keys, from the keys' new state
            shiftKey = Add(new Either(keys[(int)Key.LeftShift], keys[(int)Key.RightShift]));
            altKey = Add(new Either(keys[(int)Key.LeftAlt], keys[(int)Key.RightAlt]));
            ctrlKey = Add(new Either(keys[(int)Key.LeftCtrl], keys[(int)Key.RightCtrl]));
        }

        public KeyControl this[Key key] => keys[(int)key];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];
        public KeyControl leftMetaKey => this[Key.LeftMeta];
        public KeyControl rightMetaKey => this[Key.RightMeta];
        public ButtonControl shiftKey { get; }
        public ButtonControl altKey { get; }
        public ButtonControl ctrlKey { get; }

        /// <summary>The key that types this character on the layout, here always US English.</summary>
        public KeyControl FindKeyOnCurrentKeyboardLayout(string displayName)
        {
            for (int i = 1; i < keys.Length; i++)
                if (string.Equals(keys[i].displayName, displayName, StringComparison.OrdinalIgnoreCase)) return keys[i];
            return null;
        }

        internal override void MakeCurrent() => current = this;

        static string Label(Key key)
        {
            const string printed = "`';,./\\[]-=";
            if (key >= Key.Backquote && key <= Key.Equals) return printed[key - Key.Backquote].ToString();
            if (key >= Key.A && key <= Key.Z) return ((char)('A' + (key - Key.A))).ToString();
            // Keys other than letters and the printed punctuation are labelled by their enum name
            // (Digit1 gives "Digit1"), so FindKeyOnCurrentKeyboardLayout("1") finds nothing here,
            // while Unity labels that key "1".
            return key.ToString();
        }

        /// <summary>A modifier pressed on either side.</summary>
        sealed class Either : ButtonControl
        {
            readonly KeyControl left, right;
            public Either(KeyControl left, KeyControl right) { this.left = left; this.right = right; }
            internal override void BeginFrame()
            {
                QueueValue(Math.Max(left.ReadValue(), right.ReadValue()));
                base.BeginFrame();
            }
        }
    }

    public class Pointer : InputDevice
    {
        public static Pointer current { get; internal set; }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl press { get; }
        public AxisControl pressure { get; }

        public Pointer()
        {
            position = Add(new Vector2Control());
            delta = Add(new Vector2Control { perFrame = true });
            press = Add(new ButtonControl());
            pressure = Add(new AxisControl());
        }

        internal override void MakeCurrent() => current = this;
    }

    /// <summary>The left button is the pointer's press.</summary>
    public class Mouse : Pointer
    {
        public static new Mouse current { get; internal set; }

        public ButtonControl leftButton => press;
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public Vector2Control scroll { get; }

        public Mouse()
        {
            rightButton = Add(new ButtonControl());
            middleButton = Add(new ButtonControl());
            scroll = Add(new Vector2Control { perFrame = true });
        }

        internal override void MakeCurrent() { current = this; base.MakeCurrent(); }
    }

    /// <summary>The tip is the pointer's press.</summary>
    public class Pen : Pointer
    {
        public static new Pen current { get; internal set; }

        public ButtonControl tip => press;
        public ButtonControl inRange { get; }
        public ButtonControl firstBarrelButton { get; }

        public Pen()
        {
            inRange = Add(new ButtonControl());
            firstBarrelButton = Add(new ButtonControl());
        }

        internal override void MakeCurrent() { current = this; base.MakeCurrent(); }
    }

    /// <summary>One finger: the primary touch is the pointer's press and position.</summary>
    public class Touchscreen : Pointer
    {
        public static new Touchscreen current { get; internal set; }

        public TouchControl primaryTouch { get; }

        public Touchscreen() { primaryTouch = new TouchControl { press = press }; }

        internal override void MakeCurrent() { current = this; base.MakeCurrent(); }
    }
}
