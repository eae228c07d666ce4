/*
 * Drives on-device smoke checks of the puppet app in a player build, writing PNG screenshots and
 * JSON reports into a directory. The coroutines (FeedbackScreens, CatalogObjects, Colors) act on
 * AtelierApp directly: they press UI Toolkit buttons, paint through the canvas, save and reopen
 * creations, and record each outcome in a serializable report. Screenshots all go through
 * CaptureFrame, which repaints the UI, waits, then has the shared static `frames` (a
 * CaptureFrames) load a fresh scene image and composite the UI over it. Setup steps that cannot
 * yield sit in try blocks whose catch stores the exception text in the report. That stored error
 * gates the later yields and sets the final pass flag. FeedbackScreens ends by quitting the player
 * with exit code 0 on pass and 1 on failure.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    public sealed partial class PlayerSmoke : MonoBehaviour
    {
        /// <summary>
        /// Filled once by Linearize when the type is initialized; it is shared by every instance.
        /// </summary>
        static readonly float[] LinearOf = Linearize();

        /// <summary>
        /// Default capture size in pixels. It is static and writable, so a change made anywhere
        /// applies to every later capture.
        /// </summary>
        static Vector2Int shotSize = new Vector2Int(1440, 1000);

        /// <summary>
        /// Adds one to the low-memory counter and logs the notification by name through
        /// DeviceEvent.
        /// </summary>
        void OnLowMemory() { deviceLowMemory += 1; DeviceEvent("lowMemory"); }

        readonly List<string> deviceEvents = new List<string>();

        /// <summary>
        /// Pairs a render target with the repaint report describing it; ReadTarget, PeakChange and
        /// BaselineChange take it by ref.
        /// </summary>
        struct Grab { public RenderTexture target; public RepaintReport report; }

        struct TouchRun { public AtelierApp app; }

        /// <summary>
        /// Copies a render target to CPU memory through a temporary Texture2D. GetPixels32 reads
        /// the CPU copy that ReadPixels fills, so no Apply is needed before it.
        /// </summary>
        static Color32[] ReadTarget(ref Grab a)
        {
            Texture2D t = new Texture2D(
                a.target.width, a.target.height, TextureFormat.RGBA32, false);
            RenderTexture saved = RenderTexture.active;
            RenderTexture.active = a.target;
            t.ReadPixels(new Rect(0f, 0f, t.width, t.height), 0, 0);
            // The previously active target is restored straight after the read, so callers keep
            // whatever target they had bound.
            RenderTexture.active = saved;
            Color32[] pixels = t.GetPixels32();
            Destroy(t);
            return pixels;
        }

        /// <summary>
        /// Largest `changed` value among frames of this path with frame index 0 or more. It is 0
        /// when no frame matches. With frames (-1, 0.1) and (2, 0.4) for the path, this returns
        /// 0.4.
        /// </summary>
        static float PeakChange(string path, ref Grab a)
        {
            float peak = 0f;
            foreach (RepaintFrame f in a.report.frames)
                if (f.path == path && f.frame >= 0) peak = Mathf.Max(peak, f.changed);
            return peak;
        }

        /// <summary>
        /// Same scan as PeakChange, but only frames with a negative index count. For the frames
        /// (-1, 0.1) and (2, 0.4) it returns 0.1, the level before the change.
        /// </summary>
        static float BaselineChange(string path, ref Grab a)
        {
            float peak = 0f;
            foreach (RepaintFrame f in a.report.frames)
                if (f.path == path && f.frame < 0) peak = Mathf.Max(peak, f.changed);
            return peak;
        }

        /// <summary>
        /// Sorts the caller's list in place and returns the element at Count / 2. For {4, 1, 3, 2}
        /// the list becomes {1, 2, 3, 4} and the result is 3, the upper of the two middle values.
        /// An empty list makes the index throw ArgumentOutOfRangeException.
        /// </summary>
        internal static double Median(List<double> values)
        {
            values.Sort();
            return values[values.Count / 2];
        }

        /// <summary>
        /// Result of the feedback pass, serialized with JsonUtility into feedback-report.json.
        /// `error` stays null until Guard appends the first exception. `interceptedLinks` collects
        /// every URL the UI tried to open while FeedbackScreens had replaced the opener.
        /// </summary>
        [Serializable]
        sealed class FeedbackReport
        {
            public bool passed;
            public bool nativeBridge;
            public bool rateVisible;
            public bool featureGate;
            public bool bugGate;
            public bool cancelSafe;
            public string platform;
            public string store;
            public string url;
            public string error;
            public List<string> interceptedLinks = new List<string>();
        }

        /// <summary>
        /// Owns the textures and material used to composite the UI layer over a rendered scene.
        /// Call Scene before Compose, because Compose blits whatever `scene` holds. Grab renders
        /// and composites in one step and returns a texture the caller owns; pass it to Write to
        /// save and free it.
        /// </summary>
        sealed class CaptureFrames : IDisposable
        {
            public readonly int width;
            public readonly int height;
            public readonly RenderTexture ui;
            public readonly RenderTexture view;
            readonly RenderTexture combined;
            readonly Texture2D result;
            readonly Material material;
            readonly AtelierApp app;
            Texture2D scene;

            public CaptureFrames(AtelierApp app, int width, int height)
            {
                this.app = app;
                this.width = width;
                this.height = height;
                // The UI and view targets carry a 24-bit depth buffer. `combined` only receives
                // blits, so it gets none.
                ui = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
                view = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
                combined = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
                // RGB24 drops alpha, so composited PNGs are always opaque.
                result = new Texture2D(width, height, TextureFormat.RGB24, false);
                ui.Create();
                view.Create();
                combined.Create();
                // A copy of the catalog's composite material, so binding `_UI` here leaves the
                // shared asset unchanged.
                material = new Material(app.catalog.uiComposite);
                material.SetTexture("_UI", ui);
            }

            public void Scene()
            {
                if (scene != null) Destroy(scene);
                // The 2×2 size is a placeholder; LoadImage resizes the texture to match the
                // encoded image that app.Capture returns.
                scene = new Texture2D(2, 2, TextureFormat.RGB24, false);
                scene.LoadImage(app.Capture(width, height));
            }

            public Color32[] Compose(string path, bool pixels = true)
            {
                // `scene` is the blit source and `_UI` is bound to `ui`, so the material blends
                // the UI over the scene into `combined`.
                Graphics.Blit(scene, combined, material);
                RenderTexture saved = RenderTexture.active;
                RenderTexture.active = combined;
                result.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                result.Apply(false);
                RenderTexture.active = saved;
                // A null path skips the file. With `pixels` false the pixel array is never
                // allocated and null is returned.
                if (path != null) File.WriteAllBytes(path, result.EncodeToPNG());
                if (!pixels) return null;
                return result.GetPixels32();
            }

            public Texture2D Grab()
            {
                // Snapshots the UI texture before app.Render runs, so the composite uses the UI as
                // it stood at the moment of the call.
                RenderTexture overlay = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
                overlay.Create();
                Graphics.Blit(ui, overlay);
                RenderTexture rendered = app.Render(width, height, null);
                // `_UI` is pointed at the snapshot only for this blit. It is set back to `ui` so
                // that later Compose calls see the live UI.
                material.SetTexture("_UI", overlay);
                Graphics.Blit(rendered, combined, material);
                material.SetTexture("_UI", ui);
                Texture2D shot = new Texture2D(width, height, TextureFormat.RGB24, false);
                RenderTexture saved = RenderTexture.active;
                RenderTexture.active = combined;
                shot.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                shot.Apply(false);
                RenderTexture.active = saved;
                // Both temporary targets are handed to PaintCanvas.Release once their pixels are
                // in `shot`.
                PaintCanvas.Release(rendered);
                PaintCanvas.Release(overlay);
                return shot;
            }

            /// <summary>
            /// Encodes and destroys the texture, completing the ownership handed out by Grab.
            /// </summary>
            public void Write(Texture2D shot, string path)
            {
                File.WriteAllBytes(path, shot.EncodeToPNG());
                Destroy(shot);
            }

            /// <summary>
            /// Frees the three render targets, the readback texture, the material copy and any
            /// loaded scene. Textures returned by Grab are not tracked here.
            /// </summary>
            public void Dispose()
            {
                foreach (RenderTexture texture in new[] { ui, view, combined })
                    PaintCanvas.Release(texture);
                Destroy(result);
                Destroy(material);
                if (scene != null) Destroy(scene);
            }
        }

        /// <summary>
        /// The step does not run when RunFrame is called, only on the first MoveNext. As a
        /// coroutine it therefore runs once on the frame it is started, and then ends.
        /// </summary>
        internal static IEnumerator RunFrame(Action step) { step(); yield break; }

        /// <summary>
        /// Looks up an element by USS class, preferring "save-chip" and falling back to
        /// "status-chip". It returns null when neither exists.
        /// </summary>
        static VisualElement BarButton(ref TouchRun a)
        {
            return a.app.UI.document.rootVisualElement.Q(null, "save-chip")
                ?? a.app.UI.document.rootVisualElement.Q(null, "status-chip");
        }

        /// <summary>
        /// Activates a control by sending it a NavigationSubmitEvent, the same event a keyboard or
        /// gamepad submit raises, which Buttons treat as a click. The `using` block returns the
        /// pooled event. A null control throws instead of the press being silently skipped.
        /// </summary>
        static void Press(VisualElement control)
        {
            if (control == null) throw new Exception("A control is missing");
            using (var e = NavigationSubmitEvent.GetPooled())
            {
                e.target = control;
                control.SendEvent(e);
            }
        }

        /// <summary>
        /// Holds static delegate slots plus instance methods. Away and AwayAgain ignore their
        /// argument and return a point a million units off screen in both axes. Shoot composites a
        /// capture. Now reads unscaled real time since startup.
        /// </summary>
        [Serializable]
        private sealed class CachedLambdas
        {
            public static readonly PlayerSmoke.CachedLambdas Instance = new PlayerSmoke.CachedLambdas();
            public static Func<Vector2, Vector2> AwayPoint;
            public static Action FirstStep;
            public static Func<VisualElement, bool> FirstFilter;
            public static Func<VisualElement, bool> SecondFilter;
            public static Func<Vector2, Vector2> AwayPointLater;
            public static Action SecondStep;
            public static Action ThirdStep;
            public static Action<string> ShotAt;
            public static Func<float> Clock;

            internal Vector2 Away(Vector2 a)
            { return new Vector2(-1000000f, -1000000f); }

            internal Vector2 AwayAgain(Vector2 a)
            { return new Vector2(-1000000f, -1000000f); }

            /// <summary>
            /// Scene must run first so that Compose blits the newly captured frame. Pixels are not
            /// read back, only written to the file.
            /// </summary>
            internal void Shoot(string path)
            { PlayerSmoke.frames.Scene(); PlayerSmoke.frames.Compose(path, false); }

            internal float Now()
            { return Time.realtimeSinceStartup; }
        }

        /// <summary>
        /// State shared by the feedback checks. Guard runs one check and appends any exception and
        /// a newline to report.error. A failing check therefore marks the report but does not stop
        /// the coroutine; two failures leave two entries.
        /// </summary>
        private sealed class FeedbackScope
        {
            public FeedbackReport report;
            public PlayerSmoke smoke;
            public AtelierApp app;
            public VisualElement root;

            internal void Guard(System.Action action)
            {
                try { action(); }
                catch (Exception e) { report.error += e + "\n"; Debug.LogException(e); }
            }

            /// <summary>
            /// The native review bridge must be present exactly when the store is Apple. The
            /// "rate-app" button must be present exactly when reviews are available, and never when
            /// the store is None. Pressing "settings-about" last opens the About dialog, which
            /// FeedbackScreens then captures.
            /// </summary>
            internal void CheckRating()
            {
                report.nativeBridge = AppleReviewNative.Available;
                smoke.Require(report.nativeBridge ==
                    (app.Reviews.Store == ReviewStore.Apple),
                    "Wrong native review bridge for this edition");
                report.rateVisible = root.Q<Button>("rate-app") != null;
                smoke.Require(report.rateVisible == app.Reviews.Available,
                    "Rate visibility does not match configured destination");
                if (app.Reviews.Store == ReviewStore.None)
                    smoke.Require(!report.rateVisible, "Direct build offers a rating");
                PlayerSmoke.Press(root.Q<Button>("settings-about"));
            }

            /// <summary>
            /// Closes About and requires that no dialog stays open, so the gate passes start from a
            /// clean state.
            /// </summary>
            internal void DismissAbout()
            {
                PlayerSmoke.Press(root.Q<Button>("about-dismiss"));
                smoke.Require(!app.UI.DialogOpen, "About dismiss failed");
            }
        }

        private sealed partial class FeedbackPath
        {
            /// <summary>
            /// Chooses the "about-bug" path when true and the "about-feature" path when false.
            /// </summary>
            public bool bug;
            public FeedbackScope scope;

            /// <summary>
            /// Opens About, presses the chosen feedback button and requires the parental gate to be
            /// open. It then rebuilds the whole UI and queries the label again, requiring the same
            /// question, so a rebuild cannot swap the puzzle and let a child retry.
            /// </summary>
            internal void OpenThroughGate()
            {
                scope.app.UI.AboutDialog();
                PlayerSmoke.Press(scope.root.Q<Button>(
                    bug ? "about-bug" : "about-feature"));
                scope.smoke.Require(scope.app.UI.GateOpen, "Feedback skipped parental gate");
                string puzzle = scope.root.Q<Label>("gate-question").text;
                scope.app.UI.Build();
                scope.smoke.Require(scope.root.Q<Label>("gate-question").text == puzzle,
                    "Rebuild changed the gate");
            }
        }

        // The feedback pass: rating and About, then each feedback link behind the parental gate,
        // with links caught instead of opened.
        IEnumerator FeedbackScreens(AtelierApp app, string dir)
        {
            // Platform, store and review URL are recorded up front, so the report identifies the
            // edition even when a later check fails.
            var report = new FeedbackReport { platform = Application.platform.ToString(),
                store = app.Reviews.Store.ToString(), url = app.Reviews.Url };
            var scope = new FeedbackScope { report = report, smoke = this, app = app,
                root = app.UI.document.rootVisualElement };
            // The real link opener is kept so it can be restored. Until then every feedback URL is
            // only appended to the report, and no browser or mail app opens.
            var open = app.UI.OpenFeedbackUrl;
            app.UI.OpenFeedbackUrl = url => report.interceptedLinks.Add(url);
            app.Show(AppScreen.Menu);
            app.UI.ToggleSettings(true);
            // One frame passes after showing the menu and settings, and before any element is
            // queried.
            yield return null;
            scope.Guard(scope.CheckRating);
            yield return CaptureFrame(app, Path.Combine(dir, "feedback-about-player.png"));
            scope.Guard(scope.DismissAbout);
            // The feature path runs first and the bug path second, producing
            // feedback-feature-gate-player.png and then feedback-bug-gate-player.png.
            foreach (bool bug in new[] { false, true })
            {
                var path = new FeedbackPath { bug = bug, scope = scope };
                scope.Guard(path.OpenThroughGate);
                yield return CaptureFrame(app, Path.Combine(dir,
                    "feedback-" + (bug ? "bug" : "feature") + "-gate-player.png"));
                scope.Guard(path.CheckFeedbackGate);
            }
            app.UI.OpenFeedbackUrl = open;
            // Each gate check refuses a cancel and an Escape before it sets its flag.
            report.cancelSafe = report.featureGate && report.bugGate;
            // A pass needs no exception from any guarded check, plus both gate flags.
            report.passed = report.error == null && report.cancelSafe;
            File.WriteAllText(Path.Combine(dir, "feedback-report.json"), JsonUtility.ToJson(report, true));
            Debug.Log(report.passed ? "ATELIER_FEEDBACK_PASS" : "ATELIER_FEEDBACK_FAIL");
            // The exit code lets an external runner read the result: 0 on pass, 1 on failure.
            Application.Quit(report.passed ? 0 : 1);
        }

        /// <summary>
        /// Checks that the UI panel, its render target and the camera all match the requested pixel
        /// size. The first mismatch found becomes the error. Layout is in units, so it is
        /// multiplied by scaledPixelsPerPoint: 720×500 units at 2.0 gives 1440×1000 pixels, which
        /// passes for a 1440×1000 request within half a pixel.
        /// </summary>
        static ScreenVerificationReport MeasureScreen(AtelierApp app, Vector2Int requested)
        {
            // Formats with at most one decimal and the invariant culture, so messages read
            // "1440x1000" whatever the device locale.
            string Size(float w, float h)
            { return w.ToString("0.#", CultureInfo.InvariantCulture) + "x" + h.ToString("0.#", CultureInfo.InvariantCulture); }

            VisualElement root = app.UI.document.rootVisualElement;
            RenderTexture target = app.UI.document.panelSettings.targetTexture;
            // With no panel attached, the scale is 0, so every pixel size computes to 0 and the
            // size check fails.
            float unit = root.panel?.scaledPixelsPerPoint ?? 0f;
            var report = new ScreenVerificationReport
            {
                requestedWidth = requested.x, requestedHeight = requested.y,
                windowWidth = UnityEngine.Screen.width, windowHeight = UnityEngine.Screen.height,
                cameraWidth = app.View.pixelWidth, cameraHeight = app.View.pixelHeight,
                layoutWidth = root.layout.width, layoutHeight = root.layout.height,
                pixelsPerUnit = unit, scale = app.UI.Scale,
                compact = app.UI.Compact, phone = app.UI.Phone, mobile = PlatformRuntime.Mobile
            };
            // The rounded pixel size is stored whether or not the check passes.
            report.width = Mathf.RoundToInt(root.layout.width * unit);
            report.height = Mathf.RoundToInt(root.layout.height * unit);
            // The explicit NaN test is needed because any comparison with NaN is false, so an
            // unlaid-out width would otherwise slip past the half-pixel tolerance.
            if (float.IsNaN(root.layout.width) ||
                Mathf.Abs(root.layout.width * unit - requested.x) > .5f ||
                Mathf.Abs(root.layout.height * unit - requested.y) > .5f)
                report.error = "the panel laid out at " + Size(root.layout.width * unit, root.layout.height * unit) +
                    " pixels (" + Size(root.layout.width, root.layout.height) + " units at " + unit + "), not the requested " +
                    Size(requested.x, requested.y);
            else if (target == null || target.width != requested.x || target.height != requested.y)
                report.error = "the panel renders into " +
                    (target == null ? "the window" : Size(target.width, target.height));
            else if (report.cameraWidth != requested.x || report.cameraHeight != requested.y)
                report.error = "the camera renders at " + Size(report.cameraWidth, report.cameraHeight);
            report.passed = report.error == null;
            if (!report.passed)
                Debug.LogError("ATELIER_SCREEN_SIZE_FAIL: " + report.error +
                    " (the window is " + UnityEngine.Screen.width + "x" +
                    UnityEngine.Screen.height + ")");
            else Debug.Log("ATELIER_SCREEN_SIZE " + Size(requested.x, requested.y) +
                " (the window is " + UnityEngine.Screen.width + "x" +
                UnityEngine.Screen.height + ")");
            return report;
        }

        /// <summary>
        /// Two modes. The first run creates each of the 18 models, then paints a dab and checks it,
        /// region-fills and checks the fill stays inside, recolors, saves, hashes the paint,
        /// reopens and compares the hash, and captures screenshots. The reopening run loads
        /// objects-report.json from the earlier process and only reopens each saved id and compares
        /// hashes. Processing stops at the first recorded error.
        /// </summary>
        IEnumerator CatalogObjects(AtelierApp app, string dir, bool reopening, ObjectVerificationReport report)
        {
            string path = Path.Combine(dir, reopening ? "objects-reopen-report.json" : "objects-report.json");
            string[] models = { "car", "cup", "flower", "tshirt", "rocket", "mushroom", "icecream", "house", "balloon", "turtle", "teapot", "sneaker", "chest", "stomna", "plate", "bowl", "whistle", "bell" };
            Color[] colors = { new Color(.36f,.67f,.72f), new Color(.96f,.69f,.27f), new Color(.45f,.66f,.38f), new Color(.88f,.48f,.56f) };
            try
            {
                if (reopening)
                {
                    ObjectVerificationReport saved = JsonUtility.FromJson<ObjectVerificationReport>(File.ReadAllText(Path.Combine(dir, "objects-report.json")));
                    report.models = saved.models;
                    // The saved report must list one entry per model name, or the reopening run
                    // has nothing complete to verify.
                    Require(report.models.Count == models.Length, "Missing object saves");
                    report.separateProcess = true;
                }
                else foreach (string model in models) report.models.Add(new ObjectVerificationEntry { model = model });
            }
            catch (Exception e) { report.error = e.ToString(); }
            // The loop ends as soon as an error is stored, leaving later entries untouched.
            for (int i = 0; i < report.models.Count && report.error == null; i++)
            {
                ObjectVerificationEntry entry = report.models[i];
                try
                {
                    if (!reopening)
                    {
                        PuppetDefinition definition = app.catalog.Find(entry.model);
                        Require(definition != null, "Missing model " + entry.model);
                        Transform previous = app.Canvas.Transform;
                        app.NewPuppet(definition);
                        // NewPuppet must hide the previous puppet within the same frame, before
                        // any yield.
                        Require(previous == null || !previous.gameObject.activeInHierarchy,
                            "Previous model remained visible during same-frame save");
                        app.Show(AppScreen.Atelier);
                        // Pushes transform changes to physics now, so the collider matches the new
                        // puppet before the raycast without waiting for a physics step.
                        Physics.SyncTransforms();
                        Bounds b = app.Canvas.Transform.GetComponent<Renderer>().bounds;
                        // Aims at 72% of the height from the bottom: with bounds min y 0 and
                        // height 2, y is 1.44.
                        float y = b.min.y + b.size.y * .72f;
                        MeshCollider c = app.Canvas.Transform.GetComponent<MeshCollider>();
                        RaycastHit hit;
                        // Casts from z = -4 along +z for 10 units against this model's own
                        // collider only, hitting its front face.
                        Require(c.Raycast(new Ray(new Vector3(b.center.x, y, -4f), Vector3.forward), out hit, 10f), entry.model + " front missed");
                        BrushSettings brush = new BrushSettings
                        {
                            color = colors[i % colors.Length],
                            radius = .14f
                        };
                        app.Canvas.PrepareVisibility(app.View, false);
                        app.Canvas.BeginOperation();
                        app.Canvas.Dab(hit.point, hit.normal, app.View, brush, 1f);
                        app.Canvas.EndOperation();
                        Texture2D paint = app.Canvas.Readback();
                        int visible = 0;
                        Color32[] painted = paint.GetPixels32();
                        // Counts texels with alpha above 10 of 255; more than 30 must appear for
                        // the dab to count as painted.
                        for (int p = 0; p < painted.Length; p++) if (painted[p].a > 10) visible++;
                        Destroy(paint);
                        Require(visible > 30, entry.model + " brush produced no paint");
                        entry.painted = true;
                        // The canvas is cleared before region 2 is filled, so the dab cannot be
                        // mistaken for fill.
                        app.Canvas.Reset();
                        app.Canvas.Fill(2, brush);
                        paint = app.Canvas.Readback();
                        int filled = 0, leaked = 0, interiors = 0, total = 0, side = paint.width;
                        painted = paint.GetPixels32();
                        for (int p = 0; p < painted.Length; p++)
                            if (painted[p].a > 204) total++;
                        // Samples every fourth texel with an 8-texel margin; on a 512-texel canvas
                        // rows and columns run from 8 to 500.
                        for (int px = 8; px < side - 8; px += 4)
                            for (int py = 8; py < side - 8; py += 4)
                            {
                                // `py` is the horizontal UV coordinate and `px` the vertical one,
                                // and GetPixel(py, px) below uses the same order.
                                int region = app.Canvas.RegionAt(new Vector2((py + .5f) / side, (px + .5f) / side));
                                if (region == 0) continue;
                                // A sample counts only when the texels one and two steps away on
                                // both axes share its region. This skips borders, where filtering
                                // blends neighboring regions.
                                bool isolated = true;
                                foreach (var o in new[] { new Vector2(-1, 0), new Vector2(1, 0),
                                                          new Vector2(0, -1), new Vector2(0, 1),
                                                          new Vector2(-2, 0), new Vector2(2, 0),
                                                          new Vector2(0, -2), new Vector2(0, 2) })
                                {
                                    if (app.Canvas.RegionAt(new Vector2((py + .5f + o.x) / side, (px + .5f + o.y) / side)) != region)
                                        isolated = false;
                                }
                                if (!isolated) continue;
                                float alpha = paint.GetPixel(py, px).a;
                                // Region 2 interiors must be nearly opaque. Interiors of any other
                                // nonzero region must stay at alpha 0.01 or below, or they count
                                // as leaks.
                                if (region == 2)
                                {
                                    interiors++;
                                    if (alpha > .8f) filled++;
                                }
                                else if (alpha > .01f) leaked++;
                            }
                        Destroy(paint);
                        Require(interiors > 0 && filled == interiors && total > 30 && leaked == 0,
                            entry.model + " region fill failed: " + filled + " / " +
                            interiors + " interiors, " + total + " pixels, " +
                            leaked + " leaked");
                        entry.regionIsolated = true;
                        // Region 1 is recolored: slate for every model, except the flower, which
                        // gets colors[1] and also a fill of region 5.
                        app.Canvas.Fill(1, new BrushSettings
                        {
                            color = entry.model == "flower" ? colors[1] : new Color(.27f, .35f, .41f)
                        });
                        if (entry.model == "flower")
                            app.Canvas.Fill(5, new BrushSettings { color = new Color(.96f, .72f, .34f) });
                        app.Creation.name = definition.displayName + " study";
                        Require(app.TrySave(), "Object save failed");
                        entry.id = app.Creation.id;
                        paint = app.Canvas.Readback();
                        // This hash of the saved paint is what every later reopen, in this run or
                        // the reopening run, must reproduce.
                        entry.paintHash = CreationStore.Hash(paint.GetRawTextureData());
                        Destroy(paint);
                    }
                    // Runs in both modes: right after saving on the first run, and from the stored
                    // id on the reopening run.
                    app.Open(entry.id);
                    Require(app.Creation.id == entry.id && app.Creation.dollId == entry.model, entry.model + " reopened wrong model");
                    Texture2D reloadedTexture = app.Canvas.Readback();
                    string reloadedHash = CreationStore.Hash(reloadedTexture.GetRawTextureData());
                    Destroy(reloadedTexture);
                    Require(reloadedHash == entry.paintHash, entry.model + " paint changed on reload");
                    entry.reloaded = true;
                    // Index 4 and beyond plus car and cup means every model except flower and
                    // tshirt gets the -25° yaw and the model's portrait pitch. Find is repeated
                    // because `definition` exists only on the first run.
                    if (entry.model == "car" || entry.model == "cup" || Array.IndexOf(models, entry.model) >= 4)
                    {
                        app.Orbit.yaw = -25f; app.Orbit.pitch = app.catalog.Find(entry.model).portraitPitch;
                        app.Orbit.Apply();
                    }
                }
                catch (Exception e)
                {
                    report.error = e.ToString(); Debug.LogException(e);
                }
                // C# does not allow yield return inside a try that has a catch, so captures come
                // after the try and are gated on the stored error. Models from index 8 (balloon
                // onward, 10 in all) also get back, top and bottom views.
                if (!reopening && report.error == null)
                {
                    yield return CaptureFrame(app,
                        Path.Combine(dir, entry.model + "-player.png"));
                    if (i >= 8)
                        foreach (string view in new[] { "Back", "Top", "Bottom" })
                        {
                            app.Orbit.SetView(view);
                            yield return CaptureFrame(app,
                                Path.Combine(dir, entry.model + "-" + view.ToLowerInvariant() + "-player.png"));
                        }
                }
                // The reopening run captures nothing, so it yields one frame per model instead.
                if (reopening) yield return null;
            }
            report.passed = report.error == null && report.models.Count == models.Length;
            File.WriteAllText(path, JsonUtility.ToJson(report, true));
        }

        /// <summary>
        /// Verifies the color popover. Recent colors must match the painted strokes, and picking
        /// must update the brush, swatch and hex field together. Saving adds the color to the
        /// palette. The popover must block painting while open, the tap that closes it must not
        /// paint, and Escape must close it. The result goes to colors-report.json and
        /// `colorsPassed`.
        /// </summary>
        IEnumerator Colors(AtelierApp app, string dir)
        {
            ColorVerificationReport report = new ColorVerificationReport();
            ColorShelf shelf = app.Shelf;
            Vector2 puppet = Vector2.zero;
            try
            {
                report.recent = new List<string>(shelf.Recent);
                // The expected order is the colors Decorate applies, newest first: the marker
                // stroke, the flower stamps, then the eyes and smile color.
                report.recentFollowsStrokes = shelf.Recent.Count >= 3 &&
                    shelf.Recent[0] == ColorShelf.Code(new Color(.9f, .52f, .42f)) &&
                    shelf.Recent[1] == ColorShelf.Code(new Color(.96f, .68f, .24f)) &&
                    shelf.Recent[2] == ColorShelf.Code(new Color(.2f, .16f, .13f));
                Require(report.recentFollowsStrokes,
                    "Recent colors do not follow the painted strokes: " +
                    string.Join(",", shelf.Recent));
                app.UI.OpenColors();
                report.opened = app.UI.ColorsOpen;
                Require(report.opened, "The color popover did not open");
            }
            catch (Exception e) { report.error = e.ToString(); }
            // The popover gets two frames before the picker is driven.
            yield return null;
            yield return null;
            if (report.error == null)
            {
                try
                {
                    ColorPicker colour = app.UI.Picker;
                    colour.PickHue(.55f);
                    colour.PickField(.62f, .74f);
                    // The expected hex is built from the same hue 0.55, saturation 0.62 and value
                    // 0.74 that were picked, so all three live displays must equal it.
                    report.picked = ColorShelf.Code(Color.HSVToRGB(.55f, .62f, .74f));
                    report.pickedLive = ColorShelf.Code(app.Brush.color) == report.picked &&
                        app.UI.HexText == report.picked && ColorShelf.Code(app.UI.SwatchColor) == report.picked;
                    Require(report.pickedLive, "Picking did not update the brush, swatch and hex field");
                    app.UI.ToggleSaved();
                    report.palette = new List<string>(shelf.Saved);
                    // Exactly one saved entry is required, so this check assumes My palette was
                    // empty beforehand.
                    report.savedToPalette = shelf.Saved.Count == 1 && shelf.Saved[0] == report.picked;
                    Require(report.savedToPalette, "Save did not add the color to My palette");
                }
                catch (Exception e) { report.error = e.ToString(); }
            }
            // The screenshot is taken even after a failure, so colors-player.png shows the popover
            // as it was at that point.
            yield return CaptureFrame(app, Path.Combine(dir, "colors-player.png"));
            if (report.error == null)
            {
                try
                {
                    puppet = app.View.WorldToScreenPoint(new Vector3(0, 1.2f, -.4f));
                    report.blocksWhileOpen = app.UI.Blocks(puppet);
                    Require(report.blocksWhileOpen, "The puppet could be painted through the color popover");
                    // Tap-away lands on the puppet, so the press-down is blocked
                    // rather than painted.
                    int history = app.Canvas.History.UndoCount;
                    app.UI.DismissColors();
                    // Blocks is read after DismissColors, so the press is blocked only if the
                    // block outlasts the dismiss within this frame. The check after the next yield
                    // requires it to have cleared.
                    app.Input.ProcessPaint(puppet, true, true, app.UI.Blocks(puppet), 1f);
                    app.Input.ProcessPaint(puppet, false, false, false, 1f);
                    // No new undo entry means the dismissing press left no paint.
                    report.dismissDidNotPaint = !app.UI.ColorsOpen && app.Canvas.History.UndoCount == history;
                    Require(report.dismissDidNotPaint, "The press that closed the color popover painted");
                }
                catch (Exception e) { report.error = e.ToString(); }
            }
            yield return null;
            if (report.error == null)
            {
                try
                {
                    Require(!app.UI.Blocks(puppet), "The puppet stayed blocked after the color popover closed");
                    app.UI.OpenColors();
                    app.UI.Escape();
                    // Escape must close the popover without leaving the Atelier screen.
                    report.escapeCloses = !app.UI.ColorsOpen && app.State == AppScreen.Atelier;
                    Require(report.escapeCloses, "Escape did not close the color popover");
                    report.passed = true;
                }
                catch (Exception e) { report.error = e.ToString(); }
            }
            if (!report.passed) Debug.LogError("Color popover verification failed: " + report.error);
            File.WriteAllText(Path.Combine(dir, "colors-report.json"), JsonUtility.ToJson(report, true));
            colorsPassed = report.passed;
        }

        /// <summary>
        /// Paints a fixed scene on the current puppet. It fills region 2, stamps blush, eyes, smile
        /// and two flowers, then draws one marker stroke from start to end. The stroke is an idle
        /// move, a press, a held move and a release, the same press and release pattern Colors
        /// uses. The stroke's screen endpoints are returned.
        /// </summary>
        static (Vector2, Vector2) Decorate(AtelierApp app)
        {
            app.ReducedMotion = true;
            app.Creation.name = "Marigold afternoon";
            app.Brush.color = new Color(.33f, .48f, .45f);
            app.Canvas.Fill(2, app.Brush);
            app.Brush.tool = PaintTool.Stamp;
            app.Brush.color = new Color(.93f, .55f, .55f);
            app.Brush.stampId = "blush";
            app.Brush.radius = .2f;
            Mark(app, new Vector3(0f, 1.38f, -3f));
            app.Brush.color = new Color(.2f, .16f, .13f);
            app.Brush.stampId = "eyes";
            app.Brush.radius = .22f;
            Mark(app, new Vector3(0f, 1.49f, -3f));
            app.Brush.stampId = "smile";
            app.Brush.radius = .13f;
            Mark(app, new Vector3(0f, 1.28f, -3f));
            app.Brush.color = new Color(.96f, .68f, .24f);
            app.Brush.stampId = "flower";
            app.Brush.radius = .13f;
            Mark(app, new Vector3(-.22f, .73f, -3f));
            Mark(app, new Vector3(.16f, .57f, -3f));
            app.Brush.tool = PaintTool.Marker;
            app.Brush.color = new Color(.9f, .52f, .42f);
            app.Brush.radius = .035f;
            // The endpoints are 0.1 world units apart at the same height, projected through the
            // camera into screen points.
            Vector2 start = app.View.WorldToScreenPoint(new Vector3(-.2f, 1.31f, -.4f));
            Vector2 end = app.View.WorldToScreenPoint(new Vector3(-.1f, 1.31f, -.4f));
            app.Input.ProcessPaint(start, false, false, false, 1f);
            app.Input.ProcessPaint(start, true, true, false, 1f);
            app.Input.ProcessPaint(end, false, true, false, 1f);
            app.Input.ProcessPaint(end, false, false, false, 1f);
            return (start, end);
        }

        /// <summary>
        /// Casts along +z for 10 units against layer 8 only and throws when nothing is hit. It then
        /// dabs one stamp at the hit and passes the hit to app.RecordStroke.
        /// </summary>
        static void Mark(AtelierApp app, Vector3 origin)
        {
            Physics.SyncTransforms();
            RaycastHit hit;
            if (!Physics.Raycast(new Ray(origin, Vector3.forward), out hit, 10f, 1 << 8))
                throw new Exception("Decoration ray missed puppet");
            app.Canvas.PrepareVisibility(app.View, false);
            app.Canvas.BeginOperation();
            app.Canvas.Dab(hit.point, hit.normal, app.View, app.Brush, 1f);
            app.Canvas.EndOperation();
            app.RecordStroke(hit);
        }

        /// <summary>
        /// Assigns a 200×100 target and requires the camera's aspect to report 2 within 0.01,
        /// meaning the aspect follows the target texture. The result is computed before the finally
        /// block runs, and that block restores the original target and frees the probe even if the
        /// read throws.
        /// </summary>
        static bool AspectFollowsTarget(Camera view)
        {
            RenderTexture probe = new RenderTexture(200, 100, 0);
            RenderTexture saved = view.targetTexture;
            try
            {
                view.targetTexture = probe;
                return Mathf.Abs(view.aspect - 2f) < .01f;
            }
            finally
            {
                view.targetTexture = saved;
                probe.Release();
                Destroy(probe);
            }
        }

        /// <summary>
        /// Marks the UI dirty, waits two frames and then 0.2 seconds before capturing.
        /// WaitForSeconds counts scaled time, so with a time scale of 0 the capture never happens.
        /// Like Shoot, it writes the PNG without reading pixels back.
        /// </summary>
        static IEnumerator CaptureFrame(AtelierApp app, string path)
        {
            app.UI.document.rootVisualElement.MarkDirtyRepaint();
            yield return null;
            yield return null;
            yield return new WaitForSeconds(.2f);
            frames.Scene();
            frames.Compose(path, false);
        }
    }
}
