using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    public sealed partial class PlayerSmoke : MonoBehaviour
    {
        IEnumerator ScriptCapture(AtelierApp app, string dir)
        {
            var report = new ScriptCaptureReport
            {
                runId = Guid.NewGuid().ToString("N"), platform = Fonts.Platform, textSizePercent = Prefs.TextSize,
                startupSeconds = Time.realtimeSinceStartup, locale = Loc.Tag, startupOnly = Has("--atelier-startup-only"),
#if ENABLE_IL2CPP
                backend = "IL2CPP"
#else
                backend = "Mono"
#endif
            };
            using var usedCounter = Counter("Total Used Memory"); using var textureCounter = Counter("Texture Memory"); using var gcCounter = Counter("GC Used Memory");
            yield return null;
            report.startupUsed = usedCounter.LastValue; report.startupTexture = textureCounter.LastValue; report.startupGc = gcCounter.LastValue;
            report.fonts = Fonts.Diagnostics;
            var request = new ScriptRequest();
            try
            {
                var path = Path.Combine(dir, "script-request.json");
                if (File.Exists(path)) { report.requestSha256 = CreationStore.Hash(File.ReadAllBytes(path)); request = JsonUtility.FromJson<ScriptRequest>(File.ReadAllText(path, Encoding.UTF8)); }
            }
            catch (Exception error) { report.error = "request: " + error.Message; }
            if (report.startupOnly || report.error != null) { Finish(report, dir); yield break; }
            shotSize = RequestedSize ?? new Vector2Int(Screen.width, Screen.height); AtelierUI.FixedScreen = shotSize;
            report.screenWidth = shotSize.x; report.screenHeight = shotSize.y;
            var panel = app.UI.document.panelSettings;
            var targetTexture = panel.targetTexture; var clearColor = panel.clearColor;
            var frames = new CaptureFrames(app, shotSize.x, shotSize.y);
            panel.targetTexture = frames.ui; panel.clearColor = true;
            app.View.targetTexture = frames.view; app.View.enabled = false; app.Input.enabled = false; app.Input.HideCursor();
            panel.SetScreenToPanelSpaceFunction(point => point);
            try
            {
                app.Show(AppScreen.Menu); app.UI.Build(); yield return Settle(app);
                report.generator = app.UI.document.rootVisualElement.Q<UnityEngine.UIElements.Label>()?.resolvedStyle.unityTextGenerator.ToString() ?? "no label";
                report.pixelsPerUnit = app.UI.document.rootVisualElement.panel?.scaledPixelsPerPoint ?? 0f;
                report.osFonts = Font.GetPathsToOSFonts();
                Directory.CreateDirectory(Path.Combine(dir, "scripts"));
                foreach (var exemplar in request.samples)
                {
                    Loc.Use(exemplar.language); app.UI.Build();
                    bool rtl = exemplar.script == "Arab" || exemplar.script == "Hebr";
                    VisualElement specimen = app.UI.Specimen(exemplar.script + " · " + exemplar.language + " · sample, not a translation", exemplar.phrase, exemplar.letters, rtl, 900f);
                    yield return Settle(app);
                    var result = new ScriptResult { script = exemplar.script, language = exemplar.language, rtl = rtl, image = "scripts/" + exemplar.script + ".png",
                        missing = Fonts.Missing(exemplar.phrase + exemplar.letters, exemplar.language, exemplar.script, null), faces = string.Join(", ", Names(Fonts.Families(exemplar.script, exemplar.language, Fonts.Platform))) };
                    var rect = Pixels(app, specimen.worldBound); result.x = rect.x; result.y = rect.y; result.width = rect.width; result.height = rect.height;
                    result.fullyVisible = rect.xMin >= -0.5f && rect.yMin >= -0.5f && rect.xMax <= shotSize.x + 0.5f && rect.yMax <= shotSize.y + 0.5f;
                    if (!result.fullyVisible) report.error ??= "Specimen leaves the capture frame: " + exemplar.script;
                    frames.Scene(); Crop(frames.Compose(null, true), rect, Path.Combine(dir, result.image), 1f);
                    report.scripts.Add(result);
                }
                app.UI.Build();
                foreach (var translation in request.translations)
                {
                    report.translations.Add(new TranslationResult { tag = translation.tag, script = translation.script, characters = translation.text.Length, missing = Fonts.Missing(translation.text, translation.tag, translation.script, null) });
                }
                Localization(request, report);
                Directory.CreateDirectory(Path.Combine(dir, "shots"));
                foreach (var shot in request.shots)
                {
                    Loc.Use(shot.locale); yield return Show(app, shot.screen);
                    shot.missing = Fonts.Uncovered(Shown(app)); frames.Scene(); shot.image = "shots/" + shot.name + ".png";
                    Crop(frames.Compose(null, true), Pixels(app, new Rect(shot.x, shot.y, shot.width, shot.height)), Path.Combine(dir, shot.image), shot.scale);
                    report.shots.Add(shot); app.UI.Escape();
                }
                Loc.Use("en"); app.Show(AppScreen.Menu); app.UI.Build(); yield return Settle(app);
                foreach (var tag in request.locales)
                {
                    var translation = request.translations.Find(value => value.tag == tag);
                    var heavy = translation != null ? translation.text.Substring(0, Math.Min(request.heavyGlyphs, translation.text.Length)) : "";
                    GC.Collect(); yield return null;
                    var measure = new LocaleMeasure { tag = tag, glyphs = heavy.Length, usedBefore = usedCounter.LastValue, textureBefore = textureCounter.LastValue, gcBefore = gcCounter.LastValue };
                    var started = Time.realtimeSinceStartup; Loc.Use(tag); app.UI.Build();
                    app.UI.Specimen(tag, request.samples.Find(sample => sample.script == translation?.script)?.phrase ?? "", PlayerSmoke.Wrap(heavy), Loc.RightToLeft, 1300f);
                    yield return null; yield return null;
                    measure.switchMs = (Time.realtimeSinceStartup - started) * 1000f;
                    yield return null;
                    measure.usedAfter = usedCounter.LastValue; measure.textureAfter = textureCounter.LastValue; measure.gcAfter = gcCounter.LastValue;
                    measure.scripts = string.Join(" ", Fonts.Scripts);
                    measure.faces = Fonts.Diagnostics;
                    measure.fallbackFaces = Fonts.Usage.Item1;
                    Loc.Use("en"); app.UI.Build(); yield return null;
                    app.UI.Build(); yield return null; yield return null;
                    GC.Collect();
                    yield return null;
                    measure.usedReleased = usedCounter.LastValue; measure.textureReleased = textureCounter.LastValue;
                    measure.releasedFaces = Fonts.Usage.Item1; measure.releasedSystemFaces = Fonts.Usage.Item2; measure.releasedBundledFonts = Fonts.BundledLoaded;
                    report.locales.Add(measure);
                }
                if (report.mismatches.Count > 0) report.error ??= report.mismatches.Count + " localization check(s) failed, first: " + report.mismatches[0];
                report.passed = report.error == null && report.generator == "Advanced";
                if (report.generator != "Advanced") report.error = "the panel's text generator is " + report.generator;
            }
            finally
            {
                AtelierUI.FixedScreen = null; panel.targetTexture = targetTexture; panel.clearColor = clearColor;
                app.View.targetTexture = null; app.View.enabled = true; app.Input.enabled = true;
                frames.Dispose(); Finish(report, dir);
            }
        }

        static IEnumerator SaveFailure(AtelierApp app, string dir, Action<string> fail)
        {
            var creationDir = Path.Combine(app.Store.Root, app.Creation.id);
            var parked = creationDir + ".blocked";
            if (!Directory.Exists(creationDir)) { fail("The decorated puppet was never saved"); yield break; }
            Directory.Move(creationDir, parked);
            File.WriteAllText(creationDir, "A file where the creation folder belongs makes saving throw.");
            try
            {
                app.Saving.Changed(Time.unscaledTime - SaveTracker.Idle - 1f);
                var timeout = Stopwatch.StartNew();
                while (timeout.Elapsed.TotalSeconds < 10.0 && app.Saving.Failures == 0) yield return null;
                for (int quiet = 0; quiet < 10; quiet++) yield return null;
                if (app.Saving.State != SaveState.Failed || app.Saving.Failures != 1)
                {
                    fail("Autosave did not back off after a failed save: " + app.Saving.State + ", " + app.Saving.Failures + " attempts");
                    yield break;
                }
                else if (!app.UI.document.rootVisualElement.Q("chip").ClassListContains("failed") || string.IsNullOrEmpty(app.UI.document.rootVisualElement.Q("chip").tooltip))
                {
                    fail("A failed save did not show the error chip and its reason");
                    yield break;
                }
                else yield return CaptureFrame(app, Path.Combine(dir, "save-failed-player.png"));
            }
            finally
            {
                File.Delete(creationDir); Directory.Move(parked, creationDir);
            }
            if (!app.TrySave() || app.Saving.State != SaveState.Saved || app.Saving.Failures != 0)
            {
                fail("The save after a failure did not recover: " + app.Status);
                yield break;
            }
            yield return null;
            if (app.UI.document.rootVisualElement.Q("chip").ClassListContains("failed") ||
                app.UI.document.rootVisualElement.Q("chip").ClassListContains("unsaved"))
            {
                fail("The chip stayed in its error style after a good save");
            }
        }
    }
}
