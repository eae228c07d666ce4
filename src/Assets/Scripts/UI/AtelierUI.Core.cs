using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Accessibility;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    /// <summary>
    /// The core of AtelierUI: its state, the element helpers every screen is written with, the
    /// definition tables, and Build, which puts the screen for the app's state on the document.
    /// </summary>
    public sealed partial class AtelierUI : MonoBehaviour, AtelierUI.LayoutAware
    {
        /// <summary>A screen that can take its layout decisions again once it has seen what fits.</summary>
        public interface LayoutAware
        {
            void Relayout();
        }

        public UIDocument document;
        public AtelierApp app;

        // === State ===================================================

        VisualElement root;
        /// <summary>
        /// Screen size and safe area as of the last build.
        /// </summary>
        int lastWidth, lastHeight;
        Rect lastSafeArea;
        bool built, prefsChanged, enteringScreen, animateTray;
        AppScreen builtState;
        Phrase entryStatus;
        string twoColumns;
        Vector2 selectionScroll;
        StyleSheet paletteOverride;
        VisualElement launchVeil;

        // Chrome, dialogs and settings.
        VisualElement brandRow, settingsTile, statusChip, modal, settings;
        Label statusText, statusIcon, tipLabel, saveProblem;
        IVisualElementScheduledItem tipTimer;
        Action reopen;
        bool settingsOpen, penShown;
        Phrase exported;
        (string name, string entry, float until) trashed;

        // Home and its shelves.
        Label homeMeta;
        Func<string> homeMetaText;
        float homeMetaUntil;
        VisualElement shelfAnchor;
        string shelfTagId, shelfPressed;

        // Parental gate and tip jar.
        bool gateOpen, tipJarOpen;
        Action gateContinue;
        string gateIntroKey;
        Label gateQuestion, gateAnswer, gateStatus, tipJarStatus;
        Button tipJarRefresh, tipJarCheckout;

        // Selection, gallery and their preview.
        string selectedBlank, activeShelf, displayedId, displayedGeneration;
        VisualElement previewCard, previewDetail, partChips, galleryGrid, tileMenu, tileMenuShade;
        Label previewName, previewDescription, partsEyebrow;
        ScrollView puppetScroll, jumpStrip;
        List<StoredCreation> galleryItems;
        IPanel focusPanel;
        bool keyboardNavigation;

        // The workbench.
        VisualElement paletteHost, currentColor, actionBar, brushCard, viewCard, saveButton;
        Label toolTag, history, viewChip, challengeCount, sizeFloor, hardnessKeys;
        Button undoButton, redoButton, toolsToggle, helpButton;
        ToySlider sizeSlider, opacitySlider, hardnessSlider, rotationSlider;
        ToySwitch neutralSwitch, mirrorSwitch, lockRow;
        bool? shownSoft;
        PaintTool? edgeTool, shownTool, hintTool;
        bool stampSection, challengesOpen, autosaveHeard, hintLock;
        VisualElement stampFlyout, stampTray, saveChip, recentRow, longPressed, challengePill, pillRows;
        string shownStamp, stampGroup, shownChip, shownRecentColor, dippedColor, shownColor, shownView;
        Label saveChipText, saveChipIcon, pillLabel, partLine;
        int shownChipFailures, shownFailures;
        float savingUntil;
        Phrase newsShown, shownStatus;
        Color? recentColorInput, colorInput;
        IVisualElementScheduledItem longPress;
        TextField mixerHex, hex;
        ProgressRing progressRing;
        (int region, string doll, int language)? partInputs;
        (PaintTool, string, int, string)? shownRegion;
        SaveState shownSave;

        // The colour popover.
        VisualElement colorPop, colorShade, colorTile, shelfBox;
        Label colorCode, saveIcon, saveLabel;
        Button saveColor;
        ColorPicker picker;
        OrbitCamera.Pose colorPose;
        bool colorPoseSaved;

        // Cursor ring, stroke feedback and kept lines.
        VisualElement cursorRing, cursorCore, cursorGhost, keptRoot;
        EchoRing cursorEcho;
        bool pointerHidden, feedbackHooked;
        IVisualElementScheduledItem keptLines;

        // Screen handover.
        VisualElement leavingCandidate, leavingRoot;
        AppScreen? leavingFrom;

        // Toast and tour.
        VisualElement toastPiece, tourCard, tourContent;
        Label toastCopy, tourNumber, tourTitle, tourBody, tourNextLabel;
        Phrase toastPhrase;
        float toastUntil, radiusFrom, radiusShown;
        int tourStep, tourStrokes;
        bool tourPlaced, tourOpenedSheet;
        string tourView;
        SpotlightVeil tourVeil;
        Rect holeFrom, holeShown;
        Vector2 cardFrom, cardShown;

        // Photo booth.
        VisualElement photoCard, photoGuide, photoDim, photoLine, photoChip;
        Label photoChipIcon, photoChipText;
        OrbitCamera.Pose photoPose;
        bool photoPoseSaved, photoFitted, guidePortrait;
        Rect photoFramedCrop, guideNow;
        int guideRun;

        // Phone audit.
        PhoneLayoutReport phoneReport;
        string shownScreen;
        int shownSince;

        // === Constants and tables ====================================

        const int SearchAfter = 12;                 // the gallery offers a search past this many creations
        const float PopMilliseconds = 320f, PressedFill = 0.6f, MinimumText = 13f, PointDpi = 163f;
        const float BrowserLag = 80f, LandLag = 450f, RippleScale = 1.8f;
        const float ToastSeconds = 3.5f, ToastOutMilliseconds = 250f;
        const float TourRiseMilliseconds = 350f, TourMoveMilliseconds = 450f, TourDelaySeconds = 0.6f;
        const float EntranceMilliseconds = 500f, TourWideCard = 440f;
        const float ChallengePillWidth = 200f, ChallengeOpenWidth = 300f, SavingHold = 0.8f;
        const float LaunchMilliseconds = 1200f;
        const string TourDoneKey = "tourDone", LegacyTutorialKey = "tutorialSeen";
        // No tutorial narrates a verification run.
        const bool HintsInVerification = false;

        static readonly (PaintTool tool, string name, string glyph, string ink, string tone, string tip)[] ToolDefs =
        {
            (PaintTool.Marker, "tool.marker", Glyph.Pen, "blue", "blue", "tool.marker.tip"),
            (PaintTool.SoftBrush, "tool.soft_brush", Glyph.Brush, "pink", "pink", "tool.soft_brush.tip"),
            (PaintTool.Eraser, "tool.eraser", Glyph.Eraser, "orange", "orange", "tool.eraser.tip"),
            (PaintTool.Picker, "tool.picker", Glyph.Eyedropper, "green", "green", "tool.picker.tip"),
            (PaintTool.RegionFill, "tool.fill", Glyph.Bucket, "purple", "purple", "tool.fill.tip"),
            (PaintTool.Stamp, "tool.stamp", Glyph.Stamp, "gold", "gold", "tool.stamp.tip"),
        };

        // Three, one a bit of the challenge mask.
        static readonly (string key, string tip, string icon, string hue)[] ChallengeDefs =
        {
            ("challenge.colors", "challenge.colors.tip", Glyph.Palette, "blue"),
            ("challenge.sides", "challenge.sides.tip", Glyph.Turn, "green"),
            ("challenge.flower", "challenge.flower.tip", Glyph.Flower, "pink"),
        };

        // The view dial, three to a row; a null facet leaves its cell empty.
        static readonly (string facet, string icon, bool bold, string help)[] DialDefs =
        {
            (null, null, false, null), ("Top", Glyph.CaretUp, true, "view.top.tip"), ("Zoom in", Glyph.ZoomIn, false, "view.zoom_in.tip"),
            ("Left", Glyph.CaretLeft, true, "view.left.tip"), ("Front", Glyph.Smiley, false, "view.front.tip"), ("Right", Glyph.CaretRight, true, "view.right.tip"),
            ("Reset", Glyph.Crosshair, false, "view.reset.tip"), ("Back", Glyph.Turn, true, "view.back.tip"), ("Zoom out", Glyph.ZoomOut, false, "view.zoom_out.tip"),
        };

        static readonly (GallerySort sort, string key)[] SortDefs =
        {
            (GallerySort.Recent, "gallery.sort.recent"), (GallerySort.Name, "gallery.sort.name"), (GallerySort.Blank, "gallery.sort.blank"),
        };

        static readonly (string labelKey, string tipKey, Color color)[] BackdropDefs =
        {
            ("photo.background.cream", "photo.background.cream.tip", new Color(0.97f, 0.94f, 0.87f)),
            ("photo.background.sky", "photo.background.sky.tip", new Color(0.78f, 0.88f, 0.96f)),
            ("photo.background.blush", "photo.background.blush.tip", new Color(0.98f, 0.84f, 0.85f)),
            ("photo.background.ink", "photo.background.ink.tip", new Color(0.16f, 0.17f, 0.22f)),
        };

        static readonly (string finish, string labelKey, string tipKey)[] FinishDefs =
        {
            (CreationFinish.Bisque, "photo.finish.bisque", "photo.finish.bisque.tip"),
            (CreationFinish.Satin, "photo.finish.satin", "photo.finish.satin.tip"),
            (CreationFinish.Gloss, "photo.finish.gloss", "photo.finish.gloss.tip"),
        };

        static readonly (PhotoLight light, string labelKey)[] LightDefs =
        {
            (PhotoLight.Daylight, "photo.light.daylight"), (PhotoLight.Lamp, "photo.light.lamp"), (PhotoLight.Studio, "photo.light.studio"),
        };

        // Upper case, as ColorUtility writes them, so a well knows the brush's colour as its own.
        static readonly string[] PaletteColors =
        {
            "E63946", "F4A261", "F9C74F", "90BE6D", "43AA8B", "4D96FF",
            "7B61FF", "F15BB5", "8D5524", "FFFFFF", "8A8F98", "1D1D1D",
        };

        static readonly IReadOnlyDictionary<string, string> PoseNames = new Dictionary<string, string>
        {
            ["neutral"] = "photo.pose.neutral", ["wave"] = "photo.pose.wave", ["hooray"] = "photo.pose.hooray",
            ["tilt"] = "photo.pose.tilt", ["sit"] = "photo.pose.sit", ["bow"] = "photo.pose.bow",
        };

        // Largest first: a kept line steps down to the first size below its own.
        static readonly float[] TypeScale = { 32f, 28f, 24f, 22f, 20f, 18f, 16f, 15f, 14f, 13f, 12f, 11f, 10f };

        // The cursor and stroke feedback; never a layout problem.
        static readonly string[] PointerPieces =
        {
            "cursor-ring", "cursor-ghost", "cursor-core", "cursor-echo", "stroke-ripple", "stroke-echo", "stamp-pop", "stamp-puff", "check-burst",
        };

        /// <summary>
        /// Read once per run, when the class is first used.
        /// </summary>
        static readonly (string name, float width, float height, float dpi, float cutLeft, float cutTop)? PhonePreview = ReadPhonePreview();

        // === What the app, the input and the verification passes read ===

        /// <summary>True while the compact (tablet or phone) layout is in use.</summary>
        public bool Compact { get; private set; }

        /// <summary>A capture size that stands in for the window's size in layout; null for the window.</summary>
        public static Vector2Int? FixedScreen { get; set; }

        /// <summary>Takes the phone audit's screenshot at the given path, where a pass provides one.</summary>
        public static Action<string> Snapshot;

        public bool ColorsOpen => colorPop != null;
        public bool DialogOpen => modal != null;
        public bool SettingsOpen => settingsOpen;
        public string OpenTray => openTray;
        public ColorPicker Picker => picker;

        /// <summary>A pinned cursor position for verification; null follows the pointer.</summary>
        public Vector2? RingPointer { get; set; }

        /// <summary>True while a text field has the keyboard, so shortcuts leave the typing alone.</summary>
        public bool Typing => root?.panel?.focusController?.focusedElement is VisualElement focused
            && (focused is TextField || focused.GetFirstAncestorOfType<TextField>() != null);

        /// <summary>The code in the visible hex box, without its #.</summary>
        public string HexText => mixerHex?.value ?? colorCode?.text.TrimStart('#') ?? hex?.value.TrimStart('#');

        /// <summary>The colour the swatch shows.</summary>
        public Color SwatchColor => (colorTile ?? currentColor)?.style.backgroundColor.value ?? Color.clear;

        /// <summary>
        /// Whether UI covers a screen point (pixels, lower left origin), so paint, orbit and shelf
        /// picking leave it alone. The press that dismissed the colour popover counts as covered too.
        /// </summary>
        public bool Blocks(Vector2 screen)
        {
            // The shades under a dialog, the colour popover and the tile menu take the whole screen.
            if (modal != null || colorShade != null || tileMenuShade != null || dismissedFrame == Time.frameCount) return true;
            IPanel panel = root?.panel;
            if (panel == null) return false;
            // The screen point has a lower-left origin and counts pixels, while the panel counts
            // points from the top left, so y is flipped and both are divided by the panel's scale;
            // the Max keeps a zero scale from dividing by zero. With a screen height of 1000 and a
            // scale of 2, the screen point (200, 100) picks at (100, 450).
            VisualElement hit = panel.Pick(new Vector2(screen.x, ScreenHeight - screen.y) / Mathf.Max(0.001f, panel.scaledPixelsPerPoint));
            // A pick that lands on the safe root or the document's own root has found no piece, so
            // the point counts as open for painting.
            return hit != null && hit != root && hit != document.rootVisualElement;
        }

        /// <summary>A sheet laid over the app's palette tokens; it survives rebuilds, and the caller owns it.</summary>
        public StyleSheet PaletteOverride
        {
            get => paletteOverride;
            set
            {
                // The old override comes off before the new one goes on, so the document never
                // holds two. A null value just removes the current one.
                var sheets = document.rootVisualElement.styleSheets;
                if (paletteOverride != null) sheets.Remove(paletteOverride);
                paletteOverride = value;
                if (value != null) sheets.Add(value);
                // The new tokens can change radii and sizes, so every plate is matched to its
                // piece again.
                RefreshPlates();
            }
        }

        /// <summary>Opens a compact tray ("tools" or "brush"), or closes the one named if it is open.</summary>
        public void ToggleTray(string tray)
        {
            CloseColors();
            // The empty string means no tray is open, so naming the open tray closes it.
            openTray = openTray == tray ? "" : tray;
            // Set only around this Build, so only a tray toggled by the player animates.
            animateTray = true;
            Build();
            animateTray = false;
        }

        /// <summary>Opens or closes the settings page.</summary>
        public void ToggleSettings(bool open)
        {
            // Asking for the state already shown does nothing, so the page is not placed twice.
            if (open == settingsOpen) return;
            settingsOpen = open;
            HideTip();
            if (open)
            {
                CloseColors();
                // Before the first build there is no root; settingsOpen stays true, and Build puts
                // the page on.
                if (root != null) Settings(true);
                return;
            }
            if (settings != null) Unplace(settings);
            settings = null;
            ForgetSettings();
        }

        // === Element helpers =========================================

        static void Classes(VisualElement element, string classes)
        {
            if (string.IsNullOrEmpty(classes)) return;
            // Split drops empty pieces, so a null ink or tone that leaves a double or trailing
            // space adds no empty class.
            foreach (string name in classes.Split(' ', StringSplitOptions.RemoveEmptyEntries)) element.AddToClassList(name);
        }

        /// <summary>A layout element that lets presses through to what is under it.</summary>
        VisualElement Ghost(VisualElement parent, string classes)
        {
            var ghost = new VisualElement { pickingMode = PickingMode.Ignore };
            Classes(ghost, classes);
            parent.Add(ghost);
            return ghost;
        }

        /// <summary>A piece that takes presses, so it blocks painting under it; a soft one stands on a plate.</summary>
        VisualElement Box(VisualElement parent, string classes)
        {
            var box = new VisualElement();
            Classes(box, classes);
            parent.Add(box);
            Plate(box);
            return box;
        }

        /// <summary>A card that scrolls, for layouts whose content outgrows the screen.</summary>
        ScrollView Tray(string classes)
        {
            var tray = new ScrollView(ScrollViewMode.Vertical)
            { horizontalScrollerVisibility = ScrollerVisibility.Hidden, verticalScrollerVisibility = ScrollerVisibility.Hidden };
            Classes(tray, classes);
            root.Add(tray);
            Plate(tray);
            return tray;
        }

        // The plate sits just behind its piece and follows its motion and its geometry.
        void Plate(VisualElement piece)
        {
            // Only pieces with the "soft" class get a plate; others are left as they are.
            if (!piece.ClassListContains("soft")) return;
            var plate = new VisualElement { pickingMode = PickingMode.Ignore };
            plate.AddToClassList("plate");
            plate.style.position = Position.Absolute;
            // Inserted at the piece's own index, so the plate comes just before it among its
            // siblings and draws behind it. The piece must already have a parent, which is why Box
            // and Tray add it before calling this.
            piece.parent.Insert(piece.parent.IndexOf(piece), plate);
            plates[piece] = plate;
            Motion.Follow(piece, plate);
            // Each geometry change moves the plate again, so it follows the piece through every
            // later layout pass.
            piece.RegisterCallback<GeometryChangedEvent>(_ => PlacePlate(piece, plate));
        }

        static void PlacePlate(VisualElement piece, VisualElement plate)
        {
            Rect box = piece.layout;
            // Before its first layout pass a piece's width is NaN. The plate is left alone until
            // real numbers arrive, and the next geometry change places it.
            if (float.IsNaN(box.width)) return;
            plate.style.left = box.x;
            plate.style.top = box.y;
            plate.style.width = box.width;
            plate.style.height = box.height;
            IResolvedStyle look = piece.resolvedStyle;
            plate.style.borderTopLeftRadius = look.borderTopLeftRadius;
            plate.style.borderTopRightRadius = look.borderTopRightRadius;
            plate.style.borderBottomLeftRadius = look.borderBottomLeftRadius;
            plate.style.borderBottomRightRadius = look.borderBottomRightRadius;
        }

        /// <summary>Puts every plate back in step with its piece, after a change of palette or style.</summary>
        public void RefreshPlates()
        {
            foreach (var (piece, plate) in plates) PlacePlate(piece, plate);
        }

        /// <summary>Takes a placed piece away together with its plate.</summary>
        void Unplace(VisualElement piece)
        {
            piece.RemoveFromHierarchy();
            if (plates.Remove(piece, out VisualElement plate)) plate.RemoveFromHierarchy();
        }

        Label Text(VisualElement parent, string text, string classes)
        {
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            Classes(label, classes);
            parent.Add(label);
            return label;
        }

        /// <summary>A glyph from the icon font; bold draws it in the bold weight.</summary>
        Label Icon(VisualElement parent, string glyph, float size, string ink = null, bool bold = false)
        {
            Label icon = Text(parent, glyph, "icon " + ink + (bold ? " bold" : ""));
            icon.style.fontSize = size;
            return icon;
        }

        /// <summary>A tinted tile holding one glyph; not yet parented.</summary>
        VisualElement IconTile(string glyph, bool bold, string ink, string tint, string iconClass, float size)
        {
            var tile = new VisualElement();
            Classes(tile, iconClass + " tint-" + tint);
            Icon(tile, glyph, size, ink, bold);
            return tile;
        }

        Button Button(VisualElement parent, string classes, Action action, string tip = null)
        {
            var button = new ToyButton(action);
            Classes(button, classes);
            parent.Add(button);
            if (tip != null) Tip(button, tip);
            return button;
        }

        /// <summary>A button with an icon and a kept label.</summary>
        Button Pill(VisualElement parent, string classes, string glyph, string label, float size, string labelClasses, Action action,
            string accent = null, bool bold = false, float gap = 8f, int steps = 1, bool iconOnly = false)
        {
            Button button = Button(parent, classes, action);
            After(Icon(button, glyph, size, accent, bold), gap);
            Keep(Text(button, label, labelClasses), button, steps, null, 0, iconOnly, null, false);
            return button;
        }

        Button Round(VisualElement parent, string classes, string glyph, float size, bool bold, Action action, string tip)
        {
            Button button = Button(parent, "round " + classes, action, tip);
            Icon(button, glyph, size, null, bold);
            return button;
        }

        VisualElement Check(VisualElement parent, string classes, float size, bool on)
        {
            VisualElement check = Ghost(parent, classes);
            Icon(check, Glyph.Check, size, null, true);
            check.EnableInClassList("done", on);
            return check;
        }

        /// <summary>The row item index goes into, starting a new row every columns items.</summary>
        VisualElement Cell(VisualElement grid, int index, int columns)
        {
            // A row starts at every multiple of columns, and also when the grid is still empty.
            // Rows after the first get "gy". With three columns, indexes 0, 3 and 6 each start a
            // row. Cells must be asked for in index order, since the answer is always the last
            // row.
            if (index % columns == 0 || grid.childCount == 0) Ghost(grid, "grid-row" + (index > 0 ? " gy" : ""));
            return grid[grid.childCount - 1];
        }

        /// <summary>
        /// Every cell but the first in its row gets the horizontal gap class: with three columns,
        /// index 4 gives " gx" and index 3 gives "".
        /// </summary>
        static string Gx(int index, int columns) => index % columns == 0 ? "" : " gx";

        /// <summary>Mirrors a directional glyph in a right-to-left layout.</summary>
        static T Flip<T>(T element) where T : VisualElement
        {
            element.EnableInClassList("flip", Loc.RightToLeft);
            return element;
        }

        /// <summary>A gap on the side the reading starts from.</summary>
        static void Before(VisualElement element, float gap)
        {
            if (Loc.RightToLeft) element.style.marginRight = gap;
            else element.style.marginLeft = gap;
        }

        /// <summary>A gap on the side the reading goes on to.</summary>
        static void After(VisualElement element, float gap)
        {
            if (Loc.RightToLeft) element.style.marginLeft = gap;
            else element.style.marginRight = gap;
        }

        // --- The other forms callers use -----------------------------

        Label Keep(Label label, int limit, Action with) => Keep(label, null, 1, null, limit, false, with, false);

        Label Keep(Label label, int spacing, bool wrap) => Keep(label, null, spacing, null, 0, false, null, wrap);

        // A float, so a plain (label, box, steps) call still reaches the full form.
        Label Keep(Label label, VisualElement box, float flex)
        {
            label.style.flexGrow = flex;
            return Keep(label, box, 1, null, 0, false, null, false);
        }

        Label Keep(Label label, VisualElement box, int steps, bool keepSized) =>
            Keep(label, keepSized ? null : box, steps, null, 0, false, null, false);

        VisualElement Dialog(string title, string glyph, bool bold = false) => Dialog(title, glyph, bold, "ink", "");

        public void Confirm(string title, string message, string action, Action yes, string tone) =>
            Confirm(Phrase.Literal(title), Phrase.Literal(message), Phrase.Literal(action), Glyph.Trash, yes);

        ToySlider SliderRow(VisualElement parent, string glyph, bool bold, string ink, string tint, string name, float min, float max, float value,
            Func<float, string> format, Action<float> changed, string tip, string iconClass = "mini-icon", bool logarithmic = false) =>
            SliderRow(parent, glyph, bold, ink, tint, name, min, max, value, format, changed, false, tip, iconClass, logarithmic);

        /// <summary>Whether a label's unclipped probe fits the room the label was given.</summary>
        static bool Fits(Label probe, Label label, VisualElement box) =>
            float.IsNaN(probe.layout.width) || probe.layout.width <= Mathf.Max(label.layout.width, box.contentRect.width) + 0.5f;

        /// <summary>Holds a label inside its box, so Keep sizes it to the box rather than the box to it.</summary>
        void Fit(Label label, VisualElement box)
        {
            label.style.maxWidth = Length.Percent(100);
            label.style.flexShrink = 1f;
        }

        // === Small lookups ===========================================

        static int Count(bool[] flags)
        {
            int count = 0;
            foreach (bool flag in flags) if (flag) count++;
            return count;
        }

        string Progress(int done) => Loc.T("challenge.progress", "done", Loc.Integer(done), "total", Loc.Integer(ChallengeDefs.Length));

        // Bit 0: three colours; bit 1: both sides painted; bit 2: a flower stamped.
        int ChallengeMask()
        {
            CreationMetadata c = app.Creation;
            if (c == null) return 0;
            // Each challenge sets its own bit. Four colours, front marks but no back marks, and
            // one flower give 1 | 0 | 4 = 5. With no creation the mask is 0.
            return (c.usedColors.Count >= 3 ? 1 : 0) | (c.frontMarks > 0 && c.backMarks > 0 ? 2 : 0) | (c.flowerStamps > 0 ? 4 : 0);
        }

        bool[] ChallengeState()
        {
            int done = ChallengeMask();
            // In the order of ChallengeDefs, so index i here answers entry i there.
            return new[] { (done & 1) != 0, (done & 2) != 0, (done & 4) != 0 };
        }

        /// <summary>
        /// A code that does not parse gives white.
        /// </summary>
        static Color Hex(string code) => ColorUtility.TryParseHtmlString("#" + code, out Color color) ? color : Color.white;

        /// <summary>The key the player's keyboard prints for a shortcut.</summary>
        string Key(PaintInput.Shortcut shortcut) => app.Input.Label(shortcut);

        string ViewName(string view) => Loc.T("view." + view.ToLowerInvariant());

        // The desktop rail holds one tool a row; the caption sits level with the chosen one.
        float ToolTagTop(int index) => 14f + 60f * index;

        /// <summary>
        /// True only when keys are shown and their labels changed after the last build recorded
        /// them.
        /// </summary>
        bool KeysChanged => ShowKeys && app.Input.KeysVersion != keysShown;

        static StyleSheet Sheet => global::PuppetAtelier.Palette.Sheet;

        /// <summary>
        /// While FixedScreen is set it replaces the window's size everywhere these are read.
        /// </summary>
        static int ScreenWidth => FixedScreen?.x ?? Screen.width;
        static int ScreenHeight => FixedScreen?.y ?? Screen.height;

        string Smaller => Key(PaintInput.Shortcut.Smaller);
        string Larger => Key(PaintInput.Shortcut.Larger);
        string Left => Key(PaintInput.Shortcut.RotateLeft);
        string Right => Key(PaintInput.Shortcut.RotateRight);
        string UndoTip => Loc.T("atelier.undo.tip", "key", Key(PaintInput.Shortcut.Undo));
        // Redo has no key of its own: it is the undo key with Shift.
        string RedoTip => Loc.T("atelier.redo.tip", "key", Key(PaintInput.Shortcut.Undo));
        string SizeTip => Loc.T("brush.size.tip", "smaller", Smaller, "larger", Larger);
        string RotationTip => Loc.T("brush.rotation.tip", "left", Left, "right", Right);
        string MirrorTip => Loc.T("brush.mirror.tip", "key", Key(PaintInput.Shortcut.Mirror));
        string StampTip => Loc.T("brush.stamp.tip", "left", Left, "right", Right);
        string StampNote => Loc.T("tutorial.stamps.note", "left", Left, "right", Right);
        string ShortcutNote => Loc.T("settings.shortcuts.note", "smaller", Smaller, "larger", Larger,
            "undo", Key(PaintInput.Shortcut.Undo), "mirror", Key(PaintInput.Shortcut.Mirror), "left", Left, "right", Right);

        // Right-to-left scripts and enlarged text need the full line height between the bubble's lines.
        bool TucksBubbleLines => !Loc.RightToLeft && TextScale <= 1f;

        // === Build ===================================================

        /// <summary>
        /// Puts the screen for the app's state on the document. An open dialog, the parental gate
        /// with its question, the tip jar and the settings page are put back as they were.
        /// </summary>
        public void Build()
        {
            if (app == null || document == null) return;
            // Read before the old page is torn down, so the gate, the tip jar or a dialog open now
            // can be put back from these copies after the new screen is built.
            bool gate = gateOpen, tipJar = tipJarOpen;
            Action gateNext = gateContinue, dialog = reopen;
            string gateIntro = gateIntroKey;
            ScrollView list = previewCard as ScrollView ?? puppetScroll;
            // The list's offset is kept only when the screen being left is the selection, so
            // returning to it restores where the player had scrolled.
            if (built && builtState == AppScreen.Selection && list != null) selectionScroll = list.scrollOffset;
            // True on the first build and on any change of screen; a rebuild of the same screen
            // passes false, so entrances do not replay.
            bool entering = !built || builtState != app.State;

            TextScale = Prefs.TextScale(AccessibilitySettings.fontScale);
            // A phone preview is treated as mobile even on a desktop.
            LayoutTier tier = Tier(ScreenWidth, ScreenHeight, ScreenDpi, PlatformRuntime.Mobile || PhonePreview != null);
            Compact = tier.compact;
            Phone = tier.phone;
            Scale = tier.scale;
            lastWidth = ScreenWidth;
            lastHeight = ScreenHeight;
            lastSafeArea = Screen.safeArea;
            shownLanguage = Loc.Version;
            Motion.Enabled = !app.ReducedMotion;
            // The panel's scale follows the tier, so every point-sized style grows or shrinks with
            // it.
            if (document.panelSettings != null) document.panelSettings.scale = Scale;

            HideTip();
            CleanupPage(keepPreview: app.State == AppScreen.Gallery && builtState == AppScreen.Gallery);
            root?.RemoveFromHierarchy();

            VisualElement container = document.rootVisualElement;
            StyleSheet sheet = Sheet;
            // The app sheet is added once and stays across rebuilds.
            if (sheet != null && !container.styleSheets.Contains(sheet)) container.styleSheets.Add(sheet);
            if (paletteOverride != null)
            {
                // Last, so its tokens win.
                container.styleSheets.Remove(paletteOverride);
                container.styleSheets.Add(paletteOverride);
            }
            Fonts.Attach(document.panelSettings, Sheet);
            Fonts.Show(Loc.Locale);
            root = new VisualElement { name = "safe-root" };
            root.style.position = Position.Absolute;
            // SafeRect and the result are fractions of the screen from 0 to 1, turned into
            // percentages below.
            Rect safe = PlatformRuntime.SafeArea(SafeRect, ScreenWidth, ScreenHeight);
            root.style.left = Length.Percent(safe.x * 100f);
            // The safe rect's y rises from the bottom, while style top counts down from the top,
            // so top is the room left above yMax. A safe rect with y 0.04 and height 0.9 has yMax
            // 0.94, so the root starts 6% down and is 90% tall.
            root.style.top = Length.Percent((1f - safe.yMax) * 100f);
            root.style.width = Length.Percent(safe.width * 100f);
            root.style.height = Length.Percent(safe.height * 100f);
            root.EnableInClassList("compact", Compact);
            root.EnableInClassList("phone", Phone);
            root.EnableInClassList("rtl", Loc.RightToLeft);
            root.EnableInClassList("reduced", app.ReducedMotion);
            // Set besides the "rtl" class, so built-in controls reverse too, not only the styled
            // pieces.
            root.languageDirection = Loc.RightToLeft ? LanguageDirection.RTL : LanguageDirection.LTR;
            container.Add(root);
            HookFocus();

            BeginWorkbench(entering);
            Chrome();
            switch (app.State)
            {
                case AppScreen.Menu: Menu(entering); break;
                case AppScreen.Selection: SelectionBrowser(entering); break;
                case AppScreen.Gallery: Gallery(entering); UndoToast(); break;
                case AppScreen.Photo: Photo(entering); break;
                default: Bench(entering); break;
            }
            // Settings go on after the screen so they lie over it. After them comes at most one of
            // the gate, the tip jar or the saved dialog, with the gate taking precedence.
            if (settingsOpen) Settings(false);
            if (gate) GateDialog(false, gateNext, gateIntro);
            else if (tipJar) ShowTipJar();
            else dialog?.Invoke();
            // After the dialogs, so it sees everything this build has added.
            FinishWorkbench();

            built = true;
            builtState = app.State;
            // Taken only on entering, so a rebuild within a screen keeps the status it entered
            // with.
            if (entering) entryStatus = app.StatusPhrase;
            // After the labels above have asked for the keys, so asking does not call for another build.
            keysShown = app.Input.KeysVersion;
        }

        // The tip, the brand with the creation's name, the status chip and the top corner's buttons.
        void Chrome()
        {
            tipLabel = Text(root, "", "tip-label");
            tipLabel.name = "tip";
            tipLabel.style.position = Position.Absolute;
            tipLabel.style.display = DisplayStyle.None;

            brandRow = Ghost(root, "brand-row");
            VisualElement brand = Ghost(brandRow, "brand");
            Ghost(brand, "brand-mark");
            Text(brand, Loc.T("app.name"), "brand-name display");
            if (app.State == AppScreen.Atelier && app.Creation != null)
            {
                VisualElement pill = Box(brandRow, "name-pill card soft");
                pill.name = "name-pill";
                TextField field = NameEntry(app.Creation.name);
                field.name = "name-field";
                field.AddToClassList("name-field");
                pill.Add(field);
                NameField(field);
                SaveChip(pill);
            }

            statusChip = Box(root, "status-chip soft");
            statusChip.name = "chip";
            statusIcon = Icon(statusChip, Glyph.CheckCircle, Compact ? 14f : 16f, null, false);
            statusText = Text(statusChip, "", "status-text w700");

            // The gallery, the bench and the booth have no way home of their own.
            VisualElement nav = Ghost(root, "nav");
            // Home has no back button; the selection browser gets none here either.
            if (app.State == AppScreen.Atelier || app.State == AppScreen.Gallery || app.State == AppScreen.Photo)
                Flip(Round(nav, "home-btn btn-lime", Glyph.ArrowLeft, Compact ? 16f : 18f, true,
                    () => app.Show(AppScreen.Menu), Loc.T("common.back"))).name = "home";
            Button gear = Round(nav, "settings-btn btn-white", Glyph.Gear, Compact ? 18f : 20f, false,
                () => ToggleSettings(!settingsOpen), Loc.T("settings.title"));
            gear.name = "settings";
            settingsTile = gear;
        }

        // The atelier: a tool rail, the palette and a dock on the desktop; the chip, the mini palette
        // or the tools tray, and the brush sheet on a compact screen.
        void Bench(bool entering)
        {
            if (!Compact)
            {
                VisualElement left = Ghost(root, "bench-left");
                VisualElement tools = Box(left, "tools-card card soft");
                Tools(tools, 1, 26f);
                toolTag = Text(tools, "", "tool-tag display");
                toolTag.name = "tool-tag";
                ChallengePill(left);
                Palette(Box(root, "palette-card card soft"), 4);
                VisualElement dock = Ghost(root, "bench-dock");
                brushCard = Box(dock, "brush-card card soft");
                Brush(brushCard);
                viewCard = Box(dock, "view-card card soft");
                Views(viewCard, 20f);
            }
            else
            {
                ToolChip();
                if (openTray == "tools")
                {
                    VisualElement body = Ghost(Tray("tools-tray card soft"), "tray-body");
                    Tools(body, 3, 22f);
                    Palette(body, 6);
                }
                else MiniPalette(entering);
                BrushSheet(entering);
            }
            ActionBar();
        }

        /// <summary>The selection title needs more than its lines: its head stacks the title over the button.</summary>
        public void Relayout() => root?.Q(className: "selection-head")?.AddToClassList("stacked");

        // === Home ====================================================

        void ForgetHome()
        {
            homeMeta = null;
            homeMetaText = null;
            shelfAnchor = null;
            shelfTagId = shelfPressed = null;
        }

        /// <summary>Shows the name tag over a shelf figure, or hides it for null.</summary>
        public void PointShelf(string id)
        {
            // Null whenever there is no id, no page yet, no shelves, or no screen rect for the
            // figure; any of these hides the tag.
            Rect? rect = id == null || root == null || app.Shelves == null ? null : app.Shelves.ScreenRect(app.View, id, out _);
            if (rect == null)
            {
                if (shelfAnchor != null) shelfAnchor.style.display = DisplayStyle.None;
                shelfTagId = null;
                return;
            }
            if (shelfAnchor == null)
            {
                shelfAnchor = Ghost(root, "shelf-tag");
                shelfAnchor.name = "shelf-tag";
                shelfAnchor.style.position = Position.Absolute;
            }
            // The tag's text is rebuilt only for a new figure; the same id only moves it.
            if (id != shelfTagId)
            {
                string name = app.Shelves.Figure(id)?.name ?? "";
                shelfAnchor.Clear();
                // The name's characters are given to Fonts before the label shows it.
                Fonts.Cover(name);
                Text(shelfAnchor, Loc.Isolate(name), "shelf-tag-name display");
            }
            shelfTagId = id;
            Vector2 at = PanelPoint(new Vector2(rect.Value.center.x, rect.Value.yMax));
            shelfAnchor.style.left = at.x;
            shelfAnchor.style.top = at.y;
            shelfAnchor.style.display = DisplayStyle.Flex;
        }

        // === Selection ===============================================

        // A shelf's last row is padded out, so its cards keep the width of the full rows above.
        void PadShelfRow()
        {
            VisualElement grid = puppetScroll?.Children().LastOrDefault(e => e.ClassListContains("puppet-grid"));
            // With fewer than two rows the last row is the first one, so there is nothing to pad
            // it against.
            if (grid == null || grid.childCount < 2) return;
            VisualElement row = grid[grid.childCount - 1];
            // Spacers are added until the last row has as many cells as the first, so a row of 1
            // under rows of 3 gets 2 spacers.
            for (int i = row.childCount; i < grid[0].childCount; i++) Ghost(row, "puppet-wrap spacer gx");
        }

        // A name that cannot fit three across drops the browser to two, for this screen, language and text size.
        void DropToTwoColumns()
        {
            // The key joins language version, screen size and text scale, so the drop happens at
            // most once for each of these combinations, and only on a compact screen.
            string key = Loc.Version + ":" + ScreenWidth + "x" + ScreenHeight + ":" + TextScale;
            if (!Compact || twoColumns == key) return;
            twoColumns = key;
            // The rebuild goes to the panel's scheduler, not straight into Build, so the page is
            // not replaced from inside the call that noticed the overflow.
            root.schedule.Execute(Build);
        }

        void ScrollToShelf(string shelf)
        {
            ScrollView list = previewCard as ScrollView ?? puppetScroll;
            foreach ((string key, Label title, _) in shelfJumps)
                if (key == shelf) list?.ScrollTo(title);
        }

        // === Gallery =================================================

        void ShowGallery() => Build();

        /// <summary>The gallery search and the by-blank order, over names as the player reads them.</summary>
        private sealed class GalleryMatch
        {
            public Func<string, string> blankName;
            public string q;

            /// <summary>
            /// An empty query matches everything; otherwise the creation's name or its blank's name
            /// must contain it.
            /// </summary>
            public bool Matches(StoredCreation c) => q == "" || Has(c.metadata.name) || Has(blankName(c.metadata.dollId));

            /// <summary>
            /// Compared in the current culture, ignoring case, as the player reads the names.
            /// </summary>
            bool Has(string text) => text != null && text.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0;

            public int ByBlank(StoredCreation a, StoredCreation b)
            {
                int order = CompareText(blankName(a.metadata.dollId), blankName(b.metadata.dollId));
                // Creations on the same blank fall back to newest first.
                return order == 0 ? CompareNewestFirst(a, b) : order;
            }
        }

        void AskName(string title, string current, Action<string> named)
        {
            VisualElement body = Dialog(title, Glyph.TextAa, true, "ink", "");
            TextField field = NameEntry(current);
            field.AddToClassList("rename-field");
            body.Add(field);
            DialogButtons(body, Loc.T("gallery.rename.save"), "btn-yellow", () =>
            {
                // The value is read before the dialog closes, while the field still exists.
                string typed = field.value;
                CloseModal();
                named(typed);
            }, true);
            // Deferred, so the field is on the panel by the time it takes focus.
            field.schedule.Execute(() => field.Focus());
            // The reopen uses the text typed so far, so a rebuild does not lose the player's edit.
            reopen = () => AskName(title, field.value, named);
        }

        void TileMenuRow(string glyph, bool bold, string label, string name, Action action, string tone = null)
        {
            Button row = Button(tileMenu, "tile-menu-row " + tone, action);
            row.name = name;
            Icon(row, glyph, 16f, tone, bold);
            Text(row, label, "tile-menu-label w700");
        }

        // Under the tile's more button, or above it where there is no room; only moved when it must.
        void PlaceTileMenu(VisualElement anchor)
        {
            // NaN width means the menu has not been laid out yet, so its size is still unknown.
            if (tileMenu == null || root == null || float.IsNaN(tileMenu.layout.width)) return;
            // Once the anchor has left the panel, the menu is centred on the root.
            Rect at = anchor?.panel != null ? root.WorldToLocal(anchor.worldBound)
                : new Rect(root.layout.width / 2f, root.layout.height / 2f, 0f, 0f);
            Vector2 size = tileMenu.layout.size;
            // The menu lines up with the anchor's reading-end edge: its right edges meet in a
            // left-to-right layout, its left edges in right-to-left.
            float left = Loc.RightToLeft ? at.xMin : at.xMax - size.x;
            float top = at.yMax + 6f;
            // When the menu would run past an 8-point margin below, it opens above the anchor
            // instead. For a 180 by 120 menu in a 400 by 600 root, an anchor at y 550, 40 tall,
            // gives 596 below; 596 + 120 overruns 592, so top becomes 550 - 6 - 120 = 424.
            if (top + size.y > root.layout.height - 8f) top = at.yMin - 6f - size.y;
            // The upper bound never falls under 8, so a menu wider than the root still sits at the
            // left margin and Clamp gets a valid range.
            left = Mathf.Clamp(left, 8f, Mathf.Max(8f, root.layout.width - size.x - 8f));
            top = Mathf.Max(8f, top);
            // Style is written only on a move of more than half a pixel, so layout rounding does
            // not set off another layout pass.
            if (Mathf.Abs(tileMenu.layout.x - left) > 0.5f) tileMenu.style.left = left;
            if (Mathf.Abs(tileMenu.layout.y - top) > 0.5f) tileMenu.style.top = top;
        }

        // === Workbench ===============================================

        void NeutralRow(VisualElement card)
        {
            neutralSwitch = new ToySwitch(IconTile(Glyph.DropHalf, false, "muted", "neutral", "mini-icon", 15f),
                Loc.T("brush.neutral"), app.Neutral, v => app.Neutral = v);
            Tip(neutralSwitch, Loc.T("brush.neutral.tip"));
            card.Add(neutralSwitch);
        }

        // The number keys turn the views; the card says so where keys are shown.
        void ViewHead(VisualElement head)
        {
            // Localized digits, so the range reads in the player's script.
            if (ShowKeys) Text(head, Loc.Integer(1) + "–" + Loc.Integer(5), "slider-keys w700");
        }

        // No RecordAction: wiping is no stroke, and the brush's colour was not used.
        void ResetPaint()
        {
            if (app.Canvas == null) return;
            app.Input.End();
            app.Canvas.Reset();
            Toast(Phrase.Of("atelier.reset.toast"));
        }

        // The lock row names the part under the pointer, or the one locked.
        void SyncPart()
        {
            if (partLine == null || app.Creation == null) return;
            // A locked part is named while the lock is on and holds a real region; otherwise the
            // part under the pointer. Region 0 means none, and the line hides.
            int region = app.Brush.lockRegion && app.Brush.lockedRegion > 0 ? app.Brush.lockedRegion : app.Input.PreviewRegion;
            (int, string, int) inputs = (region, app.Creation.dollId, Loc.Version);
            // The cached inputs include the language version, so a change of language renames the
            // part, while an unchanged pointer does no lookup.
            if (partInputs == inputs) return;
            partInputs = inputs;
            partLine.text = region > 0 ? Loc.Region(app.catalog.Find(app.Creation.dollId), region) : "";
            partLine.style.display = region > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // === Launch ==================================================

        /// <summary>Plays the opening veil again.</summary>
        public void ReplayLaunch(bool animate)
        {
            launchVeil?.RemoveFromHierarchy();
            launchVeil = null;
            // -1 marks no veil to play. With motion off the veil is removed and not shown again.
            launchStart = animate && Motion.Enabled ? Time.unscaledTime : -1f;
            if (root != null) BeginLaunch(false);
        }

        // The first build of a run lifts a veil off the screen; a rebuild meanwhile puts it back.
        void BeginLaunch(bool entering)
        {
            // Only the first build of a run starts the clock, and never while verifying; later
            // builds reuse launchStart and so put back a veil partway through its fade.
            if (!built && Motion.Enabled && !Verifying) launchStart = Time.unscaledTime;
            if (launchStart < 0f) return;
            launchVeil = Ghost(root, "launch-veil");
            launchVeil.name = "launch-veil";
            SyncLaunch();
        }

        void SyncLaunch()
        {
            if (launchVeil == null) return;
            // t runs from 0 to 1 over LaunchMilliseconds: 600 ms after the start t is 0.5.
            float t = (Time.unscaledTime - launchStart) * 1000f / LaunchMilliseconds;
            if (launchStart < 0f || t >= 1f)
            {
                launchVeil.RemoveFromHierarchy();
                launchVeil = null;
                launchStart = -1f;
                return;
            }
            launchVeil.style.opacity = 1f - Motion.EaseOut(Mathf.Clamp01(t));
        }

        /// <summary>
        /// Brought to the front so it covers whatever the build added after it.
        /// </summary>
        void FinishLaunch() => launchVeil?.BringToFront();

        // === Language ================================================

        void SyncLanguage()
        {
            if (shownLanguage != Loc.Version) Build();
        }

        void LanguageRow(VisualElement parent)
        {
            Button row = Button(parent, "switch-row language-row", () => LanguageDialog(""), Loc.T("settings.language"));
            row.name = "settings-language";
            row.Add(IconTile(Glyph.Globe, false, "blue", "blue", "set-icon", 16f));
            Text(row, Loc.T("settings.language"), "switch-label");
            string shown = Loc.Locale?.endonym ?? "";
            Fonts.Cover(shown);
            Text(row, shown, "switch-sub muted w700");
            Flip(Icon(row, Glyph.CaretRight, Compact ? 13f : 14f, null, true));
        }

        /// <summary>The languages to choose from, narrowed by a search; every locale while Loc.EveryLocale is set.</summary>
        public void LanguageDialog(string query)
        {
            VisualElement body = Dialog(Loc.T("settings.language"), Glyph.Globe);
            modal.Q(null, "dialog").name = "language-dialog";
            // A null query opens with an empty search.
            var search = new TextField { value = query ?? "", maxLength = 40 };
            search.name = "language-search";
            search.AddToClassList("language-search");
            body.Add(search);
            VisualElement choices = Ghost(body, "language-list");
            void Fill()
            {
                // The query is kept, so reopening after a rebuild brings back the same search.
                languageQuery = search.value ?? "";
                choices.Clear();
                string q = languageQuery.Trim();
                // Find answers a locale itself only where it may be chosen: released, or every one while EveryLocale is set.
                foreach (LocaleInfo locale in (Loc.Table.locales ?? new LocaleInfo[0])
                             .Where(l => Loc.Find(l.tag) == l)
                             .Where(l => q == "" || (l.endonym + " " + l.name + " " + l.tag).IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0)
                             .OrderBy(l => l.rank))
                {
                    string tag = locale.tag;
                    // The tag is a fresh local each time round the loop, so each button chooses
                    // its own locale.
                    Button choice = Button(choices, "language-choice btn-white" + (tag == Loc.Locale?.tag ? " active" : ""), () =>
                    {
                        CloseModal();
                        Loc.Choose(tag);
                        // Rebuilt at once, so every label takes the chosen language.
                        Build();
                    });
                    choice.name = "language-" + tag;
                    Fonts.Cover(locale.endonym);
                    Text(choice, locale.endonym, "language-name w700");
                    Text(choice, locale.name, "language-sub muted");
                }
            }
            search.RegisterValueChangedCallback(_ => Fill());
            Fill();
            Text(Button(Ghost(body, "dialog-buttons"), "dialog-cancel btn-yellow", CloseModal), Loc.T("common.close"), "dialog-cancel-label");
            // Reopened with the search as typed, not the query the dialog first had.
            reopen = () => LanguageDialog(languageQuery);
        }

        /// <summary>A card of sample text in a script, for the script captures; gone at the next build.</summary>
        public VisualElement Specimen(string caption, string phrase, string letters, bool rightToLeft, float width)
        {
            Fonts.Cover(caption + phrase + letters);
            VisualElement card = Box(root, "specimen card soft");
            card.name = "specimen";
            card.style.position = Position.Absolute;
            card.style.left = 16f;
            card.style.top = 16f;
            card.style.width = width;
            card.languageDirection = rightToLeft ? LanguageDirection.RTL : LanguageDirection.LTR;
            Text(card, caption, "specimen-caption muted w700");
            Text(card, phrase, "specimen-phrase display wrap");
            Text(card, letters, "specimen-letters wrap");
            return card;
        }
    }
}
