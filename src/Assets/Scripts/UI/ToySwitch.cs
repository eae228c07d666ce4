/*
 * Provides a Button laid out as an icon, a label and a track switch. Each click flips On, toggles
 * the track's "on" class and then passes the new state to changed. Show sets the state and class
 * without notifying, as the constructor does for the initial value.
 */
using System;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    public sealed class ToySwitch : Button
    {
        private readonly VisualElement track;
        public bool On { get; private set; }

        public ToySwitch(VisualElement icon, string label, bool on, Action<bool> changed)
        {
            AddToClassList("switch-row");
            Add(icon);
            // Child pieces ignore picking so clicks reach the button.
            var text = new Label(label) { pickingMode = PickingMode.Ignore };
            text.AddToClassList("switch-label");
            Add(text);
            track = new VisualElement { pickingMode = PickingMode.Ignore };
            track.AddToClassList("switch");
            Add(track);
            var knob = new VisualElement { pickingMode = PickingMode.Ignore };
            knob.AddToClassList("switch-knob");
            track.Add(knob);
            Show(on);
            clicked += () =>
            {
                Show(!On);
                changed(On);
            };
        }

        public void Show(bool on)
        {
            On = on;
            track.EnableInClassList("on", on);
        }
    }
}
