/*
 * Smoke-test steps that drive the running app through its UI and report what they see. The
 * feedback check presses the About dialog's gate buttons and counts the links it intercepts. The
 * palette capture steps are gathered on one lazily made PaletteSteps, which keeps the app and the
 * path of a deliberately blocked save folder so that a later step can put it back. Small helper
 * classes each hold the state one callback needs. Guard runs a step and turns a throw into a
 * reported failure, and MotionStrips grabs timed frames of animations and writes a JSON report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Profiling;

namespace PuppetAtelier
{
    public sealed partial class PlayerSmoke : MonoBehaviour
    {
        private sealed partial class FeedbackPath
        {
            /// <summary>
            /// Expects the gate to be open on entry, because the first press goes to its cancel
            /// button. Cancel and Escape must each leave no dialog and no new intercepted link.
            /// Then the gate is reopened and answered, and exactly one link must appear.
            /// </summary>
            internal void CheckFeedbackGate()
            {
                // Links are counted from this baseline, so any left over from earlier checks don't
                // count.
                int before = scope.report.interceptedLinks.Count;
                string entry = bug ? "about-bug" : "about-feature";

                Press(scope.root.Q<Button>("gate-cancel"));
                scope.smoke.Require(!scope.app.UI.DialogOpen && scope.report.interceptedLinks.Count == before, "Cancel opened feedback");

                scope.app.UI.AboutDialog();
                Press(scope.root.Q<Button>(entry));
                scope.app.UI.Escape();
                scope.smoke.Require(!scope.app.UI.DialogOpen && scope.report.interceptedLinks.Count == before, "Escape opened feedback");

                scope.app.UI.AboutDialog();
                Press(scope.root.Q<Button>(entry));
                string answer = scope.app.UI.Gate.Answer.ToString();
                // Each digit of the answer is pressed in turn: an answer of 42 presses gate-key-4
                // and then gate-key-2.
                foreach (char digit in answer)
                    Press(scope.root.Q<Button>("gate-key-" + digit));
                Press(scope.root.Q<Button>("gate-check"));

                scope.smoke.Require(scope.report.interceptedLinks.Count == before + 1, "Feedback did not open exactly once");
                // The new link sits at index before, and it must carry the URL-encoded bracketed
                // tag that matches the path being tested.
                scope.smoke.Require(scope.report.interceptedLinks[before].Contains(bug ? "%5BBug%5D" : "%5BFeature%5D"), "Wrong feedback destination");
                if (bug)
                    scope.report.bugGate = true;
                else
                    scope.report.featureGate = true;

                Press(scope.root.Q<Button>("about-close"));
                scope.smoke.Require(!scope.app.UI.DialogOpen, "About close failed");
            }
        }

        /// <summary>
        /// Holds the show and close actions for each captured screen. Show steps yield frames or
        /// run through RunFrame, and the matching close step undoes what its show step set up.
        /// </summary>
        private sealed class PaletteSteps
        {
            public AtelierApp app;
            public PlayerSmoke owner;
            /// <summary>
            /// Path of the creation folder that BreakSaving moved aside, or null when nothing is
            /// blocked.
            /// </summary>
            public string blocked;
            public PaletteCaptureReport report;

            internal VisualElement Root()
            {
                return app.UI.document.rootVisualElement;
            }

            /// <summary>
            /// Acts only in the compact layout, and only when the wanted tray isn't the open one.
            /// An empty name passes the open tray's own name to ToggleTray, which is how callers
            /// clear the tray.
            /// </summary>
            internal void SetTray(string tray)
            {
                if (app.UI.Compact && app.UI.OpenTray != tray)
                    app.UI.ToggleTray(tray == "" ? app.UI.OpenTray : tray);
            }

            internal IEnumerator ShowStampTray()
            {
                app.Brush.tool = PaintTool.Stamp;
                app.Show(AppScreen.Atelier);
                // Outside the compact layout the stamp tool is set and nothing needs scrolling.
                if (!app.UI.Compact)
                    yield break;
                SetTray("brush");
                // Two frames pass before scrolling so the tray has been laid out. The
                // null-conditional skips scrolling when no sheet scroll view exists.
                yield return null;
                yield return null;
                Root().Q<ScrollView>(className: "sheet-scroll")?.ScrollTo(Root().Q(className: "stamp-tray"));
            }

            internal IEnumerator FocusNameField()
            {
                app.Show(AppScreen.Atelier);
                SetTray("");
                // The change is stamped Later seconds ahead. The Unsaved state is then checked
                // before the frame is yielded.
                app.Saving.Changed(Time.unscaledTime + Later);
                app.Say("status.unsaved");
                owner.Require(app.Saving.State == SaveState.Unsaved, "the save state is " + app.Saving.State + ", not Unsaved");
                yield return null;
                // The field is looked up only after a frame has passed, and the step fails if it
                // is missing.
                TextField field = Root().Q<TextField>(className: "name-field");
                owner.Require(field != null, "the workbench has no name field");
                field.Focus();
                field.SelectAll();
            }

            internal void MarkSaved()
            {
                app.Saving.Saved();
                app.Say("status.saved");
            }

            internal IEnumerator BreakSaving()
            {
                app.Show(AppScreen.Atelier);
                SetTray("");
                // The creation must already have a folder under the store root, named by its id.
                string folder = Path.Combine(app.Store.Root, app.Creation.id);
                owner.Require(Directory.Exists(folder), "the decorated pebble was never saved");
                // The real folder is moved aside and a plain file is written at its path. Saving
                // then hits a file where it expects a directory, and the step requires TrySave to
                // return false with the state Failed.
                Directory.Move(folder, folder + ".blocked");
                blocked = folder;
                File.WriteAllText(folder, "A file where the creation folder belongs makes saving fail.");
                app.Saving.Changed(Time.unscaledTime + Later);
                owner.Require(!app.TrySave() && app.Saving.State == SaveState.Failed, "saving did not fail: " + app.Saving.State);
                yield break;
            }

            /// <summary>
            /// Undoes BreakSaving: it deletes the file and moves the folder back. blocked is
            /// cleared afterwards, so a second call does nothing.
            /// </summary>
            internal void RestoreSaving()
            {
                if (blocked == null)
                    return;
                File.Delete(blocked);
                Directory.Move(blocked + ".blocked", blocked);
                blocked = null;
            }

            /// <summary>
            /// Every element the predicate selects is put into its hover state at once, and the
            /// step fails if none match. Transitions are stopped first, and Gallery gets its save
            /// dates pinned as well.
            /// </summary>
            internal IEnumerator HoverAll(AppScreen screen, Func<VisualElement, bool> which)
            {
                app.Show(screen);
                if (screen == AppScreen.Gallery)
                    PinSaveDates(app);
                StopTransitions(Root());
                List<VisualElement> targets = Root().Query<VisualElement>().Where(e => which(e)).ToList();
                owner.Require(targets.Count > 0, "nothing to hover on " + screen);
                foreach (VisualElement target in targets)
                    Palette.Hover(target, true);
                yield break;
            }

            internal IEnumerator Menu()
            {
                // The Show/Close pairs below all follow this pattern: a short step hands a setup
                // method to RunFrame.
                return RunFrame(ShowMenu);
            }

            internal void ShowMenu()
            {
                app.Show(AppScreen.Menu);
            }

            internal IEnumerator Selection()
            {
                return RunFrame(ShowSelection);
            }

            internal void ShowSelection()
            {
                app.Show(AppScreen.Selection);
            }

            internal IEnumerator Atelier()
            {
                return RunFrame(ShowAtelier);
            }

            internal void ShowAtelier()
            {
                app.Show(AppScreen.Atelier);
            }

            internal IEnumerator Colors()
            {
                return RunFrame(ShowColors);
            }

            internal void ShowColors()
            {
                app.Show(AppScreen.Atelier);
                app.UI.OpenColors();
            }

            internal void CloseColors()
            {
                app.UI.Escape();
                SetTray("");
            }

            internal void ResetBrush()
            {
                app.Brush.tool = PaintTool.Marker;
                SetTray("");
                app.UI.Build();
            }

            internal IEnumerator Settings()
            {
                return RunFrame(ShowSettings);
            }

            internal void ShowSettings()
            {
                app.Show(AppScreen.Atelier);
                app.UI.ToggleSettings(true);
            }

            internal void HideSettings()
            {
                app.UI.ToggleSettings(false);
            }

            internal IEnumerator ResetPrompt()
            {
                return RunFrame(ShowResetPrompt);
            }

            internal void ShowResetPrompt()
            {
                app.Show(AppScreen.Atelier);
                // The confirm callback is empty, so confirming the prompt during capture changes
                // nothing.
                app.UI.Confirm(Phrase.Of("atelier.reset.title"), Phrase.Of("atelier.reset.message"), Phrase.Of("atelier.reset.action"), Glyph.Broom, () => { });
            }

            internal void DismissPrompt()
            {
                app.UI.Escape();
            }

            internal IEnumerator Tour()
            {
                return RunFrame(ShowTour);
            }

            internal void ShowTour()
            {
                app.Show(AppScreen.Atelier);
                app.UI.ReplayTour();
            }

            internal void DismissTour()
            {
                app.UI.Escape();
            }

            internal IEnumerator Photo()
            {
                return RunFrame(ShowPhoto);
            }

            internal void ShowPhoto()
            {
                app.Show(AppScreen.Photo);
            }

            internal IEnumerator Gallery()
            {
                return RunFrame(ShowGallery);
            }

            internal void ShowGallery()
            {
                app.Show(AppScreen.Gallery);
                PinSaveDates(app);
            }

            internal void LeaveNameField()
            {
                Root().Q<TextField>(className: "name-field")?.Blur();
                MarkSaved();
            }

            internal void UnblockSaving()
            {
                RestoreSaving();
                MarkSaved();
            }

            internal IEnumerator HoverPhoto()
            {
                return HoverAll(AppScreen.Photo, e =>
                    e.ClassListContains("btn-dark") || e.ClassListContains("btn-lime") ||
                    e.ClassListContains("export-btn") || e.ClassListContains("angle-tile"));
            }

            internal IEnumerator HoverGallery()
            {
                return HoverAll(AppScreen.Gallery, e =>
                    e.ClassListContains("tile-edit") || e.ClassListContains("tile-more"));
            }

            internal IEnumerator EraserRing()
            {
                return RunFrame(ShowEraserRing);
            }

            internal void ShowEraserRing()
            {
                app.Show(AppScreen.Atelier);
                SetTray("");
                app.Brush.tool = PaintTool.Eraser;
                app.Brush.lockRegion = true;
                app.UI.HoldSavingFor(Later);
                // A fixed world point is projected through the app's view camera, and the result
                // becomes the eraser ring's pointer position.
                app.UI.RingPointer = (Vector2)app.View.WorldToScreenPoint(new Vector3(-0.2f, 1.38f, -0.4f));
            }

            /// <summary>
            /// Clears everything ShowEraserRing set: the ring pointer, the saving hold (set back to
            /// zero), the tool and the region lock.
            /// </summary>
            internal void HideEraserRing()
            {
                app.UI.RingPointer = null;
                app.UI.HoldSavingFor(0f);
                app.Brush.tool = PaintTool.Marker;
                app.Brush.lockRegion = false;
            }

            internal IEnumerator ToolsTray()
            {
                return RunFrame(ShowToolsTray);
            }

            internal void ShowToolsTray()
            {
                app.Show(AppScreen.Atelier);
                SetTray("tools");
            }

            internal void CloseToolsTray()
            {
                SetTray("");
            }

            internal IEnumerator BrushTray()
            {
                return RunFrame(ShowBrushTray);
            }

            internal void ShowBrushTray()
            {
                app.Show(AppScreen.Atelier);
                SetTray("brush");
            }

            internal void CloseBrushTray()
            {
                SetTray("");
            }
        }

        // The palette capture's screens, each a step of one PaletteSteps that keeps the blocked save.
        PaletteSteps paletteSteps;
        /// <summary>
        /// Created on first use with the app passed then. Later calls reuse that instance and
        /// ignore their app argument, so the blocked path and report survive across steps.
        /// </summary>
        PaletteSteps Steps(AtelierApp app) => paletteSteps ??= new PaletteSteps { app = app, owner = this };
        IEnumerator ShowMenu(AtelierApp app) => Steps(app).Menu();
        IEnumerator ShowSelection(AtelierApp app) => Steps(app).Selection();
        IEnumerator ShowAtelier(AtelierApp app) => Steps(app).Atelier();
        IEnumerator ShowColors(AtelierApp app) => Steps(app).Colors();
        void CloseColors(AtelierApp app) => Steps(app).CloseColors();
        IEnumerator ShowStamps(AtelierApp app) => Steps(app).ShowStampTray();
        void CloseStamps(AtelierApp app) => Steps(app).ResetBrush();
        IEnumerator ShowSettings(AtelierApp app) => Steps(app).Settings();
        void CloseSettings(AtelierApp app) => Steps(app).HideSettings();
        IEnumerator ShowConfirm(AtelierApp app) => Steps(app).ResetPrompt();
        void CloseConfirm(AtelierApp app) => Steps(app).DismissPrompt();
        IEnumerator ShowTour(AtelierApp app) => Steps(app).Tour();
        void CloseTour(AtelierApp app) => Steps(app).DismissTour();
        IEnumerator ShowPhoto(AtelierApp app) => Steps(app).Photo();
        IEnumerator ShowGallery(AtelierApp app) => Steps(app).Gallery();
        IEnumerator ShowUnsaved(AtelierApp app) => Steps(app).FocusNameField();
        void CloseUnsaved(AtelierApp app) => Steps(app).LeaveNameField();
        IEnumerator ShowFailed(AtelierApp app) => Steps(app).BreakSaving();
        void CloseFailed(AtelierApp app) => Steps(app).UnblockSaving();
        IEnumerator ShowPhotoHover(AtelierApp app) => Steps(app).HoverPhoto();
        IEnumerator ShowGalleryHover(AtelierApp app) => Steps(app).HoverGallery();
        IEnumerator ShowWorkbench(AtelierApp app) => Steps(app).EraserRing();
        void CloseWorkbench(AtelierApp app) => Steps(app).HideEraserRing();
        IEnumerator ShowTools(AtelierApp app) => Steps(app).ToolsTray();
        void CloseTools(AtelierApp app) => Steps(app).CloseToolsTray();
        IEnumerator ShowBrush(AtelierApp app) => Steps(app).BrushTray();
        void CloseBrush(AtelierApp app) => Steps(app).CloseBrushTray();
        void RestoreBlockedSave(AtelierApp app) => Steps(app).RestoreSaving();
        static VisualElement Root(AtelierApp app) => app.UI.document.rootVisualElement;
        // Keeps the real pointer away from the captured screens, so nothing hovers by chance.
        static Vector2 ScreenToPanel(Vector2 screen) => CachedLambdas.Instance.Away(screen);

        /// <summary>
        /// Writes the failing step's name and the exception text into the palette report. A null
        /// exception leaves just the name and a colon.
        /// </summary>
        private sealed class PaletteFailure
        {
            public string name;
            public PaletteSteps steps;

            internal void Record(Exception e)
            {
                steps.report.error = name + ": " + e?.ToString();
            }
        }

        private sealed class ChangeTokenMatch
        {
            public PaletteChange change;

            /// <summary>
            /// Only the token's string is compared, and its colour is ignored.
            /// </summary>
            internal bool Matches((string, Color) token)
            {
                return token.Item1 == change.token;
            }
        }

        private sealed class PerfProbe
        {
            public PerformanceReport report;
            public PaintCanvas canvas;
            public System.Diagnostics.Stopwatch clock;

            /// <summary>
            /// Each sample pairs the stroke count with the undo and redo depths, the elapsed time,
            /// allocation totals from the profiler, and the byte sizes of the surface and history.
            /// </summary>
            internal void Sample(int strokes)
            {
                report.samples.Add(new PerformanceSample
                {
                    strokes = strokes,
                    undo = canvas.History.UndoCount,
                    redo = canvas.History.RedoCount,
                    seconds = (float)clock.Elapsed.TotalSeconds,
                    allocated = Profiler.GetTotalAllocatedMemoryLong(),
                    managed = Profiler.GetMonoUsedSizeLong(),
                    surface = canvas.SurfaceTextureBytes,
                    history = canvas.History.AllocatedBytes
                });
            }

            /// <summary>
            /// Copies the readback texture's raw bytes into a managed array. The finally block
            /// destroys the texture even when the copy throws.
            /// </summary>
            internal byte[] Snapshot()
            {
                Texture2D texture = canvas.Readback();
                try
                {
                    return texture.GetRawTextureData<byte>().ToArray();
                }
                finally
                {
                    UnityEngine.Object.Destroy(texture);
                }
            }

            internal bool WithinBudget(PerformanceSample sample)
            {
                // The budget is inclusive: a history size equal to historyBudget still passes.
                return sample.history <= report.historyBudget;
            }
        }

        private sealed class PoseCapture
        {
            public PoseSmokeReport report;
            public AtelierApp app;
            public string dir;

            /// <summary>
            /// The name is added to the report before the frame is captured to dir/name.
            /// </summary>
            internal IEnumerator Capture(string name)
            {
                report.captures.Add(name);
                yield return CaptureFrame(app, Path.Combine(dir, name));
            }
        }

        private sealed class ExemplarTagMatch
        {
            public string tag;

            internal bool Matches(ScriptExemplar exemplar)
            {
                return exemplar.tag == tag;
            }
        }

        private sealed class ScriptSampleMatch
        {
            public ScriptExemplar exemplar;

            internal bool Matches(ScriptSample sample)
            {
                // A null exemplar is compared as a null script.
                return sample.script == exemplar?.script;
            }
        }

        private sealed class StudioCapture
        {
            public StudioReport report;
            public AtelierApp app;
            public string dir;

            internal void Note(string name)
            {
                report.captures.Add(name);
            }

            internal IEnumerator Capture(string name)
            {
                Note(name);
                yield return CaptureFrame(app, Path.Combine(dir, name));
            }
        }

        private sealed class CheckoutOpener
        {
            public PlayerSmoke owner;
            public bool failOpen;
            public int opened;

            /// <summary>
            /// The URL is required first, so a wrong destination fails even when failOpen is set. A
            /// forced failure throws before opened is counted, so opened counts only opens that
            /// succeeded.
            /// </summary>
            internal void Open(string url)
            {
                owner.Require(url == "https://buy.stripe.com/PAYMENT_LINK_ID", "Wrong Stripe destination");
                if (failOpen)
                    throw new InvalidOperationException();
                opened++;
            }
        }

        private sealed class SaveProblemSink
        {
            public string saveProblem;

            /// <summary>
            /// Only the latest problem is kept, and each call replaces the one before.
            /// </summary>
            internal void Report(string problem)
            {
                saveProblem = problem;
            }
        }

        /// <summary>
        /// Runs step one MoveNext at a time and passes its values on. A throw from MoveNext goes to
        /// fail and ends the sequence, with no further yield. C# forbids yield return inside a try
        /// that has a catch, so Current is stored in the try and yielded after it. Work done by a
        /// yielded value, such as a nested enumerator, runs outside this try.
        /// </summary>
        static IEnumerator Guard(IEnumerator step, Action<Exception> fail)
        {
            while (true)
            {
                object current;
                try
                {
                    if (!step.MoveNext())
                        yield break;
                    current = step.Current;
                }
                catch (Exception e)
                {
                    fail(e);
                    yield break;
                }
                yield return current;
            }
        }

        IEnumerator MotionStrips(AtelierApp app, string dir)
        {
            MotionReport report = new MotionReport();

            // Frame 0 is grabbed at once. Then two frames pass, start runs and the clock starts.
            // Each later frame waits until at[i] ms have passed and at least three frames since
            // the last grab. For press {0, 60, 140}: grab, Down, then grabs at 60 ms or later and
            // 140 ms or later. The recorded atMs is the time actually measured, rounded, and not
            // the target.
            IEnumerator Strip(string strip, float[] at, Action start)
            {
                List<(Texture2D, string)> grabbed = new List<(Texture2D, string)>();
                float began = 0f;
                // Used only when i > 0, by which point frame 0 has set it.
                int last = -10;
                for (int i = 0; i < at.Length; i++)
                {
                    while (i > 0 && (Time.unscaledTime - began < at[i] / 1000f || Time.frameCount - last < 3))
                        yield return null;
                    last = Time.frameCount;
                    float ms = i > 0 ? (Time.unscaledTime - began) * 1000f : 0f;
                    string file = string.Format("motion-{0}-{1}-player.png", strip, i);
                    grabbed.Add((frames.Grab(), file));
                    report.frames.Add(new MotionFrame { strip = strip, file = file, atMs = Mathf.Round(ms) });
                    if (i == 0)
                    {
                        yield return null;
                        yield return null;
                        start();
                        began = Time.unscaledTime;
                    }
                }
                // Textures are written to disk only after every frame is grabbed, so file writes
                // don't delay the timed grabs.
                foreach ((Texture2D texture, string file) in grabbed)
                    frames.Write(texture, Path.Combine(dir, file));
            }

            string id = app.Creation.id;
            // Motion is turned on and the UI rebuilt, and two frames pass before Motion.Enabled is
            // checked.
            app.ReducedMotion = false;
            app.Show(AppScreen.Atelier);
            app.UI.Build();
            yield return null;
            yield return null;

            try
            {
                Require(Motion.Enabled, "Motion did not turn on");
            }
            catch (Exception e)
            {
                // If the check fails, the error is recorded and every strip is skipped.
                report.error = e.ToString();
            }

            if (report.error == null)
            {
                ToyButton save = (ToyButton)app.UI.document.rootVisualElement.Q<Button>(className: "save-btn");
                yield return Strip("press", new float[] { 0f, 60f, 140f }, () => save.Down());
                yield return Strip("release", new float[] { 0f, 110f, 260f }, () => save.Up());
                // Marks the canvas changed before the hop strip, whose start action presses the
                // save button.
                app.Canvas.MarkChanged();
                yield return Strip("hop", new float[] { 0f, 120f, 210f, 330f, 450f, 600f }, () => Press(save));
                app.UI.ReplayTour();
                yield return new WaitForSecondsRealtime(0.8f);
                yield return Strip("tour", new float[] { 0f, 90f, 180f, 270f, 420f }, () => app.UI.NextTour());
                app.UI.SkipTour();
                yield return Strip("launch", new float[] { 0f, 350f, 700f, 1100f, 1700f, 2100f, 2500f, 3000f }, () => app.UI.ReplayLaunch(true));
                app.Show(AppScreen.Selection);
                yield return new WaitForSecondsRealtime(0.8f);
                app.UI.SelectBlank("pebble");
                yield return null;
                yield return Strip("land", new float[] { 0f, 140f, 250f, 360f, 500f, 650f, 800f }, () => app.UI.StartSelectedBlank());
            }

            // Runs whether or not the strips ran. It turns motion back off and reopens the
            // creation by the id taken at the start. The report passes only with no error and at
            // least one frame.
            app.ReducedMotion = true;
            try
            {
                if (!app.Open(id))
                    throw new Exception("The decorated creation did not open again");
                report.passed = report.error == null && report.frames.Count > 0;
            }
            catch (Exception e)
            {
                // A reopen failure is recorded only when no earlier error exists, so the first
                // cause is kept.
                if (report.error == null)
                    report.error = e.ToString();
            }
            app.UI.Build();
            yield return null;

            // The report is written and motionPassed is set even when the check failed.
            File.WriteAllText(Path.Combine(dir, "motion-report.json"), JsonUtility.ToJson(report, true));
            if (!report.passed)
                Debug.LogError("Motion strips failed: " + report.error);
            motionPassed = report.passed;
        }
    }
}
