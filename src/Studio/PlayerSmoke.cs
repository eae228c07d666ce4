/*
 * Runs verification passes inside the running app, switched on by command-line flags. Coroutines
 * drive real UI flows: previewing and starting blanks, touch fills, gallery turning and a damaged
 * gallery preview. Others time canvas setup and strokes at two resolutions, capture screens, and
 * compare localized plurals, formats and strings with expected values. Results go as JSON reports
 * and PNG captures into an evidence directory. Shared static state is always put back after use:
 * PaintCanvas.TimeSetup around puppet creation, the active Loc translation, RenderTexture.active
 * and the camera target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
using Debug = UnityEngine.Debug;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace PuppetAtelier
{
    public sealed partial class PlayerSmoke : MonoBehaviour
    {
        /// <summary>
        /// Runs the checks in stages, and each stage runs only while report.error is still null.
        /// Require throws on the first failed condition, so the rest of that stage is skipped, and
        /// the catch stores the exception text as report.error. Each check that passes sets its own
        /// flag on the report. At the end the report is written to polish-report.json and
        /// polishPassed is set.
        /// </summary>
        private IEnumerator PolishFlows(AtelierApp app, string dir)
        {
            var report = new PolishVerificationReport
                { width = frames.width, height = frames.height };
            // Kept so the preview loop can prove that previewing a blank never swaps out the
            // creation being edited.
            var originalId = app.Creation.id;
            try
            {
                // Each blank is only previewed, so after every selection the creation id must
                // still equal originalId. The last preview is "chest", which is why the Start
                // check below expects dollId "chest".
                foreach (var blank in new[]
                    { "balloon", "turtle", "teapot", "sneaker", "chest" })
                {
                    app.UI.SelectBlank(blank);
                    Require(app.Creation.id == originalId
                        && app.UI.SelectedBlank == blank, "Preview replaced the current creation");
                }
                report.previewPreservesCreation = true;

                // Starting the previewed blank must create a new creation (a different id) of that
                // model and land on the Atelier screen.
                app.UI.StartSelectedBlank();
                Require(app.Creation.dollId == "chest" && app.Creation.id != originalId
                    && app.State == AppScreen.Atelier,
                    "Start did not select the previewed model");
                report.startSelected = true;
                // Resets to the first catalog puppet from the front, so the screen point used for
                // the touch checks lands on a known part of it.
                app.NewPuppet(app.catalog.puppets[0]);
                app.Show(AppScreen.Atelier);
                // Applies pending transform changes to the physics scene before the frames that
                // follow.
                Physics.SyncTransforms();
                app.Orbit.SetView("Front");
            }
            catch (Exception error) { report.error = error.ToString(); }
            // These frame waits sit outside the try because C# does not allow yield return inside
            // a try that has a catch clause.
            yield return null;
            yield return null;

            if (report.error == null)
            {
                try
                {
                    // Projects a fixed world point to screen space. On the first puppet, from the
                    // front view, it must fall on the region named "Head".
                    var point = app.View.WorldToScreenPoint(new Vector3(0, 1.4f, -0.35f));
                    app.Brush.tool = PaintTool.RegionFill;
                    app.Brush.color = new Color(0.13f, 0.71f, 0.41f);
                    var before = app.Canvas.History.UndoCount;
                    // A Began touch with RegionFill only previews the region. Canceling must leave
                    // the undo count unchanged, and Began followed by Ended must add exactly one
                    // undo entry.
                    app.Input.ProcessTouch(point, TouchPhase.Began);
                    var region = app.Input.PreviewRegion;
                    Require(region > 0, "Touch did not preview a region");
                    Require(app.catalog.puppets[0].RegionName(region) == "Head",
                        "Region name missing");
                    // Tick refreshes the UI so the preview label shows the region name. The label
                    // is looked up by a different class in Compact layout than in the full layout.
                    app.UI.Tick();
                    var part = app.UI.document.rootVisualElement.Q<Label>(
                        null, app.UI.Compact ? "tool-chip-label" : "part-line");
                    Require(part != null
                        && part.text.Contains(Loc.Region(app.catalog.puppets[0], region)),
                        "Preview name is not visible in the UI");
                    app.Input.ProcessTouch(point, TouchPhase.Canceled);
                    Require(app.Canvas.History.UndoCount == before,
                        "Canceled fill painted");
                    report.touchFillCanceled = true;
                    app.Input.ProcessTouch(point, TouchPhase.Began);
                    app.Input.ProcessTouch(point, TouchPhase.Ended);
                    Require(app.Canvas.History.UndoCount == before + 1,
                        "Fill did not commit on release");
                    report.namedFill = true;
                    // A committed fill must record the brush color's shelf code in the creation's
                    // used colors.
                    Require(app.Creation.usedColors.Contains(ColorShelf.Code(app.Brush.color)),
                        "Fill did not count color progress");
                    report.fillCountsColor = true;
                    app.Brush.tool = PaintTool.Marker;
                    // Saves and opens the gallery, then orbits 30 units sideways. The yaw must
                    // change while the app stays on the Gallery screen.
                    app.TrySave();
                    app.Show(AppScreen.Gallery);
                    var turn = app.Orbit.yaw;
                    app.Orbit.Orbit(new Vector2(30, 0));
                    Require(app.Orbit.yaw != turn && app.State == AppScreen.Gallery,
                        "Gallery did not turn");
                    report.galleryTurns = true;
                }
                catch (Exception error) { report.error = error.ToString(); }
            }

            if (report.error == null)
            {
                // Declared outside the try so the finally can delete the duplicate even when a
                // check throws.
                string damaged = null;
                try
                {
                    damaged = app.Store.Duplicate(app.Creation.id);
                    // Overwrites the copy's paint.png with three bytes that are not a valid PNG
                    // image.
                    File.WriteAllBytes(Path.Combine(app.Store.Load(damaged).directory, "paint.png"),
                        new byte[] { 1, 2, 3 });
                    app.Show(AppScreen.Gallery);
                    var card = app.UI.document.rootVisualElement.Q<Button>("display-" + damaged);
                    // Submits the gallery card for the damaged copy the way keyboard or gamepad
                    // navigation would. The app must answer with the preview_unavailable status
                    // instead of throwing.
                    using (var submit = NavigationSubmitEvent.GetPooled())
                    {
                        submit.target = card;
                        card.SendEvent(submit);
                    }
                    Require(app.StatusPhrase.Key == "status.preview_unavailable",
                        "Damaged gallery preview was not handled");
                    report.damagedGallerySafe = true;
                }
                catch (Exception error) { report.error = error.ToString(); }
                finally { if (damaged != null) app.Store.Delete(damaged); }
            }

            // Times the canvas at 1024 and 2048. The break only runs at the top of the loop, so a
            // resolution that fails is still captured before the next iteration stops.
            foreach (var resolution in new[] { 1024, 2048 })
            {
                if (report.error != null) break;
                try
                {
                    app.NewResolution = resolution;
                    // Timing is on only while the puppet is built. The finally turns it off even
                    // if NewPuppet throws, and LastSetup must then report the resolution just
                    // requested.
                    PaintCanvas.TimeSetup = true;
                    try { app.NewPuppet(app.catalog.puppets[0]); }
                    finally { PaintCanvas.TimeSetup = false; }
                    var setup = PaintCanvas.LastSetup;
                    Require(setup.resolution == resolution,
                        "The " + resolution + " canvas was not timed");
                    app.Show(AppScreen.Atelier);
                    Physics.SyncTransforms();
                    // A ray from three units in front, at height 1.35, must hit the canvas
                    // collider within ten units. Its hit point and normal are reused for every
                    // timed dab.
                    var meshCollider = app.Canvas.Transform.GetComponent<MeshCollider>();
                    Require(meshCollider.Raycast(
                        new Ray(new Vector3(0, 1.35f, -3), Vector3.forward), out var hit, 10),
                        "Timing ray missed");
                    var result = new PaintTiming {
                        resolution = resolution, samples = 20,
                        device = SystemInfo.graphicsDeviceName,
                        graphics = SystemInfo.graphicsDeviceType.ToString(),
                        surfaceBakeMs = setup.surfaceMs,
                        edgeBakeMs = setup.edgeMs };
                    var stopwatch = new Stopwatch();
                    // The same split of the setup, in the log, for a console reader as well.
                    Debug.Log("ATELIER_CANVAS_BAKE " + resolution + ": surface maps and padding " +
                        setup.surfaceMs.ToString("0.0", CultureInfo.InvariantCulture) +
                        " ms, region edges " +
                        setup.edgeMs.ToString("0.0", CultureInfo.InvariantCulture) +
                        " ms (" + result.device + ", " + result.graphics + ")");
                    // Each sample paints one small dab, red on even samples and blue on odd ones.
                    // The stopwatch is read after EndOperation for CPU time and again after
                    // Readback without a restart, so the second figure includes the first. For
                    // example, 2 ms of painting plus 3 ms of readback adds 2 and 5.
                    for (var i = 0; i < result.samples; i++)
                    {
                        stopwatch.Restart();
                        app.Canvas.PrepareVisibility(app.View, false);
                        app.Canvas.BeginOperation();
                        app.Canvas.Dab(hit.point, hit.normal, app.View,
                            new BrushSettings { radius = 0.025f,
                                color = i % 2 == 0 ? Color.red : Color.blue }, 1);
                        app.Canvas.EndOperation();
                        result.meanStrokeCpuMs += stopwatch.Elapsed.TotalMilliseconds;
                        var readback = app.Canvas.Readback();
                        result.meanStrokeWithReadbackMs += stopwatch.Elapsed.TotalMilliseconds;
                        // Each readback texture is destroyed within its own sample.
                        Destroy(readback);
                    }
                    // Turns the summed times into means over the 20 samples.
                    result.meanStrokeCpuMs /= result.samples;
                    result.meanStrokeWithReadbackMs /= result.samples;
                    result.historyBytes = app.Canvas.History.AllocatedBytes;
                    stopwatch.Restart();
                    // The save is timed on its own after the history size is taken, so it is not
                    // part of the stroke means.
                    Require(app.TrySave(), "Timing save failed");
                    result.saveMs = stopwatch.Elapsed.TotalMilliseconds;
                    report.timings.Add(result);
                }
                catch (Exception error) { report.error = error.ToString(); }
                // Captured outside the try for the same yield rule, and also after a failure in
                // this iteration.
                yield return CaptureFrame(app, Path.Combine(dir,
                    "paint-edge-" + resolution + ".png"));
            }

            // Puts back the mobile default resolution and the Marker tool whatever the outcome.
            // The pass result is simply the absence of an error.
            app.NewResolution = PlatformRuntime.DefaultResolution(PlatformRuntime.Mobile);
            app.Brush.tool = PaintTool.Marker;
            report.passed = report.error == null;
            polishPassed = report.passed;
            File.WriteAllText(Path.Combine(dir, "polish-report.json"),
                JsonUtility.ToJson(report, true));
            if (!report.passed) Debug.LogError("Polish verification failed: " + report.error);
        }

        private IEnumerator PoseFlows(AtelierApp app, string dir)
        {
            yield return SmokePoses(app, dir);
        }

        /// <summary>
        /// The returned recorder is already running on the Memory category. It is disposable, and
        /// the caller owns it.
        /// </summary>
        private static Unity.Profiling.ProfilerRecorder Counter(string name) =>
            Unity.Profiling.ProfilerRecorder.StartNew(Unity.Profiling.ProfilerCategory.Memory,
                name);

        /// <summary>
        /// Compares only the overlapping pixels. Each pixel's difference is its largest RGB channel
        /// gap from 0 to 255, and alpha is ignored. A pixel counts as changed above 24: (100,50,0)
        /// against (130,40,0) gives 30, so it counts. Both figures are fractions, with the mean
        /// divided by 255, and both are 0 when either array is empty.
        /// </summary>
        private static void Measure(RepaintReport report, string path, int frame, Color32[] a, Color32[] b)
        {
            var count = Mathf.Min(a.Length, b.Length);
            var changed = 0;
            var difference = 0d;
            for (var i = 0; i < count; i++)
            {
                var value = Mathf.Max(Mathf.Abs(a[i].r - b[i].r),
                    Mathf.Max(Mathf.Abs(a[i].g - b[i].g), Mathf.Abs(a[i].b - b[i].b)));
                difference += value;
                if (value > 24) changed++;
            }
            report.frames.Add(new RepaintFrame { path = path, frame = frame,
                changed = count > 0 ? (float)changed / count : 0,
                meanDifference = count > 0 ? (float)(difference / count / 255.0) : 0 });
        }

        /// <summary>
        /// Samples every 37th pixel and takes its brightness as the RGB sum over 765, which ranges
        /// from 0 to 1. It returns the brightest sample minus the darkest. A one-pixel or uniform
        /// image gives 0, and an empty one returns 0 early.
        /// </summary>
        private static float Spread(Color32[] pixels)
        {
            if (pixels.Length == 0) return 0;
            var low = 1f; var high = 0f;
            for (var i = 0; i < pixels.Length; i += 37)
            {
                var value = (pixels[i].r + pixels[i].g + pixels[i].b) / 765f;
                low = Mathf.Min(low, value); high = Mathf.Max(high, value);
            }
            return high - low;
        }

        private IEnumerator ToyBoxScreens(AtelierApp app, string dir)
        {
            app.Orbit.SetView("Front");
            yield return null;
            // Waits at most 600 frames for the shelves to settle. There is no wait when there are
            // no shelves.
            for (var i = 0; i < 600 && app.Shelves != null && !app.Shelves.Settled; i++)
                yield return null;
            string reachable = null;
            // Finds the first shown mini whose screen rectangle exists and whose centre hit-tests
            // back to the same slug through the UI. ScreenRect returns a nullable Rect, and null
            // entries are skipped.
            foreach (var slug in app.Shelves?.Shown ?? Enumerable.Empty<string>())
            {
                if (!(app.Shelves.ScreenRect(app.View, slug, out _) is { } rect)) continue;
                if (app.UI.ShelfAt(rect.center) != slug) continue;
                reachable = slug;
                break;
            }
            Debug.Log("ATELIER_SHELF_TAG " + (reachable ?? "none") + " of "
                + (app.Shelves?.Shown.Count ?? 0) + " minis answer the pointer");
            // The tag capture happens only when some mini answers the pointer, and pointing is
            // cleared afterwards.
            if (reachable != null)
            {
                app.UI.PointShelf(reachable);
                yield return CaptureFrame(app,
                    Path.Combine(dir, "home-shelf-tag-player.png"));
                app.UI.PointShelf(null);
            }

            app.Show(AppScreen.Gallery);
            yield return null;
            var selected = app.UI.GallerySelected;
            // The tile menu is captured only when the gallery has a selection, and Escape closes
            // it again.
            if (selected != null)
            {
                app.UI.OpenTileMenu(selected);
                yield return CaptureFrame(app, Path.Combine(dir,
                    "gallery-menu-player.png"));
                app.UI.Escape();
            }

            app.Show(AppScreen.Atelier);
            yield return null;

            // Photo lighting and portrait mode are saved and restored around the capture, so the
            // later steps see the user's settings.
            var light = app.PhotoLighting;
            var portrait = app.PhotoPortrait;
            app.PhotoLighting = PhotoLight.Lamp;
            app.PhotoPortrait = true;
            app.Show(AppScreen.Photo);
            yield return CaptureFrame(app, Path.Combine(dir, "photo-portrait-player.png"));
            app.PhotoLighting = light;
            app.PhotoPortrait = portrait;
            app.Show(AppScreen.Menu);
            yield return null;
        }

        /// <summary>
        /// Needs an exact, case-sensitive match of the whole argument.
        /// </summary>
        private static bool Has(string flag) => Array.IndexOf(PlatformRuntime.Arguments, flag) >= 0;

        /// <summary>
        /// Runs three checks: plural categories, number, date and percent formats, and translated
        /// strings. Counters always advance, but the mismatch list stops growing at 200 entries.
        /// </summary>
        private static void Localization(ScriptRequest request, ScriptCaptureReport report)
        {
            void Mismatch(string what)
            {
                if (report.mismatches.Count < 200) report.mismatches.Add(what);
            }

            foreach (var check in request.plurals)
            {
                // Category names are matched ignoring case. An unknown name makes Enum.Parse
                // throw, and the exception leaves this method.
                var category = (Plural)Enum.Parse(typeof(Plural), check.category, true);
                // Integer and decimal samples are both expected to select the same category.
                foreach (var samples in new[] { check.integers, check.decimals })
                {
                    foreach (var sample in samples)
                    {
                        report.pluralsChecked++;
                        var operands = PluralOperands.Parse(sample);
                        var chosen = PluralRules.Select(check.rule, in operands);
                        if (chosen != category)
                            Mismatch("plural " + check.locale + " " + sample + " is " + chosen
                                + ", CLDR says " + check.category);
                    }
                }
            }

            var invariant = CultureInfo.InvariantCulture;
            foreach (var check in request.formats)
            {
                report.formatsChecked++;
                // An unknown locale tag is recorded as a mismatch and its check is skipped.
                var locale = Loc.Find(check.tag);
                if (locale == null)
                {
                    Mismatch("format: no locale " + check.tag);
                    continue;
                }
                var format = Loc.Table.formats[locale.format];
                string got;
                // Input values are parsed with the invariant culture. Dates must be in yyyy-MM-dd
                // form. Any kind other than date or percent is formatted as a number with the
                // requested fraction digits, and grouped unless ungrouped is set.
                switch (check.kind)
                {
                    case "date":
                        got = Loc.Date(DateTime.ParseExact(check.value, "yyyy-MM-dd", invariant), format);
                        break;
                    case "percent":
                        got = Loc.Percent(double.Parse(check.value, invariant), format);
                        break;
                    default:
                        got = Loc.Number(double.Parse(check.value, invariant), check.fraction, 0,
                            !check.ungrouped, format);
                        break;
                }
                if (got != check.expected)
                    Mismatch("format " + check.tag + " " + check.kind + " " + check.value + " is "
                        + got + ", expected " + check.expected);
            }

            foreach (var stringSet in request.strings)
            {
                // Switches the active translation. If the first id in the loaded chain is not the
                // requested translation, the whole set is recorded as one mismatch and none of its
                // strings are checked.
                Loc.Use(stringSet.translation);
                // Declared before Check because that local function captures it. It is assigned
                // only in the branch that calls Check.
                StringBuilder shown;
                var result = new StringsResult
                    { translation = stringSet.translation, script = stringSet.script };
                void Check(string what, string got, string want)
                {
                    result.checkedStrings++;
                    report.stringsChecked++;
                    shown.Append(got).Append('\n');
                    if (got != want)
                    {
                        result.mismatched++;
                        Mismatch(stringSet.translation + " " + what + " is " + got + ", expected " + want);
                    }
                }
                report.strings.Add(result);
                if (Loc.ChainIds[0] != stringSet.translation)
                {
                    result.mismatched = 1;
                    Mismatch(stringSet.translation + " did not load: strings "
                        + string.Join(" → ", Loc.ChainIds));
                }
                else
                {
                    // Every produced text, including the plural and capital forms, is appended to
                    // shown. Its length and content then go to Fonts.Missing together with the
                    // translation and script.
                    shown = new StringBuilder();
                    for (var i = 0; i < stringSet.keys.Count; i++)
                        Check(stringSet.keys[i], Loc.T(stringSet.keys[i]), stringSet.texts[i]);
                    for (var i = 0; i < stringSet.pluralKeys.Count; i++)
                        Check(stringSet.pluralKeys[i] + " " + stringSet.counts[i],
                            Loc.Plural(stringSet.pluralKeys[i], stringSet.counts[i]),
                            stringSet.pluralTexts[i]);
                    for (var i = 0; i < stringSet.upperKeys.Count; i++)
                        Check(stringSet.upperKeys[i] + " in capitals",
                            Loc.Upper(Loc.T(stringSet.upperKeys[i])), stringSet.upperTexts[i]);
                    result.characters = shown.Length;
                    result.missing = Fonts.Missing(shown.ToString(), stringSet.translation,
                        stringSet.script, null);
                }
            }
            // Returns to English only when some string set changed the active translation.
            if (request.strings.Count > 0) Loc.Use("en");
        }

        /// <summary>
        /// Turns font family entries into readable names. "bundled:dir/Face.ttf" becomes "Face
        /// (bundled)" and "game:" entries become "... (game)". Any other entry keeps only the text
        /// before its first colon, so "Serif:Bold" gives "Serif".
        /// </summary>
        private static IEnumerable<string> Names(string[] families)
        {
            foreach (var family in families)
            {
                if (family.StartsWith("bundled:", StringComparison.Ordinal))
                    yield return Path.GetFileNameWithoutExtension(
                        family.Substring("bundled:".Length)) + " (bundled)";
                else if (family.StartsWith("game:", StringComparison.Ordinal))
                    yield return Path.GetFileNameWithoutExtension(
                        family.Substring("game:".Length)) + " (game)";
                else
                    yield return family.Split(':')[0];
            }
        }

        /// <summary>
        /// Collects the text of every visible, displayed, non-icon text element, one per line, in
        /// query order.
        /// </summary>
        private static string Shown(AtelierApp app)
        {
            var text = new StringBuilder();
            app.UI.document.rootVisualElement.Query<TextElement>().ForEach(element =>
            {
                if (!element.ClassListContains("icon") && element.visible
                    && element.resolvedStyle.display != DisplayStyle.None
                    && !string.IsNullOrEmpty(element.text))
                    text.Append(element.text).Append('\n');
            });
            return text.ToString();
        }

        /// <summary>
        /// Inserts a space after every 40th character. An 85-character string gains spaces after
        /// characters 40 and 80 and ends up 87 characters long.
        /// </summary>
        private static string Wrap(string text)
        {
            var wrapped = new StringBuilder();
            for (var i = 0; i < text.Length; i++)
            {
                wrapped.Append(text[i]);
                if (i % 40 == 39) wrapped.Append(' ');
            }
            return wrapped.ToString();
        }

        private IEnumerator Show(AtelierApp app, string screen)
        {
            var scroll = -1f;
            var at = screen.IndexOf('@');
            if (at > 0)
            {
                scroll = float.Parse(screen.Substring(at + 1), CultureInfo.InvariantCulture);
                screen = screen.Substring(0, at);
            }
            var query = "";
            var mark = screen.IndexOf('?');
            if (mark > 0)
            {
                query = screen.Substring(mark + 1);
                screen = screen.Substring(0, mark);
            }
            switch (screen)
            {
                case "language":
                    app.Show(AppScreen.Atelier);
                    app.UI.ToggleSettings(true);
                    // EveryLocale is on only while the language dialog is being built.
                    Loc.EveryLocale = true;
                    app.UI.LanguageDialog(query);
                    Loc.EveryLocale = false;
                    break;
                case "workbench":
                    app.Brush.tool = PaintTool.Marker;
                    app.Show(AppScreen.Atelier);
                    break;
                case "stamps":
                    app.Brush.tool = PaintTool.Stamp;
                    app.Show(AppScreen.Atelier);
                    app.UI.Build();
                    break;
                case "settings":
                    app.Show(AppScreen.Atelier);
                    app.UI.ToggleSettings(true);
                    break;
                case "about":
                    app.Show(AppScreen.Atelier);
                    app.UI.AboutDialog();
                    break;
                case "save-failed":
                    app.Show(AppScreen.Atelier);
                    app.UI.CannotSave(false, () => { }, () => { }, null);
                    break;
                case "gallery":
                    app.Show(AppScreen.Gallery);
                    break;
                case "selection":
                    app.Show(AppScreen.Selection);
                    break;
                default:
                    app.Show(AppScreen.Menu);
                    break;
            }
            yield return Settle(app);
            // Scroll is a fraction of the scrollable range of the modal's ScrollView. With 1500 of
            // content in a 600 viewport, 0.5 scrolls to 450. Nothing scrolls when there is no
            // modal or ScrollView.
            if (scroll >= 0)
            {
                var scrollView = app.UI.document.rootVisualElement.Q(null, "modal-shade")
                    ?.Q<ScrollView>();
                if (scrollView != null)
                {
                    scrollView.scrollOffset = new Vector2(0, scroll * Mathf.Max(0,
                        scrollView.contentContainer.layout.height
                        - scrollView.contentViewport.layout.height));
                    yield return Settle(app);
                }
            }
        }

        /// <summary>
        /// Converts panel units to pixels using the panel's scale, or 1 when there is no panel. At
        /// scale 2, (10,20,100,50) becomes (20,40,200,100).
        /// </summary>
        private static Rect Pixels(AtelierApp app, Rect units)
        {
            var scale = app.UI.document.rootVisualElement.panel?.scaledPixelsPerPoint ?? 1f;
            return new Rect(units.x * scale, units.y * scale, units.width * scale, units.height * scale);
        }

        /// <summary>
        /// Treats panelRect as top-left based and the pixel array as bottom-up rows of shotSize
        /// width. The clamps keep the crop inside the image and at least one pixel in each
        /// direction. With height 1000, top 100 and crop height 200, bottom is 700, so rows 700 to
        /// 899 are copied in bottom-up order, which is the order SetPixels32 expects.
        /// </summary>
        private static void Crop(Color32[] pixels, Rect panelRect, string path, float scale = 1f)
        {
            var width = shotSize.x;
            var height = shotSize.y;
            var left = Mathf.Clamp(Mathf.FloorToInt(panelRect.xMin), 0, width - 1);
            var cropWidth = Mathf.Clamp(Mathf.CeilToInt(panelRect.xMax), left + 1, width) - left;
            var top = Mathf.Clamp(Mathf.FloorToInt(panelRect.yMin), 0, height - 1);
            var cropHeight = Mathf.Clamp(Mathf.CeilToInt(panelRect.yMax), top + 1, height) - top;
            var cropped = new Color32[cropWidth * cropHeight];
            var bottom = height - top - cropHeight;
            for (var row = 0; row < cropHeight; row++)
                Array.Copy(pixels, (bottom + row) * width + left, cropped, row * cropWidth, cropWidth);
            // A scale of 0.5 or less halves the output by averaging each 2×2 block, rounded by
            // adding 2 before dividing by 4. An odd last row or column is dropped by the integer
            // division.
            var step = scale <= 0.5f ? 2 : 1;
            var outWidth = cropWidth / step;
            var outHeight = cropHeight / step;
            var output = step == 1 ? cropped : new Color32[outWidth * outHeight];
            if (step == 2)
            {
                for (var y = 0; y < outHeight; y++)
                {
                    for (var x = 0; x < outWidth; x++)
                    {
                        var i = 2 * y * cropWidth + 2 * x;
                        var a = cropped[i];
                        var b = cropped[i + 1];
                        var c = cropped[i + cropWidth];
                        var d = cropped[i + cropWidth + 1];
                        output[y * outWidth + x] = new Color32(
                            (byte)((a.r + b.r + c.r + d.r + 2) / 4),
                            (byte)((a.g + b.g + c.g + d.g + 2) / 4),
                            (byte)((a.b + b.b + c.b + d.b + 2) / 4), 255);
                    }
                }
            }
            var image = new Texture2D(outWidth, outHeight, TextureFormat.RGB24, false);
            image.SetPixels32(output);
            image.Apply(false);
            File.WriteAllBytes(path, image.EncodeToPNG());
            Destroy(image);
        }

        /// <summary>
        /// Stores the font lookup and writes the report as UTF-8 without a byte order mark. It logs
        /// the run markers and quits with code 0 when the run passed or was startup only, and 1
        /// otherwise.
        /// </summary>
        private static void Finish(ScriptCaptureReport report, string dir)
        {
            report.fontLookup = Fonts.Lookup;
            if (report.error != null) Debug.LogError("Script capture failed: " + report.error);
            File.WriteAllText(Path.Combine(dir, "script-report.json"),
                JsonUtility.ToJson(report, true), new UTF8Encoding(false));
            Debug.Log("ATELIER_SCRIPT_CAPTURE " + report.runId + " " + report.requestSha256);
            Debug.Log(report.passed || report.startupOnly
                ? "ATELIER_SCRIPT_CAPTURE_PASS" : "ATELIER_SCRIPT_CAPTURE_FAIL");
            Application.Quit(report.passed || report.startupOnly ? 0 : 1);
        }

        /// <summary>
        /// Always false here, so it never makes Requested true, and its coroutine ends without
        /// waiting a frame.
        /// </summary>
        public static bool SiteCaptureRequested => false;

        private IEnumerator SiteCapture(AtelierApp app, string dir)
        {
            yield break;
        }

        /// <summary>
        /// Always false as well, and its coroutine also ends at once.
        /// </summary>
        public static bool StoreKitTestRequested => false;

        private IEnumerator StoreKitTest(AtelierApp app, string dir)
        {
            yield break;
        }

        /// <summary>
        /// Uses the argument after --evidence, made absolute. If the flag is missing or is the last
        /// argument, a Verification folder under the visible save folder is used instead.
        /// </summary>
        public static string EvidenceDirectory
        {
            get
            {
                var arguments = PlatformRuntime.Arguments;
                var index = Array.IndexOf(arguments, "--evidence");
                return index >= 0 && index + 1 < arguments.Length
                    ? Path.GetFullPath(arguments[index + 1])
                    : Path.Combine(SaveFolders.Visible, "Verification");
            }
        }
        public static bool Requested =>
            Array.IndexOf(PlatformRuntime.Arguments, "--atelier-smoke") >= 0 ||
            Array.IndexOf(PlatformRuntime.Arguments, "--atelier-reopen") >= 0 ||
            Array.IndexOf(PlatformRuntime.Arguments, "--atelier-feedback") >= 0 ||
            Array.IndexOf(PlatformRuntime.Arguments, CaptureFlag) >= 0 ||
            Array.IndexOf(PlatformRuntime.Arguments, ScriptCaptureFlag) >= 0 ||
            Has(PerformanceFlag) || Has(GalleryPerformanceFlag) ||
            DeviceSessionRequested || SiteCaptureRequested || StoreKitTestRequested;

        /// <summary>
        /// Runs before the splash screen. When any verification is requested the app keeps running
        /// in the background, so a run is not paused when its window loses focus.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        private static void Prepare()
        {
            if (Requested) Application.runInBackground = true;
        }

        /// <summary>
        /// Builds a square crop in 0 to 1 coordinates, shifted to stay inside the unit square.
        /// Centre (0.9,0.5) with size 0.3 gives x 0.7 and y 0.35.
        /// </summary>
        private static Rect Crop(Vector3 centre, float size)
        {
            return new Rect(Mathf.Clamp(centre.x - size / 2, 0, 1 - size),
                Mathf.Clamp(centre.y - size / 2, 0, 1 - size), size, size);
        }

        /// <summary>
        /// The texture is destroyed even if writing the file throws.
        /// </summary>
        private static void WriteScene(AtelierApp app, string path, Rect crop)
        {
            var image = SceneShot(app, crop);
            try { File.WriteAllBytes(path, image.EncodeToPNG()); }
            finally { Destroy(image); }
        }

        /// <summary>
        /// Reads the rendered target into a new texture, then restores the previously active render
        /// texture and releases the target even on failure. The caller owns the returned texture
        /// and must destroy it.
        /// </summary>
        private static Texture2D SceneShot(AtelierApp app, Rect crop)
        {
            var target = app.Render(frames.width, frames.height, crop);
            var image = new Texture2D(frames.width, frames.height, TextureFormat.RGB24, false);
            var previous = RenderTexture.active;
            try
            {
                RenderTexture.active = target;
                image.ReadPixels(new Rect(0, 0, frames.width, frames.height), 0, 0);
                image.Apply(false);
                return image;
            }
            finally { RenderTexture.active = previous; PaintCanvas.Release(target); }
        }

        /// <summary>
        /// Uses the URP asset's MSAA sample count, at least 1, or 1 for any other pipeline. Wait
        /// resolves into a plain texture and reads back one pixel, which makes the CPU wait for the
        /// queued GPU work. One warm-up render and wait stay outside the timing. Then count renders
        /// are queued, a single wait follows, and the total is averaged.
        /// </summary>
        private static double RenderMilliseconds(AtelierApp app, int width, int height, int count)
        {
            var samples = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline is
                UniversalRenderPipelineAsset pipeline
                ? Mathf.Max(1, pipeline.msaaSampleCount) : 1;
            var target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
                { antiAliasing = samples };
            target.Create();
            var resolved = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            resolved.Create();
            var pixel = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            void Render()
            {
                RenderPipeline.SubmitRenderRequest(app.View,
                    new UniversalRenderPipeline.SingleCameraRequest { destination = target });
            }
            void Wait()
            {
                Graphics.Blit(target, resolved);
                RenderTexture.active = resolved;
                pixel.ReadPixels(new Rect(0, 0, 1, 1), 0, 0);
                pixel.Apply(false);
            }
            var previousTarget = app.View.targetTexture;
            var previousActive = RenderTexture.active;
            try
            {
                app.View.targetTexture = target;
                Render();
                Wait();
                var watch = Stopwatch.StartNew();
                for (var i = 0; i < count; i++) Render();
                Wait();
                return watch.Elapsed.TotalMilliseconds / count;
            }
            finally
            {
                app.View.targetTexture = previousTarget;
                app.View.ResetAspect();
                RenderTexture.active = previousActive;
                PaintCanvas.Release(target);
                PaintCanvas.Release(resolved);
                Destroy(pixel);
            }
        }

        /// <summary>
        /// Gives a size only when both the width and the height flags hold positive integers, and
        /// null otherwise.
        /// </summary>
        public static Vector2Int? RequestedSize
        {
            get
            {
                var width = Number("-screen-width");
                var height = Number("-screen-height");
                return width > 0 && height > 0 ? new Vector2Int(width, height) : null;
            }
        }

        /// <summary>
        /// Returns 0 when the flag is missing, is the last argument, or is followed by something
        /// that is not an invariant-culture integer.
        /// </summary>
        private static int Number(string flag)
        {
            var arguments = PlatformRuntime.Arguments;
            var index = Array.IndexOf(arguments, flag);
            return index >= 0 && index + 1 < arguments.Length &&
                int.TryParse(arguments[index + 1], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var value) ? value : 0;
        }

        /// <summary>
        /// The plain Exception is caught by the surrounding stage, and its message ends up in the
        /// report's error text.
        /// </summary>
        private void Require(bool condition, string message)
        {
            if (!condition) throw new Exception(message);
        }
    }
}
