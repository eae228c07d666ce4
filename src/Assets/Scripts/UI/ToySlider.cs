/*
 * Implements a horizontal slider out of plain VisualElements. Pointer down captures the pointer,
 * and each drag maps the x position to a 0..1 fraction, then through At to a value between min and
 * max, linear or logarithmic. Show clamps that value to the floor and range and repositions fill,
 * knob and label. The changed callback fires only from dragging, and Released fires when a
 * captured pointer lifts. Floor raises the lowest allowed value and draws it as a band.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    // A slider built from plain elements: track, fill, an optional floor and a knob
    // that carries its value.
    public sealed class ToySlider : VisualElement
    {
        private readonly VisualElement fill;
        private readonly VisualElement knob;
        private readonly VisualElement floor;
        private readonly Label text;
        private readonly float min;
        private readonly float max;
        private readonly bool logarithmic;
        private readonly Func<float, string> format;
        private readonly Action<float> changed;
        private float floorValue;

        public float Value { get; private set; }
        public event Action Released;

        public ToySlider(float min, float max, float value, Func<float, string> format, Action<float> changed, bool green, bool logarithmic = false)
        {
            this.min = min;
            this.max = max;
            this.floorValue = min;
            this.logarithmic = logarithmic;
            this.format = format;
            this.changed = changed;
            AddToClassList("slider");

            // Child elements ignore picking so pointer events land on the slider itself.
            var track = new VisualElement { pickingMode = PickingMode.Ignore };
            track.AddToClassList("slider-track");
            Add(track);
            fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.AddToClassList("slider-fill");
            fill.EnableInClassList("green", green);
            track.Add(fill);
            floor = new VisualElement { pickingMode = PickingMode.Ignore };
            floor.AddToClassList("slider-floor");
            floor.style.display = DisplayStyle.None;
            track.Add(floor);
            knob = new VisualElement { pickingMode = PickingMode.Ignore };
            knob.AddToClassList("slider-knob");
            Add(knob);
            text = new Label { pickingMode = PickingMode.Ignore };
            text.AddToClassList("slider-value");
            knob.Add(text);

            RegisterCallback<PointerDownEvent>(e =>
            {
                // Capture keeps move and up events coming here even after the pointer leaves the
                // slider.
                this.CapturePointer(e.pointerId);
                Drag(e.position);
                e.StopPropagation();
            });
            RegisterCallback<PointerMoveEvent>(e =>
            {
                if (this.HasPointerCapture(e.pointerId)) Drag(e.position);
            });
            RegisterCallback<PointerUpEvent>(e =>
            {
                // Released fires only for a pointer this slider captured.
                if (this.HasPointerCapture(e.pointerId))
                {
                    this.ReleasePointer(e.pointerId);
                    Released?.Invoke();
                }
            });
            Show(value);
        }

        private void Drag(Vector2 panelPosition)
        {
            var local = this.WorldToLocal(panelPosition);
            // Max(1) avoids dividing by zero width before layout; with min 0, max 10 and width
            // 200, x = 50 gives 0.25 and a value of 2.5, which Show then raises to the floor if
            // lower.
            Show(At(Mathf.Clamp01(local.x / Mathf.Max(1f, layout.width))));
            // Called on every move, even when the value has not changed.
            changed(Value);
        }

        public float Floor
        {
            get { return floorValue; }
            set
            {
                // A floor at min hides the band; calling Show again lifts the current value to a
                // higher floor.
                floorValue = Mathf.Clamp(value, min, max);
                var visible = floorValue > min;
                floor.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
                floor.style.width = Length.Percent(Position(floorValue) * 100f);
                Show(Value);
            }
        }

        public float Position(float value)
        {
            // Requires max > min; logarithmic mode also needs min > 0.
            if (!logarithmic) return (value - min) / (max - min);
            // With min 1 and max 100, the value 10 maps to log 10 / log 100 = 0.5, and At(0.5)
            // gives 1 × 100^0.5 = 10 back.
            return Mathf.Log(value / min) / Mathf.Log(max / min);
        }

        public float At(float position)
        {
            if (!logarithmic) return min + position * (max - min);
            return min * Mathf.Pow(max / min, position);
        }

        public void Show(float value)
        {
            // The floor applies before the range clamp, so with floor 3, Show(1) stores 3; Show
            // never calls changed.
            Value = Mathf.Clamp(Mathf.Max(value, floorValue), min, max);
            var position = Position(Value);
            fill.style.width = Length.Percent(position * 100f);
            knob.style.left = Length.Percent(position * 100f);
            text.text = format(Value);
        }
    }
}
