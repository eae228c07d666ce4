using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    public sealed partial class AtelierUI
    {
        #region Photo

        /// <summary>
        /// Where the photo guide sits on screen, clear of the card beside it, or centred on the
        /// screen before the page has been laid out.
        /// </summary>
        private Rect GuideRect(bool portrait)
        {
            var screen = document.rootVisualElement.worldBound;
            var size = AtelierApp.PhotoSize(portrait);
            var aspect = (float)size.x / size.y;
            // Until the card and root are in a panel and laid out, the guide is centred on the
            // whole screen.
            if (photoCard?.panel == null || root?.panel == null || float.IsNaN(photoCard.layout.width) || screen.width < 1f)
                return Fit(screen, aspect);

            var rootRect = root.worldBound;

            // Below the bars the page draws at its top.
            var top = rootRect.yMin;
            // The lowest bar that has been laid out sets the top. A bar still NaN in height is not
            // yet laid out and is skipped.
            foreach (var bar in new[] { brandRow, root.Q(null, "nav") })
                if (bar?.panel != null && !float.IsNaN(bar.layout.height))
                    top = Mathf.Max(top, rootRect.yMin + bar.layout.yMax);

            var card = photoCard.layout;
            // The card's layout is shifted by the root's world position so it can be compared with
            // rootRect.
            card.position += rootRect.position;
            return GuideFor(rootRect, card, top, Compact ? 8 : 12, aspect);
        }

        /// <summary>The guide rectangle for a screen, a card, and where the page's own bars end.</summary>
        public static Rect GuideFor(Rect screen, Rect card, float top, float margin, float aspect)
        {
            // Whichever side of the card there is more room on.
            var left = screen.xMin + margin;
            var right = screen.xMax - margin;
            // The card's centre decides which side it is on, and the guide takes the other side.
            // On a 0-1200 screen with margin 12, a card spanning 0-400 moves left up to 412,
            // leaving 412-1188.
            if (card.center.x < screen.center.x)
                left = Mathf.Max(left, card.xMax + margin);
            else
                right = Mathf.Min(right, card.xMin - margin);

            // The guide starts below whichever is lower, the screen top or the page's bars, plus
            // the margin.
            var y = Mathf.Max(screen.yMin, top) + margin;
            // Widths and heights are kept at zero or more when the card or the bars leave no room,
            // and Fit then gives an empty rectangle.
            return Fit(new Rect(left, y, Mathf.Max(0, right - left),
                Mathf.Max(0, screen.yMax - margin - y)), aspect);
        }

        /// <summary>The largest rectangle of the given shape that fits in a screen, centred.</summary>
        private static Rect Fit(Rect screen, float aspect)
        {
            // Whichever side runs out first limits the size. A 1000×600 screen with aspect 0.5
            // gives a 300×600 rectangle at x 350. A zero-wide screen gives a zero rectangle.
            var height = Mathf.Min(screen.height, screen.width / aspect);
            return new Rect(screen.center.x - height * aspect / 2, screen.center.y - height / 2,
                height * aspect, height);
        }

        /// <summary>The crop in the 0-1 space the orbit camera frames, lower left being (0, 0).</summary>
        public Rect PhotoCrop(bool portrait)
        {
            var screen = document.rootVisualElement.worldBound;
            if (screen.width < 1f || screen.height < 1f)
            {
                // Before the page has been laid out, through the window rather than the page.
                var size = AtelierApp.PhotoSize(portrait);
                // This works in window pixels from (0, 0), then divides by the window size to get
                // the 0-1 crop.
                var fit = Fit(new Rect(0, 0, ScreenWidth, ScreenHeight), (float)size.x / size.y);
                return new Rect(fit.x / ScreenWidth, fit.y / ScreenHeight, fit.width / ScreenWidth, fit.height / ScreenHeight);
            }

            var guide = GuideRect(portrait);
            // UI-Toolkit y runs down from the top, the camera's up from the bottom.
            return new Rect((guide.x - screen.x) / screen.width, 1 - (guide.yMax - screen.y) / screen.height,
                             guide.width / screen.width, guide.height / screen.height);
        }

        /// <summary>
        /// Fits the guide to the page behind it, framing the puppet to the crop the export draws,
        /// moving to its new place when the format changes rather than jumping, and redraws it.
        /// </summary>
        private void PlaceGuide(bool animate)
        {
            if (photoGuide?.panel == null || float.IsNaN(photoGuide.layout.width)) return;

            var portrait = app.PhotoPortrait;
            var target = GuideRect(portrait);
            if (target.width < 1f) return;
            // The target is in world space, but the guide draws in its own local space.
            var position = new Rect(photoGuide.WorldToLocal(target.position), target.size);
            // This has to be read before guidePortrait is overwritten below.
            var formatChanged = portrait != guidePortrait;
            guidePortrait = portrait;

            var crop = PhotoCrop(portrait);
            // The camera is framed only when the crop actually changes, so repeated placement
            // doesn't keep reframing it. photoFitted forces the first framing even if the crop
            // equals the stored one.
            if (!photoFitted || crop != photoFramedCrop)
            {
                photoFitted = true;
                photoFramedCrop = crop;
                app.Orbit.FrameContent(crop);
            }

            var size = AtelierApp.PhotoSize(portrait);
            photoChipIcon.text = portrait ? Glyph.Phone : Glyph.Square;
            photoChipText.text = Loc.T("photo.frame", "format", Loc.T(portrait ? "photo.portrait" : "photo.square"),
                "width", Loc.Integer(size.x), "height", Loc.Integer(size.y));

            // Each placement takes a new run number. An older move's callbacks see a different
            // number and stop, so they never draw over a newer placement.
            var run = ++guideRun;
            var from = guideNow;
            // With no earlier place to move from (width under 1), or without a format change, the
            // guide jumps straight to its target.
            if (!animate || !formatChanged || !Motion.Enabled || from.width < 1f)
            {
                guideNow = position;
                RedrawGuide();
                return;
            }

            // The move always runs from its own start, so a second toggle restarts rather than
            // queueing behind the first.
            Motion.Run(photoLine, 0f, 450f, t =>
            {
                if (run != guideRun) return;
                var e = Motion.Spring(t);
                // Unclamped, so any overshoot in the eased value carries through to the guide
                // instead of being cut off at the target.
                guideNow = new Rect(
                    Mathf.LerpUnclamped(from.x, position.x, e), Mathf.LerpUnclamped(from.y, position.y, e),
                    Mathf.LerpUnclamped(from.width, position.width, e), Mathf.LerpUnclamped(from.height, position.height, e));
                RedrawGuide();
            });
        }

        /// <summary>Redraws the guide where it is, without ending a move already under way.</summary>
        private void RedrawGuide()
        {
            if (photoGuide == null) return;
            photoDim.MarkDirtyRepaint();
            photoLine.MarkDirtyRepaint();
        }

        /// <summary>How rounded the guide's corners are, in pixels.</summary>
        private float GuideRadius => Compact ? 18f : 26f;

        /// <summary>
        /// Fills the whole screen with the dim colour, leaving the guide's rounded outline clear.
        /// </summary>
        private void DrawDim(MeshGenerationContext context)
        {
            // There is nothing to cut out before the guide has a place, so nothing is drawn.
            if (guideNow.width < 1f) return;
            var painter = context.painter2D;
            var screen = photoDim.WorldToLocal(document.rootVisualElement.worldBound);
            painter.fillColor = photoDim.resolvedStyle.color;

            painter.BeginPath();
            painter.MoveTo(screen.min);
            painter.LineTo(new Vector2(screen.xMax, screen.yMin));
            painter.LineTo(screen.max);
            painter.LineTo(new Vector2(screen.xMin, screen.yMax));
            painter.ClosePath();

            var hole = Outline(guideNow, GuideRadius);
            painter.MoveTo(hole[0]);
            for (var i = 1; i < hole.Count; i++) painter.LineTo(hole[i]);
            painter.ClosePath();
            // The outer rectangle and the outline are two subpaths of one path. Under odd-even the
            // area inside the outline is crossed twice and so stays unfilled, whichever way either
            // path winds.
            painter.Fill(FillRule.OddEven);
        }

        /// <summary>
        /// Traces the guide as dashes. Unity cannot dash a path, so the outline is walked here:
        /// 10 pixels drawn, then 8 left out.
        /// </summary>
        private void DrawFrame(MeshGenerationContext context)
        {
            if (guideNow.width < 1f) return;
            var painter = context.painter2D;
            painter.strokeColor = photoLine.resolvedStyle.color;
            painter.lineWidth = 3f;
            painter.lineCap = LineCap.Round;
            painter.lineJoin = LineJoin.Round;

            var outline = Outline(guideNow, GuideRadius);
            var drawing = true;                      // A dash first, then a gap.
            var left = 10f;                          // How far the current step has to run.
            painter.BeginPath();
            painter.MoveTo(outline[0]);
            for (var i = 1; i < outline.Count; i++)
            {
                var from = outline[i - 1];
                var to = outline[i];
                var length = Vector2.Distance(from, to);
                var walked = 0f;
                // The dash pattern carries across edges and around the corners instead of
                // restarting at each point. A step that doesn't fit on this edge is finished on
                // the next one. For example, a 25 px edge entered at the start of a dash draws 10,
                // skips 8, then draws the last 7, and 3 px of that dash are left for the next
                // edge. The strict ">" also means the division below only runs on an edge longer
                // than zero, so repeated points from a zero radius are passed over.
                while (length - walked > left)       // The step ends on this edge.
                {
                    walked += left;
                    var point = Vector2.Lerp(from, to, walked / length);
                    if (drawing) painter.LineTo(point); else painter.MoveTo(point);
                    drawing = !drawing;
                    left = drawing ? 10f : 8f;
                }
                // Whatever of the current step this edge didn't use carries over to the next edge.
                left -= length - walked;
                // Mid-dash, the line runs on to the corner point so the dash bends with the
                // outline.
                if (drawing) painter.LineTo(to);
            }
            painter.Stroke();
        }

        /// <summary>The rounded rectangle's outline, through its corners' arcs.</summary>
        private static List<Vector2> Outline(Rect r, float radius)
        {
            var points = new List<Vector2>();
            void Corner(Vector2 centre, float from)
            {
                const int Steps = 8;
                for (var i = 0; i <= Steps; i++)
                {
                    var angle = (from + 90f * i / Steps) * Mathf.Deg2Rad;
                    points.Add(centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius);
                }
            }
            // The radius is clamped to half the shorter side so opposite arcs never cross. A 40 px
            // tall guide with a 26 px radius gets 20.
            radius = Mathf.Max(0f, Mathf.Min(radius, Mathf.Min(r.width, r.height) / 2f));
            // UI-Toolkit y runs down, so 180° to 270° sweeps the top-left arc from its left end up
            // to its top end, and the corners follow clockwise on screen.
            Corner(new Vector2(r.xMin + radius, r.yMin + radius), 180f);
            Corner(new Vector2(r.xMax - radius, r.yMin + radius), 270f);
            Corner(new Vector2(r.xMax - radius, r.yMax - radius), 0f);
            Corner(new Vector2(r.xMin + radius, r.yMax - radius), 90f);
            // Repeating the first point makes the last edge run back to the start, so both the dim
            // hole and the dashes close. Four corners of nine points each plus this one gives 37
            // points.
            points.Add(points[0]);                   // Back to the start, closing the outline.
            return points;
        }

        private void PoseRow(VisualElement card)
        {
            poseChips.Clear();
            var names = app.Poses;
            // With no poses there is no row, and the card doesn't get has-poses.
            if (names.Count == 0) return;
            card.AddToClassList("has-poses");

            if (!Compact) Text(card, Loc.T("photo.pose"), "eyebrow");
            var chips = Box(card, "pose-chips");
            chips.name = "photo-pose";
            Tip(chips, Loc.T("photo.pose.tip"));

            names.Insert(0, PuppetPoses.Neutral);    // The neutral pose, always there to go back to.
            foreach (var id in names)
            {
                var pose = id;
                var chip = Button(chips, "pose-chip", () => app.SetPose(pose));
                chip.name = "pose-" + pose;
                Text(chip, Loc.T(PoseNames[pose]), "pose-chip-label");
                poseChips.Add((pose, chip));
            }
        }

        private void SyncPoses()
        {
            var current = app.PhotoPose;
            foreach (var (id, chip) in poseChips) chip.EnableInClassList("active", id == current);
        }

        #endregion
        #region Undo and failed saves

        /// <summary>
        /// Nothing reached disk, so the creation stays open: names the problem and offers to try
        /// again, to export a copy, or to leave anyway.
        /// </summary>
        public void CannotSave(bool quitting, Action retry, Action go, Phrase shown = null)
        {
            var dialog = Dialog(Loc.T("save.failed.title"), Glyph.WarningCircle, false, "failed", "danger");
            // The save problem's phrase is preferred over the raw error. With neither, the generic
            // message is shown.
            var failure = app.SaveProblem?.Text ?? app.Saving.Error;
            // Shown again, it keeps what it last said.
            var status = shown ?? (string.IsNullOrEmpty(failure)
                ? Phrase.Of(quitting ? "save.failed.quit_message" : "save.failed.leave_message")
                : Phrase.Of(quitting ? "save.failed.quit_detail" : "save.failed.leave_detail", "detail", app.SaveProblem ?? Phrase.Literal(failure)));
            saveProblem = Text(dialog, status.Text, "dialog-copy muted w700 wrap");
            // exported starts as what the dialog shows, so reopening keeps this message until an
            // export replaces it.
            exported = status;

            DialogButtons(dialog, Loc.T("save.failed.retry"), "btn-yellow", () => { CloseModal(); retry(); }, true);

            var escape = Ghost(dialog, "dialog-buttons save-escape");
            var copy = Button(escape, "dialog-cancel lead btn-white", () => ExportCopy(), Loc.T("save.failed.export.tip"));
            copy.name = "export-copy";
            Text(copy, Loc.T("save.failed.export"), "dialog-cancel-label");
            var leave = Button(escape, "dialog-cancel btn-red", () => { CloseModal(); go(); });
            leave.name = "leave-unsaved";
            Text(leave, Loc.T(quitting ? "save.failed.quit" : "save.failed.leave"), "dialog-cancel-label");

            // Reopening the dialog says it this way too, rather than going back to the first message.
            reopen = () => CannotSave(quitting, retry, go, exported);
        }

        /// <summary>
        /// Writes a copy of the creation and says where it went, or why it could not be written.
        /// </summary>
        private void ExportCopy()
        {
            try
            {
                var name = app.ExportCopy();
                // On iOS the location is a fixed phrase rather than the file name.
                var location = Application.platform == RuntimePlatform.IPhonePlayer
                    ? Phrase.Of("save.export.location_ios")
                    : Phrase.Literal(name);
                exported = PhotoShare.Downloads
                    ? Phrase.Of("save.export.download", "name", name)
                    : Phrase.Of("save.export.done", "location", location);
                saveProblem.text = exported.Text;
                app.Say(PhotoShare.Downloads
                    ? Phrase.Of("status.export_download", "name", name)
                    : Phrase.Of("status.exported_copy", "location", location));
            }
            catch (Exception error)
            {
                // The dialog stays open with the failure in place of the message, and a reopen
                // shows it too.
                exported = Phrase.Of("save.export.failed", "detail", Loc.Problem(error));
                saveProblem.text = exported.Text;
                Debug.LogWarning("The copy could not be written either: " + error.Message);
            }
        }

        private void DeleteCreation(StoredCreation creation)
        {
            var id = creation.metadata.id;
            var name = creation.metadata.name;
            Confirm(Phrase.Of("gallery.delete.title"), Phrase.Of("gallery.delete.message"), Phrase.Of("gallery.delete.action"),
                Glyph.Trash, () => Trash(id, name));
        }

        /// <summary>
        /// Moves a creation to the recycle bin and offers to bring it back, then puts the gallery
        /// back the way it was.
        /// </summary>
        public void Trash(string id, string name)
        {
            try
            {
                var entry = app.Store.Delete(id);
                // The undo offer runs for 8 seconds of unscaled time from the deletion.
                trashed = (name, entry, Time.unscaledTime + 8f);
            }
            catch (Exception error)        // The puppet is still there: say so rather than leaving the gallery pretending.
            {
                app.Say(Loc.Problem(error));
                Debug.LogWarning(error.Message);
                Build();
                return;
            }

            if (app.Creation.id == id)
            {
                // Open in the maker, which it no longer is: make a new one rather than leaving that behind.
                app.NewPuppet(app.catalog.puppets[0]);
                app.Show(AppScreen.Gallery);
            }
            else Build();
        }

        /// <summary>Brings a trashed creation back, selected, and puts the gallery back the way it was.</summary>
        private void UndoDelete()
        {
            var entry = trashed.entry;
            // The offer is cleared before restoring, so a second tap or the toast's timer can't
            // restore the same entry twice.
            trashed = default;
            Safe(() =>
            {
                // The restored creation becomes the displayed one, which selects it in the rebuilt
                // gallery.
                displayedId = app.Store.Restore(entry);
                app.Say("status.restored");
                Build();
            });
        }

        /// <summary>
        /// The undo offer, shown while the gallery is open and the deletion can still be undone.
        /// <see cref="Time.unscaledTime"/> runs on through a dialog, so the offer keeps the
        /// countdown it was given.
        /// </summary>
        private void UndoToast()
        {
            if (trashed.entry == null) return;

            var left = trashed.until - Time.unscaledTime;
            // Leaving the gallery drops the offer even with time left, and returning doesn't bring
            // it back.
            if (app.State != AppScreen.Gallery || left <= 0f)
            {
                trashed = default;
                return;
            }

            var toast = Box(root, "undo-toast soft");
            Icon(toast, Glyph.Trash, Compact ? 16f : 18f, "danger", false);
            Fonts.Cover(trashed.name, false);
            Text(toast, Loc.T("gallery.deleted", "name", trashed.name), "toast-text w700");
            var undo = Pill(toast, "toast-undo btn-yellow", Glyph.CounterClockwise, Loc.T("gallery.undo"), Compact ? 14f : 16f,
                "toast-label", UndoDelete, null, true, 6f, 1, false);
            undo.name = "undo-delete";

            var entry = trashed.entry;
            toast.schedule.Execute(() =>
            {
                Unplace(toast);
                // The timer clears the offer only if it is still for the same entry, so a newer
                // deletion isn't dropped by an older toast's timer.
                if (trashed.entry == entry) trashed = default;
            }).StartingIn((long)(left * 1000f));
            // Only at the moment it is offered, never on the rebuild each second keeps it counting.
            if (left > 7.5f) Motion.Enter(toast, new Vector2(0f, 22f), 0.92f, 0f, 500f);
        }

        /// <summary>Whether a deletion can still be undone.</summary>
        public bool UndoOffered => trashed.entry != null;

        #endregion
        #region Dialogs

        /// <summary>
        /// Cleans a creation's name when the field is left, and stores it on the open creation.
        /// </summary>
        private void NameField(TextField field)
        {
            field.RegisterCallback<FocusOutEvent>(_ =>
            {
                var cleaned = CreationStore.CleanName(field.value);
                // Setting the value without notify keeps the cleaned name from raising another
                // change event.
                if (field.value != cleaned) field.SetValueWithoutNotify(cleaned);
                // The creation is marked changed only when its name actually differs.
                if (app.Creation != null && app.Creation.name != cleaned) { app.Creation.name = cleaned; app.Canvas?.MarkChanged(); }
            }, TrickleDown.NoTrickleDown);
        }

        #endregion
        #region Note

        private void SyncScreens()
        {
            SyncHome();
            SyncPhoto();
            SyncSettings();
        }

        /// <summary>
        /// Forgets every screen's tracked elements, for when the page is torn down.
        /// </summary>
        private void CleanupScreens()
        {
            ForgetHome();
            ForgetBrowser();
            ForgetGallery();
            ForgetPhoto();
            ForgetSettings();
        }

        #region Settings

        /// <summary>The shortcut letters only, joined as the note strings expect.</summary>
        private string ToolKeys => string.Join(" ",
            PaintInput.ToolKeys.Select(k => Key(k.key)));

        private void Settings(bool animate)
        {
            settings = Box(root, "settings-pop card soft");
            // An open dialog and the tip stay above the page.
            if (modal != null) modal.BringToFront();
            if (tipLabel != null) tipLabel.BringToFront();
            settingSwitches.Clear();

            var header = Ghost(settings, "settings-head");
            Keep(Text(header, Loc.T("settings.title"), "settings-title display"), null, 2, null, 0, false, null, false);
            Icon(Button(header, "close-btn btn-lime", () =>
            {
                ToggleSettings(false);
            }, Loc.T("common.close")), Glyph.X, Compact ? 15f : 16f, null, true);

            var stage = new ScrollView(ScrollViewMode.Vertical)
            {
                horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                verticalScrollerVisibility = ScrollerVisibility.Hidden,
            };
            stage.AddToClassList("settings-scroll");
            settings.Add(stage);

            var sizes = Ghost(stage, "text-size-row");
            Text(sizes, Loc.T("settings.text_size"), "switch-label");
            var sizeChoices = Box(sizes, "segmented");
            sizeChoices.name = "text-size";
            // 0 stands for the system size. The others are percentages, so 125 shows as 1.25
            // formatted as a percent.
            foreach (var size in new[] { 0, 100, 125, 150 })
            {
                var percent = size == 0 ? Loc.T("settings.text_size.system") : Loc.Percent(size / 100f);
                var segment = Button(sizeChoices, "segment", () => Prefs.TextSize = size, percent);
                segment.name = "text-size-" + size;
                segment.EnableInClassList("active", Prefs.TextSize == size);
                Text(segment, percent, "segment-label");
            }
            Text(sizes, Loc.T("settings.text_size.detail"), "switch-sub muted w700 wrap");

            SliderRow(stage, Glyph.Speaker, false, "amber", "amber", Loc.T("settings.sound"), 0f, 1f, app.Sound, Percent,
                v => app.Sound = v, true, null, "set-icon", false).Released += app.SaveSettings;
            SliderRow(stage, Glyph.Music, false, "purple", "purple", Loc.T("settings.music"), 0f, 1f, app.Music, Percent,
                v => app.Music = v, true, null, "set-icon", false).Released += app.SaveSettings;
            LanguageRow(stage);

            if (app.Reviews?.Available ?? false)
            {
                var rate = Button(stage, "switch-row rate-row", RateApp, Loc.T("settings.rate"));
                rate.name = "rate-app";
                rate.Add(IconTile(Glyph.Star, false, "gold", "gold", "set-icon", 16f));
                Text(rate, Loc.T("settings.rate"), "switch-label");
                Before(Flip(Icon(rate, Glyph.CaretRight, Compact ? 13f : 14f, null, true)), 6f);
            }

            stage.Add(new ToySwitch(IconTile(Glyph.Wind, false, "blue", "blue", "set-icon", 16f)
                , Loc.T("settings.reduce_motion"), app.ReducedMotion, v =>
            {
                app.ReducedMotion = v;
                app.SaveSettings();
                Motion.Enabled = !v;
                root.EnableInClassList("reduced", v);
            }));

            SettingSwitch(stage, "hints-and-tour", Glyph.Sparkle, false, "gold", "gold",
                label: Loc.T("settings.hints"), detail: Loc.T("settings.hints.detail"),
                () => Prefs.HintsAndTour, value => Prefs.HintsAndTour = value);

            SettingSwitch(stage, "cursor-ring", Glyph.Circle, false, "blue", "blue",
                label: Loc.T("settings.cursor_ring"), null,
                () => Prefs.CursorRing, value => Prefs.CursorRing = value);

            if (!PlatformRuntime.Mobile)
                SettingSwitch(stage, "key-caps", Glyph.Keyboard, false, "muted", "neutral",
                    label: Loc.T("settings.key_caps"), null,
                    () => Prefs.KeyCaps, value => Prefs.KeyCaps = value);

            SettingSwitch(stage, "left-handed", Glyph.Turn, true, "green", "green",
                label: Loc.T("settings.left_handed"), detail: Loc.T("settings.left_handed.detail"),
                () => Prefs.LeftHanded, value => Prefs.LeftHanded = value);

            // This records whether the switch was built, so SyncSettings can tell when a stylus
            // appears or goes.
            penShown = app.Input.PenAvailable;                       // A stylus detected while the page is open shows this then, below.
            if (penShown)
            {
                var pressure = SettingSwitch(stage, "pen-pressure", Glyph.Pen, false, "pink", "pink",
                    label: Loc.T("brush.pen"), detail: Loc.T("settings.pen.detail"),
                    () => app.Input.PenPressure, app.Input.SavePenPressure);
                Tip(pressure, Loc.T("brush.pen.tip"));
            }

            // The canvas resolution is left out on a phone; the note below is shown everywhere.
            Label note = null;
            VisualElement segments = null;
            if (!PlatformRuntime.Mobile)
            {
                var canvasRow = Ghost(stage, "canvas-row");
                canvasRow.Add(IconTile(Glyph.Frame, true, "pink", "pink", "set-icon", 16f));
                Text(canvasRow, Loc.T("settings.canvas"), "canvas-label");
                segments = Box(canvasRow, "segmented");
                foreach (var resolution in new[] { 2048, 1024 })
                {
                    var pixels = resolution;
                    var segment = Button(segments, "segment", () =>
                    {
                        app.NewResolution = pixels;
                        app.SaveSettings();
                        // The note names the chosen resolution, so it changes with it.
                        ShowCanvas(segments, note);
                    }, Loc.T(pixels == 2048 ? "settings.canvas.large.tip" : "settings.canvas.small.tip"));
                    // ShowCanvas casts userData back to int, so every child of segments must carry
                    // one.
                    segment.userData = pixels;
                    Text(segment, Loc.Integer(pixels), "segment-label");
                }
            }

            note = Text(stage, "", "settings-note muted w700 wrap");
            ShowCanvas(segments, note);

            var about = Button(stage, "switch-row language-row", AboutDialog, Loc.T("about.title"));
            about.name = "settings-about";
            about.Add(IconTile(Glyph.Question, false, "blue", "blue", "set-icon", 16f));
            Text(about, Loc.T("about.title"), "switch-label");
            Flip(Icon(about, Glyph.CaretRight, Compact ? 13f : 14f, null, true));

            // No back control on a narrow screen: the close control in its corner already returns her.
            if (!Compact)
                Pill(settings, "settings-back btn-dark", Glyph.Brush, Loc.T("common.back_to_painting"), 18f,
                    "back-label", () =>
                    {
                        ToggleSettings(false);
                        app.Show(AppScreen.Atelier);
                    }, null, false, 8f, 1, false);

            if (animate) Motion.Drop(settings);
        }

        /// <summary>A named, captioned switch whose state the page reads back when it is rebuilt or synced.</summary>
        private ToySwitch SettingSwitch(VisualElement list, string name, string glyph,
            bool bold, string ink, string tint, string label, string detail, Func<bool> value, Action<bool> changed)
        {
            var control = new ToySwitch(IconTile(glyph, bold, ink, tint, "set-icon", 16f), label, value(), changed);
            control.name = name;
            list.Add(control);
            // The getter is kept so SyncSettings can read the current value back.
            settingSwitches.Add((control, value));

            if (detail != null)
            {
                // The label and its description share one column.
                var caption = control.Q<Label>(null, "switch-label");
                var words = new VisualElement { pickingMode = PickingMode.Ignore };
                words.AddToClassList("switch-text");
                // The wrapper takes the caption's place, keeping the order of the switch's
                // children.
                control.Insert(control.IndexOf(caption), words);
                words.Add(caption);
                Text(words, detail, "switch-sub muted w700").name = name + "-detail";
                control.AddToClassList("with-detail");
            }

            return control;
        }

        private void ShowCanvas(VisualElement segments, Label note)
        {
            if (segments != null)
                foreach (var segment in segments.Children())
                    segment.EnableInClassList("active", (int)segment.userData == app.NewResolution);

            var shortcuts = Loc.T("settings.shortcuts.all", "tools",
                            Loc.T("settings.shortcuts.tools", "keys", ToolKeys), "shortcuts", ShortcutNote);
            // A compact screen gets the touch note, whatever resolution is chosen.
            note.text = Compact ? Loc.T(PlatformRuntime.Mobile ? "settings.note.touch_mobile" : "settings.note.touch")
                : app.NewResolution == 2048
                    ? Loc.T("settings.note.large", "shortcuts", shortcuts)
                    : Loc.T("settings.note.small", "shortcuts", shortcuts);
        }

        private void SyncSettings()
        {
            if (settings == null) return;
            // A stylus appearing while the page is open grows it in place rather than waiting for
            // it to be shut and reopened, which a person would never know to do.
            if (penShown != app.Input.PenAvailable)
            {
                // The page is rebuilt without the drop animation, so it grows in place.
                Unplace(settings);
                settings = null;
                Settings(false);
                return;
            }

            foreach (var (control, value) in settingSwitches)
            {
                var expected = value();
                // Show runs only when the state differs, so synced switches aren't redrawn for
                // nothing.
                if (control.On != expected) control.Show(expected);
            }
        }

        private void ForgetSettings()
        {
            settingSwitches.Clear();
        }

        /// <summary>Asks for a review behind a gate, when the store offers one.</summary>
        public void RateApp()
        {
            // "!= true" also returns when Reviews is null.
            if (app.Reviews?.Available != true) return;
            // The reviews object is taken before the gate, so the callback opens that one.
            var review = app.Reviews;
            GateDialog(true, () =>
            {
                CloseModal();
                app.SuppressNativeReview();
                review.Open();
            }, "gate.intro");
        }

        #endregion

        #region Stamps

        /// <summary>The stamp ink's name.</summary>
        private string StampName => Loc.Stamp(StampCatalog.Shared.Resolve(app.Brush.stampId));

        #endregion

        #endregion
    }
}
