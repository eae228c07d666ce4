/*
 * Serializable records for a phone layout check: device size, density, scale and safe area, plus
 * problem strings grouped per screen.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    [Serializable]
    public sealed class PhoneLayoutScreen
    {
        public string screen;
        public List<string> problems = new List<string>();
    }

    [Serializable]
    public sealed class PhoneLayoutReport
    {
        public string device;
        public int width, height;
        public float dpi, scale, safeWidth, safeHeight;
        /// <summary>
        /// Starts true, so a report with no screens reads as passed.
        /// </summary>
        public bool passed = true;
        public List<PhoneLayoutScreen> screens = new List<PhoneLayoutScreen>();
    }
}
