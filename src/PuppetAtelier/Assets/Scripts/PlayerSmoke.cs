/*
 * Command-line flags select diagnostic runs for the player build. A device session writes a JSON
 * snapshot of app, screen and UI state at start and again whenever a request file appears. A
 * gallery run fills the store with 300 copies of one artwork, times ten delete-and-undo cycles,
 * writes a report and quits with a pass or fail code. The palette capture seeds fixed content, and
 * the colour helpers decode per-pixel masks as MaskMethod describes. Pause and focus callbacks log
 * device events and mark a running drawing report as interrupted through the shared
 * runningPerformance and performanceOutput fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;

namespace PuppetAtelier
{
    public sealed partial class PlayerSmoke : MonoBehaviour
    {
        /// <summary>
        /// Copied into each device snapshot as lowMemoryEvents.
        /// </summary>
        private int deviceLowMemory;

        private const string GalleryPerformanceFlag = "--atelier-gallery-performance";

        private bool motionPassed;

        public const string CaptureFlag = "--atelier-palette-capture";
        public const int CaptureWidth = 1440;
        public const int CaptureHeight = 1000;
        private const int StudioFrames = 1500;

        // The masks are an encoding of this statement: UI Toolkit paints in
        // the linear framebuffer, and a colour is one '#RRGGBB' literal, so
        // an image binding sees either that colour × alpha × tint (plain) or
        // the same again once more because drop-shadow colours only (a UI
        // Toolkit quirk) are converted a second time. Decoding per pixel
        // keeps a ghosted neighbour of the thumb at its own amount instead
        // of part thumb, part track.
        public const string MaskMethod =
            "alpha = clamp(dot(d, k) / dot(k, k), 0, 1) per pixel: the least-squares weight of the token's step in each pixel's change, where d = linear(capture) - linear(base) over RGB, linear() undoing the sRGB transfer function because the UI blends in linear light (Linear colour space), and k = T(key) - T(original) with the token's transfer T: linear() for most tokens, linear(linear()) for drop-shadow colours, which UI Toolkit converts twice. Stored as round(alpha * 255).";

        // ISO 8601 with an explicit offset, so a capture that reveals the
        // UI toolkit's fractional seconds still hashes identically in any
        // timezone.
        private const string CaptureSavedUtc = "2026-10-15T10:00:00Z";
        private const float Later = 1e6f;

        private const string PerformanceFlag = "--atelier-performance";
        /// <summary>
        /// The drawing report in progress, or null. While it is non-null, performanceOutput must
        /// hold a writable path, because InterruptPerformance rewrites the report there.
        /// </summary>
        private PerformanceReport runningPerformance;
        private string performanceOutput;

        private bool polishPassed;
        private bool posesPassed;
        private const float RepaintChange = 0.06f;

        private const int ThumbnailSize = 256;
        private bool repaintPassed;
        public const string ScriptCaptureFlag = "--atelier-script-capture";
        public const string SiteCaptureFlag = "--atelier-site-capture";

        public const string StoreKitTestFlag = "--atelier-storekit-test";
        public const int StudioRenders = 40;
        public const int StudioRounds = 4;
        private bool studioPassed;
        private bool colorsPassed;

        private static CaptureFrames frames;

        /// <summary>
        /// Gates DeviceEvent, so lifecycle events are recorded and logged only when Has reports
        /// this flag.
        /// </summary>
        public static bool DeviceSessionRequested =>
            Has("--atelier-device-session");

        /// <summary>
        /// Writes one snapshot at once, then polls for a request file every half second. The loop
        /// never ends by itself, so the finally block runs only when the iterator is torn down.
        /// </summary>
        private IEnumerator DeviceSession(AtelierApp app, string dir)
        {
            // Every subscriber to a static event is rooted, so this component
            // remains until application exit. Unsubscribe normally; Android can
            // terminate after a pause or before OnDestroy can be observed.
            Application.lowMemory += OnLowMemory;
            try
            {
                DeviceEvent("started");
                WriteDeviceSnapshot(app, dir);

                // Deleting the request before writing makes one request file yield one snapshot. A
                // file created again during the write is picked up on the next poll.
                var request = Path.Combine(dir, "device-snapshot.request");
                while (true)
                {
                    if (File.Exists(request))
                    {
                        File.Delete(request);
                        WriteDeviceSnapshot(app, dir);
                    }

                    // Real-time waiting ignores Time.timeScale, so polling continues while game
                    // time is paused.
                    yield return new WaitForSecondsRealtime(0.5f);
                }
            }
            finally
            {
                Application.lowMemory -= OnLowMemory;
            }
        }

        /// <summary>
        /// Each entry gets a UTC round-trip timestamp, and deviceEvents is carried into every later
        /// snapshot.
        /// </summary>
        private void DeviceEvent(string value)
        {
            if (!DeviceSessionRequested) return;
            deviceEvents.Add(DateTime.UtcNow.ToString("O") + " " + value);
            Debug.Log("ATELIER_DEVICE " + value);
        }

        private void OnApplicationPause(bool paused)
        {
            DeviceEvent("paused=" + paused);
            // A pause always interrupts a running report, while loss of focus below interrupts
            // only when the report requires the foreground.
            if (paused) InterruptPerformance("Drawing interrupted by application pause");
        }

        private void OnApplicationFocus(bool focused)
        {
            DeviceEvent("focused=" + focused);
            // The null-conditional yields null when no report is running, and null == true is
            // false.
            if (!focused && runningPerformance?.requiresForeground == true)
                InterruptPerformance("Drawing interrupted by loss of foreground focus");
        }

        private void WriteDeviceSnapshot(AtelierApp app, string dir)
        {
            // Fields read straight from SystemInfo, Screen and app state are filled before the
            // try, so the file is still written with them when a later probe throws. When there
            // are no shelves, shelvesReleased is reported as true.
            var record = new DeviceSnapshot
            {
                utc = DateTime.UtcNow.ToString("O"),
                device = SystemInfo.deviceModel,
                os = SystemInfo.operatingSystem,
                gpu = SystemInfo.graphicsDeviceName,
                graphics = SystemInfo.graphicsDeviceType.ToString(),
                version = Application.version,
                width = Screen.width,
                height = Screen.height,
                safeArea = Screen.safeArea,
                screen = app.State.ToString(),
                locale = Loc.Tag,
                choice = Loc.Choice,
                preferredLanguages = SystemLanguages.Preferred(),
                fonts = Fonts.Diagnostics,
                creation = app.Creation?.id,
                name = app.Creation?.name,
                model = app.Creation?.dollId,
                storeRoot = app.Store.Root,
                dirty = app.Saving.Dirty,
                saveInFlight = app.SaveInFlight,
                shelvesReleased = app.Shelves?.Released ?? true,
                allocated = Profiler.GetTotalAllocatedMemoryLong(),
                managed = Profiler.GetMonoUsedSizeLong(),
                lowMemoryEvents = deviceLowMemory,
                events = new(deviceEvents),
                yaw = app.Orbit.yaw,
                pitch = app.Orbit.pitch,
                distance = app.Orbit.distance,
                recent = app.Shelf.Recent.ToArray(),
                palette = app.Shelf.Saved.ToArray()
            };
            try
            {
                record.creations = app.Store.List().Count;
                if (app.Canvas != null)
                {
                    record.resolution = app.Canvas.Resolution;
                    record.undo = app.Canvas.History.UndoCount;
                    record.redo = app.Canvas.History.RedoCount;
                    record.history = app.Canvas.History.AllocatedBytes;
                    // The readback texture is destroyed in finally, so it is released even if
                    // hashing throws.
                    var readback = app.Canvas.Readback();
                    try { record.paintHash = CreationStore.Hash(readback.GetRawTextureData()); }
                    finally { Destroy(readback); }
                }
                // Walks every element, skipping those with zero width or height or that are not
                // visible. Only buttons and text fields are recorded, with a button's label or a
                // field's current value as text.
                app.UI.document.rootVisualElement.Query().ForEach(element =>
                {
                    if (element.worldBound.width <= 0 || element.worldBound.height <= 0 ||
                        !element.visible)
                        return;
                    if (element is Button || element is TextField)
                        record.controls.Add(new DeviceControl
                        {
                            name = element.name,
                            text = element is Button button ? button.text :
                                element is TextField field ? field.value : "",
                            type = element.GetType().Name,
                            bounds = element.worldBound,
                            enabled = element.enabledInHierarchy
                        });
                });
            }
            catch (Exception error) { record.error = error.ToString(); }
            // Overwrites the previous snapshot with indented JSON. The log line carries the
            // screen, locale and paint hash for quick matching.
            File.WriteAllText(Path.Combine(dir, "device-snapshot.json"),
                JsonUtility.ToJson(record, true));
            Debug.Log("ATELIER_DEVICE_SNAPSHOT " + record.screen + " " + record.locale + " " +
                record.paintHash);
        }

        /// <summary>
        /// Forces the Larger text size and restores the prior setting in finally. It builds the
        /// fixture, times ten delete-and-undo cycles, checks that the displayed paint is unchanged
        /// and that the gallery's resources are released, then quits with exit code 0 on pass and 1
        /// on fail.
        /// </summary>
        private IEnumerator GalleryPerformance(AtelierApp app, string dir)
        {
            // Recording whether the key existed lets finally delete it rather than write the
            // default when it was never set.
            var hadTextSize = PlayerPrefs.HasKey("textSize");
            var priorTextSize = PlayerPrefs.GetInt("textSize", (int)TextSize.Standard);
            try
            {
            // The measured screen uses the normal layout and canonical repaint
            // path; input remains disabled so synthetic events cannot alter a
            // creation during the measurement.
            PlayerPrefs.SetInt("textSize", (int)TextSize.Larger);
            var report = new GalleryPerformanceReport
            {
                device = SystemInfo.deviceModel,
                gpu = SystemInfo.graphicsDeviceName,
                backend = SystemInfo.graphicsDeviceType.ToString(),
                unity = Application.unityVersion,
                creations = 300,
                resolution = 1024,
                runId = Guid.NewGuid().ToString("N"),
                startedUtc = DateTime.UtcNow.ToString("O")
            };
            // selected is the one real artwork. ids holds the 299 copies, and the timed repeats
            // trash the first ten in order.
            string selected = null;
            var ids = new List<string>();
            try
            {
                app.Input.enabled = false;
                app.NewResolution = 1024;
                // Any exception from setup is stored in report.error, which skips the whole timed
                // section.
                Require(app.NewPuppet(app.catalog.Find("pebble")), "New artwork failed");
                app.Canvas.Fill(1, new BrushSettings { color = new Color(0.7f, 0.2f, 0.3f) });
                Require(app.TrySave(), "Save failed");
                selected = app.Creation.id;
                // Deletes everything except the new artwork, so the gallery holds exactly
                // report.creations items once the copies are added.
                foreach (var stored in app.Store.List())
                {
                    if (stored.metadata.id != selected) app.Store.Delete(stored.metadata.id);
                }

                // The real artwork and thumbnail become one local fixture
                // shared by the 299 duplicates.
                var stock = app.Store.Load(selected);
                var paint = stock.Paint;
                var thumbnail = stock.Thumbnail;
                var fixture = Path.Combine(dir, "gallery-performance-fixture");
                var fixturePaint = Path.Combine(fixture, "paint.png");
                var fixtureThumbnail = Path.Combine(fixture, "thumbnail.png");
                // A fixture left by an earlier run replaces the fresh bytes, so repeated runs hash
                // the same. Reads are capped at 32 MiB for paint and 8 MiB for the thumbnail (32
                // << 20 and 8 << 20).
                if (Directory.Exists(fixture))
                {
                    paint = CreationStore.ReadBounded(fixturePaint, 32 << 20);
                    thumbnail = CreationStore.ReadBounded(fixtureThumbnail, 8 << 20);
                    report.reusedFixture = true;
                }
                else
                {
                    Directory.CreateDirectory(fixture);
                    File.WriteAllBytes(fixturePaint, paint);
                    File.WriteAllBytes(fixtureThumbnail, thumbnail);
                }
                // Re-saves the kept artwork with the fixture bytes so it matches its copies.
                app.Store.Save(stock.metadata, paint, thumbnail);
                report.paintSHA256 = CreationStore.Hash(paint);
                report.thumbnailSHA256 = CreationStore.Hash(thumbnail);
                report.paintBytes = paint.Length;
                report.thumbnailBytes = thumbnail.Length;
                // Starts at 1 because the kept artwork counts as the first of the 300. D3 names
                // the copies "Gallery study 001" through "Gallery study 299".
                for (var i = 1; i < report.creations; i++)
                {
                    var metadata = stock.metadata.Copy();
                    metadata.id = Guid.NewGuid().ToString("N");
                    metadata.name = "Gallery study " + i.ToString("D3");
                    app.Store.Save(metadata, paint, thumbnail);
                    ids.Add(metadata.id);
                }

                app.Show(AppScreen.Gallery);
                app.Shelves?.Release();
                app.UI.SelectTile(selected);
                Require(app.UI.GalleryOrder.Count == report.creations, "Wrong gallery size");
            }
            catch (Exception error) { report.error = error.ToString(); }

            if (report.error == null)
            {
                // Thirty frames let the gallery finish building before anything is measured.
                for (var settle = 0; settle < 30; settle++) yield return null;
                report.screenWidth = Screen.width;
                report.screenHeight = Screen.height;
                report.uiScale = app.UI.Scale;
                var original = app.UI.GalleryMaterial;
                var originalPaint = (Texture2D)original.GetTexture("_Paint");
                // Hash of the displayed paint before any delete, compared after all repeats.
                var pixels = CreationStore.Hash(originalPaint.GetRawTextureData<byte>().ToArray());
                // Stops early once an error is recorded. Each repeat trashes a different copy,
                // ids[repeat].
                for (var repeat = 0; repeat < 10 && report.error == null; repeat++)
                {
                    var sample = new GalleryPerformanceSample();
                    var oldMaterial = app.UI.GalleryMaterial;
                    // deleteAndBuildMs covers only the synchronous Trash call. throughRenderMs,
                    // read after WaitForEndOfFrame, also covers rendering that frame.
                    // reusedPreview is true when the gallery kept the same material object.
                    var clock = Stopwatch.StartNew();
                    try
                    {
                        app.UI.Trash(ids[repeat], "Gallery study");
                        sample.deleteAndBuildMs = clock.Elapsed.TotalMilliseconds;
                        sample.reusedPreview = oldMaterial == app.UI.GalleryMaterial;
                        // Exactly one artwork must leave the gallery, and the selection must stay
                        // on the kept artwork.
                        Require(app.UI.GalleryOrder.Count == report.creations - 1,
                            "Delete did not remove one artwork");
                        Require(app.UI.GallerySelected == selected,
                            "Delete changed the selection");
                    }
                    catch (Exception error) { report.error = error.ToString(); }
                    yield return new WaitForEndOfFrame();
                    sample.throughRenderMs = clock.Elapsed.TotalMilliseconds;
                    report.samples.Add(sample);
                    try
                    {
                        // Undo restores the trashed copy. Reselecting and waiting five frames
                        // returns the gallery to the same state before the next repeat.
                        Press(app.UI.document.rootVisualElement.Q<Button>("undo-delete"));
                        app.UI.SelectTile(selected);
                        Require(app.UI.GalleryOrder.Count == report.creations,
                            "Undo did not restore the artwork");
                    }
                    catch (Exception error) { report.error = error.ToString(); }
                    for (var frame = 0; frame < 5; frame++) yield return null;
                }
                try
                {
                    var current = (Texture2D)app.UI.GalleryMaterial.GetTexture("_Paint");
                    report.paintUnchanged =
                        pixels == CreationStore.Hash(current.GetRawTextureData<byte>().ToArray());
                    Require(report.paintUnchanged, "Delete/undo changed the displayed paint");
                    app.Show(AppScreen.Menu);
                }
                catch (Exception error) { report.error = error.ToString(); }
                // Unity destroys objects at the end of a frame, so two frames pass before the
                // released check.
                yield return null;
                yield return null;
                // Unity's overloaded == makes destroyed objects compare equal to null. released is
                // true only when the gallery no longer holds a material and both the original
                // material and its paint texture were destroyed after leaving the gallery.
                report.released = app.UI.GalleryMaterial == null && original == null &&
                    originalPaint == null;
                report.passed = report.error == null && report.released;
            }
            File.WriteAllText(Path.Combine(dir, "gallery-performance-report.json"),
                JsonUtility.ToJson(report, true));
            Debug.Log("ATELIER_GALLERY_PERFORMANCE " + JsonUtility.ToJson(report));
            // Quit does not stop this method, so the finally below still restores the text size in
            // the same step.
            Application.Quit(report.passed ? 0 : 1);
            }
            finally
            {
                if (hadTextSize)
                    PlayerPrefs.SetInt("textSize", priorTextSize);
                else
                    PlayerPrefs.DeleteKey("textSize");
                // Flushes the restored setting to disk before the process exits.
                PlayerPrefs.Save();
            }
        }

        // UI Toolkit blends in linear light (Project Settings > Player >
        // Other Settings > Color Space > Linear).
        private static float[] Linearize()
        {
            // Standard sRGB decoding: values at or below 0.04045 are divided by 12.92, others use
            // the 2.4 power curve. For example, i = 128 gives c ≈ 0.502 and about 0.216, and i =
            // 255 gives 1.
            var table = new float[256];
            for (var i = 0; i < 256; i++)
            {
                var c = i / 255f;
                table[i] = c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);
            }
            return table;
        }

        /// <summary>
        /// Rounds each channel back to a byte index. Alpha is ignored.
        /// </summary>
        private static Vector3 Linear(Color c) => new(
            LinearOf[Mathf.RoundToInt(c.r * 255)],
            LinearOf[Mathf.RoundToInt(c.g * 255)],
            LinearOf[Mathf.RoundToInt(c.b * 255)]);

        // UI Toolkit colour-space-converts drop-shadow colours a second
        // time. Every other colour reaches the framebuffer decoded once.
        private static Vector3 Response(Color c, bool twice)
        {
            var v = Linear(c);
            return twice
                ? new Vector3(Again(v.x), Again(v.y), Again(v.z))
                : v;
        }

        /// <summary>
        /// Applies the sRGB curve to a value that is already linear. For example, 0.216 becomes
        /// about 0.038.
        /// </summary>
        private static float Again(float c) =>
            c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);

        // The axis of the token's step that is most visible in its own
        // change: magenta when green changes least, green otherwise.
        private static Color Key(Color c, bool twice)
        {
            // Picks whichever of magenta or green lies farther from the response, so the key
            // differs strongly from the token's colour. For example, a response of (0.9, 0.1, 0.9)
            // is 0.03 from magenta and 2.43 from green, so green is chosen. The token's alpha is
            // kept.
            var v = Response(c, twice);
            return (new Vector3(1, 0, 1) - v).sqrMagnitude >=
                (new Vector3(0, 1, 0) - v).sqrMagnitude
                ? new Color(1, 0, 1, c.a)
                : new Color(0, 1, 0, c.a);
        }

        private static Color Hex(string code)
        {
            // Adds the '#' prefix so bare codes such as "7FB069" parse.
            ColorUtility.TryParseHtmlString(code.StartsWith("#") ? code : "#" + code, out var color);
            return color;
        }

        /// <summary>
        /// Writes RGB only, so alpha is dropped.
        /// </summary>
        private static string Code(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);

        /// <summary>
        /// Each nested yield waits for the previous capture to finish, so the script and site
        /// captures run before the palette capture when their flags are present.
        /// </summary>
        private IEnumerator PaletteCapture(AtelierApp app, string dir)
        {
            if (Has(ScriptCaptureFlag))
                yield return ScriptUi.Run(app, dir);
            if (Has(SiteCaptureFlag))
                yield return SiteUi.Run(app, dir);
            yield return CapturePalette(app, dir);
        }

        // The script and site captures, run first when the palette capture is asked for with them.
        private static class ScriptUi
        {
            /// <summary>
            /// Requires a PlayerSmoke on the same GameObject as the AtelierApp.
            /// </summary>
            public static IEnumerator Run(AtelierApp app, string dir) =>
                app.GetComponent<PlayerSmoke>().ScriptCapture(app, dir);
        }

        private static class SiteUi
        {
            public static IEnumerator Run(AtelierApp app, string dir) =>
                app.GetComponent<PlayerSmoke>().SiteCapture(app, dir);
        }

        // Clears the store and settings, then saves two finished starters
        // and a decorated pebble for the capture to show.
        private IEnumerator CaptureContent(AtelierApp app, PaletteCaptureReport report)
        {
            // C# forbids yield inside a try that has a catch, so setup and decoration sit in two
            // try blocks with the frame wait between them.
            try
            {
                foreach (var saved in app.Store.List())
                    app.Store.Delete(saved.metadata.id);
                app.Shelf.Clear();
                app.ReducedMotion = true;
                app.NewResolution = PlatformRuntime.DefaultResolution(false);
                app.Sound = 0.3f;
                app.Music = 0.08f;
                app.Neutral = false;
                app.Input.PenPressure = true;
                var starters = new[] {
                    ("sprout", "Garden party", new[] { (1, "7FB069"), (2, "F2C14E") }),
                    ("mallow", "Lemon sorbet", new[] { (1, "F7E27E"), (2, "E5989B") })
                };
                foreach (var (doll, name, parts) in starters)
                {
                    Require(app.NewPuppet(app.catalog.Find(doll)), "Could not start " + doll);
                    app.Show(AppScreen.Atelier);
                    foreach (var (layer, hex) in parts)
                        app.Canvas.Fill(layer, new BrushSettings { color = Hex(hex) });
                    app.Creation.name = name;
                    Require(app.TrySave(), "Could not save " + name);
                }
                Require(app.NewPuppet(app.catalog.puppets[0]), "Could not start the pebble");
                app.Show(AppScreen.Atelier);
                Physics.SyncTransforms();
            }
            catch (Exception error)
            {
                report.error = error.ToString();
                // Stops before decoration, leaving the error in the report.
                yield break;
            }
            // One frame passes after the transform sync before the pebble is decorated and saved.
            yield return null;
            try
            {
                Decorate(app);
                Require(app.TrySave(), "Could not save the decorated pebble");
                app.Brush.color = Hex("517E87");
                app.Shelf.Save(Hex("F1C96B"));
                app.Shelf.Save(Hex("517E87"));
                app.Orbit.SetView("Front");
                app.Show(AppScreen.Atelier);
            }
            catch (Exception error) { report.error = error.ToString(); }
        }

        // Pins every save card to one timestamp.
        private static void PinSaveDates(AtelierApp app)
        {
            // ToList takes the labels before any is changed. The name part before the first " · "
            // is kept, and the date part is rebuilt from the fixed timestamp.
            foreach (var label in app.UI.document.rootVisualElement
                         .Query<Label>(className: "tile-meta").ToList())
                label.text = AtelierUI.GalleryMeta(
                    label.text.Split(new[] { " · " }, StringSplitOptions.None)[0],
                    CaptureSavedUtc);
        }

        private static void SetOverride(AtelierApp app, StyleSheet sheet)
        {
            // The old sheet is destroyed only after the new one is assigned, and a null previous
            // sheet is skipped.
            var previous = app.UI.PaletteOverride;
            app.UI.PaletteOverride = sheet;
            if (previous != null) Destroy(previous);
        }

        private static IEnumerator Settle(AtelierApp app)
        {
            // The shelves get at most 30 real seconds to settle. Then all transitions are zeroed
            // so captured frames show final styles rather than animations in progress.
            for (var frame = 0; frame < 4; frame++) yield return null;
            var waited = Stopwatch.StartNew();
            while (app.Shelves != null && !app.Shelves.Settled && waited.Elapsed.TotalSeconds < 30)
                yield return null;
            StopTransitions(app.UI.document.rootVisualElement);
            for (var frame = 0; frame < 4; frame++) yield return null;
            // Overrides and per-render toggles are not guaranteed to land in
            // one frame.
            app.UI.RefreshPlates();
            yield return null;
            yield return null;
        }

        private static void StopTransitions(VisualElement element)
        {
            // Walks hierarchy children, which include elements outside the content container, so
            // the whole tree is covered.
            element.style.transitionDuration = new StyleList<TimeValue>(
                new List<TimeValue> { new(0) });
            foreach (var child in element.hierarchy.Children()) StopTransitions(child);
        }

        // Styles changed between passes set a new sRGB color but do not
        // repaint until the next render requests it.
        private static IEnumerator Restyle(AtelierApp app)
        {
            yield return null;
            app.UI.RefreshPlates();
            yield return null;
            yield return null;
        }

        private static bool Same(Color32[] a, Color32[] b)
        {
            // Compares RGB only, ignoring alpha. b must be at least as long as a.
            for (var i = 0; i < a.Length; i++)
                if (a[i].r != b[i].r || a[i].g != b[i].g || a[i].b != b[i].b) return false;
            return true;
        }

        private static byte[] Mask(Color32[] start, Color32[] keyed, Vector3 k, out int pixels)
        {
            var alpha = new byte[start.Length];
            // Unchanged pixels stay at 0. For example, with k = (0.5, 0, 0.5) and d = (0.1, 0,
            // 0.1), the ratio is 0.1 / 0.5 = 0.2, stored as 51. A change against the key gives a
            // negative ratio, which clamps to 0 and is not counted in pixels.
            var norm = Vector3.Dot(k, k);
            pixels = 0;
            for (var i = 0; i < start.Length; i++)
            {
                var from = start[i];
                var to = keyed[i];
                if (from.r == to.r && from.g == to.g && from.b == to.b) continue;
                var d = Linear(to) - Linear(from);
                var a = Mathf.RoundToInt(Mathf.Clamp01(Vector3.Dot(d, k) / norm) * 255f);
                if (a > 0) { alpha[i] = (byte)a; pixels++; }
            }
            return alpha;
        }

        // Called by the application lifecycle before the platform task is
        // cancelled. It only captures state.
        private void InterruptPerformance(string reason)
        {
            // The interrupted flag limits this to one write per run, so a pause followed by a
            // focus loss records only the first reason.
            if (runningPerformance == null || runningPerformance.interrupted) return;
            runningPerformance.interrupted = true;
            runningPerformance.passed = false;
            runningPerformance.error = reason;
            // The report is written synchronously here, since no later frame is certain to run.
            File.WriteAllText(performanceOutput, JsonUtility.ToJson(runningPerformance, true));
            Debug.Log("ATELIER_PERFORMANCE_INTERRUPTED " + runningPerformance.runId + " " + reason);
        }
    }
}
