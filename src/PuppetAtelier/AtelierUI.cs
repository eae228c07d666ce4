/*
 * Audits a UI Toolkit layout and reports its problems as worded strings, picks a layout tier from
 * the screen size and dpi, and builds the photo screen. The audit covers flow children that leave
 * the box painting them, labels whose text does not fit, and overlapping neighbours in a row. A
 * phone preview named on the command line supplies the dpi and safe rect, and AuditPhone records
 * one report entry and capture for each settled screen shape. Photo calls PhotoGuide first, which
 * creates the frame chip that the card then adopts. SyncPhoto marks the active controls, and
 * ForgetPhoto clears the shared photo fields and restores the saved camera pose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    public sealed partial class AtelierUI : MonoBehaviour
    {
        /// Tolerance, in units, before an overrun or an overlap counts.
        const float Overlap = 1.5f;

        /// Every problem the open screen has, already worded.
        public List<string> LayoutProblems()
        {
            // Picks a readable name: a non-icon text element with text gives its quoted text, such
            // as "\"Save\"". Otherwise it gives the element name, then its classes joined by dots
            // (for example "card.soft"), then the type name.
            string Name(VisualElement child)
            {
                var classes = string.Join(".", child.GetClasses());
                return child is TextElement { text: { Length: > 0 } said } && !child.ClassListContains("icon") ? $"\"{said}\""
                    : !string.IsNullOrEmpty(child.name) ? child.name
                    : classes.Length > 0 ? classes : child.GetType().Name;
            }
            // Counts an element as hidden when it is undisplayed, invisible, nearly transparent,
            // or not laid out yet (NaN width). Visit skips such an element and its whole subtree.
            bool Hidden(VisualElement child)
            {
                var style = child.resolvedStyle;
                return style.display == DisplayStyle.None || style.visibility == Visibility.Hidden
                    || style.opacity < 0.01f || float.IsNaN(child.layout.width);
            }
            // A visual paints when it has a colour or an image; a button always
            // counts as one.
            bool Paints(VisualElement child)
            {
                var style = child.resolvedStyle;
                return child is Button || style.backgroundColor.a > 0.01f
                    || style.backgroundImage.texture != null;
            }

            // Messages collect in depth-first tree order.
            List<string> found = new();
            // decoration is the nearest painting ancestor that bounds flow children, or null.
            // scroll is a bit mask: bit 1 frees the vertical axis and bit 2 frees the horizontal
            // axis.
            void Visit(VisualElement e, VisualElement decoration, int scroll)
            {
                // Scrollers are the scroll bars themselves, so neither they nor their children are
                // judged.
                if (Hidden(e) || e is Scroller) return;

                var style = e.resolvedStyle;
                var absolute = style.position == Position.Absolute;
                // worldBound is in panel space, so rects from different depths compare directly.
                var layout = e.worldBound;

                // A child in the flow must stay inside the box that paints it,
                // except along an axis a scroll view frees.
                if (decoration != null && !absolute && e != root)
                {
                    // overrun is the furthest any checked edge passes the box; edges inside give
                    // negatives, so 0 stays. For example, box xMin 10 and child xMin 6 give 4,
                    // which is above the 1.5 tolerance.
                    var box = decoration.worldBound;
                    var overrun = 0f;
                    if ((scroll & 2) == 0) overrun = Mathf.Max(overrun, Mathf.Max(box.xMin - layout.xMin, layout.xMax - box.xMax));
                    if ((scroll & 1) == 0) overrun = Mathf.Max(overrun, Mathf.Max(box.yMin - layout.yMin, layout.yMax - box.yMax));
                    if (overrun > Overlap) found.Add($"{Name(e)} leaves {Name(decoration)} by {overrun:0} units");
                }

                // Only labels with text are checked, and icon labels are left out.
                if (e is Label label && !string.IsNullOrEmpty(label.text) && !e.ClassListContains("icon"))
                {
                    // Only the content width and height are used from this local rect.
                    var placed = e.contentRect;
                    // One that cannot wrap bleeds by its own measured width, on
                    // the side its alignment puts the drawing on.
                    if (style.whiteSpace == WhiteSpace.NoWrap && style.textOverflow != TextOverflow.Ellipsis)
                    {
                        // Undefined modes on both axes give the text's natural single-line width.
                        var measured = label.MeasureTextSize(label.text, 0, VisualElement.MeasureMode.Undefined,
                            0, VisualElement.MeasureMode.Undefined).x;
                        var anchor = style.unityTextAlign;
                        var left = anchor is TextAnchor.LowerLeft or TextAnchor.MiddleLeft or TextAnchor.UpperLeft;
                        var right = anchor is TextAnchor.LowerRight or TextAnchor.MiddleRight or TextAnchor.UpperRight;
                        var origin = layout.xMin + e.resolvedStyle.paddingLeft;
                        var column = placed.width;
                        // pen is where the ink starts. Centred with origin 100, column 80 and
                        // measured 120, the pen is 100 + (80 - 120) / 2 = 80, so the ink spans 80
                        // to 200.
                        var pen = left ? origin : right ? origin + column - measured : origin + (column - measured) / 2;
                        // An absolutely placed label's rect is its own, so the
                        // whole measured ink must fit it; anything else only has
                        // to keep clear of the box it was handed.
                        var limit = decoration != null && !absolute && (scroll & 2) == 0
                            ? decoration.worldBound : layout;
                        // Worst overshoot on either side. Continuing the example with limit 90 to
                        // 190 gives max(10, 10) = 10.
                        var beyond = Mathf.Max(limit.xMin - pen, pen + measured - limit.xMax);
                        if (beyond > Overlap) found.Add(
                            $"{Name(e)} needs {measured:0} units and runs {beyond:0} past {(limit == layout ? "its box" : Name(decoration))}");
                    }
                    // A wrapping label must fit its height at the width it was given.
                    else if (style.whiteSpace != WhiteSpace.NoWrap)
                    {
                        // One physical pixel in panel units; a scaledPixelsPerPoint of 2 gives
                        // 0.5. The floor of 0.01 keeps the division finite.
                        var units = 1f / Mathf.Max(0.01f, e.panel.scaledPixelsPerPoint);
                        // Measuring at the placed width plus one pixel gives the text a pixel of
                        // slack before a wrap counts against it.
                        var needed = label.MeasureTextSize(label.text, placed.width + units,
                            VisualElement.MeasureMode.Exactly, 0, VisualElement.MeasureMode.Undefined);
                        if (needed.y > placed.height + Overlap) found.Add(
                            $"{Name(e)} needs {needed.y:0} units of height and has {placed.height:0}");
                    }
                }

                // Neighbours in a row must not overlap.
                if (style.flexDirection is FlexDirection.Row or FlexDirection.RowReverse)
                {
                    VisualElement previous = null;
                    for (var i = 0; i < e.hierarchy.childCount; i++)
                    {
                        var child = e.hierarchy[i];
                        if (Hidden(child) || child.resolvedStyle.position == Position.Absolute) continue;
                        if (previous != null)
                        {
                            var left = previous.worldBound;
                            var right = child.worldBound;
                            // Horizontal overlap of the two rects. For example, left xMax 50 and
                            // right xMin 47 give 3.
                            var shared = Mathf.Min(left.xMax, right.xMax) - Mathf.Max(left.xMin, right.xMin);
                            if (shared > Overlap && Mathf.Min(left.yMax, right.yMax) - Mathf.Max(left.yMin, right.yMin) > Overlap)
                                found.Add($"{Name(previous)} and {Name(child)} overlap by {shared:0} units");
                        }
                        previous = child;
                    }
                }

                // The inner parts of a text field are not descended into.
                if (e is TextField) return;

                // A painting element bounds its children itself. An absolute one that paints
                // nothing gives them no box, and any other passes its own box down.
                var judged = Paints(e) ? e : absolute ? null : decoration;

                // Freed axes accumulate, so content nested inside a scroll view stays freed.
                var window = scroll;
                if (e is ScrollView view)
                    // A scroll view frees its content along the axis it scrolls.
                    window |= view.mode == ScrollViewMode.Horizontal ? 2 : view.mode == ScrollViewMode.Vertical ? 1 : 3;

                for (var i = 0; i < e.hierarchy.childCount; i++)
                    Visit(e.hierarchy[i], judged, window);
            }
            // Without a panel nothing has been laid out, so the list comes back empty.
            if (root?.panel == null) return found;
            // The root starts with no bounding box and no freed axis.
            Visit(root, null, 0);
            return found;
        }

        /// True while the phone layout is in use.
        public bool Phone { get; private set; }

        /// The layout for a screen: the desktop one on a roomy screen that is not
        /// mobile, otherwise the compact one, scaled to the 960x540 design or to
        /// the screen's dpi where that asks for more.
        public static LayoutTier Tier(int width, int height, float dpi, bool mobile)
        {
            // A non-mobile screen of at least 1000 by 650 gets scale 1 and a false first flag.
            if (!mobile && width >= 1000 && height >= 650) return new LayoutTier(false, false, 1f);

            // Fits the 960x540 design with a floor of 0.5. For example, 1334x750 gives
            // min(750/540, 1334/960) ≈ min(1.389, 1.390) = 1.389.
            var result = Mathf.Max(0.5f, Mathf.Min(height / 540f, width / 960f));
            // Off mobile, or with no dpi, finger is 0, so the size-based scale always wins there.
            // The second flag is true only when finger wins.
            var finger = mobile && dpi > 0 ? Mathf.Max(1f, dpi / PointDpi) : 0;
            return finger > result
                ? new LayoutTier(true, true, finger)
                : new LayoutTier(true, false, result);
        }

        /// The dpi the layout works with: none off a device, and 326 on a device
        /// that reports none.
        public static float LayoutDpi(float reported, bool device)
        {
            if (!device) return 0;
            // A device reporting 0 or less falls back to 326.
            return reported > 0 ? reported : 326f;
        }

        /// The name of the phone this process previews, or null.
        public static string PhoneDevice => PhonePreview?.name;

        /// The phone preview named on the command line: its pixel size, its dpi
        /// and the cut-outs its safe area leaves.
        static (string name, float width, float height, float dpi, float cutLeft, float cutTop)? ReadPhonePreview()
        {
            var args = PlatformRuntime.Arguments;
            // Without the flag there is no preview.
            var marker = Array.IndexOf(args, "--atelier-phone-preview");
            if (marker < 0) return null;

            (string name, int width, int height, int dpi, int cutLeft, int cutTop) phone = args.ElementAtOrDefault(marker + 1) == "se"
                ? ("iPhone SE", 1334, 750, 326, 0, 0)
                : ("iPhone 17 Pro", 2622, 1206, 460, 186, 63);
            // The integer fields widen to float for the returned tuple.
            return (phone.name, phone.width, phone.height, phone.dpi, phone.cutLeft, phone.cutTop);
        }

        /// The dpi of the screen the layout is drawn for, scaled to the previewed
        /// phone where there is one.
        static float ScreenDpi => PhonePreview is (_, _, var nativeH, var dpi, _, _)
            ? dpi * ScreenHeight / nativeH
            : LayoutDpi(Screen.dpi, Application.isMobilePlatform);

        /// <summary>
        /// In preview, the left cut is taken off both sides but the top cut only at the top. Width
        /// 1311 of a 2622 phone with cut 186 gives x 93 and width 1311 × 2250 / 2622 = 1125.
        /// </summary>
        static UnityEngine.Rect SafeRect
        {
            get
            {
                if (PhonePreview is (_, var nativeW, var nativeH, _, var left, var top))
                    return new UnityEngine.Rect(
                        ScreenWidth * left / nativeW, ScreenHeight * top / nativeH,
                        ScreenWidth * (nativeW - 2 * left) / nativeW,
                        ScreenHeight * (nativeH - top) / nativeH);
                // Otherwise the platform safe area is used, rescaled from real pixels into
                // ScreenWidth and ScreenHeight when FixedScreen is set. The size guard avoids
                // dividing by zero.
                var ruled = Screen.safeArea;
                if (FixedScreen == null || Screen.width < 1 || Screen.height < 1)
                    return ruled;
                var across = (float)ScreenWidth / Screen.width;
                var down = (float)ScreenHeight / Screen.height;
                return new UnityEngine.Rect(ruled.x * across, ruled.y * down,
                                            ruled.width * across, ruled.height * down);
            }
        }

        /// The phone layout's problems, recorded once per screen shape after it
        /// has held still for a few frames, with a capture beside the report.
        void AuditPhone()
        {
            // Runs only while previewing a phone in the phone layout with a live panel.
            if (PhonePreview == null || !Phone || root?.panel == null) return;
            // The key combines the screen with its open overlays. A screen with the paint tray and
            // tour step 2 gives something like "Photo + paint tray + tour 2".
            var shape = app.State + (openTray != "" ? " + " + openTray + " tray" : "")
                + (colorPop != null ? " + colors" : "") + (settings != null ? " + settings" : "")
                + (modal != null ? " + dialog" : "") + (tourStep > 0 ? " + tour " + tourStep : "");

            // Any change of shape restarts the wait, so a screen is judged only after it has
            // stopped changing.
            if (shape != shownScreen)
            {
                shownScreen = shape;
                shownSince = Time.frameCount;
                return;
            }
            // Waits four frames and audits each shape once, and only after the root has a real
            // width.
            if (Time.frameCount - shownSince < 4 || auditedScreens.Contains(shape)
                || float.IsNaN(root.layout.width) || root.layout.width < 1) return;

            var problems = PhoneProblems();
            // The shape is recorded before anything is written, so a failed write is not retried
            // for that shape.
            auditedScreens.Add(shape);
            var reopen = Array.IndexOf(PlatformRuntime.Arguments, "--atelier-reopen") >= 0;
            var preview = PhonePreview.Value;
            // The header fields are filled from the first audit only, and later screens append to
            // the same report.
            phoneReport ??= new PhoneLayoutReport { device = preview.name, width = ScreenWidth,
                height = ScreenHeight, dpi = ScreenDpi, scale = Scale,
                safeWidth = root.layout.width, safeHeight = root.layout.height };
            phoneReport.screens.Add(new PhoneLayoutScreen { screen = shape, problems = problems });
            // Any problem marks the whole report as failed.
            if (problems.Count > 0) phoneReport.passed = false;
            try
            {
                var evidence = PlayerSmoke.EvidenceDirectory;
                Directory.CreateDirectory(evidence);
                // The whole report is rewritten after each screen. A reopen run writes a separate
                // report and takes no captures.
                File.WriteAllText(Path.Combine(evidence, reopen ? "phone-layout-reopen-report.json" : "phone-layout-report.json"),
                    JsonUtility.ToJson(phoneReport, true));
                // " + " becomes "-" and spaces become "-", so "Photo + paint tray" gives
                // "phone-photo-paint-tray.png".
                var image = Path.Combine(evidence, $"phone-{shape.ToLowerInvariant().Replace(" + ", "-").Replace(' ', '-')}.png");
                // A Snapshot handler is preferred. A screen capture is used only when the panel
                // does not render into a texture.
                if (!reopen && Snapshot != null) Snapshot(image);
                else if (!reopen && document.panelSettings.targetTexture == null) ScreenCapture.CaptureScreenshot(image);
            }
            catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
            {
                // Only file-system and permission failures are caught; the audit itself still
                // counts.
                Debug.LogWarning($"Phone layout report not written: {failure.Message}");
            }
        }

        /// Every problem the phone layout has on the open screen, already worded.
        public List<string> PhoneProblems(bool targets = true)
        {
            var problems = new List<string>();
            if (root?.panel == null) return problems;
            // The area is the root's own size at the origin, and targets is passed through
            // unchanged.
            var area = new UnityEngine.Rect(0f, 0f, root.layout.width, root.layout.height);
            CollectLayoutProblems(root, Vector2.zero, false, targets, area, problems);
            return problems;
        }

        public UnityEngine.Rect GuideShown => guideNow;

        public bool GuidePortrait => guidePortrait;

        void Photo(bool entering)
        {
            // The orbit pose is saved once on entry; ForgetPhoto restores it after the screen is
            // left.
            if (entering && !photoPoseSaved)
            {
                photoPose = app.Orbit.SavePose();
                photoPoseSaved = true;
                photoFitted = false;
            }
            // This must come first, because it creates photoChip; card.Add then moves the chip
            // from the guide into the card.
            PhotoGuide();
            // A compact layout or enlarged text puts the card in a tray; otherwise it is a box on
            // the root.
            VisualElement card = photoCard = Compact || TextScale > 1f
                ? Tray("photo-card card-sun soft")
                : Box(root, "photo-card card-sun soft");
            Text(card, Loc.T("photo.title"), "photo-title display wrap");
            card.Add(photoChip);
            photoChip.style.position = Position.Relative;
            photoChip.style.marginBottom = 12f;

            if (!Compact) Text(card, Loc.T("photo.angle"), "eyebrow");
            var angles = Ghost(card, "angle-row");
            angleTiles.Clear();
            shownView = null;
            foreach (var (view, glyph, fill) in new[]
                     {
                         ("Front", Glyph.Smiley, false), ("Left", Glyph.CaretLeft, true),
                         ("Right", Glyph.CaretRight, true), ("Back", Glyph.Turn, true),
                     })
            {
                // Every tile after the first gets the " gx" class.
                var tile = Button(angles, "angle-tile" + (angles.childCount > 0 ? " gx" : ""),
                    () => app.Orbit.SetView(view), ViewName(view));
                // Front gets 24 and the others 22, each 2 smaller when compact.
                Icon(tile, glyph, (view == "Front" ? 24 : 22) - (Compact ? 2 : 0), null, fill);
                angleTiles[view] = tile;
            }
            PoseRow(card);

            if (!Compact) Text(card, Loc.T("photo.background"), "eyebrow");
            var backgrounds = Ghost(card, "bg-row");
            backdrops.Clear();
            var backdropLabels = new KeepGroup { container = card, columns = BackdropDefs.Length };
            foreach (var (labelKey, tipKey, color) in BackdropDefs)
            {
                var choice = Button(backgrounds, "bg-choice" + (backgrounds.childCount > 0 ? " gx" : ""),
                    () => app.View.backgroundColor = color, Loc.T(tipKey));
                var circle = Ghost(choice, "bg-circle");
                circle.style.backgroundColor = color;
                Ghost(Ghost(circle, "bg-ring"), "bg-ring-inner");
                if (!Compact)
                    Keep(Text(choice, Loc.T(labelKey), "bg-label"), choice, 2, backdropLabels, 0, false, null, false);
                backdrops.Add((color, choice));
            }

            if (!Compact) Text(card, Loc.T("photo.finish"), "eyebrow");
            var finishes = Ghost(card, "bg-row finish-row");
            finishChoices.Clear();
            var finishLabels = new KeepGroup { container = card, columns = FinishDefs.Length };
            foreach (var (finish, labelKey, tipKey) in FinishDefs)
            {
                var choice = Button(finishes, "bg-choice finish-choice" + (finishes.childCount > 0 ? " gx" : ""),
                    () => app.SetFinish(finish), Loc.T(tipKey));
                choice.name = "finish-" + finish;
                var swatch = Ghost(choice, "bg-circle finish-swatch finish-" + finish);
                var clip = Ghost(swatch, "finish-clip");
                // Satin gets three sheen layers and gloss a halo and a spot; any other finish gets
                // a plain swatch.
                if (finish == "satin")
                {
                    Ghost(clip, "sheen sheen-wide");
                    Ghost(clip, "sheen sheen-mid");
                    Ghost(clip, "sheen sheen-core");
                }
                if (finish == "gloss")
                {
                    Ghost(clip, "sheen gloss-halo");
                    Ghost(clip, "sheen gloss-spot");
                }
                Ghost(Ghost(swatch, "bg-ring"), "bg-ring-inner");
                if (!Compact)
                    Keep(Text(choice, Loc.T(labelKey), "bg-label"), choice, 2, finishLabels, 0, false, null, false);
                finishChoices.Add((finish, choice));
            }

            if (!Compact) Text(card, Loc.T("photo.light"), "eyebrow");
            var lights = Box(card, "segmented photo-light");
            lights.name = "photo-light";
            Tip(lights, Loc.T("photo.light.tip"));
            lightSegments.Clear();
            foreach (var (light, labelKey) in LightDefs)
            {
                var segment = Button(lights, "segment", () => app.PhotoLighting = light, null);
                // Names look like "light-" plus the lowercased enum value.
                segment.name = "light-" + light.ToString().ToLowerInvariant();
                Keep(Text(segment, Loc.T(labelKey), "segment-label"), segment, 1, null, 0, false, null, false);
                lightSegments.Add((light, segment));
            }

            if (!Compact) Ghost(card, "photo-divider");
            var shares = PhotoShare.Shares;
            float size = Compact ? 18 : 20;
            var exports = Ghost(card, "export-row");
            // Two export buttons are built, square then portrait. Their tips switch to the share
            // wording where sharing is available.
            foreach (var (portrait, glyph, labelKey, tipKey) in new[]
                     {
                         (false, Glyph.Square, "photo.square", shares ? "photo.share.square" : "photo.export.square"),
                         (true, Glyph.Phone, "photo.portrait", shares ? "photo.share.portrait" : "photo.export.portrait"),
                     })
            {
                var export = Pill(exports, "export-btn btn-white" + (portrait ? " gx" : ""), glyph, Loc.T(labelKey),
                    size, "export-label", () =>
                    {
                        // The format is shown before exporting, so the guide matches the photo
                        // being taken.
                        ShowFormat(portrait);
                        app.ExportPhoto(portrait);
                    }, null, true, Compact ? 6 : 8, 1, false);
                export.name = portrait ? "export-portrait" : "export-square";
                Tip(export, Loc.T(tipKey));
                // Hover and focus preview the format without exporting.
                export.RegisterCallback<PointerEnterEvent>(_ => ShowFormat(portrait));
                export.RegisterCallback<FocusInEvent>(_ => ShowFormat(portrait));
            }
            if (PhotoClipboard.Supported)
            {
                var copy = Pill(card, "copy-btn btn-lime", Glyph.Copy, Loc.T("photo.copy"), size - 2f, "export-label",
                    app.CopyPhoto, "muted", false, Compact ? 6 : 8, 1, false);
                copy.name = "copy-photo";
                Tip(copy, Loc.T("photo.copy.tip"));
            }
            // Reveal is offered only off mobile, once a photo exists, and where revealing is
            // supported.
            if (PhotoShare.CanReveal && !PlatformRuntime.Mobile && app.LastPhoto != null)
            {
                Pill(card, "reveal-btn btn-lime", Glyph.FolderOpen, Loc.T("photo.reveal"), size - 2f, "export-label",
                    () => Safe(() => PhotoShare.Reveal(app.LastPhoto)), "muted", false, Compact ? 8 : 10, 1, false)
                    .name = "show-in-folder";
            }
            Flip(Pill(card, "back-paint btn-dark", Glyph.BendLeft, Loc.T("common.back_to_painting"), Compact ? 16 : 18,
                "back-label", () => app.Show(AppScreen.Atelier), null, true, Compact ? 6 : 8, 1, false));
            if (!Compact) Text(card, Loc.T("photo.note"), "photo-note w700 wrap");

            // Geometry changes of the card, the brand row or the nav re-place the guide; a missing
            // neighbour is skipped.
            card.RegisterCallback<GeometryChangedEvent>(_ => PlaceGuide(false));
            foreach (var neighbour in new[] { brandRow, root.Q(null, "nav") })
                neighbour?.RegisterCallback<GeometryChangedEvent>(_ => PlaceGuide(false));
            // Runs after the controls exist, so the active finish, light and pose are marked.
            SyncPhoto();
            if (entering) Motion.Enter(card, new Vector2(-36f, 0f), 1f, 0f, 500f);
        }

        void ShowFormat(bool portrait)
        {
            // No change in orientation means nothing to do; otherwise the guide is re-placed with
            // true.
            if (app.PhotoPortrait == portrait) return;
            app.PhotoPortrait = portrait;
            PlaceGuide(true);
        }

        void SyncPhoto()
        {
            // Nothing is synced before the guide exists or without a creation.
            if (photoGuide == null || app.Creation == null) return;
            var finish = CreationFinish.Of(app.Creation.finish);
            foreach (var (id, choice) in finishChoices)
                choice.EnableInClassList("active", id == finish);
            foreach (var (light, segment) in lightSegments)
                segment.EnableInClassList("active", light == app.PhotoLighting);
            SyncPoses();
            // Re-places the guide when the orientation changed somewhere other than ShowFormat.
            if (guidePortrait != app.PhotoPortrait) PlaceGuide(true);
        }

        void ForgetPhoto()
        {
            // The pose comes back only once the app has left the photo screen.
            if (photoPoseSaved && app != null && app.State != AppScreen.Photo)
            {
                app.Orbit.RestorePose(photoPose);
                photoPoseSaved = false;
            }
            photoChip = null;
            photoCard = photoGuide = photoDim = photoLine = null;
            photoChipText = photoChipIcon = null;
            finishChoices.Clear();
            lightSegments.Clear();
            poseChips.Clear();
            // Clears the shown guide rect and advances the guide run count.
            guideNow = default;
            guideRun++;
        }

        void PhotoGuide()
        {
            // Picking is ignored so pointers reach the scene, and index 0 draws the guide beneath
            // the root's other children.
            var guide = photoGuide = new VisualElement { name = "photo-guide", pickingMode = PickingMode.Ignore };
            guide.AddToClassList("photo-guide");
            root.Insert(0, guide);
            photoDim = Ghost(guide, "photo-dim");
            // The dim and the frame are drawn by custom content callbacks.
            photoDim.generateVisualContent += DrawDim;
            photoLine = Ghost(guide, "photo-frame");
            photoLine.generateVisualContent += DrawFrame;
            photoChip = Ghost(guide, "frame-label");
            photoChip.name = "frame-label";
            photoChipIcon = Icon(photoChip, Glyph.Square, Compact ? 13 : 14, null, true);
            After(photoChipIcon, 6f);
            photoChipText = Text(photoChip, "", "frame-label-text");
            // The chip grows with its text, which wraps and shrinks while the icon keeps its size.
            photoChip.style.height = StyleKeyword.Auto;
            photoChip.style.minHeight = Phone ? 28 : Compact ? 24 : 28;
            photoChip.style.paddingTop = 4f;
            photoChip.style.paddingBottom = 4f;
            photoChipIcon.style.flexShrink = 0f;
            photoChipText.style.whiteSpace = WhiteSpace.Normal;
            photoChipText.style.flexShrink = 1f;
            // Records the orientation the guide was built for; SyncPhoto compares against it.
            guidePortrait = app.PhotoPortrait;
            guide.RegisterCallback<GeometryChangedEvent>(_ => PlaceGuide(false));
        }
    }
}
