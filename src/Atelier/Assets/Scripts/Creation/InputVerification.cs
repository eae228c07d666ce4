/*
 * Runs a scripted self-test of the paint input against the live canvas. It feeds synthetic screen
 * positions to ProcessPaint and ProcessTouch, then judges each result by reading the canvas back
 * and either hashing its raw bytes or summing its alpha. Run fills an InputVerificationReport
 * section by section, running Counting first. Every check goes through Require, which throws, so
 * the first failure skips every later check, lands in report.error and is logged, and passed stays
 * false. Sections reset the canvas and history so each comparison starts blank, and the finally
 * block restores that state on any outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.InputSystem;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace PuppetAtelier
{
    public static class InputVerification
    {
        static void Require(bool valid, string message)
        { if (!valid) throw new Exception(message); }

        /// <summary>
        /// Test positions are given in world units at depth -0.4 and projected through app.View, so
        /// they follow the surface on screen rather than fixed pixels.
        /// </summary>
        static Vector2 Point(AtelierApp app, float x, float y)
        { return app.View.WorldToScreenPoint(new Vector3(x, y, -0.4f)); }

        /// <summary>
        /// The readback texture is destroyed right after its bytes are copied, so repeated
        /// snapshots do not pile up textures.
        /// </summary>
        static byte[] Pixels(AtelierApp app)
        {
            Texture2D shot = app.Canvas.Readback();
            byte[] bytes = shot.GetRawTextureData();
            UnityEngine.Object.Destroy(shot);
            return bytes;
        }

        /// <summary>
        /// Two hashes taken before and after a gesture match only if the gesture changed no pixel
        /// byte, which is how the blocking and cancellation checks decide "left no paint".
        /// </summary>
        static string Hash(AtelierApp app) { return CreationStore.Hash(Pixels(app)); }

        // Counts the paint render targets that currently exist on the GPU.
        public static int LivePaintTargets()
        {
            int live = 0;
            foreach (RenderTexture texture in Resources.FindObjectsOfTypeAll<RenderTexture>())
            {
                // Only textures whose name starts with "Atelier " count, and only while IsCreated
                // reports them allocated, so released targets are not counted.
                if (texture.name.StartsWith("Atelier ") && texture.IsCreated()) live++;
            }
            return live;
        }

        public static InputVerificationReport Run(AtelierApp app)
        {
            InputVerificationReport report = new InputVerificationReport
            { resolution = app.Canvas.Resolution };
            Texture2D fast = null;
            try
            {
                // Syncs transforms so the Pick raycasts below see the current scene before the
                // first sample.
                Physics.SyncTransforms();
                // An input with neither the begin nor the hold flag set comes before any test
                // stroke, so the first test stroke starts from an idle input.
                app.Input.ProcessPaint(Vector2.zero, false, false, false, 1f);
                Counting(app, report);
                // Verify interpolation against an explicitly configured marker.
                app.Brush.tool = PaintTool.Marker; app.Brush.radius = 0.022f;
                app.Brush.opacity = 1f; app.Brush.hardness = 0.85f; app.Brush.color = Color.red;
                // Both endpoints sit at height 1.52, 0.52 world units apart. Later sections reuse
                // them as the standard stroke.
                Vector2 start = Point(app, -0.26f, 1.52f), end = Point(app, 0.26f, 1.52f);
                Stopwatch timer = Stopwatch.StartNew();
                // The stroke gets only its two endpoints, with nothing in between. Any pigment
                // between them has to come from interpolation, which the sampling loop below
                // measures.
                app.Input.ProcessPaint(start, true, true, false, 1f);
                app.Input.ProcessPaint(end, false, true, false, 1f);
                app.Input.ProcessPaint(end, false, false, false, 1f);
                fast = app.Canvas.Readback();
                timer.Stop();
                report.fastStrokeAndReadbackMilliseconds = timer.Elapsed.TotalMilliseconds;
                // Takes 31 samples at sample/30 along the screen segment, ends included, so sample
                // 15 is the midpoint. Each is picked back to a texture coordinate, and alpha below
                // 0.7 there counts as a hole.
                for (int sample = 0; sample <= 30; sample++)
                {
                    Vector2 screen = Vector2.Lerp(start, end, sample / 30f);
                    RaycastHit hit;
                    Require(app.Input.Pick(screen, out hit), "Fast-stroke sample missed");
                    report.fastStrokeSamples++;
                    if (fast.GetPixelBilinear(hit.textureCoord.x, hit.textureCoord.y).a < 0.7f)
                        report.fastStrokeHoles++;
                }
                UnityEngine.Object.Destroy(fast);
                Require(report.fastStrokeHoles == 0, "Fast pointer movement left holes");
                // One stroke must be exactly one undo entry. Undoing it must return every alpha
                // byte to zero.
                Require(app.Canvas.History.UndoCount == 1, "A single stroke created multiple undo operations");
                app.Canvas.History.Undo();
                foreach (byte value in Alpha(Pixels(app))) Require(value == 0, "Stroke undo left pigment");
                report.strokeUndo = true;

                string clean = Hash(app);
                // The same stroke, with the fourth argument true on the press, must leave the
                // canvas hash unchanged.
                app.Input.ProcessPaint(start, true, true, true, 1f);
                app.Input.ProcessPaint(end, false, true, false, 1f);
                app.Input.ProcessPaint(end, false, false, false, 1f);
                report.uiBlocked = Hash(app) == clean;
                Require(report.uiBlocked, "UI blocking painted or resumed mid-gesture");
                app.Input.ProcessPaint(start, true, true, false, 1f);
                app.Input.End();

                // The press and End just before may leave a dab, so the baseline is taken after
                // them. Only what the following moves add is compared.
                string resumeClean = Hash(app);
                app.Input.ProcessPaint(end, false, true, true, 1f);
                app.Input.ProcessPaint(end, false, true, false, 1f);
                app.Input.ProcessPaint(end, false, false, false, 1f);
                report.navigationBlocked = Hash(app) == resumeClean;
                Require(report.navigationBlocked, "Navigation cancellation added paint");

                app.Canvas.Reset(); app.Canvas.History.Clear();
                clean = Hash(app);
                // A lone Began must not paint yet, because a second finger may still turn the
                // gesture into navigation.
                app.Input.ProcessTouch(start, TouchPhase.Began);
                report.touchDeferred = Hash(app) == clean;
                Require(report.touchDeferred, "A first touch painted before navigation arbitration");
                app.Input.CancelTouchForNavigation();
                app.Input.ProcessTouch(end, TouchPhase.Moved);
                app.Input.ProcessTouch(end, TouchPhase.Ended);
                report.touchNavigationClean = Hash(app) == clean;
                Require(report.touchNavigationClean, "Second-finger navigation left a mark");

                // Painting has begun. A second finger arriving after that must still cancel the
                // partial stroke.
                int strokesBeforeLate = app.Creation.strokes;
                app.Input.ProcessTouch(start, TouchPhase.Began);
                app.Input.ProcessPaint(start, true, true, false, 1f);
                app.Input.ProcessPaint(end, false, true, false, 1f);
                // painted must be true first, so the test really has a partial stroke to cancel.
                // After the cancel, the hash must be back to clean, with no undo entry and an
                // unchanged stroke count.
                bool painted = Hash(app) != clean;
                app.Input.CancelTouchForNavigation();
                app.Input.ProcessTouch(end, TouchPhase.Moved);
                app.Input.ProcessTouch(end, TouchPhase.Ended);
                report.lateTouchCanceled = painted && Hash(app) == clean
                    && app.Canvas.History.UndoCount == 0 && app.Creation.strokes == strokesBeforeLate;
                Require(report.lateTouchCanceled, "A late second finger committed the partial stroke");

                // An Ended phase that arrives right after Began must still paint the tap as one operation.
                app.Input.ProcessTouch(start, TouchPhase.Began);
                // Began followed at once by Ended, with no move between, must change the canvas
                // and add exactly one undo entry.
                app.Input.ProcessTouch(start, TouchPhase.Ended);
                report.touchTapPainted = Hash(app) != clean && app.Canvas.History.UndoCount == 1;
                Require(report.touchTapPainted, "A short touch tap failed to paint one operation");

                app.Canvas.Reset(); app.Canvas.History.Clear();
                Vector2 pixelOne = Point(app, -0.24f, 1.60f), pixelTwo = Point(app, 0.24f, 1.24f);
                app.Input.ProcessPaint(pixelOne, true, true, false, 1f);
                // The pointer jumps to a point far off the screen between the two marks. The
                // segment midpoint must stay below 0.01 alpha, which shows the marks were not
                // joined.
                app.Input.ProcessPaint(new Vector2(-10000f, -10000f), false, true, false, 1f);
                app.Input.ProcessPaint(pixelTwo, false, true, false, 1f);
                app.Input.ProcessPaint(pixelTwo, false, false, false, 1f);
                RaycastHit midpoint;
                Require(app.Input.Pick(Vector2.Lerp(pixelOne, pixelTwo, 0.5f), out midpoint), "Re-entry midpoint missed");
                Texture2D shot = app.Canvas.Readback();
                report.reentrySplit = shot.GetPixelBilinear(midpoint.textureCoord.x, midpoint.textureCoord.y).a < 0.01f;
                UnityEngine.Object.Destroy(shot);
                Require(report.reentrySplit, "Re-entering the surface connected unrelated marks");
                report.passed = true;
            }
            catch (Exception error)
            {
                report.error = error.ToString(); UnityEngine.Debug.LogException(error);
            }
            finally
            {
                // Releases input and blanks canvas and history whether Run passed, failed or
                // threw, so the app is not left holding test paint.
                app.Input.End(); app.Canvas.Reset(); app.Canvas.History.Clear();
                if (fast != null) UnityEngine.Object.Destroy(fast);
            }
            return report;
        }

        // Creation metadata has to follow what the child actually did.
        static void Counting(AtelierApp app, InputVerificationReport report)
        {
            Vector2 start = Point(app, -0.26f, 1.52f), end = Point(app, 0.26f, 1.52f);
            CreationMetadata meta = app.Creation;
            // Counts are compared as deltas from these baselines, so metadata that already holds
            // counts does not break the check.
            int strokesBefore = meta.strokes, marksBefore = meta.frontMarks;

            // A fill is a stroke with a front mark.
            app.Brush.tool = PaintTool.RegionFill; app.Brush.color = Color.blue;
            // One press and release with RegionFill must raise strokes and frontMarks by one each
            // and leave a single undo entry.
            app.Input.ProcessPaint(start, true, true, false, 1f);
            app.Input.ProcessPaint(start, false, false, false, 1f);
            report.fillCounted = meta.strokes == strokesBefore + 1 && meta.frontMarks == marksBefore + 1
                && app.Canvas.History.UndoCount == 1;
            Require(report.fillCounted, "Region fill did not count as a stroke with a front mark");

            // Pen pressure must reach the paint: the same pen at light pressure lays less pigment
            // than at full, and with the switch off light pressure paints like full pressure.
            // The comparison is the off-switch path against the maximum-pressure path, instead of
            // either one against itself, so a slider that paints the same at every setting fails it.
            app.Brush.tool = PaintTool.Marker; app.Brush.radius = 0.03f; app.Brush.opacity = 1f;
            app.Brush.hardness = 0.85f;
            // Saves the user's pressure setting so the finally block can put it back.
            bool before = app.Input.PenPressure;
            try
            {
                app.Input.PenPressure = true;
                // At 0.15 pressure the stroke must lay some pigment, yet less than 80% of full
                // pressure: with firm at 10000, soft must fall between 1 and 7999.
                long soft = Stroke(app, start, end, 0.15f), firm = Stroke(app, start, end, 1f);
                report.pressureScaled = soft > 0 && soft < firm * 0.8f;
                app.Input.PenPressure = false;
                // With pressure switched off, the same 0.15 stroke must match the full-pressure
                // total exactly.
                report.pressureScaled &= Stroke(app, start, end, 0.15f) == firm;
            }
            finally
            {
                app.Input.PenPressure = before;
                app.Canvas.Reset(); app.Canvas.History.Clear();
            }
            Require(report.pressureScaled, "Pen pressure did not scale the stroke, or scaled it while switched off");
        }

        /// <summary>
        /// Starts from a blank canvas and history, draws start to end, releases, then sums the
        /// alpha of every pixel as the amount of pigment laid. The sum is a long so that large
        /// canvases cannot overflow it.
        /// </summary>
        static long Stroke(AtelierApp app, Vector2 start, Vector2 end, float pressure)
        {
            app.Canvas.Reset(); app.Canvas.History.Clear();
            app.Input.ProcessPaint(start, true, true, false, pressure);
            app.Input.ProcessPaint(end, false, true, false, pressure);
            app.Input.ProcessPaint(end, false, false, false, pressure);
            Texture2D shot = app.Canvas.Readback();
            long total = 0;
            foreach (Color32 painted in shot.GetPixels32()) total += painted.a;
            UnityEngine.Object.Destroy(shot);
            return total;
        }

        /// <summary>
        /// Treats the raw bytes as 4-byte pixels with alpha last, yielding indices 3, 7, 11 and so
        /// on.
        /// </summary>
        static IEnumerable<byte> Alpha(byte[] pixels)
        { for (int i = 3; i < pixels.Length; i += 4) yield return pixels[i]; }
    }
}
