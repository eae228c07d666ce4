/*
 * Keeps a UI Toolkit screen in step with the app's state. Each Sync method compares the live value
 * with a cached "shown" copy and touches elements only when the two differ. CleanupPage and
 * CloseModal drop element references and reset those caches to null or -1, so the next sync after
 * a rebuild redraws everything. LateUpdate rebuilds the layout when the screen size, safe area,
 * keys or preferences change. Escape closes the topmost open layer, and Safe turns an exception in
 * an action into a spoken message plus a rebuild.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
public sealed partial class AtelierUI : MonoBehaviour
{
    /// <summary>
    /// Defaults to Unity's Application.OpenURL; assigning another delegate changes what opening a
    /// link does.
    /// </summary>
    public Action<string> OpenFeedbackUrl { get; set; } = Application.OpenURL;
    public ParentalGate Gate { get; set; } = new ParentalGate();
    readonly List<(string id, VisualElement well)> miniWells = new List<(string, VisualElement)>();
    /// <summary>
    /// Like the other int and float "shown" fields set to -1, this starts at a value meant to
    /// differ from the first real one, so the first sync draws.
    /// </summary>
    int shownMiniRecent = -1;
    readonly Dictionary<string, Button> selectionButtons = new Dictionary<string, Button>();
    readonly List<(string shelf, Label name, Button load)> shelfJumps = new List<(string, Label, Button)>();
    readonly System.Random surprise = new System.Random();
    float pressedAt = -1f;
    readonly List<Label> watchedLabels = new List<Label>();
    readonly List<Kept> kept = new List<Kept>();
    string galleryQuery = "";
    readonly Dictionary<string, VisualElement> galleryTiles = new Dictionary<string, VisualElement>();
    readonly Dictionary<string, Texture2D> galleryThumbs = new Dictionary<string, Texture2D>();
    readonly List<(GallerySort mode, Button segment)> sortSegments = new List<(GallerySort, Button)>();
    int sortChoice = -1;
    readonly List<Button> gateKeys = new List<Button>();
    int shownGate = -1, shownGateSeconds = -1;
    Vector2 shelfPointer = new Vector2(-1000000f, -1000000f);
    readonly Dictionary<string, Texture2D> shelfThumbs = new Dictionary<string, Texture2D>();
    public float Scale { get; private set; } = 1f;
    int keysShown = -1;
    int shownLanguage = -1;
    string languageQuery = "";
    float launchStart = -1f;
    readonly HashSet<string> auditedScreens = new HashSet<string>();
    readonly List<(string name, VisualElement button)> finishChoices = new List<(string, VisualElement)>();
    readonly List<(PhotoLight light, VisualElement button)> lightSegments = new List<(PhotoLight, VisualElement)>();
    readonly List<(string id, VisualElement chip)> poseChips = new List<(string, VisualElement)>();
    readonly List<(ToySwitch control, Func<bool> initial)> settingSwitches = new List<(ToySwitch, Func<bool>)>();
    readonly Dictionary<string, Button> stampTiles = new Dictionary<string, Button>();
    readonly Dictionary<string, Button> stampTabs = new Dictionary<string, Button>();
    float tourDue = -1f, tourMoved = -1f;
    readonly List<VisualElement> tourDots = new List<VisualElement>();
    int shownRecent = -1;
    readonly List<(string hex, VisualElement well)> recentWells = new List<(string, VisualElement)>();
    public float TextScale { get; private set; } = 1;
    int builtFrame = -1;
    float shownFloor = -1f;
    readonly List<(string id, Button buy, Label price)> tipChoices = new List<(string, Button, Label)>();
    /// <summary>
    /// CloseModal and CleanupPage reset this to -1, so reopening the tip jar redraws its labels
    /// even if the version has not moved.
    /// </summary>
    int shownTipVersion = -1;
    readonly List<(string hex, VisualElement well)> shelfWells = new List<(string, VisualElement)>();
    string openTray = "";
    int shownSteps = -1;
    int shownChallenges = -1;
    int shownShelf = -1;
    int dismissedFrame = -1;
    readonly Dictionary<PaintTool, Button> toolTiles = new Dictionary<PaintTool, Button>();
    readonly List<(string hex, VisualElement well)> wells = new List<(string, VisualElement)>();
    readonly Dictionary<string, Button> viewTiles = new Dictionary<string, Button>();
    readonly Dictionary<string, Button> angleTiles = new Dictionary<string, Button>();
    readonly List<(Color color, VisualElement well)> backdrops = new List<(Color, VisualElement)>();
    readonly List<VisualElement> challengeChecks = new List<VisualElement>();
    /// <summary>
    /// Maps an element to a companion element whose display SyncStatus copies from it.
    /// </summary>
    readonly Dictionary<VisualElement, VisualElement> plates = new Dictionary<VisualElement, VisualElement>();
    /// <summary>
    /// Thumbnail textures owned by the page; CleanupPage destroys each one, since runtime Texture2D
    /// objects are not reclaimed by garbage collection.
    /// </summary>
    readonly List<Texture2D> thumbnails = new List<Texture2D>();
    readonly List<GameObject> galleryObjects = new List<GameObject>();
    readonly List<Material> galleryMaterials = new List<Material>();
    readonly List<Texture2D> galleryPaints = new List<Texture2D>();

    void SyncTipJar()
    {
        // The tip version acts as a change counter: status, buttons and every price redraw
        // together only when it moves.
        if (tipJarStatus == null || shownTipVersion == app.Tips.Version) return;
        shownTipVersion = app.Tips.Version;
        tipJarStatus.text = app.Tips.Message;
        if (tipJarCheckout != null) tipJarCheckout.SetEnabled(app.Tips.CanOpenCheckout);
        if (tipJarRefresh != null)
        {
            tipJarRefresh.style.display = app.Tips.Supported ?
                DisplayStyle.Flex : DisplayStyle.None;
            // The refresh control stays in the layout only on supported platforms, but it can
            // still be shown disabled.
            tipJarRefresh.SetEnabled(app.Tips.CanRefresh);
            tipJarRefresh.Q<Label>(null, "dialog-cancel-label").text = app.Tips.RefreshLabel;
        }
        foreach (var choice in tipChoices)
        {
            choice.price.text = app.Tips.Price(choice.id);
            choice.buy.SetEnabled(app.Tips.CanBuy(choice.id));
        }
    }
    public void Escape()
    {
        // Only the first open layer is closed, in this order: modal, colour popover, tile menu,
        // settings, tour, then leaving the screen.
        if (modal != null) CloseModal();
        else if (colorPop != null) CloseColors();
        else if (CloseTileMenu()) { }
        else if (settingsOpen) ToggleSettings(false);
        else if (tourStep > 0) SkipTour();
        else if (!(app.State == AppScreen.Atelier && WebPlayer.Leave())) app.Show(AppScreen.Menu);
    }
    void CloseModal()
    {
        modal?.RemoveFromHierarchy();
        modal = null;
        // Every modal-scoped reference is cleared so the per-tick syncs stop writing to elements
        // that have just been detached.
        reopen = null;
        aboutOpen = false;
        tipJarOpen = false;
        tipJarStatus = null;
        tipJarRefresh = null;
        tipJarCheckout = null;
        tipChoices.Clear();
        shownTipVersion = -1;
        ForgetGate();
        Fonts.EndCover();
    }
    void Safe(Action action)
    {
        try { action(); }
        catch (Exception exception)
        {
            // After reporting, Build is called, the same call LateUpdate uses for a fresh layout,
            // so a half-applied action does not leave the screen as it was.
            app.Say(Loc.Problem(exception));
            Debug.LogWarning(exception.Message);
            Build();
        }
    }
    /// <summary>
    /// Arms a word about a control. It waits a beat so it never chases the pointer across the
    /// palette, and a tap shows nothing: the control does the thing.
    /// </summary>
    void Tip(VisualElement element, string text)
    {
        // The plain tooltip is always set; on mobile no hover timer is registered at all.
        element.tooltip = text;
        if (PlatformRuntime.Mobile) return;
        element.RegisterCallback<PointerEnterEvent>(_ =>
        {
            // Pausing the previous timer means sweeping across several controls leaves only the
            // last one pending, after a 450 ms wait.
            tipTimer?.Pause();
            tipTimer = element.schedule.Execute(() => ShowTip(element)).StartingIn(450);
        });
        element.RegisterCallback<PointerLeaveEvent>(_ => HideTip());
    }
    void ShowTip(VisualElement element)
    {
        // Skips elements that were detached or whose tooltip was cleared while the timer ran.
        if (tipLabel == null || element.panel == null || string.IsNullOrEmpty(element.tooltip)) return;
        tipLabel.text = element.tooltip;
        tipLabel.style.display = DisplayStyle.Flex;
        // The label is laid out but invisible, so the deferred step below can read its resolved
        // size before placing it.
        tipLabel.style.visibility = Visibility.Hidden;
        tipLabel.BringToFront();
        var bounds = root.WorldToLocal(element.worldBound);
        tipLabel.schedule.Execute(() =>
        {
            var width = tipLabel.resolvedStyle.width;
            var height = tipLabel.resolvedStyle.height;
            var top = bounds.yMax + 8;
            // The tip sits 8 px below the control and flips above it when it would cross the
            // bottom 8 px margin.
            if (top + height > root.resolvedStyle.height - 8) top = bounds.yMin - height - 8;
            // The tip is centred on the control and clamped to an 8 px margin. Example: root 400
            // wide, tip 120, control centre 30 gives 30-60=-30, clamped to 8. Max keeps the upper
            // bound at least 8 when the tip is wider than the root.
            tipLabel.style.left = Mathf.Clamp(bounds.center.x - width / 2, 8, Mathf.Max(8, root.resolvedStyle.width - width - 8));
            tipLabel.style.top = top;
            tipLabel.style.visibility = Visibility.Visible;
        });
    }
    void HideTip()
    {
        tipTimer?.Pause();
        tipTimer = null;
        if (tipLabel != null) tipLabel.style.display = DisplayStyle.None;
    }
    public void RefreshColor()
    {
        // Clearing shownColor gets past both early returns in SyncColor, so every colour widget is
        // rewritten.
        shownColor = null;
        SyncColor();
    }
    public void Tick()
    {
        // Nothing is synced before a layout exists or while there is no creation.
        if (root == null || app.Creation == null) return;
        SyncRegion();
        SyncStatus();
        SyncTipJar();
        SyncGate();
        if (app.Canvas != null && undoButton != null)
        {
            var history = app.Canvas.History;
            // Comparing enabledSelf first avoids calling SetEnabled on every tick when nothing
            // changed.
            if (undoButton.enabledSelf != history.UndoCount > 0) undoButton.SetEnabled(history.UndoCount > 0);
            if (redoButton.enabledSelf != history.RedoCount > 0) redoButton.SetEnabled(history.RedoCount > 0);
            if (this.history != null && shownSteps != history.UndoCount)
            {
                shownSteps = history.UndoCount;
                this.history.text = Loc.Plural("atelier.history", history.UndoCount);
            }
        }
        SyncTool();
        SyncStamp();
        SyncColor();
        SyncSliders();
        SyncView();
        SyncChallenges();
        // The shelf is rebuilt as a whole when its version counter moves.
        if (shelfBox != null && shownShelf != app.Shelf.Version) Shelves();
        foreach (var (backColor, well) in backdrops)
        {
            var current = app.View.backgroundColor;
            // A backdrop counts as active when the summed RGB difference is under 0.01, ignoring
            // alpha. Example: 0.5,0.5,0.5 against 0.5,0.5,0.505 sums to 0.005, so it is active.
            well.EnableInClassList("active",
                Mathf.Abs(current.r - backColor.r) + Mathf.Abs(current.g - backColor.g) + Mathf.Abs(current.b - backColor.b) < 0.01f);
        }
        if (neutralSwitch != null && neutralSwitch.On != app.Neutral) neutralSwitch.Show(app.Neutral);
        if (mirrorSwitch != null && mirrorSwitch.On != app.Brush.mirror) mirrorSwitch.Show(app.Brush.mirror);
        if (toolsToggle != null) toolsToggle.EnableInClassList("on", openTray == "tools");
        SyncWorkbench();
        SyncScreens();
        EndKeyboardNavigationOnPress();
        AuditPhone();
        SyncLanguage();
    }
    void SyncStatus()
    {
        if (statusChip == null) return;
        var state = app.Saving.State;
        // The chip is shown on the atelier and photo screens, on a failed save, or when the status
        // phrase has moved away from entryStatus.
        var useful = app.State == AppScreen.Atelier || app.State == AppScreen.Photo || state == SaveState.Failed ||
            app.StatusPhrase != entryStatus;
        statusChip.style.display = useful ? DisplayStyle.Flex : DisplayStyle.None;
        if (plates.TryGetValue(statusChip, out var plate))
            plate.style.display = statusChip.style.display;
        // A failed save explains itself through the tooltip, preferring SaveProblem's text and
        // falling back to the saver's error.
        statusChip.tooltip = state == SaveState.Failed ? app.SaveProblem?.Text ?? app.Saving.Error : "";
        // The failure count is part of the key, so a second failure pulses the chip again even
        // though the state stays Failed.
        if (app.StatusPhrase == shownStatus && state == shownSave && app.Saving.Failures == shownFailures) return;
        // The first draw after a reset does not pulse.
        var first = shownStatus == null;
        shownStatus = app.StatusPhrase;
        shownSave = state;
        shownFailures = app.Saving.Failures;
        var unsaved = state == SaveState.Unsaved;
        var failed = state == SaveState.Failed;
        statusChip.EnableInClassList("unsaved", unsaved);
        statusChip.EnableInClassList("failed", failed);
        // Icon priority is failed, then unsaved, then saved.
        statusIcon.text = failed ? Glyph.WarningCircle : unsaved ? Glyph.CircleDashed : Glyph.CheckCircle;
        statusIcon.EnableInClassList("bold", unsaved);
        Fonts.Cover(app.Status);
        statusText.text = app.Status;
        if (!first && useful) Motion.Pulse(statusChip);
    }
    // -------------------------------------------------------------------
    // Tool, stroke and view controls
    // -------------------------------------------------------------------
    void SyncTool()
    {
        // shownTool is nullable; it is null after CleanupPage, which marks the next pass as the
        // first and suppresses animation.
        if (toolTiles.Count == 0 || shownTool == app.Brush.tool) return;
        var first = !shownTool.HasValue;
        shownTool = app.Brush.tool;
        var selectedIndex = Array.FindIndex(ToolDefs, definition => definition.tool == app.Brush.tool);
        foreach (var definition in ToolDefs)
        {
            var selected = definition.tool == app.Brush.tool;
            var tile = toolTiles[definition.tool];
            tile.EnableInClassList("selected", selected);
            if (selected && !first) Motion.Bounce(tile, 1, 450);
        }
        // The compact band carries no caption at all, so it has nothing to shape.
        if (toolTag != null && !Compact)
        {
            toolTag.text = Loc.T(ToolDefs[selectedIndex].name);
            toolTag.style.top = ToolTagTop(selectedIndex);
            // The wiggle direction alternates with the tile's position. Example: index 2 wiggles
            // one way, index 3 the other.
            if (!first) Motion.Wiggle(toolTag, selectedIndex % 2 == 0 ? 1 : -1);
        }
        // Switching between paint and stamp removes whole sections from the compact tray, so
        // the tray is rebuilt for the new section.
        if (Compact && brushCard != null && (app.Brush.tool == PaintTool.Stamp) != stampSection)
            Brush(brushCard);
    }
    // -------------------------------------------------------------------
    // Stroke, colour and camera controls
    // -------------------------------------------------------------------
    void SyncColor()
    {
        // Returns when the brush colour equals the last input and a code is already shown;
        // RefreshColor clears shownColor to force a pass.
        if (currentColor == null || (colorInput.HasValue && colorInput.Value == app.Brush.color && shownColor != null)) return;
        colorInput = app.Brush.color;
        var code = ColorUtility.ToHtmlStringRGB(app.Brush.color);
        // Comparison is on the six-digit RGB code, so changes below one 8-bit step or in alpha
        // alone redraw nothing.
        if (code == shownColor) return;
        shownColor = code;
        currentColor.style.backgroundColor = app.Brush.color;
        // Hex fields are not overwritten while the user is typing into them.
        if (hex != null && !Typing) hex.SetValueWithoutNotify(code);
        if (mixerHex != null && !Typing) mixerHex.SetValueWithoutNotify(code);
        DipSwatch(code);
        // Wells are matched by exact hex string against the uppercase code ToHtmlStringRGB
        // produces.
        foreach (var (wellColor, well) in wells) well.EnableInClassList("selected", wellColor == code);
        if (colorPop != null)
        {
            // Popover parts are updated only while it is open.
            picker.Show(app.Brush.color);
            colorTile.style.backgroundColor = app.Brush.color;
            if (colorCode != null) colorCode.text = "#" + code;
            SyncShelf();
        }
    }
    void SyncSliders()
    {
        if (sizeSlider != null && shownFloor != app.Brush.Floor)
        {
            shownFloor = app.Brush.Floor;
            sizeSlider.Floor = shownFloor;
            // The floor marker is visible only for a positive floor.
            if (sizeFloor != null) sizeFloor.style.display = shownFloor > 0f ? DisplayStyle.Flex : DisplayStyle.None;
        }
        // Match redraws a slider only when it differs by more than 1e-5, so values that already
        // agree are left alone.
        Match(sizeSlider, app.Brush.EffectiveRadius);
        Match(opacitySlider, app.Brush.opacity);
        Match(hardnessSlider, app.Brush.hardness);
        // Hardness is re-shown whenever the tool changes, even if the value matches.
        if (hardnessSlider != null && edgeTool != app.Brush.tool)
        {
            edgeTool = app.Brush.tool;
            hardnessSlider.Show(app.Brush.hardness);
        }
        // DeltaAngle treats angles a full turn apart as equal. Example: slider at 10 and brush at
        // 370 differ by 0, so nothing is redrawn.
        if (rotationSlider != null && Mathf.Abs(Mathf.DeltaAngle(rotationSlider.Value, app.Brush.rotation)) > 0.01f)
            rotationSlider.Show(Wrap(app.Brush.rotation));
    }
    static void Match(ToySlider slider, float value)
    {
        if (slider != null && Mathf.Abs(slider.Value - value) > 1e-5f) slider.Show(value);
    }
    void SyncView()
    {
        var name = app.Orbit.ViewName;
        if (name == shownView) return;
        // The first view name after a reset is written without a pulse.
        var first = shownView == null;
        shownView = name;
        if (viewChip != null)
        {
            viewChip.text = ViewName(name);
            if (!first) Motion.Pulse(viewChip);
        }
        // View tiles and angle tiles share the same ids, so both sets light up for one view.
        foreach (var (id, tile) in viewTiles) tile.EnableInClassList("active", id == name);
        foreach (var (id, tile) in angleTiles) tile.EnableInClassList("active", id == name);
    }
    void SyncChallenges()
    {
        if (challengeChecks.Count == 0) return;
        var done = ChallengeMask();
        if (done == shownChallenges) return;
        // ChallengeMask packs the three challenges into bits 1, 2 and 4. Example: 5 marks the
        // first and third as done.
        var checks = new[] { (done & 1) != 0, (done & 2) != 0, (done & 4) != 0 };
        var previous = shownChallenges;
        shownChallenges = done;
        for (var i = 0; i < checks.Length; i++) challengeChecks[i].EnableInClassList("done", checks[i]);
        if (challengeCount != null) challengeCount.text = Progress(Count(checks));
        // The old mask is passed along so the change can be judged against what was shown before.
        ChallengesChanged(checks, previous);
    }
    void LateUpdate()
    {
        if (app == null || !app.Ready) return;
        // Any change in screen size, safe area, keys or preferences triggers a full rebuild, with
        // app input ended first.
        if (lastWidth != ScreenWidth || lastHeight != ScreenHeight || lastSafeArea != Screen.safeArea || KeysChanged || prefsChanged)
        {
            app.Input.End();
            Build();
        }
    }
    public void Fatal(Phrase message)
    {
        // Replaces the whole document with a single card and builds a fresh full-size root,
        // independent of any earlier layout.
        var container = document.rootVisualElement;
        container.Clear();
        container.styleSheets.Add(Sheet);
        // Fonts are attached again because the container was cleared, styles included.
        Fonts.Attach(document.panelSettings, Sheet);
        Fonts.Show(Loc.Locale);
        root = new VisualElement { name = "safe-root" };
        container.Add(root);
        root.style.position = Position.Absolute;
        root.style.width = Length.Percent(100);
        root.style.height = Length.Percent(100);
        var card = Box(root, "selection-card card");
        Text(card, Loc.T("fatal.title"), "selection-title display");
        Text(card, message.Text, "dialog-copy muted w700 wrap");
    }
    /// <summary>
    /// Resets every page-scoped reference and cache; keepPreview leaves the displayed model in
    /// place.
    /// </summary>
    void CleanupPage(bool keepPreview = false)
    {
        reopen = null;
        aboutOpen = false;
        tipJarOpen = false;
        tipJarStatus = null;
        tipJarRefresh = null;
        tipChoices.Clear();
        shownTipVersion = -1;
        ForgetGate();
        previewCard = null;
        previewName = previewDescription = null;
        selectionButtons.Clear();
        foreach (var thumbnail in thumbnails) Destroy(thumbnail);
        thumbnails.Clear();
        // The displayed model is cleared unless the caller asks to keep the preview.
        if (!keepPreview) ClearDisplayedModel();
        modal = settings = currentColor = paletteHost = actionBar = colorShade = colorPop = colorTile = shelfBox =
            statusChip = brushCard = viewCard = settingsTile = saveButton = brandRow = null;
        statusText = statusIcon = history = viewChip = challengeCount = toolTag = tipLabel = colorCode = saveIcon = saveLabel = null;
        saveColor = null;
        picker = null;
        hex = null;
        undoButton = redoButton = toolsToggle = helpButton = null;
        sizeSlider = opacitySlider = hardnessSlider = rotationSlider = null;
        sizeFloor = null;
        shownFloor = -1f;
        neutralSwitch = mirrorSwitch = null;
        tipTimer = null;
        shownTool = null;
        shownRegion = null;
        shownStatus = null;
        shownColor = shownView = null;
        // Nulls and -1 values make every Sync method treat its next pass as a first draw.
        shownChallenges = shownShelf = shownSteps = -1;
        ForgetStamps();
        toolTiles.Clear();
        wells.Clear();
        shelfWells.Clear();
        viewTiles.Clear();
        angleTiles.Clear();
        backdrops.Clear();
        challengeChecks.Clear();
        CleanupScreens();
        plates.Clear();
        Motion.Forget();
        ForgetWorkbench();
    }
    void OnDestroy()
    {
        UnhookFocus();
        CleanupPage();
        // Called with an empty id list, so the gallery thumbnails are pruned against no kept ids.
        PruneGalleryThumbs(Array.Empty<string>());
        PuppetPortraits.Release();
        ColorPicker.Release();
        Fonts.Detach();
    }
}
}
