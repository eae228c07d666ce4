/*
 * Declares serialisable request and report records, plus one coroutine of the PlayerSmoke
 * behaviour that drives the studio checks. StudioFlows opens a saved creation, checks that the
 * probe and motes match the platform, and waits for the shelves to settle. It then steps through
 * fixed hours, shelf views, photo lightings, a motes close-up and a hopping shelf figure, saving a
 * PNG for each step. Finally it times renders with the light rigs off and on, writes
 * studio-report.json into the given directory and copies the verdict into studioPassed. Errors are
 * caught into report.error so that the captures after a failure still run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>
    /// One timed render batch from StudioFlows; rigs holds "on" or "off" and renders the batch size
    /// that was passed to RenderMilliseconds.
    /// </summary>
    [Serializable]
    public sealed class StudioFrameTime
    {
        public string rigs;
        public float milliseconds;
        public int renders;
    }

    /// <summary>
    /// Filled in by StudioFlows and written as studio-report.json; passed depends only on whether
    /// error stayed null.
    /// </summary>
    [Serializable]
    public sealed class StudioReport
    {
        public bool passed;
        public bool mobile;
        public bool probe;
        public bool motes;
        public int width;
        public int height;
        public int figures;
        /// <summary>
        /// Stays 0 unless the leaving figure was found hopping, in which case it holds the number
        /// of hop shots saved.
        /// </summary>
        public int hopFrames;
        public string error;
        /// <summary>
        /// Medians of the four off and four on timings gathered in the closing loop of StudioFlows.
        /// </summary>
        public float offMedian;
        public float onMedian;
        public List<StudioFrameTime> frameTimes = new List<StudioFrameTime>();
        /// <summary>
        /// PNG file names in the order they were written, each relative to the output directory.
        /// </summary>
        public List<string> captures = new List<string>();
    }

    [Serializable]
    public sealed class ColorVerificationReport
    {
        public bool passed;
        public bool recentFollowsStrokes;
        public bool opened;
        public bool pickedLive;
        public bool savedToPalette;
        public bool blocksWhileOpen;
        public bool dismissDidNotPaint;
        public bool escapeCloses;
        public string picked;
        public List<string> recent = new List<string>();
        public List<string> palette = new List<string>();
        public string error;
    }

    [Serializable]
    public sealed class ObjectVerificationEntry
    {
        public string model;
        public string id;
        public string paintHash;
        public bool painted;
        public bool regionIsolated;
        public bool reloaded;
    }

    [Serializable]
    public sealed class ObjectVerificationReport
    {
        public bool passed;
        public bool separateProcess;
        public string error;
        public List<ObjectVerificationEntry> models = new List<ObjectVerificationEntry>();
    }

    [Serializable]
    public sealed class PaintTiming
    {
        public int resolution;
        public int samples;
        public string device;
        public string graphics;
        public double meanStrokeCpuMs;
        public double meanStrokeWithReadbackMs;
        public double saveMs;
        public double surfaceBakeMs;
        public double edgeBakeMs;
        public long historyBytes;
    }

    [Serializable]
    public sealed class PolishVerificationReport
    {
        public bool passed;
        public bool previewPreservesCreation;
        public bool startSelected;
        public bool touchFillCanceled;
        public bool namedFill;
        public bool fillCountsColor;
        public bool galleryTurns;
        public bool damagedGallerySafe;
        public int width;
        public int height;
        public string error;
        public List<PaintTiming> timings = new List<PaintTiming>();
    }

    [Serializable]
    public sealed class PerformanceSample
    {
        public int strokes;
        public int undo;
        public int redo;
        public long allocated;
        public long managed;
        public long surface;
        public long history;
        public float seconds;
    }

    [Serializable]
    public sealed class PerformanceReport
    {
        public bool passed;
        public bool undoRedoExact;
        public bool reopenExact;
        public bool interrupted;
        public bool requiresForeground;

        public string device;
        public string gpu;
        public string backend;
        public string unity;
        public string runId;
        public int resolution;
        public int frames;
        public int dabs;
        public int requestedSeconds;
        public float seconds;
        public float medianFrameMs;
        public float p95FrameMs;
        public float maxFrameMs;
        public float saveMs;
        public long historyBudget;
        public List<PerformanceSample> samples = new List<PerformanceSample>();
        public string error;
    }

    [Serializable]
    public sealed class PaletteToken
    {
        public string name;
        public string value;
        public string key;
        public string transfer;
        public float alpha;
    }

    [Serializable]
    public sealed class PaletteMask
    {
        public string token;
        public string file;
        public int pixels;
    }

    [Serializable]
    public sealed class PaletteScreen
    {
        public string name;
        public string image;
        public int frame;
        public List<PaletteMask> masks = new List<PaletteMask>();
        public List<string> absent = new List<string>();
    }
    [Serializable]
    public sealed class PaletteChange
    {
        public string token;
        public string color;
    }

    [Serializable]
    public sealed class PaletteCheck
    {
        public string screen;
        public string image;
        public List<PaletteChange> changes = new List<PaletteChange>();
    }

    [Serializable]
    public sealed class RepaintFrame
    {
        public string path;
        public int frame;
        public float changed;
        public float meanDifference;
    }

    [Serializable]
    public sealed class RepaintReport
    {
        public bool passed;
        public bool screenAvailable;
        public string error;
        public string verdict;
        public string screenUnavailableReason;
        public int width;
        public int height;
        public List<RepaintFrame> frames = new List<RepaintFrame>();
    }

    [Serializable]
    public sealed class PaletteRequest
    {
        /// <summary>
        /// A new request starts with the "desktop" layout until one is set.
        /// </summary>
        public string layout = "desktop";
        public List<string> screens = new List<string>();
        public List<PaletteCheck> checks = new List<PaletteCheck>();
        public List<string> linearisedTwice = new List<string>();
    }

    [Serializable]
    public sealed class PaletteCaptureReport
    {
        public bool passed;
        public bool compact;
        public bool phone;
        public bool mobile;
        public int width;
        public int height;
        public float scale;
        public string layout;
        public string device;
        public string colorSpace;
        public string method;
        public string error;
        public List<PaletteToken> tokens = new List<PaletteToken>();
        public List<PaletteScreen> screens = new List<PaletteScreen>();
        public List<PaletteCheck> checks = new List<PaletteCheck>();
    }

    [Serializable]
    public sealed class PoseSmokeReport
    {
        public bool passed;
        public int figures;
        public int poses;
        public string shelfPose;
        public List<string> captures = new List<string>();
        public string error;
    }

    [Serializable]
    public sealed class ScriptSample
    {
        public string script;
        public string language;
        public string phrase;
        public string letters;
    }

    [Serializable]
    public sealed class ScriptExemplar
    {
        public string tag;
        public string script;
        public string text;
    }

    [Serializable]
    public sealed class ScriptShot
    {
        public string name;
        public string locale;
        public string screen;
        public string image;
        public string missing;
        public float x;
        public float y;
        public float width;
        public float height;
        /// <summary>
        /// A new shot starts at scale 1 until one is set.
        /// </summary>
        public float scale = 1f;
    }

    [Serializable]
    public sealed class ScriptRequest
    {
        public List<ScriptSample> samples = new List<ScriptSample>();
        public List<ScriptExemplar> translations = new List<ScriptExemplar>();
        public List<string> locales = new List<string>();
        public List<ScriptShot> shots = new List<ScriptShot>();
        /// <summary>
        /// A new request starts at 400 until one is set.
        /// </summary>
        public int heavyGlyphs = 400;
        public List<PluralCheck> plurals = new List<PluralCheck>();
        public List<FormatCheck> formats = new List<FormatCheck>();
        public List<StringSet> strings = new List<StringSet>();
    }

    [Serializable]
    public sealed class PluralCheck
    {
        public string locale;
        public string category;
        public int rule;
        public List<string> integers = new List<string>();
        public List<string> decimals = new List<string>();
    }

    [Serializable]
    public sealed class FormatCheck
    {
        public string tag;
        public string kind;
        public string value;
        public string expected;
        public int fraction;
        public bool ungrouped;
    }

    [Serializable]
    public sealed class StringSet
    {
        public string translation;
        public string script;
        public List<string> keys = new List<string>();
        public List<string> texts = new List<string>();
        public List<string> pluralKeys = new List<string>();
        public List<string> pluralTexts = new List<string>();
        public List<string> upperKeys = new List<string>();
        public List<string> upperTexts = new List<string>();
        public List<long> counts = new List<long>();
    }

    [Serializable]
    public sealed class ScriptResult
    {
        public string script;
        public string language;
        public string image;
        public string missing;
        public string faces;
        public bool rtl;
        public bool fullyVisible;
        public float x;
        public float y;
        public float width;
        public float height;
    }

    [Serializable]
    public sealed class TranslationResult
    {
        public string tag;
        public string script;
        public string missing;
        public int characters;
    }

    [Serializable]
    public sealed class LocaleMeasure
    {
        public string tag;
        public string scripts;
        public string faces;
        public int glyphs;
        public int fallbackFaces;
        public int releasedFaces;
        public int releasedSystemFaces;
        public int releasedBundledFonts;
        public float switchMs;
        public long usedBefore;
        public long usedAfter;
        public long usedReleased;
        public long textureBefore;
        public long textureAfter;
        public long textureReleased;
        public long gcBefore;
        public long gcAfter;
    }

    [Serializable]
    public sealed class StringsResult
    {
        public string translation;
        public string script;
        public string missing;
        public int checkedStrings;
        public int mismatched;
        public int characters;
    }

    [Serializable]
    public sealed class ScriptCaptureReport
    {
        public bool passed;
        public bool startupOnly;
        public string runId;
        public string requestSha256;
        public string platform;
        public string generator;
        public string error;
        public string locale;
        public string fonts;
        public string backend;
        public int screenWidth;
        public int screenHeight;
        public int textSizePercent;
        public float startupSeconds;
        public long startupUsed;
        public long startupTexture;
        public long startupGc;
        public int pluralsChecked;
        public int formatsChecked;
        public int stringsChecked;
        public List<string> mismatches = new List<string>();
        public List<ScriptResult> scripts = new List<ScriptResult>();
        public List<StringsResult> strings = new List<StringsResult>();
        public List<ScriptShot> shots = new List<ScriptShot>();
        public float pixelsPerUnit;
        public string fontLookup;
        public string[] osFonts;
        public List<LocaleMeasure> locales = new List<LocaleMeasure>();
        public List<TranslationResult> translations = new List<TranslationResult>();
    }

    [Serializable]
    public sealed class SiteFill
    {
        public int region;
        public string color;
    }

    [Serializable]
    public sealed class SiteStamp
    {
        public string stamp;
        public string color;
        public int region;
        public float x;
        public float y;
        public float size;
        public float radius;
        public float rotation;
    }

    [Serializable]
    public sealed class SiteCreation
    {
        public string key;
        public string blank;
        public string name;
        public string finish;
        public string pose;
        public List<SiteFill> fills = new List<SiteFill>();
        public List<SiteStamp> stamps = new List<SiteStamp>();
    }

    [Serializable]
    public sealed class SiteSlide
    {
        public string name;
        public string screen;
        public string open;
        public string tool;
        public string stamp;
        public string color;
        public List<string> recent = new List<string>();
        public List<string> saved = new List<string>();
        public string blank;
        public int backdrop;
        public string select;
        public float size;
        public float hue;
        public float saturation;
        public float value;
        public bool colors;
        public string light;
        public string view;
        public bool portrait;
        public bool pointer;
        public SiteStamp at;
    }

    [Serializable]
    public sealed class SiteRequest
    {
        public int width;
        public int height;
        public int msaa;
        public int shadows;
        public float hour;
        public List<SiteCreation> creations = new List<SiteCreation>();
        public List<SiteSlide> slides = new List<SiteSlide>();
        public List<int> densities = new List<int>();
    }

    [Serializable]
    public sealed class SiteBox
    {
        public string path;
        public float x;
        public float y;
        public float width;
        public float height;
    }

    [Serializable]
    public sealed class SiteShot
    {
        public string slide;
        public string image;
        public int density;
        public int width;
        public int height;
        public float pixelsPerUnit;
        public float layoutWidth;
        public float layoutHeight;
        public bool compact;
        public List<SiteBox> boxes = new List<SiteBox>();
    }

    [Serializable]
    public sealed class SiteReport
    {
        public bool passed;
        public bool development;
        public string error;
        public string graphics;
        public string colorSpace;
        public int msaa;
        public int shadows;
        public int canvas;
        public List<string> creations = new List<string>();
        public List<SiteShot> shots = new List<SiteShot>();
    }

    [Serializable]
    public sealed class StoreKitCommand
    {
        public int seq;
        public string action;
        public string product;
        public float timeout;
        public List<string> expect = new List<string>();
    }

    [Serializable]
    public sealed class StoreKitResult
    {
        public int seq;
        public string action;
        public string product;
        public string error;
        public string message;
        public string text;
        public string capture;
        public string screen;
        public bool ok;
        public bool gateOpen;
        public bool jarOpen;
        public bool supported;
        public bool loading;
        public bool stalled;
        public bool canRefresh;
        public float seconds;
        public List<string> messages = new List<string>();
        public List<string> prices = new List<string>();
        public List<string> buyable = new List<string>();
    }

    [Serializable]
    public sealed class StoreKitReady
    {
        public bool ready;
        public bool development;
        public bool supported;
        public string platform;
        public string directory;
        public List<string> products = new List<string>();
        public string version;
        public string identifier;
    }

    public sealed partial class PlayerSmoke : MonoBehaviour
    {
        /// <summary>
        /// Runs as a coroutine across many frames, and dir must already contain reopen-id.txt.
        /// Checks go through Require, and its exceptions are caught into report.error instead of
        /// ending the coroutine. Only the first error is kept, because the later check runs only
        /// while error is still null. The captures, the timings and the report file are produced
        /// even after a failure.
        /// </summary>
        IEnumerator StudioFlows(AtelierApp app, string dir)
        {
            // Snapshots the capture size and the platform flags once, so the checks and the final
            // log line all use the same values.
            var report = new StudioReport
            {
                width = frames.width,
                height = frames.height,
                mobile = PlatformRuntime.Mobile,
                probe = app.Lights.ProbeAvailable,
                motes = app.Lights.MotesAvailable
            };

            // Records a saved file name in report.captures, in capture order.
            void Keep(string name) => report.captures.Add(name);

            // Waits one frame first, so that a change made just before, such as a new FixedHour or
            // screen, is rendered before WriteScene saves the full 0..1 rect.
            IEnumerator Shoot(string name)
            {
                yield return null;
                WriteScene(app, Path.Combine(dir, name), new Rect(0f, 0f, 1f, 1f));
                Keep(name);
            }

            // A missing reopen-id.txt or a failed Open lands in report.error here, and the flow
            // goes on to the waits and captures below.
            try
            {
                string reopen = File.ReadAllText(Path.Combine(dir, "reopen-id.txt"));
                Require(app.Open(reopen), "The decorated creation did not open");
                app.Orbit.SetView("Front");
                // && binds tighter than ||, so desktop passes only with both features present:
                // mobile false, probe true and motes false gives false, and Require fails.
                Require(report.mobile || report.probe && report.motes, "Desktop needs the probe and the motes");
                // The mirror rule: on mobile, neither the probe nor the motes may be available.
                Require(!report.mobile || !report.probe && !report.motes, "Mobile keeps the cheap path");
            }
            catch (Exception e)
            {
                report.error = e.ToString();
            }

            // Waits at most 30 seconds for the shelves to settle, and stops at once if there are
            // no shelves. A timeout is not an error in itself; the figure count below is what can
            // fail.
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < 30d && app.Shelves != null && !app.Shelves.Settled)
                yield return null;

            // Counts 0 when there are no shelves, and the Require below then passes because of its
            // null check.
            report.figures = app.Shelves?.Shown.Count ?? 0;
            if (report.error == null)
            {
                try
                {
                    // Passes when there are no shelves; otherwise the shown count must equal
                    // StudioShelves.Plinths.
                    Require(app.Shelves == null || report.figures == StudioShelves.Plinths, "Expected eight figures on the shelves, found " + report.figures);
                }
                catch (Exception e)
                {
                    report.error = e.ToString();
                }
            }

            // Each pair holds an hour and its file label, so 18.5 becomes studio-1830-player.png.
            foreach (var (hour, label) in new[] { (8f, "0800"), (13f, "1300"), (18.5f, "1830"), (23f, "2300") })
            {
                // Pins the lighting hour so that each capture is fixed to the hour named in its
                // file name.
                app.Lights.FixedHour = hour;
                app.Show(AppScreen.Atelier);
                yield return Shoot("studio-" + label + "-player.png");
            }

            // Returns to the 13:00 hour for the shelf captures.
            app.Lights.FixedHour = 13f;
            app.Show(AppScreen.Menu);
            yield return Shoot("studio-shelves-player.png");

            if (app.Shelves != null)
            {
                // Reduced motion is switched off only around the turned-shelf capture and is
                // switched back on right after it.
                app.ReducedMotion = false;
                int turn = 0;
                // The turn index grows for each shown name, giving angles 0, 45, 90 and so on; a
                // name with no figure is skipped by ?. but still uses up its angle.
                foreach (string shown in app.Shelves.Shown)
                    app.Shelves.Figure(shown)?.TurnTo(45 * turn++);
                yield return Shoot("studio-shelves-turned-player.png");
                app.ReducedMotion = true;
                yield return null;
            }

            // Keeps the user's photo lighting so it can be restored after the three photo
            // captures.
            PhotoLight lighting = app.PhotoLighting;
            app.Show(AppScreen.Atelier);
            yield return null;
            foreach (PhotoLight light in new[] { PhotoLight.Daylight, PhotoLight.Lamp, PhotoLight.Studio })
            {
                app.PhotoLighting = light;
                app.Show(AppScreen.Photo);
                // The file name comes from the enum name in lower case, so PhotoLight.Daylight
                // gives studio-photo-daylight-player.png.
                yield return Shoot("studio-photo-" + light.ToString().ToLowerInvariant() + "-player.png");
            }
            app.PhotoLighting = lighting;
            app.Show(AppScreen.Atelier);
            yield return null;

            // Only runs when motes are available, which the checks above tie to desktop.
            if (report.motes)
            {
                app.Lights.FixedHour = 23f;
                app.ReducedMotion = false;
                yield return null;
                // Realtime waiting ignores Time.timeScale, so the half-second always passes in
                // wall-clock time before the crop.
                yield return new WaitForSecondsRealtime(0.5f);
                // Aims 0.45 world units below the bulb, converts that point to viewport
                // coordinates and crops a 0.42 region around it.
                Vector3 bulb = app.View.WorldToViewportPoint(app.Lights.Rig.bulb + Vector3.down * 0.45f);
                WriteScene(app, Path.Combine(dir, "studio-motes-player.png"), Crop(bulb, 0.42f));
                Keep("studio-motes-player.png");
                app.ReducedMotion = true;
                yield return null;
            }

            // The hop sequence needs shelves and runs only when every check so far has passed.
            if (app.Shelves != null && report.error == null)
            {
                app.Lights.FixedHour = 13f;
                app.ReducedMotion = false;
                // Keeps the current creation's id before it is marked changed and saved, since
                // NewPuppet replaces app.Creation.
                string leaving = app.Creation.id;
                app.Canvas.MarkChanged();
                app.TrySave();
                yield return null;

                // Starts a new creation from the first catalog puppet; if that fails, no hop shots
                // are taken and no error is recorded.
                if (app.NewPuppet(app.catalog.puppets[0]))
                {
                    app.Show(AppScreen.Atelier);
                    ShelfFigure figure = null;
                    // Reuses the stopwatch to give the leaving figure its own 30-second window to
                    // appear on the shelf.
                    clock.Restart();
                    // The assignment inside the condition keeps the last lookup, so after the loop
                    // figure holds the found figure, or null on timeout.
                    while (clock.Elapsed.TotalSeconds < 30d && (figure = app.Shelves.Figure(leaving)) == null)
                        yield return null;

                    if (figure != null && figure.Hopping)
                    {
                        // The crop is fixed from the figure's position at the start, so every shot
                        // frames the same region while the figure moves.
                        Rect crop = Crop(app.View.WorldToViewportPoint(figure.Top + Vector3.up * 0.3f), 0.3f);
                        float start = Time.unscaledTime;
                        var shots = new List<Texture2D>();
                        // Target times are milliseconds after start. Each shot is taken on the
                        // first frame at or after its target, so at about 16.7 ms per frame the
                        // 120 ms shot lands near 133 ms.
                        foreach (float at in new[] { 0f, 120f, 250f, 360f, 500f, 700f })
                        {
                            while ((Time.unscaledTime - start) * 1000f < at)
                                yield return null;
                            shots.Add(SceneShot(app, crop));
                        }
                        // Encoding and writing happen only after all six shots exist, so disk work
                        // does not delay the timed captures. Each texture is destroyed once
                        // written.
                        for (int index = 0; index < shots.Count; index++)
                        {
                            string file = "studio-hop-" + index + "-player.png";
                            File.WriteAllBytes(Path.Combine(dir, file), shots[index].EncodeToPNG());
                            Destroy(shots[index]);
                            Keep(file);
                        }
                        report.hopFrames = shots.Count;
                    }
                    else
                    {
                        // A figure that never arrives or does not hop only logs a warning; it does
                        // not fail the report.
                        UnityEngine.Debug.LogWarning("ATELIER_STUDIO_HOP the leaving creation " + (figure == null ? "never reached the shelf" : "did not hop"));
                    }
                }
                app.ReducedMotion = true;
            }

            // Timing uses one fixed scene at 22:00 from the Front view, so the off and on runs are
            // compared on the same view.
            app.Lights.FixedHour = 22f;
            app.Show(AppScreen.Atelier);
            app.Orbit.SetView("Front");
            yield return null;

            var off = new List<double>();
            var on = new List<double>();
            // Four rounds each time off, then on, giving eight entries in frameTimes. Alternating
            // spreads any drift over the machine's run across both sets.
            for (int round = 0; round < 4; round++)
            {
                foreach (bool rigs in new[] { false, true })
                {
                    app.Lights.Enabled = rigs;
                    // Reduced motion is set opposite to the rigs, so the on runs also include
                    // motion.
                    app.ReducedMotion = !rigs;
                    // Release runs and two frames pass before each timing, so the new rig state
                    // has been applied when RenderMilliseconds starts.
                    app.Lights.Release();
                    yield return null;
                    yield return null;
                    double ms = RenderMilliseconds(app, frames.width, frames.height, StudioRenders);
                    (rigs ? on : off).Add(ms);
                    report.frameTimes.Add(new StudioFrameTime { rigs = rigs ? "on" : "off", milliseconds = (float)ms, renders = StudioRenders });
                }
            }

            // Leaves the app with rigs on, reduced motion on and no pinned hour, whatever the
            // earlier steps set.
            app.Lights.Enabled = true;
            app.ReducedMotion = true;
            app.Lights.FixedHour = null;
            app.Lights.Release();
            // Each median is taken over four samples; the log line below prints them with two
            // decimals, for example 4.37 ms.
            report.offMedian = (float)Median(off);
            report.onMedian = (float)Median(on);
            UnityEngine.Debug.Log(string.Format("ATELIER_STUDIO_FRAME_TIME {0} {1}x{2}: {3:0.00} ms a frame with the rigs off, {4:0.00} ms on",
                report.mobile ? "mobile" : "desktop", frames.width, frames.height, report.offMedian, report.onMedian));

            // Warnings and timings do not affect the verdict; only a recorded error fails the run.
            report.passed = report.error == null;
            // Writes indented JSON with the true flag, overwriting any earlier studio-report.json
            // in dir.
            File.WriteAllText(Path.Combine(dir, "studio-report.json"), JsonUtility.ToJson(report, true));
            if (!report.passed)
                UnityEngine.Debug.LogError("Studio flows failed: " + report.error);
            // Publishes the result to the behaviour's studioPassed field, followed by a final
            // Atelier frame.
            studioPassed = report.passed;
            app.Show(AppScreen.Atelier);
            yield return null;
        }
    }
}
