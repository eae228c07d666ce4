/*
 * Runs three scripted player checks that drive an AtelierApp through its screens and write JSON
 * reports into the given directory. Performance paints generated dabs for a set time while timing
 * frames, then checks that undo/redo and save/reopen give back identical pixels, and quits with
 * exit code 0 or 1. SmokePoses starts two puppets, cycles their poses in Photo mode with
 * screenshots, checks that a saved pose reaches its shelf, then reopens the creation named in
 * reopen-id.txt and deletes the puppets it made. RepaintProbe compares the interface's pixels
 * before and after offscreen renders and, where possible, on the screen itself. The class fields
 * performanceOutput, runningPerformance, posesPassed, repaintPassed and frames are shared with
 * these coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    public sealed partial class PlayerSmoke : MonoBehaviour
    {
        IEnumerator Performance(AtelierApp app, string dir)
        {
            // The history budget is always taken for the mobile platform, whatever device runs the
            // check, and each sample is later held against it.
            var report = new PerformanceReport
            {
                device = SystemInfo.deviceModel,
                gpu = SystemInfo.graphicsDeviceName,
                backend = SystemInfo.graphicsDeviceType.ToString(),
                unity = Application.unityVersion,
                runId = Guid.NewGuid().ToString("N"),
                requiresForeground = !Application.isBatchMode,
                historyBudget = PlatformRuntime.HistoryBudget(PlatformRuntime.Mobile)
            };
            var frames = new List<float>();
            var clock = System.Diagnostics.Stopwatch.StartNew();

            int resolution = Number("--atelier-performance-resolution");
            int seconds = Number("--atelier-performance-seconds");
            // A missing or non-positive value gives 60 seconds; anything else is clamped, so 5000
            // becomes 1800 and 1 stays 1.
            int duration = seconds > 0 ? Math.Clamp(seconds, 1, 1800) : 60;
            report.requestedSeconds = duration;
            // Only 1024 or 2048 are honoured; any other value, including 0, falls back to the
            // mobile default resolution.
            app.NewResolution = resolution is 1024 or 2048 ? resolution :
                PlatformRuntime.DefaultResolution(PlatformRuntime.Mobile);
            app.NewPuppet(app.catalog.Find("pebble"));
            app.Show(AppScreen.Atelier);
            // With input off, only the scripted dabs below change the canvas. The two yielded
            // frames let the new puppet and screen come up before transforms are synced.
            app.Input.enabled = false;
            yield return null;
            yield return null;

            // Pushes transform changes into physics, so the collider's bounds and raycasts below
            // use the puppet's current placement.
            Physics.SyncTransforms();
            var canvas = app.Canvas;
            report.resolution = canvas.Resolution;
            var collider = canvas.Transform.GetComponent<MeshCollider>();
            var bounds = collider.bounds;
            var brush = new BrushSettings { radius = 0.05f, hardness = 0.8f };
            var probe = new PerfProbe { report = report, canvas = canvas, clock = clock };
            // Takes a sample for the given layer count and writes the report when an output path
            // is set. The first call below runs before this method assigns performanceOutput, so
            // it depends on the field's earlier value.
            void SaveReportJson(int layers)
            {
                probe.Sample(layers);
                if (performanceOutput != null) File.WriteAllText(performanceOutput, JsonUtility.ToJson(report, true));
            }
            // Reads the canvas in use now: it is a new one after reopening.
            byte[] Snapshot() { probe.canvas = canvas; return probe.Snapshot(); }
            SaveReportJson(0);
            int layers = 0;
            // last marks the end of the previous frame, so each frame time is the gap between
            // consecutive readings.
            double start = clock.Elapsed.TotalSeconds, last = start;
            // Written while running, replaced when the run finishes.
            performanceOutput = Path.Combine(dir, "performance-report.json");
            runningPerformance = report;
            File.WriteAllText(performanceOutput, JsonUtility.ToJson(report, true));
            // Outside batch mode an unfocused start interrupts at once, and the loop below then
            // never runs.
            if (report.requiresForeground && !Application.isFocused)
                InterruptPerformance("The drawing run started without foreground focus");
            // Each pass paints one layer as a single operation over 12 frames of 4 dabs each, so
            // it makes one history step.
            while (!report.interrupted && clock.Elapsed.TotalSeconds - start < duration)
            {
                canvas.PrepareVisibility(app.View, false);
                canvas.BeginOperation();
                // The hue advances 0.071 per layer and wraps, so layer 15 gives 1.065 % 1 = 0.065.
                brush.color = Color.HSVToRGB((layers * 0.071f) % 1, 0.7f, 0.85f);
                for (int i = 0; i < 12 && !report.interrupted; i++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        int item = i * 4 + j;
                        // item runs 0 to 47, so u spans 0 to 1 and x moves from -30% to +30% of
                        // the bounds width. y is the same for every dab in a layer and swings up
                        // to 24% of the height.
                        float u = item / 47f;
                        var point = bounds.center + new Vector3(
                            (u - 0.5f) * bounds.size.x * 0.6f,
                            Mathf.Sin(layers * 0.7f) * bounds.size.y * 0.24f, 0);
                        var ray = new Ray(app.View.transform.position,
                            point - app.View.transform.position);
                        // Dabs are counted only when the ray from the camera hits the canvas
                        // collider within 100 units; misses add nothing.
                        if (collider.Raycast(ray, out var hit, 100))
                        {
                            canvas.Dab(hit.point, hit.normal, app.View, brush);
                            report.dabs++;
                        }
                    }
                    // Flushes the four dabs, then waits one frame, so each recorded frame time
                    // covers one batch of painting.
                    canvas.Flush();
                    yield return null;
                    // Breaking out here still reaches EndOperation, so the operation started for
                    // this layer is closed.
                    if (report.interrupted) break;
                    double now = clock.Elapsed.TotalSeconds;
                    frames.Add((float)((now - last) * 1000));
                    last = now;
                    report.seconds = (float)(now - start);
                    report.frames = frames.Count;
                }
                canvas.EndOperation();
                layers++;
                // Every 20th layer adds a sample and rewrites the running report.
                if (layers % 20 == 0) SaveReportJson(layers);
            }
            runningPerformance = null;
            // An interrupted run keeps the seconds recorded at its last complete frame.
            if (!report.interrupted)
                report.seconds = (float)(clock.Elapsed.TotalSeconds - start);
            report.frames = frames.Count;
            frames.Sort();
            if (frames.Count > 0)
            {
                // With 100 sorted frames the median is index 50 and p95 is index 95; with a single
                // frame both read index 0.
                report.medianFrameMs = frames[frames.Count / 2];
                report.p95FrameMs = frames[Math.Min(frames.Count - 1, (int)(frames.Count * 0.95f))];
                report.maxFrameMs = frames[frames.Count - 1];
            }
            SaveReportJson(layers);

            // Each failed Require throws; the catch stores the error text and passed stays false.
            try
            {
                Require(!report.interrupted, report.error);
                byte[] before = Snapshot();
                // Up to ten steps are undone and then redone, and the snapshot must match byte for
                // byte.
                int undo = Math.Min(10, canvas.History.UndoCount);
                for (int i = 0; i < undo; i++) canvas.History.Undo();
                for (int i = 0; i < undo; i++) canvas.History.Redo();
                report.undoRedoExact = Snapshot().SequenceEqual(before);
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                // saveMs times only TrySave, not the reopen that follows.
                Require(app.TrySave(), "Save failed");
                report.saveMs = (float)stopwatch.Elapsed.TotalMilliseconds;
                string id = app.Creation.id;
                app.Show(AppScreen.Gallery);
                Require(app.Open(id), "Reopen failed");
                // Reopening gives a new canvas, so the local is replaced before Snapshot reads it.
                canvas = app.Canvas;
                report.reopenExact = Snapshot().SequenceEqual(before);
                Require(report.dabs > 0 && undo > 0, "No painting/history was exercised");
                Require(report.undoRedoExact && report.reopenExact,
                    "Paint changed across undo/redo or reopening");
                // Every sample taken during the run must be within the history budget, not only
                // the last one.
                Require(report.samples.TrueForAll(sample =>
                    sample.history <= report.historyBudget), "History exceeded its memory budget");
                report.passed = true;
            }
            catch (Exception error) { report.error = error.ToString(); }
            // The final report replaces the running one, and the exit code is 0 only when all
            // checks passed.
            File.WriteAllText(performanceOutput, JsonUtility.ToJson(report, true));
            Debug.Log("ATELIER_PERFORMANCE " + JsonUtility.ToJson(report));
            Application.Quit(report.passed ? 0 : 1);
        }

        IEnumerator SmokePoses(AtelierApp app, string dir)
        {
            // Painted before the pose is applied: the shelf must show the creation's own
            // pose, set up here, in place of the pose the selector happens to hold.
            var fillColors = new[]
            {
                new Color(0.85f, 0.35f, 0.3f),
                new Color(0.95f, 0.75f, 0.3f),
                new Color(0.45f, 0.7f, 0.85f),
                new Color(0.4f, 0.7f, 0.45f),
                new Color(0.6f, 0.45f, 0.75f),
                new Color(0.95f, 0.55f, 0.65f)
            };
            var names = new[] { "pizho", "kaito" };
            var report = new PoseSmokeReport();
            // Each screenshot gets a new PoseCapture that shares this report.
            IEnumerator Screenshot(string dir, string name) =>
                new PoseCapture { report = report, app = app, dir = dir }.Capture(name);
            var saved = new List<string>();
            for (int n = 0; n < names.Length; n++)
            {
                string kind = names[n];
                List<string> poses = null;
                // C# allows no yield return inside a try that has a catch, so each step is wrapped
                // in its own try and the yields sit between them.
                try
                {
                    var puppet = app.catalog.Find(kind);
                    Require(puppet != null && app.NewPuppet(puppet), "Could not start " + kind);
                    saved.Add(app.Creation.id);
                    // Region 0 is left unfilled; the colours cycle, so region 7 takes the first
                    // colour again.
                    for (int r = 1; r < puppet.regionNames.Length; r++)
                        app.Canvas.Fill(r, new BrushSettings
                            { color = fillColors[(r - 1) % fillColors.Length] });
                    poses = app.Poses;
                    Require(poses.Count >= 2, kind + " has " + poses.Count + " poses");
                    app.Show(AppScreen.Photo);
                }
                catch (Exception error) { report.error = error.ToString(); break; }
                yield return null;
                foreach (var pose in poses)
                {
                    try
                    {
                        app.SetPose(pose);
                        Require(app.PoseShown == pose && app.PoseWeight == 1,
                            kind + " did not show " + pose);
                        Require(app.PuppetDrawn != app.Canvas.Mesh &&
                            app.Canvas.Transform.GetComponent<MeshCollider>().sharedMesh ==
                            app.Canvas.Mesh, kind + " " + pose + ": only the drawn mesh poses");
                    }
                    catch (Exception error)
                    {
                        // Only the first error is kept; the screenshot is still taken and the pose
                        // still counted.
                        if (report.error == null) report.error = error.ToString();
                    }
                    yield return Screenshot(dir, "pose-" + kind + "-" + pose + "-player.png");
                    report.poses++;
                }
                // Back at the workbench the figure stands neutral again.
                try
                {
                    app.Show(AppScreen.Atelier);
                    Require(app.PuppetDrawn == app.Canvas.Mesh && app.PoseShown == PuppetPoses.Neutral,
                        kind + ": the workbench is not neutral after Photo mode");
                    // figures only grows when the workbench check passes, and passing needs both
                    // puppets to reach this line.
                    report.figures++;
                }
                catch (Exception error)
                {
                    if (report.error == null) report.error = error.ToString();
                }
            }
            // These come from the creation open after the loop, normally the last puppet started,
            // which still holds its last pose.
            string saveId = app.Creation?.id;
            string posedName = app.Creation?.pose;
            if (report.error == null && app.Shelves != null)
            {
                ShelfFigure found;
                try
                {
                    Require(app.TrySave(), "Could not save the posed figure");
                    // Starting a blank makes the posed creation no longer the open one, so the
                    // shelf has to show it from its saved state.
                    Require(app.NewPuppet(app.catalog.puppets[0]), "Could not start a new blank");
                    app.Show(AppScreen.Menu);
                }
                catch (Exception error) { report.error = error.ToString(); }
                var timeout = System.Diagnostics.Stopwatch.StartNew();
                // Stops the moment it stands in its pose.
                while (timeout.Elapsed.TotalSeconds < 30 &&
                    (!app.Shelves.Settled || app.Shelves.Figure(saveId) == null))
                    yield return null;
                found = app.Shelves.Figure(saveId);
                report.shelfPose = found?.pose;
                // A shelf full of upright figures would pass without ever knowing the pose arrived.
                if (report.error == null)
                {
                    try
                    {
                        Require(found != null && found.pose == posedName && found.posed != null,
                            "The posed creation does not stand in its pose (" + posedName +
                            ") on its shelf");
                    }
                    catch (Exception error) { report.error = error.ToString(); }
                }
                // The shelf screenshot is taken even when the pose check failed.
                yield return Screenshot(dir, "pose-shelf-player.png");
            }
            // The decorated creation is reopened before the puppets made here are deleted.
            try
            {
                string decoratedId = File.ReadAllText(Path.Combine(dir, "reopen-id.txt"));
                Require(app.Open(decoratedId), "The decorated creation did not open again");
                // Only ids still in the store are deleted, so a puppet already gone is skipped.
                foreach (var id in saved)
                    if (app.Store.Has(id)) app.Store.Delete(id);
            }
            catch (Exception error)
            {
                if (report.error == null) report.error = error.ToString();
            }
            yield return null;
            // Passing needs no recorded error and both figures counted as neutral.
            report.passed = report.error == null && report.figures == 2;
            posesPassed = report.passed;
            if (!report.passed) Debug.LogError("Pose verification failed: " + report.error);
            File.WriteAllText(Path.Combine(dir, "poses-report.json"), JsonUtility.ToJson(report, true));
        }

        IEnumerator RepaintProbe(AtelierApp app, string dir)
        {
            var report = new RepaintReport();
            var panel = app.UI.document.panelSettings;
            var target = panel.targetTexture;
            var fixedScreen = AtelierUI.FixedScreen;
            // Pixels reads the interface's target texture; Change and Immediate read back the peak
            // and the baseline change of measurements stored under a name.
            Color32[] Pixels() { var grab = new Grab { target = target }; return ReadTarget(ref grab); }
            float Change(RepaintReport r, string path) { var grab = new Grab { report = r }; return PeakChange(path, ref grab); }
            float Immediate(RepaintReport r, string path) { var grab = new Grab { report = r }; return BaselineChange(path, ref grab); }
            // Reduced motion, a rebuild, six frames and the end of a frame let the interface
            // settle before the baseline read.
            app.ReducedMotion = true;
            app.Show(AppScreen.Atelier);
            app.UI.Build();
            for (int f = 0; f < 6; f++)
                yield return null;
            yield return new WaitForEndOfFrame();
            var unchanged = Pixels();
            // Reading the unchanged texture twice records, under index -1, the change seen when
            // nothing was rendered.
            Measure(report, "texture", -1, unchanged, Pixels());
            // At thumbnail size, and at the full size of the interface's target.
            int[] sizes = { ThumbnailSize, target.width };
            for (int i = 0; i < sizes.Length; i++)
            {
                int size = sizes[i];
                yield return null;
                // The render result is released at once; only its effect on the interface's pixels
                // is measured, over the four frames that follow.
                PaintCanvas.Release(app.Render(size, size == ThumbnailSize ? size : target.height));
                for (int g = 0; g < 4; g++)
                {
                    yield return new WaitForEndOfFrame();
                    Measure(report, size == ThumbnailSize ? "texture" : "texture-full",
                        g, unchanged, Pixels());
                    yield return null;
                }
            }
            yield return null;
            // A first grab is the reference for four later grabs, each destroyed after reading.
            var first = frames.Grab();
            var grabbed = first.GetPixels32();
            Destroy(first);
            for (int f = 0; f < 4; f++)
            {
                yield return null;
                var grab = frames.Grab();
                Measure(report, "grab", f, grabbed, grab.GetPixels32());
                Destroy(grab);
            }
            grabbed = null;
            // Screen checks are skipped in batch mode and on the Windows player with Vulkan, and
            // the screen then counts as unavailable.
            if (Application.isBatchMode)
                report.screenUnavailableReason = "Batch mode has no guaranteed readable backbuffer";
            else if (Application.platform == RuntimePlatform.WindowsPlayer &&
                SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Vulkan)
                report.screenUnavailableReason =
                    "Unity Windows/Vulkan ScreenCapture readback crashes; offscreen checks only";
            if (report.screenUnavailableReason == null)
            {
                // Then the screen itself, before and after a render.
                panel.targetTexture = null;
                panel.clearColor = false;
                app.View.targetTexture = null;
                app.View.enabled = true;
                AtelierUI.FixedScreen = null;
                app.UI.Build();
                for (int f = 0; f < 6; f++)
                    yield return null;
                yield return new WaitForEndOfFrame();
                var shot = ScreenCapture.CaptureScreenshotAsTexture();
                // A failed capture leaves width and height unset and an empty pixel array, so the
                // screen counts as unavailable.
                grabbed = new Color32[0];
                if (shot != null)
                {
                    report.width = shot.width;
                    report.height = shot.height;
                    grabbed = shot.GetPixels32();
                    Destroy(shot);
                }
                // The screen is used only when it is larger than 1x1 and the pixel spread is above
                // 0.02.
                report.screenAvailable = report.width > 1 && report.height > 1 &&
                    Spread(grabbed) > 0.02f;
                if (report.screenAvailable)
                {
                    yield return null;
                    yield return new WaitForEndOfFrame();
                    var settled = ScreenCapture.CaptureScreenshotAsTexture();
                    if (settled != null)
                    {
                        // This before/after pair with nothing rendered gives the screen's baseline
                        // under index -1.
                        Measure(report, "screen", -1, grabbed, settled.GetPixels32());
                        Destroy(settled);
                    }
                    yield return null;
                    PaintCanvas.Release(app.Render(ThumbnailSize, ThumbnailSize));
                    for (int f = 0; f < 4; f++)
                    {
                        yield return new WaitForEndOfFrame();
                        var after = ScreenCapture.CaptureScreenshotAsTexture();
                        if (after == null) continue;
                        Measure(report, "screen", f, grabbed, after.GetPixels32());
                        // Only the first capture after the render is written to disk.
                        if (f == 0)
                            File.WriteAllBytes(Path.Combine(dir, "repaint-screen-after-render.png"),
                                after.EncodeToPNG());
                        Destroy(after);
                        yield return null;
                    }
                }
                // Restores the target texture, clearing, camera target, camera state and fixed
                // screen saved before the switch, then rebuilds.
                panel.targetTexture = target;
                panel.clearColor = true;
                app.View.targetTexture = frames.view;
                app.View.enabled = false;
                AtelierUI.FixedScreen = fixedScreen;
                app.UI.Build();
                yield return null;
                grabbed = null;
            }

            // A path counts as changed when its peak change exceeds the baseline of the
            // undisturbed texture plus the RepaintChange margin.
            bool textureChanged = Mathf.Max(Mathf.Max(
                Change(report, "texture"), Change(report, "texture-full")),
                Change(report, "grab")) > Immediate(report, "texture") + RepaintChange;
            bool screenChanged = report.screenAvailable &&
                Change(report, "screen") > Immediate(report, "screen") + RepaintChange;
            report.verdict = !report.screenAvailable
                ? (textureChanged
                    ? "the texture path changes after a render; the screen is not available here"
                    : "no change on the texture path; the screen is not available here")
                : screenChanged ? "the screen changes after a render"
                : (textureChanged ? "only the texture path changes after a render; the screen stays the same"
                    : "neither path changes after a render");
            // Only a screen change fails the probe; texture changes, or a screen that is
            // unavailable, still pass.
            report.passed = !screenChanged;
            if (screenChanged) report.error = report.verdict;
            File.WriteAllText(Path.Combine(dir, "repaint-report.json"), JsonUtility.ToJson(report, true));
            Debug.Log("ATELIER_REPAINT " + report.verdict);
            if (!report.passed) Debug.LogError("Repaint probe failed: " + report.error);
            repaintPassed = report.passed;
        }
    }
}
