/*
 * Drives the running app through a scripted smoke run: it captures screens, checks behaviour and
 * writes PNG captures, JSON reports and text files into the evidence directory, then quits with
 * exit code 0 or 1. Command-line flags choose a mode. Each dedicated mode hands off to its own
 * coroutine and ends the run there. The default flow spans two processes: the first run clears the
 * store, paints, saves and leaves resume-id.txt, reopen-id.txt, reopen-hash.txt and
 * palette-reopen-expectation.json behind. A second run with --atelier-reopen reads those files and
 * checks that the paint, creation and palettes came back. A single passed flag collects every
 * check, including the flags set by the helper coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Debug = UnityEngine.Debug;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace PuppetAtelier {
public sealed partial class PlayerSmoke : MonoBehaviour {
    /// <summary>
    /// Waits two frames before reading the app or its components.
    /// </summary>
    IEnumerator Start() {
        yield return null;
        yield return null;
        var app = GetComponent<AtelierApp>();
        string directory = EvidenceDirectory;
        // CreateDirectory does nothing if the folder already exists, so reruns can write into the
        // same evidence directory.
        Directory.CreateDirectory(directory);
        // Each mode check below hands off and ends Start with yield break, so Start itself logs no
        // pass or fail marker and does not call Application.Quit for these modes. The order of the
        // checks decides which mode wins when several flags are given. The device session runs
        // before ReducedMotion is set.
        if (DeviceSessionRequested) {
            yield return DeviceSession(app, directory);
            yield break;
        }
        app.ReducedMotion = true;
        // Checks only clear this flag, directly or through &=. Nothing sets it back to true, so a
        // single failure anywhere makes the exit code 1.
        var passed = true;
        if (Array.IndexOf(PlatformRuntime.Arguments, CaptureFlag) >= 0) {
            yield return PaletteCapture(app, directory);
            yield break;
        }
        if (Array.IndexOf(PlatformRuntime.Arguments, ScriptCaptureFlag) >= 0) {
            yield return ScriptCapture(app, directory);
            yield break;
        }
        if (Has(PerformanceFlag)) {
            yield return Performance(app, directory);
            yield break;
        }
        if (Has(GalleryPerformanceFlag)) {
            yield return GalleryPerformance(app, directory);
            yield break;
        }
        if (SiteCaptureRequested) {
            yield return SiteCapture(app, directory);
            yield break;
        }
        if (StoreKitTestRequested) {
            yield return StoreKitTest(app, directory);
            yield break;
        }
        // A true value marks the second process of the two-run check. Many later steps are skipped
        // or name their files differently when it is set.
        bool reopened = Array.IndexOf(
            PlatformRuntime.Arguments, "--atelier-reopen") >= 0;
        // A requested size overrides the current screen size. For example, with no request and a
        // 1920x1080 screen, the frames are 1920x1080.
        Vector2Int size = RequestedSize ?? new Vector2Int(
            Screen.width, Screen.height);
        // The UI panel and the camera are pointed at offscreen textures of the capture size. A
        // disabled Unity camera does not render by itself, so the view is drawn only when it is
        // rendered on request.
        frames = new CaptureFrames(app, size.x, size.y);
        var panel = app.UI.document.panelSettings;
        panel.targetTexture = frames.ui;
        panel.clearColor = true;
        app.View.targetTexture = frames.view;
        app.View.enabled = false;
        // FixedScreen is set before Build so the layout uses the capture size. Snapshot sends each
        // UI step message to the log with a fixed prefix.
        AtelierUI.FixedScreen = size;
        AtelierUI.Snapshot = message => Debug.Log($"ATELIER_PLAYER_STEP {message}");
        app.UI.Build();
        // Two frames give the rebuilt UI time to lay out before MeasureScreen reads it.
        yield return null;
        yield return null;
        var screen = MeasureScreen(app, size);
        // The two runs use different report names, so the reopen run does not overwrite the first
        // run's screen report.
        File.WriteAllText(Path.Combine(directory,
            reopened ? "screen-reopen-report.json" : "screen-report.json"),
            JsonUtility.ToJson(screen, true));
        if (Array.IndexOf(PlatformRuntime.Arguments, "--atelier-feedback") >= 0) {
            yield return FeedbackScreens(app, directory);
            yield break;
        }
        InputVerificationReport inputReport = null;
        if (reopened) {
            // Each Require throws on failure. The first failing check jumps to the catch, which
            // writes the error report, and every later reopen check is skipped.
            try {
                // resume-id.txt is written near the end of the first run from
                // Store.LastCreationId, so this compares the creation loaded at start-up against
                // the one last used before that process quit.
                Require(app.Creation.id == File.ReadAllText(Path.Combine(
                    directory, "resume-id.txt")),
                    "Startup did not restore the last creation");
                string reopenId = File.ReadAllText(Path.Combine(
                    directory, "reopen-id.txt"));
                app.Open(reopenId);
                Require(app.Creation.id == reopenId, "Reopen selected wrong creation");
                // Readback gives a texture that is destroyed right after hashing. The hash must
                // equal the one the first run saved after its decorated puppet was stored.
                Texture2D readback = app.Canvas.Readback();
                string reopenHash = CreationStore.Hash(readback.GetRawTextureData());
                UnityEngine.Object.Destroy(readback);
                Require(reopenHash == File.ReadAllText(Path.Combine(directory, "reopen-hash.txt")),
                        "Separate-process reload changed paint");
                ColorVerificationReport expected = JsonUtility.FromJson<ColorVerificationReport>(
                    File.ReadAllText(Path.Combine(directory,
                        "palette-reopen-expectation.json")));
                // The lists are compared as comma-joined strings, so both their contents and their
                // order must match the first run's expectation file.
                Require(string.Join(",", app.Shelf.Recent) == string.Join(",", expected.recent) &&
                    string.Join(",", app.Shelf.Saved) == string.Join(",", expected.palette),
                        "Recent colors or My palette did not survive a restart");
                File.WriteAllText(Path.Combine(directory, "reopen-report.json"),
                    "{\"passed\":true,\"separateProcess\":true,\"paletteKept\":true,\"lastCreationRestored\":true}");
            } catch (Exception error) {
                passed = false;
                Debug.LogException(error);
                File.WriteAllText(Path.Combine(directory, "reopen-report.json"),
                    JsonUtility.ToJson(new VerificationReport {
                        error = error.ToString()
                    }));
            }
        } else {
            // On the first run, every stored creation is deleted and the colour shelf is cleared,
            // so the count checks below start from an empty store.
            foreach (var creation in app.Store.List())
                app.Store.Delete(creation.metadata.id);
            app.Shelf.Clear();
            app.NewPuppet(app.catalog.puppets[0]);
            // Saving an untouched blank puppet must report success yet store nothing. A false
            // result or any stored creation counts as a failure.
            if (!app.TrySave() || app.Store.List().Count > 0) {
                passed = false;
                Debug.LogError("Start-up saved an untouched blank");
            }
            VerificationReport spatial = PaintVerification.Run(app.catalog, directory, true);
            passed &= spatial.passed;
            File.WriteAllText(Path.Combine(directory, "player-report.json"),
                JsonUtility.ToJson(spatial, true));
            app.Show(AppScreen.Atelier);
            yield return null;
            // The input check runs only after the Atelier screen has been shown and one frame has
            // passed.
            inputReport = InputVerification.Run(app);
            passed &= inputReport.passed;
            // A fresh puppet is used so the decoration flow does not start from the input check's
            // leftovers.
            app.NewPuppet(app.catalog.puppets[0]);
            app.Show(AppScreen.Atelier);
            yield return null;
            try {
                (Vector2 strokeStart, Vector2 strokeEnd) = Decorate(app);
                int undoBefore = app.Canvas.History.UndoCount;
                app.Input.ProcessPaint(strokeStart, true, true, true);
                app.Input.ProcessPaint(strokeEnd, false, false, false);
                Require(app.Canvas.History.UndoCount == undoBefore,
                    "UI-blocked input painted");
                // The save, hash and id made here are what the reopen run checks. The duplicate is
                // made afterwards, so the store then holds two creations.
                Require(app.TrySave(), "Could not save decorated puppet");
                Texture2D readback = app.Canvas.Readback();
                File.WriteAllText(Path.Combine(directory, "reopen-hash.txt"),
                    CreationStore.Hash(readback.GetRawTextureData()));
                UnityEngine.Object.Destroy(readback);
                File.WriteAllText(Path.Combine(directory, "reopen-id.txt"),
                    app.Creation.id);
                app.Store.Duplicate(app.Creation.id);
            } catch (Exception error) {
                passed = false;
                Debug.LogException(error);
                File.WriteAllText(Path.Combine(directory, "flow-error.txt"),
                    error.ToString());
            }
            string problem = null;
            // SaveFailure reports through the callback. A null text means it found no problem.
            yield return SaveFailure(app, directory, text => problem = text);
            if (problem != null) {
                passed = false;
                Debug.LogError(problem);
            }
        }
        // inputReport exists only on the first run. This leak check clears history, lets two
        // frames pass, counts the live paint targets, then goes to Gallery and reopens the same
        // creation four times. The count afterwards must equal the count before: 3 and 3 passes,
        // while 3 and 7 fails.
        if (inputReport != null) {
            app.Canvas.History.Clear();
            yield return null;
            yield return null;
            inputReport.livePaintTargetsBefore = InputVerification.LivePaintTargets();
            string playableId = app.Creation.id;
            for (int transition = 0; transition < 4; transition++) {
                app.Show(AppScreen.Gallery);
                yield return null;
                app.Open(playableId);
                yield return null;
                yield return null;
                inputReport.transitionCycles++;
            }
            inputReport.livePaintTargetsAfter = InputVerification.LivePaintTargets();
            inputReport.passed &= inputReport.livePaintTargetsBefore ==
                inputReport.livePaintTargetsAfter;
            passed &= inputReport.passed;
            File.WriteAllText(Path.Combine(directory, "input-report.json"),
                JsonUtility.ToJson(inputReport, true));
        }
        // The photo PNGs are written only on the first run. Their names map false to square and
        // true to portrait.
        app.Show(AppScreen.Photo);
        yield return null;
        yield return null;
        if (!reopened) {
            File.WriteAllBytes(Path.Combine(directory, "photo-square.png"),
                app.CapturePhoto(false));
            File.WriteAllBytes(Path.Combine(directory, "photo-portrait.png"),
                app.CapturePhoto(true));
        }
        // The aspect check needs both halves. With a forced 1.44 aspect the camera must stop
        // following its target, and after ResetAspect it must follow the target again.
        app.View.aspect = 1.44f;
        bool aspectMoved = !AspectFollowsTarget(app.View);
        app.View.ResetAspect();
        if (!aspectMoved || !AspectFollowsTarget(app.View)) {
            passed = false;
            Debug.LogError("Capture left the camera aspect frozen; the puppet " +
                "would stretch after a resize");
        }
        yield return CaptureFrame(app, Path.Combine(
            directory, "photo-mode-player.png"));
        app.Show(AppScreen.Atelier);
        yield return CaptureFrame(app, Path.Combine(
            directory, reopened ? "reopened-player.png" : "atelier-player.png"));
        if (!reopened) {
            // The cursor capture projects a fixed world point to screen space and turns on mirror
            // and a toast. All three are undone right after the capture so later captures do not
            // show them.
            app.UI.RingPointer = app.View.WorldToScreenPoint(
                new Vector3(-0.2f, 1.38f, -0.4f));
            app.Brush.mirror = true;
            app.UI.Toast(Loc.T("atelier.reset.toast"));
            yield return CaptureFrame(app, Path.Combine(directory, "cursor-player.png"));
            app.UI.RingPointer = null;
            app.Brush.mirror = false;
            app.UI.DismissToast();
            // SyncTransforms makes the raycast see current transform positions. The ray starts at
            // z = -3, looks forward up to 10 units and hits only layer 8. With no hit, the
            // stamp-cursor capture is skipped without failing the run.
            Physics.SyncTransforms();
            if (Physics.Raycast(new Ray(new Vector3(0, 1.28f, -3f), Vector3.forward),
                    out RaycastHit stampHit, 10, 1 << 8)) {
                // The brush tool, stamp, radius and colour are saved here and restored after the
                // capture, so the stamp preview leaves the brush as it was.
                var tool = app.Brush.tool;
                string stamp = app.Brush.stampId;
                float radius = app.Brush.radius;
                Color color = app.Brush.color;
                app.Brush.tool = PaintTool.Stamp;
                app.Brush.stampId = "smile";
                app.Brush.radius = 0.13f;
                app.Brush.color = new Color(0.31f, 0.7f, 0.96f);
                app.UI.RingPointer = app.View.WorldToScreenPoint(stampHit.point);
                yield return CaptureFrame(app, Path.Combine(
                    directory, "cursor-stamp-player.png"));
                app.UI.RingPointer = null;
                app.Brush.tool = tool;
                app.Brush.stampId = stamp;
                app.Brush.radius = radius;
                app.Brush.color = color;
            }
            // The stamp tool stays selected. A compact layout opens the brush tray, and any other
            // layout is rebuilt to show it.
            app.Brush.tool = PaintTool.Stamp;
            if (app.UI.Compact) app.UI.ToggleTray("brush");
            else app.UI.Build();
            yield return CaptureFrame(app, Path.Combine(directory, "stamps-player.png"));
            // The left-handed preference is flipped only for one capture and then restored.
            bool handed = Prefs.LeftHanded;
            Prefs.LeftHanded = true;
            yield return CaptureFrame(app, Path.Combine(directory, "left-handed-player.png"));
            Prefs.LeftHanded = handed;
            yield return null;
            // Every stamp group except the one already shown gets its own capture. Each sheet is
            // scrolled to the stamp tray when a sheet scroll view exists.
            foreach (string group in StampCatalog.Shared.Groups()) {
                if (group != app.UI.StampGroup) {
                    app.UI.ShowStamps(group);
                    var root = app.UI.document.rootVisualElement;
                    var sheet = root.Q<ScrollView>(null, "sheet-scroll");
                    sheet?.ScrollTo(root.Q(null, "stamp-tray"));
                    yield return CaptureFrame(app, Path.Combine(
                        directory, $"stamps-{group.ToLowerInvariant()}-player.png"));
                }
            }
            app.Brush.tool = PaintTool.Marker;
            // An empty OpenTray means no tray is open. An open compact tray is closed so it does
            // not cover the tour.
            if (app.UI.Compact && app.UI.OpenTray != "") app.UI.ToggleTray(app.UI.OpenTray);
            app.UI.ReplayTour();
            // The tour is captured three times with two advances, because NextTour runs only after
            // pages 1 and 2. Escape then closes the tour.
            for (int page = 1; page <= 3; page++) {
                yield return null;
                yield return CaptureFrame(app, Path.Combine(
                    directory, $"tour-{page}-player.png"));
                if (page < 3) app.UI.NextTour();
            }
            app.UI.Escape();
        }
        if (!reopened) {
            // These helper coroutines report through fields such as motionPassed, which are read
            // only after each one has finished.
            yield return MotionStrips(app, directory);
            passed &= motionPassed;
        }
        if (!reopened) {
            yield return RepaintProbe(app, directory);
            passed &= repaintPassed;
        }
        if (!reopened) {
            yield return Colors(app, directory);
            passed &= colorsPassed;
        }
        if (!reopened) {
            // The expected distance is the old distance times 0.45, but never below 0.9. For
            // example, 4 gives 1.8, while 1.5 gives 0.675 and so expects 0.9. The pan runs before
            // the check, so it must not change the distance.
            float beforeZoom = app.Orbit.distance;
            Vector3 pivot = app.View.WorldToScreenPoint(new Vector3(0, 1.45f, -0.45f));
            app.Orbit.ZoomAt(0.45f, app.Orbit.FocusAt(pivot));
            app.Orbit.Pan(new Vector2(-80, 0));
            if (!Mathf.Approximately(app.Orbit.distance,
                    Mathf.Max(0.9f, beforeZoom * 0.45f))) {
                passed = false;
                Debug.LogError($"Zoom did not apply its requested factor: {beforeZoom} to {app.Orbit.distance}");
            }
            yield return CaptureFrame(app, Path.Combine(directory, "zoom-player.png"));
            // The Front view is reset so the gallery and later screens do not inherit the zoom.
            app.Orbit.SetView("Front");
        }
        app.Show(AppScreen.Gallery);
        yield return CaptureFrame(app, Path.Combine(
            directory, "gallery-player.png"));
        app.Show(AppScreen.Atelier);
        app.UI.ToggleSettings(true);
        yield return CaptureFrame(app, Path.Combine(directory, "settings-player.png"));
        app.UI.ToggleSettings(false);
        app.Show(AppScreen.Selection);
        yield return CaptureFrame(app, Path.Combine(directory, "selection-player.png"));
        // At least ten shelf titles are required because the pages below index titles by
        // zero-based shelf number, up to index 9. Each capture scrolls so that the shelf title
        // sits 8 pixels below the top.
        if (!reopened) {
            var scroll = app.UI.document.rootVisualElement.Q<ScrollView>(null, "puppet-scroll");
            List<Label> titles = scroll.Query<Label>(null, "shelf-title").ToList();
            if (titles.Count < 10) {
                passed = false;
                Debug.LogError($"The selection screen shows {titles.Count} shelves, expected 10");
            } else {
                (int Shelf, string Name)[] pages = {
                    (1, "selection-folk-player.png"),
                    (3, "selection-friends-player.png"),
                    (5, "selection-manga-player.png"),
                    (6, "selection-objects-player.png"),
                    (7, "selection-wonders-player.png"),
                    (8, "selection-curios-player.png"),
                    (9, "selection-pottery-player.png")
                };
                foreach ((int shelf, string name) in pages) {
                    scroll.scrollOffset = new Vector2(0, titles[shelf].layout.y - 8);
                    yield return CaptureFrame(app, Path.Combine(directory, name));
                }
            }
        }
        if (!reopened) {
            yield return PolishFlows(app, directory);
            passed &= polishPassed;
        }
        // The catalogue object check runs on both runs, unlike most of the flows around it.
        var objects = new ObjectVerificationReport();
        yield return CatalogObjects(app, directory, reopened, objects);
        passed &= objects.passed;
        if (!reopened) {
            yield return StudioFlows(app, directory);
            passed &= studioPassed;
        }
        if (!reopened) {
            yield return PoseFlows(app, directory);
            passed &= posesPassed;
        }
        app.Show(AppScreen.Menu);
        yield return CaptureFrame(app, Path.Combine(directory, "menu-player.png"));
        if (!reopened) {
            // The toy box screens only add captures and do not change passed.
            yield return ToyBoxScreens(app, directory);
        }
        if (!reopened) {
            // This tip jar check opens the jar from Home and expects the parental gate first. The
            // gate's question must have no digits and must survive a layout rebuild unchanged.
            var tip = new TipJarVerificationReport {
                width = frames.width, height = frames.height,
                compact = app.UI.Compact
            };
            try {
                var root = app.UI.document.rootVisualElement;
                var entry = root.Q<Button>("tip-jar-entry");
                Require(entry != null && entry.enabledInHierarchy,
                    "Home tip jar entry is missing");
                Press(entry);
                tip.entryOpens = app.UI.DialogOpen;
                Require(tip.entryOpens, "Tip jar button did not open the dialog");
                tip.gateFirst = app.UI.GateOpen && !app.UI.TipJarOpen &&
                    root.Q<Button>("buy-" + app.Tips.Tips[0].id) == null;
                Require(tip.gateFirst,
                    "The tip jar opened without the parental gate");
                // The question label must be non-empty and contain no digit characters.
                string first = root.Q<Label>("gate-question").text;
                Require(!string.IsNullOrEmpty(first) &&
                    first.IndexOfAny("0123456789".ToCharArray()) < 0,
                    "The gate's question is not in words: " + first);
                app.UI.Build();
                tip.gateRebuilds = app.UI.GateOpen &&
                    app.UI.document.rootVisualElement
                        .Q<Label>("gate-question").text == first;
                Require(tip.gateRebuilds,
                    "A layout rebuild lost the gate or changed its question");
            } catch (Exception error) {
                tip.error = error.ToString();
                passed = false;
                Debug.LogException(error);
            }
            yield return CaptureFrame(app, Path.Combine(directory,
                "tip-gate-player.png"));
            // Solving the gate is tried only if the first part left no error. It presses one key
            // per digit of the answer in invariant culture: an answer of 42 presses gate-key-4,
            // gate-key-2 and then gate-check.
            if (tip.error == null) {
                try {
                    var root = app.UI.document.rootVisualElement;
                    foreach (char key in
                            app.UI.Gate.Answer.ToString(CultureInfo.InvariantCulture))
                        Press(root.Q<Button>("gate-key-" + key));
                    Press(root.Q<Button>("gate-check"));
                    tip.gateOpensJar = app.UI.TipJarOpen && !app.UI.GateOpen;
                    Require(tip.gateOpensJar, "The right answer did not open the tip jar");
                    // Billing must report itself unsupported, and every tip button must exist but
                    // be disabled.
                    tip.billingDisabled = !app.Tips.Supported;
                    Require(tip.billingDisabled,
                        "Smoke verification must never connect to a payment store");
                    foreach (var definition in app.Tips.Tips) {
                        var button = app.UI.document.rootVisualElement
                            .Q<Button>("buy-" + definition.id);
                        Require(button != null && !button.enabledInHierarchy,
                            "Unavailable tip was purchasable");
                    }
                    // The tip list must hold exactly three entries.
                    tip.unavailableChoicesDisabled = app.Tips.Tips.Count == 3;
                    Require(tip.unavailableChoicesDisabled,
                        "Expected three tip tiers");
                    // A press at the centre of the capture frame must be blocked by the open
                    // dialog.
                    tip.blocksInput = app.UI.Blocks(
                        new Vector2(frames.width / 2f, frames.height / 2f));
                    Require(tip.blocksInput,
                        "Tip dialog allowed painting through it");
                    app.UI.Build();
                    tip.rebuildPreservesDialog = app.UI.TipJarOpen;
                    Require(tip.rebuildPreservesDialog,
                        "Layout rebuild lost the tip dialog");
                } catch (Exception error) {
                    tip.error = error.ToString();
                    passed = false;
                    Debug.LogException(error);
                }
            }
            yield return CaptureFrame(app, Path.Combine(directory,
                "tip-jar-player.png"));
            // Escape must close the dialog and leave the app on the Menu screen. This failure is
            // recorded as the error only when no earlier error exists, while passed is updated
            // directly.
            app.UI.Escape();
            tip.closeReturnsHome = !app.UI.DialogOpen &&
                app.State == AppScreen.Menu;
            if (!tip.closeReturnsHome && tip.error == null)
                tip.error = "Closing the tip jar did not return to Home";
            passed &= tip.closeReturnsHome;
            try {
                var root = app.UI.document.rootVisualElement;
                Press(root.Q<Button>("tip-jar-entry"));
                tip.gateEveryVisit = app.UI.GateOpen && !app.UI.TipJarOpen;
                Require(tip.gateEveryVisit,
                    "The gate let a second visit straight into the tip jar");
                // Answer plus one always differs from the answer, for example 42 becomes 43. After
                // checking it, the gate must stay open and cool down, with key 1 disabled.
                int wrong = app.UI.Gate.Answer + 1;
                foreach (char key in wrong.ToString(CultureInfo.InvariantCulture))
                    Press(root.Q<Button>("gate-key-" + key));
                Press(root.Q<Button>("gate-check"));
                tip.wrongAnswerWaits = app.UI.GateOpen &&
                    app.UI.Gate.CoolingDown &&
                    !root.Q<Button>("gate-key-1").enabledSelf;
                Require(tip.wrongAnswerWaits,
                    "A wrong answer did not make the pad wait");
            } catch (Exception error) {
                if (tip.error == null) tip.error = error.ToString();
                passed = false;
                Debug.LogException(error);
            }
            yield return CaptureFrame(app, Path.Combine(directory,
                "tip-gate-wait-player.png"));
            app.UI.Escape();
            // The tip report passes only when no error was recorded by any stage above.
            tip.passed = tip.error == null;
            File.WriteAllText(Path.Combine(directory, "tip-jar-report.json"),
                JsonUtility.ToJson(tip, true));
            // For the Stripe check, the tip jar is swapped for one whose checkout callback counts
            // each opening, or throws while failOpen is set. The gate is rebuilt with a seeded
            // random generator.
            var stripe = new StripeTipVerificationReport();
            bool failOpen = false;
            int opened = 0;
            try {
                var definitions = new List<TipDefinition>(app.Tips.Tips).ToArray();
                app.UseTips(new TipJar(
                    definitions, null, new StripeTipCheckout(url => {
                        if (failOpen)
                            throw new InvalidOperationException("Browser unavailable");
                        opened++;
                    })));
                app.UI.Gate = new ParentalGate(() => 0, new System.Random(37));
                app.UI.TipJarDialog();
                // Before the gate is solved there must be no checkout button and no opening.
                stripe.gateFirst = app.UI.GateOpen &&
                    app.UI.document.rootVisualElement.Q<Button>(
                        "tip-stripe-checkout") == null &&
                    opened == 0;
                Require(stripe.gateFirst, "Stripe skipped the adult gate");
                var stripeRoot = app.UI.document.rootVisualElement;
                foreach (char key in
                        app.UI.Gate.Answer.ToString(CultureInfo.InvariantCulture))
                    Press(stripeRoot.Q<Button>("gate-key-" + key));
                Press(stripeRoot.Q<Button>("gate-check"));
                Require(opened == 0, "Stripe opened without a click");
                // The checkout button captured here is pressed again after Build. The count must
                // stay at 1, so a button removed by the rebuild cannot open checkout.
                Button checkout = stripeRoot.Q<Button>("tip-stripe-checkout");
                Press(checkout);
                stripe.explicitClick = opened == 1 &&
                    app.Tips.MessagePhrase.Key == "tips.stripe_opened";
                Require(stripe.explicitClick, "Stripe handoff failed");
                app.UI.Build();
                Press(checkout);
                stripe.staleBlocked = opened == 1;
                Require(stripe.staleBlocked, "Detached Stripe button remained active");
                Button replacement = app.UI.document.rootVisualElement
                    .Q<Button>("tip-stripe-checkout");
                // A throwing callback must surface the failed message. The next press on the new
                // button must open again, which brings the count to 2.
                failOpen = true;
                Press(replacement);
                Require(app.Tips.MessagePhrase.Key == "tips.stripe_failed",
                    "Browser error was not shown");
                failOpen = false;
                Press(replacement);
                stripe.retry = opened == 2;
                Require(stripe.retry, "Stripe could not retry");
                // With true as the second argument neither channel may be available. With false,
                // at most one of them may be.
                stripe.channelCorrect = !StripeTipCheckout.AvailableFor(
                        Application.platform, true, StoreReview.CompiledStore) &&
                    !WindowsTipStore.AvailableFor(
                        Application.platform, true, StoreReview.CompiledStore) &&
                    (!StripeTipCheckout.AvailableFor(
                        Application.platform, false, StoreReview.CompiledStore) ||
                    !WindowsTipStore.AvailableFor(
                        Application.platform, false, StoreReview.CompiledStore));
                Require(stripe.channelCorrect,
                    "Billing channel selection overlaps");
                stripe.browserRequests = opened;
            } catch (Exception error) {
                stripe.error = error.ToString();
                passed = false;
                Debug.LogException(error);
            }
            yield return CaptureFrame(app, Path.Combine(directory,
                "stripe-tip-player.png"));
            app.UI.Escape();
            stripe.passed = stripe.error == null;
            File.WriteAllText(Path.Combine(directory, "stripe-tip-report.json"),
                JsonUtility.ToJson(stripe, true));
        }
        if (!reopened) {
            // These files carry the first run's state into the reopen run. A missing last creation
            // is written as an empty string.
            File.WriteAllText(Path.Combine(directory, "resume-id.txt"),
                app.Store.LastCreationId ?? "");
            File.WriteAllText(Path.Combine(directory,
                "palette-reopen-expectation.json"), JsonUtility.ToJson(
                new ColorVerificationReport {
                    recent = new List<string>(app.Shelf.Recent),
                    palette = new List<string>(app.Shelf.Saved)
                }, true));
        }
        // The screen report result is folded in last. The log marker and the exit code both follow
        // the final value of passed.
        passed &= screen.passed;
        Debug.Log(passed ? "ATELIER_PLAYER_SMOKE_PASS" : "ATELIER_PLAYER_SMOKE_FAIL");
        Application.Quit(passed ? 0 : 1);
    }
}
}
