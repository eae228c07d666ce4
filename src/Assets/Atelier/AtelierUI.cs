using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    /// <summary>Toolbar, palette picker, and status: the product UI for every
 /// iPad size, orientation, and split. Views build per screen. The canvas,
 /// modal, sheet, and tips stay mounted so painting, opening motion, and
 /// leaving motion play alike. Every piece runs on real touch rects.</summary>
    public sealed partial class AtelierUI : MonoBehaviour
    {
        bool aboutOpen;
        /// <summary>
        /// Distance in pointer units a drag on the sheet handle must travel, in its own direction,
        /// before it toggles the tray.
        /// </summary>
        public const float SheetDragUnits = 14f;
        VisualElement miniPalette, miniRecent, brushSheet, sheetDial, toolChip;
        ScrollView sheetScroll;
        Button miniTool, sheetHandle;
        Label miniToolIcon, toolChipIcon, sheetSummary;
        string shownMiniColor, shownSummary;
        string miniInk, chipInk;
        PaintTool? shownBenchTool;
        /// <summary>
        /// Taken once, the first time the sheet opens, so rebuilding an open sheet cannot overwrite
        /// it with a pose FrameBesideSheet has already moved.
        /// </summary>
        OrbitCamera.Pose sheetPose;
        bool sheetPoseSaved;
        Color? miniColorInput;
        (PaintTool, float, float, float, float)? summaryInputs;

        public void AboutDialog()
        {
            var body = Dialog(Loc.T("about.title"), Glyph.Question, false);
            aboutOpen = true;

            var panel = modal.Q(null, "dialog");
            panel.name = "about-dialog";
            panel.AddToClassList("about-dialog");
            var x = Button(modal.Q(null, "dialog-head"), "close-btn btn-white",
                CloseModal, Loc.T("common.close"));
            x.name = "about-dismiss";
            Icon(x, Glyph.X, Compact ? 15 : 16, null, true);
            var icon = modal.Q(null, "dialog-icon");
            icon.Clear();
            Ghost(icon, "brand-mark");

            Text(body, Loc.T("app.name"), "about-name display");
            Text(body, Loc.T("about.version", "version", Application.version), "dialog-note muted w700 wrap").name = "about-version";
            Text(body, Loc.T("about.description"), "dialog-copy muted w700 wrap");
            Text(body, Loc.T("about.text_size"), "dialog-note muted w700 wrap").name = "about-text-size";

            FeedbackButton(body, false, Glyph.Sparkle, "gold", "btn-yellow");
            FeedbackButton(body, true, Glyph.WarningCircle, "blue", "btn-white");
            Text(body, Loc.T("about.feedback_note"), "dialog-note muted w700 wrap");

            var legal = Ghost(body, "dialog-buttons about-legal");
            // Two buttons, privacy then terms. Each foreach iteration gets its own privacy
            // variable, so each lambda keeps its own value.
            foreach (var privacy in new[] {true, false})
            {
                // About is rebuilt before the link opens, so About is what shows once the gate
                // passes.
                var button = Button(legal, "dialog-cancel btn-white",
                    () => GateDialog(true, () =>
                    {
                        AboutDialog();
                        OpenFeedbackUrl(FeedbackLinks.Policy(privacy, Loc.Locale.tag));
                    }, "about.gate_intro"));
                button.name = privacy ? "about-privacy" : "about-terms";
                Keep(Text(button, Loc.T(privacy ? "about.privacy" : "about.terms"), "dialog-cancel-label"),
                    button, 2, keepSized: false);
            }
            var buttons = Ghost(body, "dialog-buttons");
            var close = Button(buttons, "dialog-primary btn-lime", CloseModal);
            close.name = "about-close";
            Text(close, Loc.T("common.close"), "dialog-cancel-label");
            // Set last, once About is fully built, so reopen names the builder for this modal.
            reopen = AboutDialog;
        }

        /// <summary>
        /// bug picks the issue link with version, platform and locale; otherwise it is a feature
        /// request. The pill is named after the choice.
        /// </summary>
        void FeedbackButton(VisualElement body, bool bug, string glyph, string ink, string tone)
        {
            Pill(body, "about-action " + tone, glyph,
                Loc.T(bug ? "about.bug" : "about.feature"), Compact ? 18 : 20,
                "about-action-label w700 wrap", () => GateDialog(true, () =>
                {
                    AboutDialog();
                    OpenFeedbackUrl(FeedbackLinks.Issue(bug, Application.version,
                        Application.platform.ToString(), Loc.Locale.tag));
                }, "about.gate_intro"), ink, false, 10f, 1, false).name = bug ? "about-bug" : "about-feature";
        }

        /// <summary>
        /// brushSheet is null while the tools tray is open, so both checks are needed.
        /// </summary>
        public bool SheetOpen => brushSheet != null && openTray == "brush";
        public string SheetSummary => sheetSummary?.text;

        /// <summary>The bench in miniature, one floating card at the set's edge
        /// — home trouble again: the full panel is bigger than a phone Rest beside
        /// the canvas, and off-screen was unreachable, the way home's screens were.
        /// The card keeps the panel's living parts: the colour well, a mixed
        /// colour's recent strip, and the open tray's tile.</summary>
        void MiniPalette(bool entering)
        {
            miniPalette = Box(root, "mini-palette card soft");
            miniPalette.name = "mini-palette";
            // Palette code that draws into paletteHost now fills this card.
            paletteHost = miniPalette;
            currentColor = Button(miniPalette, "current-color mini-swatch", ToggleColors, Loc.T("colors.mix"));
            currentColor.name = "mini-swatch";
            Icon(Ghost(currentColor, "swatch-badge"), Glyph.CaretDown, 10, null);
            miniRecent = Ghost(miniPalette, "mini-recent");
            // These caches describe the card just replaced; -1 and null match no real state, so
            // the next refresh draws into the new card.
            shownMiniRecent = -1;
            shownMiniColor = null;
            // The old wells belonged to the removed card.
            miniWells.Clear();
            Ghost(miniPalette, "mini-divider");
            miniTool = Button(miniPalette, "mini-tool",
                () => ToggleTray("tools"), Loc.T("atelier.tools"));
            miniTool.name = "mini-tool";
            miniToolIcon = Icon(miniTool, Glyph.Pen, 22, null);
            miniInk = null;
            Ghost(miniTool, "mini-tool-ring");
            // Tips are hover prose with no body on touch — but desktop learns by
            // hovering BY DESIGN, and this bubble (just built, on top) is EXACTLY
            // the desktop point: it asked for something to touch.
            if (!PlatformRuntime.Mobile) Tip(miniPalette, Loc.T("tutorial.desktop.1"));
            shownColor = null;
            shownBenchTool = null;
            // Only entering the screen or an animated tray change slides the card in; other
            // rebuilds place it still.
            if (entering || animateTray)
                Motion.Enter(miniPalette, new Vector2(-36, 0), 1, 0, 500);
        }

        Button MiniWell(VisualElement parent, string code)
        {
            var color = Hex(code);
            // Declared first so the click lambda can compare against this very button.
            Button well = null;
            // A tap that ends a long press does not also set the colour.
            well = Button(parent, "mini-well",
                () =>
                {
                    // Clearing longPressed swallows just the one tap that ends the press.
                    if (longPressed == well) { longPressed = null; return; }
                    app.Brush.color = color;
                    RefreshColor();
                },
                Loc.T("colors.well.tip", "code", "#" + code));
            well.name = "Mini " + code;
            Ghost(well, "mini-dot").style.backgroundColor = color;
            // The NATURE belongs to the well, not the colour: an emerald that came
            // from DIPPING wet still comes out wet, and a minted one comes out paint
            // the moment it is tapped — same as the picker's favourite wells.
            BaseCoatPress(well, color);
            return well;
        }

        void BrushSheet(bool entering)
        {
            // Cleared before anything else so no field points into the previous sheet, even when
            // no sheet is built.
            sheetDial = null;
            sheetScroll = null;
            sheetSummary = null;
            shownSummary = null;
            summaryInputs = null;
            // With the tools tray open there is no brush sheet at all, and SheetOpen reads false.
            if (openTray == "tools") { brushSheet = null; return; }
            var open = openTray == "brush";
            // Only the open sheet is a card; the closed one is a bare host for the handle.
            var sheet = brushSheet = open
                ? Box(root, "brush-sheet open card-green soft")
                : Ghost(root, "brush-sheet");
            sheet.name = "brush-sheet";
            if (!open)
            {
                // The deep collapsed sheet still says WHAT sits underneath it.
                var handle = sheetHandle = Button(sheet, "sheet-handle", () => ToggleTray("brush"),
                    Loc.T("atelier.brush") + "\n" + Loc.T("tutorial.mobile.3"));
                handle.name = "sheet-handle";
                var pill = Ghost(handle, "sheet-pill");
                Icon(pill, Glyph.Sliders, 16, null, true);
                sheetSummary = Text(pill, "", "sheet-summary");
                Before(Icon(pill, Glyph.CaretUp, 14, "muted", true), 10);
                After(pill[0], 10);
                // -1: an upward drag opens the sheet.
                SheetDrag(handle, -1);
                if (entering || animateTray)
                    Motion.Enter(sheet, new Vector2(0, 12), 1, entering ? 180 : 0, 500);
                // Closed, the sheet is just this bead: no scrolling column, no dial,
                // and none of the open sheet's callbacks, which a released gesture would
                // otherwise still drive while the bead is meant to be inert.
                brushCard = null;
                return;
            }
            sheetScroll = new ScrollView(ScrollViewMode.Vertical)
                { horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                  verticalScrollerVisibility = ScrollerVisibility.Hidden };
            sheetScroll.AddToClassList("sheet-scroll");
            sheet.Add(sheetScroll);
            var grab = sheetHandle = Button(sheet, "sheet-close", () => ToggleTray("brush"),
                Loc.T("common.close"));
            // Both states name their handle "sheet-handle", so a lookup by name finds whichever
            // one exists.
            grab.name = "sheet-handle";
            Icon(grab, Glyph.CaretDown, 18, null, true);
            // 1: a downward drag closes the sheet.
            SheetDrag(grab, 1);
            brushCard = sheet;
            SheetBrush(sheet);
            if (!sheetPoseSaved) { sheetPose = app.Orbit.SavePose(); sheetPoseSaved = true; }
            // Once its height is LAID OUT, frame the art in the clear area beside it:
            // opening the sheet used to leave the drawing hidden behind it.
            // A geometry event, not an update-loop scan.
            sheet.RegisterCallback<GeometryChangedEvent>(_ => FrameBesideSheet());
            if (entering || animateTray)
                Motion.Enter(sheet, new Vector2(0, 36), 1, 0, 500);
        }

        void SheetDrag(Button handle, int way)
        {
            // Dragging DOWN closes (way=1); UP opens (way=-1), away from the bench.
            var from = float.NaN;
            // Trickle-down runs before any child's handler, so the press is always recorded. NaN
            // means no press is being tracked.
            handle.RegisterCallback<PointerDownEvent>(e => from = e.position.y, TrickleDown.TrickleDown);
            handle.RegisterCallback<PointerMoveEvent>(e =>
            {
                // way turns the delta's sign into the wanted direction. With way -1, moving up 14
                // gives (-14)(-1) = 14, which toggles.
                if (float.IsNaN(from) || (e.position.y - from) * way < SheetDragUnits) return;
                // Reset before toggling, so one drag toggles only once, even if more moves follow.
                from = float.NaN;
                ToggleTray("brush");
            });
            handle.RegisterCallback<PointerUpEvent>(_ => from = float.NaN);
        }

        void SheetBrush(VisualElement sheet)
        {
            // A closed sheet has no scroll column to fill.
            if (sheetScroll == null) return;
            sheetScroll.Clear();
            ForgetStamps();
            stampSection = app.Brush.tool == PaintTool.Stamp;
            // Only the stamp builds the rotation row, and the floor note only holds
            // a label while the stamp is the brush: null both when it goes so every
            // reader falls to a group's no-op paths instead of touching an element
            // the tool has removed.
            rotationSlider = null;
            sizeFloor = null;
            shownFloor = -1;
            // Records the tool whose edge these sliders were built for.
            edgeTool = app.Brush.tool;
            if (stampSection)
            {
                // The faces scroll apart in a stamp; the settings below keep their place.
                var stampSettings = Ghost(sheetScroll, "sheet-stamps");
                StampPicker(stampSettings);
                // Built before the sliders, and shown only while the brush has a size floor.
                sizeFloor = Text(stampSettings, Loc.T("brush.size.floor"),
                    "slider-note w700 wrap");
                sizeFloor.name = "size-floor";
                // Shown only while the brush has a size floor.
                sizeFloor.style.display = app.Brush.Floor > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            }
            var columns = Ghost(sheetScroll, "sheet-columns");
            var feel = Ghost(columns, "sheet-column");
            var gear = Ghost(columns, "sheet-column gx");
            sizeSlider = SliderRow(feel, Glyph.Circle, false, "blue", "blue", Loc.T("brush.size"),
                BrushSettings.MinRadius, BrushSettings.MaxRadius, app.Brush.EffectiveRadius, Centimetres,
                v => app.Brush.radius = v, false, SizeTip, "mini-icon", true);
            opacitySlider = SliderRow(feel, Glyph.Drop, false, "green", "green", Loc.T("brush.opacity"),
                0.05f, 1f, app.Brush.opacity, Percent, v => app.Brush.opacity = v,
                tip: Loc.T("brush.opacity.tip"));
            // The hand shows the dial's OWN edge: the label reads the edge the
            // current tool actually paints with.
            hardnessSlider = SliderRow(feel, Glyph.CircleHalf, false, "pink", "pink", Loc.T("brush.hardness"),
                BrushSettings.MinHardness, BrushSettings.MaxHardness, app.Brush.hardness,
                v => Percent(BrushSettings.Edge(app.Brush.tool, v)),
                v => app.Brush.hardness = v,
                tip: Loc.T("brush.hardness.tip", "limit", Percent(BrushSettings.SoftHardness)));
            if (stampSection)
                rotationSlider = SliderRow(feel, Glyph.Clockwise, true, "purple", "purple", Loc.T("brush.rotation"),
                    -180f, 180f, Wrap(app.Brush.rotation), Degrees,
                    v => app.Brush.rotation = v, tip: RotationTip);
            mirrorSwitch = new ToySwitch(IconTile(Glyph.Mirror, false, "purple", "purple", "mini-icon", 15),
                Loc.T("brush.mirror"), app.Brush.mirror, v => app.Brush.mirror = v);
            Tip(mirrorSwitch, MirrorTip);
            feel.Add(mirrorSwitch);

            var views = Ghost(gear, "sheet-views");
            Views(views, 20);
            // Found AFTER Views built it.
            sheetDial = views.Q(null, "view-grid");
            Tip(views, Loc.T(PlatformRuntime.Mobile ? "tutorial.mobile.2" : "tutorial.desktop.2"));
            var lockRow = new ToySwitch(IconTile(Glyph.Bucket, false, "purple", "purple", "mini-icon", 15),
                Loc.T("brush.lock_part"), app.Brush.lockRegion,
                v => { app.Brush.lockRegion = v; app.Brush.lockedRegion = 0; });
            lockRow.name = "lock-region";
            Tip(lockRow, Loc.T("brush.region.lock_hint"));
            gear.Add(lockRow);
            // The switch's label is kept with the sheet, so touching the words does
            // not close the tray like tapping the canvas.
            Keep(lockRow.Q<Label>(null, "switch-label"), gear, 1, new KeepGroup { container = sheet });
            neutralSwitch = new ToySwitch(IconTile(Glyph.DropHalf, false, "muted", "neutral", "mini-icon", 15),
                Loc.T("brush.neutral"), app.Neutral, v => app.Neutral = v);
            Tip(neutralSwitch, Loc.T("brush.neutral.tip"));
            gear.Add(neutralSwitch);
        }

        /// <summary>Frame the puppet in the open sheet's clear area: the art between
        /// the canvas roof (the top strip's bottom) and the sheet's bottom edge, and
        /// between its siblings, centred horizontally there (half the set on a wide
        /// window, the whole width on a narrow one).
        /// Geometry-rooted, not Update-rooted: the sheet lays out after its own
        /// geometry event, so this catches its final height the same frame.</summary>
        void FrameBesideSheet()
        {
            // Skips a detached sheet, a tray that changed, or a sheet not yet laid out (NaN
            // height).
            if (brushSheet?.panel == null || openTray != "brush"
                || float.IsNaN(brushSheet.layout.height)) return;
            var screen = document.rootVisualElement.worldBound;
            // A zero-sized root would make the division below by width or height meaningless.
            if (screen.width < 1 || screen.height < 1) return;
            var set = root.worldBound;
            var top = set.yMin + 64;               // SetTopBar's 54 bar, its 6 inset, 4 breath
            // layout is relative to root, so adding the set's top gives a world y.
            var bottom = set.yMin + brushSheet.layout.yMax;   // the sheet's own bottom edge
            var left = set.xMin + 8;
            var right = set.xMax - 8;
            // The siblings bound the strip: the sheet and the mini-palette each
            // close off the side of the set they sit on, so the art's space is
            // between them, not from the set's own edges.
            foreach (var sibling in new[] { brushSheet, miniPalette })
            {
                if (sibling?.panel == null || float.IsNaN(sibling.layout.width)) continue;
                var s = sibling.layout;
                // A sibling centred in the left half limits the left edge, any other limits the
                // right, each with an 8-unit gap.
                if (s.center.x < root.layout.width / 2) left = Mathf.Max(left, set.xMin + s.xMax + 8);
                else right = Mathf.Min(right, set.xMin + s.xMin - 8);
            }
            // Strips narrower or shorter than 20 units are left unframed, and the camera stays
            // put.
            if (bottom - top < 20 || right - left < 20) return;
            // Normalised rect with y measured from the bottom. On a 1000-tall screen, a bottom
            // edge at 700 gives y = 0.3.
            app.Orbit.FrameContent(new Rect(
                (left - screen.xMin) / screen.width,
                (screen.yMax - bottom) / screen.height,
                (right - left) / screen.width,
                (bottom - top) / screen.height));
        }
    }
}
