using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    /// <summary>
    ///     Part of AtelierUI: the workbench build and teardown, the save chip, the stamp
    ///     flyout, the colour wells, the challenge pill and the desktop brush card.
    /// </summary>
    public sealed partial class AtelierUI
    {
        /// <summary>Builds one workbench layout; entering marks its first frame.</summary>
        private void BeginWorkbench(bool entering)
        {
            prefsChanged = false;
            enteringScreen = entering;
            // The build frame lets the flyout tell a same-frame rebuild apart from a later tool
            // change.
            builtFrame = Time.frameCount;
            root.EnableInClassList("left-handed", Prefs.LeftHanded);
            // Motion is mirrored when exactly one of right-to-left and Handed holds; when both
            // hold, the flips cancel.
            Motion.Mirrored = Loc.RightToLeft != Handed;
            Motion.EntranceDelay = 0f;
            // Off the compact bench with the brush tray open, the sheet returns to its rest pose.
            if (app.State != AppScreen.Atelier || !Compact || openTray != "brush")
            {
                RestoreSheetPose();
            }

            root.EnableInClassList("bench", Compact && app.State == AppScreen.Atelier);
            root.EnableInClassList("sheet-open", Compact && app.State == AppScreen.Atelier && openTray == "brush");
            BeginHandover(entering);
            BeginLaunch(entering);
        }

        /// <summary>Finishes one build after every leaf view.</summary>
        private void FinishWorkbench()
        {
            RestoreToast();
            if (app.State == AppScreen.Atelier)
            {
                CursorRing();
            }

            FinishHandover();
            TutorialTips();
            HookFeedback();
            TourBuilt(enteringScreen);
            FinishLaunch();
            Motion.EntranceDelay = 0f;
        }

        /// <summary>Frame-driven: brings every workbench piece up to date.</summary>
        private void SyncWorkbench()
        {
            SyncSaveChip();
            SyncNews();
            SyncRecent();
            SyncPart();
            SyncHardnessKeys();
            SyncFlyout();
            SyncCursor();
            SyncBench();
            SyncTour();
            SyncHints();
            SyncLaunch();
        }

        /// <summary>The host scene ended: drop every workbench reference for the next build.</summary>
        private void ForgetWorkbench()
        {
            saveChip = null;
            saveChipText = null;
            saveChipIcon = null;
            shownChip = null;
            recentRow = null;
            stampFlyout = null;
            shownRecent = -1;
            shownRecentColor = dippedColor = null;
            recentWells.Clear();
            mixerHex = null;
            pillRows = null;
            challengePill = null;
            hardnessKeys = null;
            pillLabel = partLine = null;
            progressRing = null;
            lockRow = null;
            partInputs = null;
            shownSoft = null;
            // A hold still pending is cancelled so it cannot fire after the wells are gone.
            longPress?.Pause();
            longPress = null;
            longPressed = null;
            ForgetCursor();
            toastPiece = null;
            toastCopy = null;
            KeepLeaving();
            ForgetBench();
            tourVeil = null;
            tourContent = null;
            tourCard = null;
            FeedbackShowing = 0;
        }

        /// <summary>Shows or hides a piece together with its plate, if it has one.</summary>
        private void Shown(VisualElement piece, bool on)
        {
            // A missing piece is ignored; a plate, if one is registered, follows the piece's
            // display.
            if (piece == null) return;
            DisplayStyle state = on ? DisplayStyle.Flex : DisplayStyle.None;
            piece.style.display = state;
            if (plates.TryGetValue(piece, out VisualElement plate)) plate.style.display = state;
        }

        // --- Save chip ------------------------------------------------------------

        /// <summary>The atelier's glance at "everything is kept": a chip in the tools pill, beside the live name, with one mark and one word.</summary>
        private void SaveChip(VisualElement pill)
        {
            pill.AddToClassList("with-save");
            Ghost(pill, "name-divider");
            saveChip = Box(pill, "save-chip");
            saveChip.name = "save-chip";
            saveChipIcon = Icon(saveChip, Glyph.CheckCircle, 15f, null, false);
            saveChipText = Text(saveChip, "", "save-chip-text");
            Tip(saveChip, "");
            shownChip = null;
        }

        /// <summary>The chip's drawn state for the tests: the mark and word it shows.</summary>
        public string SaveChipState => saveChip == null ? null : shownChip;

        /// <summary>How the atelier's keeping stands just now; the saving state wins while it is held.</summary>
        private string ChipState()
        {
            // Saving outranks everything while a save is in flight or until the hold time runs
            // out, so a quick save still shows its saving state for a moment.
            if (app.SaveInFlight || Time.unscaledTime < savingUntil) return "saving";
            if (app.Saving.State == SaveState.Failed) return "failed";
            return app.Saving.State == SaveState.Unsaved ? "unsaved" : "saved";
        }

        /// <summary>Holds the saving state briefly while the atelier has unsaved work.</summary>
        private void HoldSaving()
        {
            // The hold starts only with the chip built, unsaved work present and motion on;
            // otherwise the chip goes straight to the real state.
            if (saveChip != null && app.Saving.Dirty && Motion.Enabled) savingUntil = Time.unscaledTime + SavingHold;
        }

        internal void HoldSavingFor(float seconds)
        {
            savingUntil = Time.unscaledTime + seconds;
        }

        /// <summary>Redraws the chip and pulses it on a change; frame-driven.</summary>
        private void SyncSaveChip()
        {
            if (saveChip == null) return;
            string state = ChipState();
            // The tooltip is rewritten every frame, even when the drawn state stays the same. A
            // failure shows the problem's text, falling back to the saving error.
            saveChip.tooltip = state == "failed"
                ? (app.SaveProblem?.Text ?? app.Saving.Error)
                : Loc.T(state == "unsaved" ? "save.chip.unsaved.tip" : state == "saving" ? "save.chip.saving.tip" : "status.saved");
            bool present = shownChip != null;
            // Presence is read before shownChip is overwritten, so the first draw after a build is
            // silent and only later changes pulse. A rising failure count redraws and pulses even
            // while the state stays failed.
            if (state == shownChip && app.Saving.Failures == shownChipFailures) return;
            shownChip = state;
            shownChipFailures = app.Saving.Failures;
            foreach (string styled in new[] { "unsaved", "saving", "failed" })
                saveChip.EnableInClassList(styled, styled == state);
            saveChipIcon.text = state == "failed" ? Glyph.WarningCircle
                : state == "unsaved" ? Glyph.CircleDashed
                : state == "saving" ? Glyph.Clockwise : Glyph.CheckCircle;
            saveChipIcon.EnableInClassList("bold", state == "unsaved" || state == "saving");
            saveChipText.text = Loc.T(state == "failed" ? "save.chip.failed"
                : state == "unsaved" ? "save.chip.unsaved"
                : state == "saving" ? "save.chip.saving" : "save.chip.saved");
            if (present) Motion.Pulse(saveChip);
        }

        /// <summary>The quiet lines are the chip's business alone; news comes as a note.</summary>
        private static bool Quiet(string key) => key == "status.welcome" || key == "status.fresh"
            || key == "status.saved" || key == "status.unsaved" || key == "status.save_failed";

        /// <summary>Lets the current status reach people as a note; the quiet ones live in the chip.</summary>
        private void SyncNews()
        {
            Phrase phrase = app.StatusPhrase;
            // Only a phrase different from the last one shown goes on to the toast check.
            if (phrase == newsShown) return;
            newsShown = phrase;
            // Only where the chip lives.
            if (saveChip != null && !Quiet(phrase.Key)) Toast(phrase);
        }

        // --- Stamp flyout ---------------------------------------------------------

        /// <summary>True while the stamp flyout is set into the layout.</summary>
        public bool StampFlyoutOpen => stampFlyout != null;

        private string StampHint => Loc.T("brush.stamp.hint", "left", Left, "right", Right);

        /// <summary>Opens or closes the flyout as the stamp tool is picked; frame-driven.</summary>
        private void SyncFlyout()
        {
            // An open colour pop keeps the flyout shut; closing the palette calls back here so it
            // can reopen at once.
            bool want = root != null && Workbench && app.Brush.tool == PaintTool.Stamp && colorPop == null;
            if (want != (stampFlyout != null))
            {
                // On the frame a layout is rebuilt without entering, a flyout that was already
                // open comes back without its pop; on any later frame, or when entering, it
                // animates.
                if (want) OpenFlyout(Time.frameCount != builtFrame || enteringScreen);
                else CloseFlyout();
            }

            // On the desktop the tool tag and the flyout take turns: the tag hides while the
            // flyout is up.
            if (toolTag != null && !Compact) Shown(toolTag, stampFlyout == null);
        }

        /// <summary>Sets the flyout over the sheet's brush card and pops it open.</summary>
        private void OpenFlyout(bool animate)
        {
            VisualElement flyout = stampFlyout = Box(root, "stamp-flyout card-yellow soft");
            flyout.name = "stamp-flyout";
            VisualElement head = Ghost(flyout, "flyout-head");
            Text(head, Loc.T("tool.stamp"), "flyout-title");
            Text(head, StampHint, "flyout-hint w700");
            StampPicker(flyout);
            rotationSlider = SliderRow(flyout, Glyph.Clockwise, true, "purple", "purple",
                Loc.T("brush.rotation"), -180f, 180f, Wrap(app.Brush.rotation),
                Degrees, v => app.Brush.rotation = v, false, RotationTip, "mini-icon", false);
            sizeFloor = Text(flyout, Loc.T("brush.size.floor"), "flyout-note w700");
            sizeFloor.name = "size-floor";
            sizeFloor.style.display = app.Brush.Floor > 0f ? DisplayStyle.Flex : DisplayStyle.None;
            // -1 matches no real floor, forcing the next sync to redraw the floor note.
            shownFloor = -1f;
            // The flyout is added last to root, so the modal and the tip are lifted again to stay
            // above it.
            if (modal != null) modal.BringToFront();
            if (tipLabel != null) tipLabel.BringToFront();
            if (!animate) return;
            // The 60 ms delay applies only on the entering build frame, letting the flyout trail
            // the screen's own entrance.
            Motion.Enter(flyout, new Vector2(-24f, 0f), 1f,
                enteringScreen && Time.frameCount == builtFrame ? 60 : 0, PopMilliseconds);
        }

        /// <summary>Lifts the flyout back out and drops its references.</summary>
        private void CloseFlyout()
        {
            if (stampFlyout != null) Unplace(stampFlyout);
            stampFlyout = null;
            ForgetStamps();
            rotationSlider = null;
            sizeFloor = null;
            shownFloor = -1f;
        }

        // --- Recent colours -------------------------------------------------

        /// <summary>Header of the RECENT strip. The wells follow the mixing shelf.</summary>
        private void RecentStrip(VisualElement row)
        {
            VisualElement strip = Ghost(row, "recent-strip");
            Text(strip, Loc.T("colors.recent"), "recent-label");
            recentRow = Ghost(strip, "recent-row");
            shownRecent = -1;
            shownRecentColor = null;
        }

        /// <summary>Rebuilds the three remembered wells when the shelf changes; frame-driven.</summary>
        private void SyncRecent()
        {
            if (recentRow == null) return;
            // shownRecent starts at -1, so the first sync after a build always rebuilds the wells.
            if (shownRecent != app.Shelf.Version)
            {
                shownRecent = app.Shelf.Version;
                shownRecentColor = null;
                recentRow.Clear();
                recentWells.Clear();
                System.Collections.Generic.List<string> recent = app.Shelf.Recent;
                // Always three slots: a shelf holding fewer colours fills the rest with empty
                // wells, and every slot after the first carries the gap class.
                for (int i = 0; i < 3; i++)
                {
                    string gap = i > 0 ? " gx" : "";
                    if (i >= recent.Count) Ghost(recentRow, "recent-well empty" + gap);
                    else recentWells.Add((recent[i], Well(recentRow, "recent-well" + gap, recent[i],
                        "Recent " + recent[i])));
                }
            }

            // A cheap check on the raw colour skips formatting its code; a null shownRecentColor
            // after a rebuild forces one full pass.
            if (recentColorInput == app.Brush.color && shownRecentColor != null) return;
            recentColorInput = app.Brush.color;
            string current = ColorShelf.Code(app.Brush.color);
            if (current == shownRecentColor) return;
            shownRecentColor = current;
            foreach ((string code, VisualElement well) in recentWells) well.EnableInClassList("current", code == current);
        }

        /// <summary>A well in any of the colour strips; a long press at the well builds a base coat.</summary>
        private Button Well(VisualElement parent, string classes, string code, string name)
        {
            Color color = Hex(code);
            // Declared before the assignment so the click lambda can compare against the very
            // button it belongs to.
            Button well = null;
            well = Button(parent, classes, () =>
            {
                // This click is the release that ended a long press on this same well; it is
                // swallowed once, and clearing the mark lets the next plain tap through.
                if (longPressed == well)
                {
                    longPressed = null;
                    return;
                }

                app.Brush.color = color;
                RefreshColor();
            }, Loc.T("colors.well.tip", "code", "#" + code));
            well.name = name;
            well.style.backgroundColor = color;
            BaseCoatPress(well, color);
            return well;
        }

        /// <summary>A long press (or a right click) on a well covers the surface in that ready-mixed colour.</summary>
        private void BaseCoatPress(VisualElement well, Color color)
        {
            well.RegisterCallback<PointerDownEvent>(e =>
            {
                // The timer field is shared by every well, so a new press cancels any hold still
                // pending elsewhere and at most one base coat can be waiting.
                longPress?.Pause();
                longPress = null;
                if (e.button == 1)
                {
                    BaseCoat(color);
                    e.StopPropagation();
                    return;
                }

                // A held mouse button never starts the timer; mouse users get the base coat from
                // the right click above, while touch and pen reach it by holding.
                if (e.button != (int)MouseButton.LeftMouse || e.pointerType == PointerType.mouse) return;
                // The base coat fires after 550 ms of holding; a release or a leave before then
                // cancels it.
                longPress = well.schedule.Execute(() =>
                {
                    longPress = null;
                    // The strip may have been rebuilt during the hold; a well no longer in a panel
                    // does nothing.
                    if (well.panel == null) return;
                    longPressed = well;
                    BaseCoat(color);
                }).StartingIn(550L);
            }, TrickleDown.TrickleDown);
            well.RegisterCallback<PointerUpEvent>(_ =>
            {
                longPress?.Pause();
                longPress = null;
            }, TrickleDown.TrickleDown);
            well.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                longPress?.Pause();
                longPress = null;
            });
        }

        /// <summary>Covers the picture ground with one colour; the only path the base coat takes, long press or button.</summary>
        public void BaseCoat(Color color)
        {
            if (app.Canvas == null) return;
            app.Input.End();
            HideTip();
            app.Brush.color = color;
            RefreshColor();
            app.Canvas.SetBase(color);
            app.RecordAction();
            Toast(Phrase.Of("colors.base_coat.done", "code", "#" + ColorShelf.Code(color)));
        }

        /// <summary>The mixer's exact code box; a wrong code changes nothing.</summary>
        private void HexEntry(VisualElement parent)
        {
            VisualElement line = Ghost(parent, "hex-line");
            Text(line, "#", "color-code hex-hash muted w700");
            TextField field = mixerHex = new TextField { maxLength = 6, name = "mixer-hex" };
            field.AddToClassList("hex-input");
            // Held left-to-right so a hex code never mirrors in right-to-left languages.
            field.languageDirection = LanguageDirection.LTR;
            line.Add(field);
            field.SetValueWithoutNotify(ColorShelf.Code(app.Brush.color));
            field.RegisterValueChangedCallback(e => ApplyHex(e.newValue));
            field.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return;
                ApplyHex(field.value);
                field.Blur();
            }, TrickleDown.TrickleDown);
            // Leaving the box puts back the current colour's code, dropping any half-typed or
            // rejected entry.
            field.RegisterCallback<FocusOutEvent>(_ => field.SetValueWithoutNotify(ColorShelf.Code(app.Brush.color)));
        }

        /// <summary>Applies a six-digit code onto the paint and shelf; one gate for the box and its tests.</summary>
        public void ApplyHex(string text)
        {
            // An unparsable code, or one equal to the current colour, changes nothing, so
            // redrawing the box never sets the colour again.
            if (!ColorShelf.TryParse(text, out string code) || ColorShelf.Code(app.Brush.color) == code) return;
            app.Brush.color = Hex(code);
            RefreshColor();
        }

        /// <summary>An open mixer goes with the palette pop it lives in.</summary>
        private void ColorsClosed()
        {
            mixerHex = null;
            SyncFlyout();
        }

        /// <summary>A fresh colour from the palette dips the current swatch once.</summary>
        private void DipSwatch(string code)
        {
            // The first colour seen is only recorded, a repeat never dips, and nothing dips while
            // the palette pop is open.
            bool dip = dippedColor != null && dippedColor != code && colorPop == null;
            dippedColor = code;
            if (!dip || !Motion.Enabled || currentColor == null) return;
            VisualElement swatch = currentColor;
            Motion.Run(swatch, 0f, PopMilliseconds, p =>
                swatch.style.scale = new StyleScale(Vector2.one * Dip(p)), () => Motion.Clear(swatch));
        }

        /// <summary>
        /// Smoothstepped scale in three legs: 1 to 0.86 by t = 0.35, up to 1.1 by t = 0.7, back to
        /// 1 at t = 1. At t = 0.175, S(0.5) = 0.5 gives 0.93.
        /// </summary>
        private static float Dip(float t)
        {
            float S(float x) => x * x * (3f - 2f * x);
            return t < 0.35f ? Mathf.Lerp(1f, .86f, S(t / 0.35f))
                : t < 0.7f ? Mathf.Lerp(.86f, 1.1f, S((t - .35f) / .35f))
                : Mathf.Lerp(1.1f, 1f, S((t - .7f) / .3f));
        }

        // --- Number keys ----------------------------------------------------

        /// <summary>The hover tip on a rail tool; with keys shown, the key line comes first.</summary>
        private string ToolTip(int i)
        {
            (PaintTool tool, string name, _, _, _, string tip) = ToolDefs[i];
            string tooltip = tool == PaintTool.Stamp ? StampTip : Loc.T(tip);
            if (!ShowKeys) return tooltip;
            string toolName = Loc.T(name);
            string keyed = Loc.T("tool.key.tip", "tool", toolName,
                "key", Key(PaintInput.ToolKey(tool)));
            // If the tip is just the tool's name, only the key line is shown, so the name does not
            // appear twice.
            return tooltip == toolName ? keyed : keyed + "\n" + tooltip;
        }

        /// <summary>The key cap on a rail tool's tile; desktop only, when keys are shown.</summary>
        private void KeyCap(Button tile, PaintTool tool)
        {
            if (!ShowKeys || Compact) return;
            Text(tile, Key(PaintInput.ToolKey(tool)), "key-cap").name = "key-" + tool;
        }
        #region Challenges
        // --- Challenge pill --------------------------------------------------

        /// <summary>True while the expanded checklist is set behind the head.</summary>
        public bool ChallengesOpen => challengesOpen;

        /// <summary>A ring, a label, a count, and a checklist that opens when asked.</summary>
        private void ChallengePill(VisualElement left)
        {
            VisualElement pill = challengePill = Box(left, "challenge-pill card soft");
            pill.name = "challenges";
            Button head = Button(pill, "pill-head", () => OpenChallenges(!challengesOpen),
                Loc.T("challenge.title"));
            head.name = "challenge-toggle";
            progressRing = new ProgressRing { pickingMode = PickingMode.Ignore };
            progressRing.AddToClassList("progress-ring");
            head.Add(progressRing);
            Icon(Ghost(progressRing, "ring-centre"), Glyph.Medal, 11f, "gold", false);
            pillLabel = Keep(Text(head, "", "pill-label"), pill, 1, null, 0, false, null, false);
            challengeCount = Text(head, "", "count-chip");
            pillRows = Ghost(pill, "pill-rows");
            challengeChecks.Clear();
            shownChallenges = -1;
            for (int i = 0; i < ChallengeDefs.Length; i++)
            {
                (string key, string tip, string icon, string hue) = ChallengeDefs[i];
                VisualElement row = Ghost(pillRows, "pill-row row-" + i);
                Icon(Ghost(row, "pill-tile"), icon, MinimumText, hue, false);
                Keep(Text(row, Loc.T(key), "pill-row-label"), pill, 1, null, 0, false, null, false);
                challengeChecks.Add(Check(row, "mini-check pill-check", 12f, false));
            }

            ShowChallengeRows();
        }

        /// <summary>Head copy and the checklist behind it, per the open flag.</summary>
        private void ShowChallengeRows()
        {
            if (challengePill == null) return;
            challengePill.EnableInClassList("open", challengesOpen);
            pillRows.style.display = challengesOpen ? DisplayStyle.Flex : DisplayStyle.None;
            pillLabel.text = Loc.T(challengesOpen ? "challenge.title" : "challenge.pill");
        }

        /// <summary>Opens or tucks the checklist; opening springs the pill wider.</summary>
        public void OpenChallenges(bool open)
        {
            // The flag is kept even with no pill built, so the next build shows the same open or
            // closed state.
            if (open == challengesOpen) return;
            challengesOpen = open;
            if (challengePill == null) return;
            ShowChallengeRows();
            if (!open || !Motion.Enabled) return;
            VisualElement pill = challengePill;
            // Over 250 ms the width springs from the closed to the open width, then is handed back
            // to the stylesheet.
            Motion.Run(pill, 0f, 250f, p => pill.style.width = Mathf.LerpUnclamped(
                    ChallengePillWidth, ChallengeOpenWidth, Motion.Spring(p)),
                () => pill.style.width = StyleKeyword.Null);
        }

        /// <summary>Redraws the count, the ring, and the rows as challenges finish; opens the pill and says so.</summary>
        private void ChallengesChanged(bool[] done, int before)
        {
            if (progressRing != null)
            {
                progressRing.Value = (float)Count(done) / done.Length;
                progressRing.MarkDirtyRepaint();
            }

            // A negative before means there is no earlier snapshot: the ring is updated but
            // nothing is celebrated. Otherwise bit i of before marks challenge i as already done.
            if (before < 0 || challengePill == null) return;
            int newlyDone = 0;
            for (int i = 0; i < done.Length; i++)
            {
                // Only challenges done now whose bit was clear count as new; e.g. before = 0b101
                // with all three done celebrates index 1 alone.
                if (!done[i] || (before & (1 << i)) != 0) continue;
                newlyDone++;
                Motion.Bounce(challengeChecks[i], 1, 450f);
                Burst(challengeChecks[i]);
            }

            if (newlyDone == 0) return;
            OpenChallenges(true);
            if (Motion.Enabled)
            {
                Label chip = challengeCount;
                Motion.Run(chip, 0f, TourRiseMilliseconds, p => chip.style.scale =
                        new StyleScale(Vector2.one * (1f + 0.25f * Mathf.Sin(Mathf.PI * p))),
                    () => Motion.Clear(chip));
            }

            int count = Count(done);
            Toast(count == done.Length
                ? Phrase.Of("challenge.toast.all")
                : Phrase.Of("challenge.toast.one", "progress", Progress(count)));
        }
        #endregion

        // --- Desktop brush card (the help dock) -----------------------------

        /// <summary>Rebuilds the brush's own numbers on the help dock: size, opacity and hardness, then the mirror and lock toggles.</summary>
        private void DesktopBrush(VisualElement card)
        {
            card.Clear();
            ForgetStamps();
            stampSection = false;
            // The card was cleared and holds no rotation row, so the old slider reference is
            // dropped.
            rotationSlider = null;
            Text(card, Loc.T("brush.title"), "card-title");
            sizeSlider = SliderRow(card, Glyph.Circle, false, "blue", "blue", Loc.T("brush.size"),
                BrushSettings.MinRadius, BrushSettings.MaxRadius, app.Brush.EffectiveRadius, Centimetres,
                v => app.Brush.radius = v, false, SizeTip, "mini-icon", true);
            SliderKeys(sizeSlider, Smaller + " " + Larger);
            shownFloor = -1f; // fresh row: let the floor line arrive on its own tick.
            opacitySlider = SliderRow(card, Glyph.Drop, false, "green", "green",
                Loc.T("brush.opacity"), 0.05f, 1f, app.Brush.opacity, Percent,
                v => app.Brush.opacity = v, false, Loc.T("brush.opacity.tip"), "mini-icon", false);
            hardnessSlider = SliderRow(card, Glyph.CircleHalf, false, "pink", "pink",
                Loc.T("brush.hardness"), BrushSettings.MinHardness, BrushSettings.MaxHardness, app.Brush.hardness,
                v => Percent(BrushSettings.Edge(app.Brush.tool, v)),
                v => app.Brush.hardness = v, false,
                Loc.T("brush.hardness.tip", "limit", Percent(BrushSettings.SoftHardness)), "mini-icon", false);
            edgeTool = app.Brush.tool;
            hardnessKeys = SliderKeys(hardnessSlider, "");
            // null matches neither tool state, so the next SyncHardnessKeys always writes the
            // note.
            shownSoft = null;
            mirrorSwitch = new ToySwitch(IconTile(Glyph.Mirror, false, "purple", "purple", "mini-icon", 15f), Loc.T("brush.mirror"),
                app.Brush.mirror, v => app.Brush.mirror = v);
            Tip(mirrorSwitch, MirrorTip);
            card.Add(mirrorSwitch);
            LockRow(card);
        }

        /// <summary>Puts a key hint beside a slider's label; hidden while empty.</summary>
        private Label SliderKeys(ToySlider slider, string text)
        {
            VisualElement col = slider.parent;
            Label label = col.Q<Label>(null, "slider-label");
            VisualElement head = new() { pickingMode = PickingMode.Ignore };
            head.AddToClassList("slider-head");
            // The label is moved into a new head row at its old index, so the key hint sits beside
            // it without reordering the column.
            col.Insert(col.IndexOf(label), head);
            head.Add(label);
            Label keys = Text(head, text, "slider-keys w700");
            keys.style
                .display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
            return keys;
        }

        /// <summary>Shows the soft brush's hardness range beside the slider; skips an unchanged tool.</summary>
        private void SyncHardnessKeys()
        {
            if (hardnessKeys == null) return;
            bool soft = app.Brush.tool == PaintTool.SoftBrush;
            if (shownSoft == soft) return;
            shownSoft = soft;
            hardnessKeys.text = soft
                ? Loc.T("brush.hardness.soft", "min", Loc.Integer(5, true),
                    "max", Percent(BrushSettings.SoftHardness)) : "";
            hardnessKeys.style.display = soft ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>The shown hardness note; null while the plain row is up; a test reads it.</summary>
        public string HardnessHint
            => hardnessKeys != null && hardnessKeys.style.display == DisplayStyle.Flex ? hardnessKeys.text : null;

        /// <summary>The fourth toggle: freeze the part under the first touch until the drag lets go.</summary>
        private void LockRow(VisualElement card)
        {
            ToySwitch row = lockRow = new ToySwitch(IconTile(Glyph.Bucket, false, "purple", "purple", "mini-icon", 15f), Loc.T("brush.lock_part"),
                app.Brush.lockRegion, v =>
                {
                    app.Brush.lockRegion = v;
                    // Any toggle clears the frozen part, so the next drag picks its own.
                    app.Brush.lockedRegion = 0;
                });
            row.AddToClassList("lock-row");
            row.name = "lock-to-part";
            Label label = row.Q<Label>(null, "switch-label");
            VisualElement text = new() { pickingMode = PickingMode.Ignore };
            text.AddToClassList("switch-text");
            // As with the slider head, the label moves into a text column at its old index so the
            // part line can sit under it.
            row.Insert(row.IndexOf(label), text);
            text.Add(label);
            partLine = Text(text, "", "part-line w700");
            Tip(row, Loc.T("brush.region.lock_hint"));
            card.Add(row);
            Keep(label, row, 1, null, 0, false, null, false);
        }

        /// <summary>Current part line for tests and callouts; null before the row is built.</summary>
        public string PartLine => partLine?.text;
    }
}
