/*
 * Plain serialisable records for two test reports: a motion report holding timed frames, and a
 * gallery performance report holding device details, digests and byte counts of paint and
 * thumbnail data, and a list of timing samples. Public fields on classes marked [Serializable] are
 * what Unity's JsonUtility writes and reads, so renaming a field changes the JSON key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PuppetAtelier
{
    [Serializable]
    public sealed class MotionFrame
    {
        public string strip;
        public string file;
        public float atMs;
    }

    [Serializable]
    public sealed class GalleryPerformanceSample
    {
        public double deleteAndBuildMs;
        public double throughRenderMs;
        public bool reusedPreview;
    }

    [Serializable]
    public sealed class GalleryPerformanceReport
    {
        public bool passed;
        public bool paintUnchanged;
        public bool released;
        public string error;
        public string device;
        public string gpu;
        public string backend;
        public string unity;
        public string runId;
        public string startedUtc;
        public string paintSHA256;
        public string thumbnailSHA256;
        public int paintBytes;
        public int thumbnailBytes;
        public bool reusedFixture;
        public int screenWidth;
        public int screenHeight;
        public float uiScale;
        public int creations;
        public int resolution;
        /// <summary>
        /// A new report starts at 100 percent text size until a caller sets another value.
        /// </summary>
        public int textSizePercent = 100;
        public List<GalleryPerformanceSample> samples = new List<GalleryPerformanceSample>();
    }

    [Serializable]
    public sealed class MotionReport
    {
        public bool passed;
        public string error;
        public List<MotionFrame> frames = new List<MotionFrame>();
    }
}
