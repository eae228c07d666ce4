/*
 * Holds three serializable result records, for checks of the tip jar, the browser tip checkout and
 * screen layout. Each has an overall passed flag, per-behaviour flags or measured sizes, and an
 * error string, and no behaviour of its own.
 */
using System;

namespace PuppetAtelier
{
    /// <summary>Outcome of a tip jar check, one flag per behaviour.</summary>
    [Serializable]
    public sealed class TipJarVerificationReport
    {
        /// <summary>
        /// Bool fields default to false, so a report that is never filled in reads as failed.
        /// </summary>
        public bool passed;
        public bool entryOpens;
        public bool gateFirst;
        public bool gateRebuilds;
        public bool gateOpensJar;
        public bool unavailableChoicesDisabled;
        public bool blocksInput;
        public bool rebuildPreservesDialog;
        public bool closeReturnsHome;
        public bool gateEveryVisit;
        public bool wrongAnswerWaits;
        public bool billingDisabled;
        public bool compact;
        public int width;
        public int height;
        public string error;
    }

    /// <summary>Outcome of a browser tip checkout check.</summary>
    [Serializable]
    public sealed class StripeTipVerificationReport
    {
        public bool passed;
        public bool gateFirst;
        public bool explicitClick;
        public bool staleBlocked;
        public bool retry;
        public bool channelCorrect;
        /// <summary>
        /// A count rather than a flag; it starts at zero.
        /// </summary>
        public int browserRequests;
        public string error;
    }

    /// <summary>Outcome of a screen size and layout check.</summary>
    [Serializable]
    public sealed class ScreenVerificationReport
    {
        public bool passed;
        public bool compact;
        public bool phone;
        public bool mobile;
        /// <summary>
        /// The requested size sits beside the width and height fields so both can be compared in
        /// one report.
        /// </summary>
        public int requestedWidth;
        public int requestedHeight;
        public int width;
        public int height;
        public int cameraWidth;
        public int cameraHeight;
        public int windowWidth;
        public int windowHeight;
        public float layoutWidth;
        public float layoutHeight;
        public float pixelsPerUnit;
        public float scale;
        /// <summary>
        /// Null unless set.
        /// </summary>
        public string error;
    }
}
