/*
 * Captures the running UI into offscreen textures, walks a fixed list of screens and, for each
 * palette token, swaps that token for a key colour to record which pixels it paints as a per-token
 * mask PNG. An optional palette-request.json in the output directory picks the layout, narrows the
 * screens, marks tokens as linearised twice and adds checks that recolour tokens and save the
 * result. Each screen must be reached by its own studio frame, render the same in two captures and
 * come back to its baseline once overrides are cleared. The finally block restores panel and view
 * state, writes capture-report.json, logs a pass or fail marker and quits with exit code 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    // Drives the running game through its screens and writes a palette capture.
    // It changes what the player is shown.
    public sealed partial class PlayerSmoke : MonoBehaviour
    {
        /// <summary>
        /// Failures inside the loop are stored in report.error instead of being thrown, and later
        /// steps check that field to skip work or stop.
        /// </summary>
        private IEnumerator CapturePalette(AtelierApp app, string dir)
        {
            // RequestedSize, when set, replaces the default CaptureWidth by CaptureHeight size.
            Vector2Int size = RequestedSize ?? new Vector2Int(CaptureWidth, CaptureHeight);
            var report = new PaletteCaptureReport
            {
                width = size.x,
                height = size.y,
                colorSpace = QualitySettings.activeColorSpace.ToString(),
                method = MaskMethod,
                mobile = PlatformRuntime.Mobile,
                device = AtelierUI.PhoneDevice,
            };
            // With no request file this default instance is used, so its own field values decide
            // layout, screens, twice-linearised tokens and checks.
            var request = new PaletteRequest();
            // Starts empty so the code after setup still has a list to read if reading the request
            // throws.
            var tokens = new List<(string name, Color color)>();
            try
            {
                string requestPath = Path.Combine(dir, "palette-request.json");
                if (File.Exists(requestPath))
                    request = JsonUtility.FromJson<PaletteRequest>(File.ReadAllText(requestPath));
                // The layout is copied into the report before it is validated, so a rejected name
                // still shows up in the output.
                report.layout = request.layout;
                Require(request.layout == "desktop" || request.layout == "compact" || request.layout == "phone",
                    "unknown layout " + request.layout);
                tokens = Palette.Tokens(Palette.Sheet);
                foreach (var (name, color) in tokens)
                {
                    // A token named in linearisedTwice gets its key and later its expected
                    // response computed with the twice flag, and is reported with transfer
                    // "linear-twice".
                    bool twice = request.linearisedTwice.Contains(name);
                    report.tokens.Add(new PaletteToken
                    {
                        name = name,
                        value = Code(color),
                        alpha = color.a,
                        key = Code(Key(color, twice)),
                        transfer = twice ? "linear-twice" : "linear",
                    });
                }
            }
            catch (Exception e)
            {
                report.error = e.ToString();
            }

            // -1 drops any fixed frame-rate target so the platform default applies while frames
            // are counted toward studio frames.
            Application.targetFrameRate = -1;
            // The layout check below compares the panel against this same size; it is set back to
            // null in the finally block.
            AtelierUI.FixedScreen = size;
            PanelSettings panel = app.UI.document.panelSettings;
            // The previous target and clear flag are kept so the finally block can put the panel
            // back as it was.
            RenderTexture previousTarget = panel.targetTexture;
            bool previousClear = panel.clearColor;
            var frames = new CaptureFrames(app, size.x, size.y);
            panel.targetTexture = frames.ui;
            panel.clearColor = true;
            app.View.targetTexture = frames.view;
            // The view only draws into frames.view here; frames.Scene() is called explicitly
            // before each baseline is composed.
            app.View.enabled = false;
            app.Input.enabled = false;
            app.Input.HideCursor();
            panel.SetScreenToPanelSpaceFunction(ScreenToPanel);

            try
            {
                // Content is captured only when setup raised no error.
                if (report.error == null)
                    yield return CaptureContent(app, report);

                // Order matters: each show step starts from the state the previous entries left,
                // and only entries with a leave action undo their own overlay. The array index
                // also fixes each screen's studio frame.
                var screens = new (string name, Func<IEnumerator> show, Action leave)[]
                {
                    ("menu", () => ShowMenu(app), null),
                    ("selection", () => ShowSelection(app), null),
                    ("atelier", () => ShowAtelier(app), null),
                    ("atelier-colors", () => ShowColors(app), () => CloseColors(app)),
                    ("atelier-stamps", () => ShowStamps(app), () => CloseStamps(app)),
                    ("settings", () => ShowSettings(app), () => CloseSettings(app)),
                    ("confirm", () => ShowConfirm(app), () => CloseConfirm(app)),
                    ("tour", () => ShowTour(app), () => CloseTour(app)),
                    ("photo", () => ShowPhoto(app), null),
                    ("gallery", () => ShowGallery(app), null),
                    ("atelier-unsaved", () => ShowUnsaved(app), () => CloseUnsaved(app)),
                    ("atelier-failed", () => ShowFailed(app), () => CloseFailed(app)),
                    ("photo-hover", () => ShowPhotoHover(app), null),
                    ("gallery-hover", () => ShowGalleryHover(app), null),
                    ("atelier-workbench", () => ShowWorkbench(app), () => CloseWorkbench(app)),
                    ("atelier-tools", () => ShowTools(app), () => CloseTools(app)),
                    ("atelier-brush", () => ShowBrush(app), () => CloseBrush(app)),
                };

                for (int index = 0; index < screens.Length; index++)
                {
                    var (name, show, leave) = screens[index];
                    if (report.error != null)
                        break;
                    // Because && binds tighter than ||, a screen is skipped when a non-empty
                    // request list omits it, or when it is tools or brush and the UI is not
                    // compact.
                    if (request.screens.Count > 0 && !request.screens.Contains(name)
                        || !app.UI.Compact && (name == "atelier-tools" || name == "atelier-brush"))
                        continue;

                    yield return Guard(show(), error => report.error = name + ": " + error);
                    if (report.error != null)
                        break;
                    yield return Settle(app);

                    var screen = new PaletteScreen
                    {
                        name = name,
                        image = name + "/base.png",
                        frame = StudioFrames * (index + 1),
                    };
                    Color32[] baseline = null;
                    // Once past its frame the screen fails instead of being shot late, so every
                    // capture stays on its fixed frame number.
                    if (Time.frameCount > screen.frame)
                    {
                        report.error = name + ": reached frame " + Time.frameCount + ", past its studio frame "
                            + screen.frame + "; raise StudioFrames";
                        break;
                    }
                    while (Time.frameCount < screen.frame)
                        yield return null;

                    try
                    {
                        Rect layout = Root(app).layout;
                        float pixels = Root(app).panel.scaledPixelsPerPoint;
                        // desktop needs a non-compact UI, compact needs compact but not phone, and
                        // any other accepted layout (phone) needs the phone UI.
                        bool layoutMatches = request.layout == "desktop"
                            ? !app.UI.Compact
                            : request.layout == "compact"
                                ? app.UI.Compact && !app.UI.Phone
                                : app.UI.Phone;
                        // Panel size in points times pixels per point must fall within one pixel
                        // of the capture size on both axes.
                        Require(layoutMatches
                                && Mathf.Abs(layout.width * pixels - size.x) < 1f
                                && Mathf.Abs(layout.height * pixels - size.y) < 1f,
                            name + ": the panel laid out at " + layout.size + " units at " + pixels + " pixels each"
                            + (app.UI.Phone ? " (phone)" : app.UI.Compact ? " (compact)" : " (desktop)")
                            + " for a " + request.layout + " capture at " + size.x + "x" + size.y
                            + ", in a " + Screen.width + "x" + Screen.height + " window at " + Screen.dpi + " dpi");
                        report.compact = app.UI.Compact;
                        report.phone = app.UI.Phone;
                        report.scale = app.UI.Scale;
                        Directory.CreateDirectory(Path.Combine(dir, name));
                        frames.Scene();
                        // The composed baseline is saved as base.png and kept in memory for every
                        // later comparison on this screen.
                        baseline = frames.Compose(Path.Combine(dir, screen.image), true);
                    }
                    catch (Exception e)
                    {
                        report.error = name + ": " + e;
                        break;
                    }

                    yield return null;
                    // A second composite one frame later must match exactly; otherwise animation
                    // or late layout would show up in the token masks as false changes.
                    if (!Same(baseline, frames.Compose(null, true)))
                    {
                        report.error = name + ": the screen changed between two captures";
                        break;
                    }

                    // Only one token is overridden at a time, so each mask holds just the pixels
                    // that token affects.
                    foreach (var (token, color) in tokens)
                    {
                        bool twice = request.linearisedTwice.Contains(token);
                        Color key = Key(color, twice);
                        SetOverride(app, Palette.Override(new[] { (token, key) }));
                        yield return Restyle(app);
                        // Mask compares the baseline with the overridden frame, using the expected
                        // response difference between key and real colour, and reports the
                        // matching pixel count.
                        byte[] mask = Mask(baseline, frames.Compose(null, true),
                            Response(key, twice) - Response(color, twice), out int count);
                        if (count == 0)
                        {
                            // A token that changes no pixel is listed as absent and gets no file.
                            screen.absent.Add(token);
                        }
                        else
                        {
                            string file = name + "/" + token + ".png";
                            File.WriteAllBytes(Path.Combine(dir, file),
                                ImageConversion.EncodeArrayToPNG(mask, GraphicsFormat.R8_UNorm, (uint)size.x, (uint)size.y));
                            screen.masks.Add(new PaletteMask { token = token, file = file, pixels = count });
                        }
                    }

                    SetOverride(app, null);
                    yield return Restyle(app);
                    // Clearing the override has to reproduce the baseline exactly before the
                    // checks below run.
                    if (!Same(baseline, frames.Compose(null, true)))
                    {
                        report.error = name + ": restoring the palette did not restore the screen";
                        break;
                    }

                    foreach (PaletteCheck check in request.checks)
                    {
                        if (check.screen != name)
                            continue;
                        var changes = new List<(string, Color)>();
                        try
                        {
                            foreach (PaletteChange change in check.changes)
                            {
                                int found = tokens.FindIndex(t => t.name == change.token);
                                Require(found >= 0, "no palette token " + change.token);
                                Color changed = Hex(change.color);
                                // The token's own alpha is kept, so a check changes only the
                                // colour given in hex.
                                changed.a = tokens[found].color.a;
                                changes.Add((change.token, changed));
                            }
                        }
                        catch (Exception e)
                        {
                            // This break leaves only the checks loop; the screen is still recorded
                            // and left below, and the next iteration then stops on the error.
                            report.error = name + ": " + e.Message;
                            break;
                        }
                        // Images are numbered by the checks already recorded, so the first check,
                        // taken on "menu", is saved as checks/menu-0.png.
                        check.image = "checks/" + name + "-" + report.checks.Count + ".png";
                        Directory.CreateDirectory(Path.Combine(dir, "checks"));
                        SetOverride(app, Palette.Override(changes));
                        yield return Restyle(app);
                        frames.Compose(Path.Combine(dir, check.image), true);
                        report.checks.Add(check);
                    }

                    // Clears whatever the last check applied before the screen is left.
                    SetOverride(app, null);
                    yield return Restyle(app);
                    report.screens.Add(screen);
                    Debug.Log("Palette capture: " + name + " done at frame " + Time.frameCount + ", "
                        + Time.realtimeSinceStartup.ToString("0.0") + " s");
                    try
                    {
                        // An error from leaving is recorded here and ends the loop at the next
                        // iteration's error check.
                        leave?.Invoke();
                    }
                    catch (Exception e)
                    {
                        report.error = name + ": " + e;
                    }
                }

                // Reached only when the loop ends normally; passed is true only if no step
                // recorded an error.
                report.passed = report.error == null;
            }
            finally
            {
                try
                {
                    RestoreBlockedSave(app);
                }
                catch (Exception e)
                {
                    // A failed restore forces a fail but keeps any earlier, more specific error
                    // message.
                    if (report.error == null)
                        report.error = "restoring the blocked save: " + e;
                    report.passed = false;
                }
                AtelierUI.FixedScreen = null;
                panel.targetTexture = previousTarget;
                panel.clearColor = previousClear;
                app.View.targetTexture = null;
                app.View.enabled = true;
                app.Input.enabled = true;
                // Textures are released only after the panel and view stop pointing at them.
                frames.Dispose();
                if (report.error != null)
                    Debug.LogError("Palette capture failed: " + report.error);
                // The report is written on both success and failure, so the output directory
                // always gets one.
                File.WriteAllText(Path.Combine(dir, "capture-report.json"), JsonUtility.ToJson(report, true));
                Debug.Log(report.passed ? "ATELIER_PALETTE_CAPTURE_PASS" : "ATELIER_PALETTE_CAPTURE_FAIL");
                // The exit code mirrors the logged marker: 0 on pass, 1 on fail.
                Application.Quit(report.passed ? 0 : 1);
            }
        }
    }
}
