/*
 * Two serializable plain-data records: a DeviceSnapshot gathers device, display, memory, editing
 * and camera values, then lists of event strings and DeviceControl entries. Each control records a
 * name, text, type, bounds rectangle and enabled flag.
 */
using System;
using UnityEngine;

namespace PuppetAtelier
{
    [Serializable]
    public sealed class DeviceControl
    {
        public string name, text, type;
        public Rect bounds;
        public bool enabled;
    }

    [Serializable]
    public sealed class DeviceSnapshot
    {
        public string utc, device, os, gpu, graphics, version, screen, locale, choice, fonts, creation, name;
        public string model, paintHash, storeRoot, error;
        public string[] preferredLanguages, recent, palette;
        public int width, height, resolution, undo, redo, creations, lowMemoryEvents;
        public float yaw, pitch, distance;
        public Rect safeArea;
        public bool dirty, saveInFlight, shelvesReleased;
        public long allocated, managed, history;

        /// <summary>
        /// Both lists start empty, so a new snapshot can take entries through Add without a null
        /// check.
        /// </summary>
        public System.Collections.Generic.List<string> events
            = new System.Collections.Generic.List<string>();

        public System.Collections.Generic.List<DeviceControl> controls
            = new System.Collections.Generic.List<DeviceControl>();
    }
}
