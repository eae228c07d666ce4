using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Accessibility;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    public sealed partial class AtelierUI : MonoBehaviour
    {
        void StampPicker(VisualElement card)
        {
            StampCatalog catalog = StampCatalog.Shared;
            VisualElement tabs = Box(card, "segmented stamp-groups");
            // Probe each label as if it had the whole row to itself. Truncation means the copy won't fit, and
            // then the tabs wrap rather than being clipped or shrunk.
            List<(Label probe, Label label, Button button)> probes = new();
            foreach (string group in catalog.Groups())
            {
                string key = group;
                string title = Loc.StampGroup(group);
                Button tab = Button(tabs, "segment stamp-group", () => ShowStamps(key),
                    Loc.T("brush.stamp_group.tip", "group", title));
                tab.name = "stamp-group-" + group;
                Label label = Text(tab, title, "segment-label");
                stampTabs[group] = tab;
                // A second copy of the title. Absolute, so the row can't squeeze it; hidden, so
                // it's never seen.
                Label probe = Text(tab, title, "segment-label");
                probe.style.position = Position.Absolute;
                probe.style.visibility = Visibility.Hidden;
                probes.Add((probe, label, tab));
            }
            // Runs on every geometry change. Once one tab fails, wrap-tabs is added and the rest
            // go unchecked; nothing here takes the class off again.
            tabs.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                foreach ((Label probe, Label label, Button tab) in probes)
                {
                    if (Fits(probe, label, tab)) continue;
                    tabs.AddToClassList("wrap-tabs");
                    return;
                }
            });

            stampTray = Ghost(card, "stamp-tray");
            // Remember what we built. Entering the workbench fires a change to the same value, and the picker
            // shouldn't perform.
            shownStamp = app.Brush.stampId;
            // The tray opens on the group of the brush's current stamp.
            ShowStamps(catalog.Resolve(shownStamp).group);
        }

        /// <summary>Rebuilds the tray to one group's tiles and marks the group's tab.</summary>
        public void ShowStamps(string group)
        {
            // Nothing happens until StampPicker has built the tray, or after ForgetStamps.
            if (stampTray == null) return;
            stampGroup = group;
            stampTray.Clear();
            stampTiles.Clear();
            // Every tab is an owned element forever, so whichever one is showing is marked by its class.
            foreach ((string key, Button tab) in stampTabs) tab.EnableInClassList("active", key == group);
            // The cell counts only this group's stamps, so the grid always starts at its first
            // cell.
            int cell = 0;
            foreach (StampDefinition stamp in StampCatalog.Shared.stamps)
            {
                if (stamp.group != group) continue;
                string id = stamp.id;
                Button tile = Button(Cell(stampTray, cell, 5), "stamp-tile lift" + Gx(cell, 5),
                    () => app.Brush.stampId = id, Loc.Stamp(stamp));
                tile.name = "Stamp " + id;
                VisualElement icon = Ghost(tile, "stamp-icon");
                icon.style.backgroundImage = new StyleBackground(stamp.icon);
                icon.style.unityBackgroundImageTintColor = stamp.ink;
                // Its character's signature color. Ghost: the tile's press event shouldn't be swallowed.
                Ghost(tile, "tile-ring");
                stampTiles[id] = tile;
                cell++;
            }
            // A rebuild marks without a bounce.
            MarkStamp(false);
        }

        void MarkStamp(bool bounce)
        {
            // Marked by the resolved stamp, not the raw brush id.
            string id = StampCatalog.Shared.Resolve(app.Brush.stampId).id;
            foreach ((string key, Button tile) in stampTiles)
            {
                bool selected = key == id;
                tile.EnableInClassList("selected", selected);
                if (selected && bounce) Motion.Bounce(tile);
            }
        }

        /// <summary>Catches picks made anywhere else, so the tray can't keep showing last time's ring.</summary>
        void SyncStamp()
        {
            // shownStamp holds the raw id last handled, so an unchanged brush costs nothing.
            if (stampTray == null || shownStamp == app.Brush.stampId) return;
            shownStamp = app.Brush.stampId;
            string group = StampCatalog.Shared.Resolve(shownStamp).group;
            // A pick in another group rebuilds the tray; a pick in the same group only moves the
            // mark.
            if (group != stampGroup) ShowStamps(group); else MarkStamp(true);
        }

        void ForgetStamps()
        {
            // With the tray gone, ShowStamps and SyncStamp do nothing until a new picker is built.
            stampTray = null;
            shownStamp = null;
            stampGroup = null;
            stampTiles.Clear();
            stampTabs.Clear();
        }

        /// <summary>The group on show, for verification.</summary>
        public string StampGroup => stampGroup;

        #region Toasts
        /// <summary>
        /// Null unless the toast's element is attached to a panel.
        /// </summary>
        public string ToastText => toastPiece?.panel == null ? null : toastCopy.text;

        /// <summary>Shows a short message above everything else. It restores itself if a rebuild discards it.
        /// Does nothing on a backend without a surface to show it on.</summary>
        public void Toast(string text)
        {
            Toast(Phrase.Literal(text));
        }

        /// <summary>Shows a message that knows its language. If the language changes before it goes, the toast
        /// says the new language rather than the one it started in. Does nothing on a backend without a surface
        /// to show it on.</summary>
        public void Toast(Phrase phrase)
        {
            // An empty message leaves any current toast as it is.
            if (phrase == null || string.IsNullOrEmpty(phrase.Text)) return;
            toastPhrase = phrase;
            // Unscaled time, so timeScale never stretches or freezes the deadline.
            toastUntil = Time.unscaledTime + ToastSeconds;
            ShowToast(true);
        }

        /// <summary>Takes the toast away at once, whatever it was going to say.</summary>
        public void DismissToast()
        {
            toastPhrase = null;
            RemoveToast();
        }

        /// <summary>Puts a surviving toast back on screen without the entrance a fresh one gets.</summary>
        void RestoreToast()
        {
            // The rebuild has already discarded these elements, so the references are dropped, not
            // unplaced.
            toastPiece = null;
            toastCopy = null;
            // Comes back only with time left; an expired phrase is forgotten.
            if (toastPhrase != null && toastUntil > Time.unscaledTime) ShowToast(false);
            else toastPhrase = null;
        }

        void ShowToast(bool enter)
        {
            RemoveToast();
            // With no root the phrase stays set, and RestoreToast can show it after a rebuild.
            if (root == null) return;
            VisualElement piece = toastPiece = Box(root, "toast soft");
            piece.name = "toast";
            Icon(piece, Glyph.Sparkle, Compact ? 16 : 18, "blue", false).AddToClassList("toast-glyph");
            string text = toastPhrase.Text;
            // Built only when a message arrives, so most screens never touch this code.
            Fonts.Cover(text);
            toastCopy = Text(piece, text, "toast-copy");
            // The card sticks to the window's edge, where it can't cover the Orbit View or a color. When a
            // sheet is open that edge is the sheet, which would leave the toast floating above the app: so
            // it's capped at the free gap, and set by script because a class can't read the sheet's width.
            if (tipLabel != null) tipLabel.BringToFront();
            piece.RegisterCallback<GeometryChangedEvent>(_ => FitToast(piece));
            if (enter) Motion.Enter(piece, new Vector2(0, 22), 0.92f);
            // Checked when it runs rather than tracked, since a rebuild or a fresh message can replace the
            // piece in between and leave this one to clear nothing.
            Phrase phrase = toastPhrase;
            // Fires once the time left is up: a toast restored with 1.2 s to go leaves after 1200
            // ms. A deadline already passed fires at once.
            piece.schedule.Execute(() =>
            {
                if (toastPiece != piece) return;
                // An older timer never clears a newer message.
                if (toastPhrase == phrase) toastPhrase = null;
                LeaveToast(piece);
            }).StartingIn((long)Mathf.Max(0, (toastUntil - Time.unscaledTime) * 1000f));
        }

        /// <summary>Caps the card at the window's free gap when a sheet is there to cover it.</summary>
        void FitToast(VisualElement piece)
        {
            if (piece?.panel == null || root == null) return;
            VisualElement sheet = brushSheet;
            // Any sign that the sheet isn't open and laid out hands the width back to the
            // stylesheet.
            if (!root.ClassListContains("sheet-open") || sheet?.panel == null ||
                !sheet.ClassListContains("open") || float.IsNaN(sheet.layout.width) || sheet.layout.width <= 0f)
            {
                // The stylesheet decides the width normally; only take that over while this is needed.
                if (piece.style.maxWidth.keyword != StyleKeyword.Null) piece.style.maxWidth = StyleKeyword.Null;
                return;
            }
            Rect band = piece.layout;
            Rect panel = sheet.layout;
            // A sheet on the right caps the toast at 8 px short of it, measured from the toast's
            // left edge; a sheet on the left works the other way. Sheet at 700 and toast at 100
            // give 592.
            float free = panel.center.x > root.layout.width / 2f
                ? panel.xMin - 8 - band.xMin : band.xMax - (panel.xMax + 8);
            // No room at all leaves the style as it was.
            if (float.IsNaN(free) || free <= 0f) return;
            // Only write when the number moves. Assigning identical styles still redoes the layout, and this
            // runs on every layout pass while a toast is up.
            if (piece.style.maxWidth.keyword != StyleKeyword.Undefined || Mathf.Abs(piece.style.maxWidth.value.value - free) > 0.5f)
                piece.style.maxWidth = free;
        }

        /// <summary>A toast fades out in place rather than still reading as current after it's gone.</summary>
        void LeaveToast(VisualElement piece)
        {
            // Without motion the toast goes at once, with no fade.
            if (!Motion.Enabled)
            {
                // Only a toast that is still current clears the shared references; a replaced one
                // just has its element unplaced.
                if (toastPiece == piece) RemoveToast(); else Unplace(piece);
                return;
            }
            // Over the fade, opacity goes from 1 to 0 while the card sinks 8 px.
            Motion.Run(piece, 0, ToastOutMilliseconds, t =>
            {
                piece.style.opacity = 1 - t;
                piece.style.translate = new Translate(0, 8 * t);
            }, () =>
            {
                // Checked again here, since a new toast may have arrived during the fade.
                if (toastPiece == piece) RemoveToast();
                else Unplace(piece);
            });
        }

        /// <summary>Lets go of the toast's element when something else has put it somewhere else.</summary>
        void RemoveToast()
        {
            if (toastPiece != null) Unplace(toastPiece);
            toastPiece = null;
            toastCopy = null;
        }
        #endregion

        #region Tour
        /// <summary>Verification has to reach exact moments, and an emulator on a headless server serves real
        /// time in slow-motion steps. Left running, the fade of one beat still had an hour to go (and the
        /// opening one took as much as seventy seconds), so nothing after it was provable. No tutorial
        /// narrates a smoke test; one that asked to see it just gets the screen.</summary>
        static bool Verifying => (PlayerSmoke.Requested || AtelierApp.IsolatedRoot != null) && !HintsInVerification;

        public int TourStep => tourStep;
        public bool TourOpen => tourStep > 0;

        /// <summary>When the opening tour is due to start on its own, in seconds. Negative once it's past.</summary>
        public float TourDue => tourDue;

        /// <summary>Where the veil has its hole cut, centered on the screen. Zero outside the tour.</summary>
        public Rect TourHole => tourVeil == null ? default : holeShown;
        public Rect TourCardRect => tourCard?.panel == null
            ? default
            : new Rect(cardShown, tourCard.layout.size);

        /// <summary>Whether the opening tour has already played through on this install. The legacy key is the
        /// old "seen it at step 2" flag; any player who saw the old tutorial hears nothing from this one.</summary>
        public static bool TourDone
        {
            get
            {
                // This getter writes prefs: it turns the legacy flag into the new one even during
                // verification, where MarkTourDone writes nothing.
                if (PlayerPrefs.GetInt(LegacyTutorialKey, 0) == 1)
                {
                    PlayerPrefs.SetInt(TourDoneKey, 1);
                    PlayerPrefs.DeleteKey(LegacyTutorialKey);
                    PlayerPrefs.Save();
                }
                return PlayerPrefs.GetInt(TourDoneKey, 0) == 1;
            }
        }

        /// <summary>From the end front, through the switch, so it works even after it has been seen.</summary>
        public void ReplayTour()
        {
            // Replays only on the atelier screen with no modal up.
            if (app.State != AppScreen.Atelier || modal != null) return;
            StartTour();
        }

        void StartTour()
        {
            // Cancels any automatic start still due.
            tourDue = -1;
            // Yield to anything already open, rather than fight it for the same ground.
            CloseColors();
            if (settingsOpen) ToggleSettings(false);
            HideTip();
            OpenChallenges(false);
            tourStep = 0;
            // Not yet placed, so the first step appears without a move from a stale position.
            tourPlaced = false;
            GoTo(1);
        }

        public void NextTour()
        {
            if (tourStep <= 0) return;
            // Steps run 1 to 3; Next on the last one finishes and records the tour as done.
            if (tourStep >= 3) { FinishTour(); return; }
            GoTo(tourStep + 1);
        }

        public void SkipTour()
        {
            // Skipping records the tour as done, the same as finishing it.
            FinishTour();
        }

        void FinishTour()
        {
            MarkTourDone();
            EndTour();
        }

        static void MarkTourDone()
        {
            // A verification run never records the tour, so the next run still sees it due.
            if (Verifying) return;
            PlayerPrefs.SetInt(TourDoneKey, 1);
            PlayerPrefs.DeleteKey(LegacyTutorialKey);
            PlayerPrefs.Save();
        }

        void EndTour()
        {
            // Read before the reset below clears it.
            bool put = tourOpenedSheet;
            tourStep = 0;
            tourOpenedSheet = false;
            RemoveTour();
            // Put the sheet away only if the tour was what opened it; otherwise it was already there.
            if (put && openTray == "brush" && app.State == AppScreen.Atelier) ToggleTray("brush");
        }

        void GoTo(int step)
        {
            tourStep = step;
            // Baselines for SyncTour: new strokes move step 2 on, and a changed view ends step 3.
            tourStrokes = app.Creation.strokes;
            tourView = app.Orbit.ViewName;
            // On a phone the strip under the workspace can be covered by the pull-up tray, which would throw
            // the point at one thing while telling the player about another; the sheet has the controls.
            if (step == 3 && Compact && openTray != "brush")
            {
                // Remembered so EndTour closes only a sheet the tour opened.
                tourOpenedSheet = true;
                ToggleTray("brush");
            }
            // Built only when the veil isn't on a panel; otherwise the existing card is reused and
            // moved.
            if (tourVeil?.panel == null) BuildTour(true);
            // Steps animate from where they were only after the card has been placed once.
            ShowStep(tourPlaced && Motion.Enabled);
        }

        void BuildTour(bool fade)
        {
            RemoveTour();
            SpotlightVeil veil = tourVeil = new SpotlightVeil { name = "tour-veil" };
            veil.AddToClassList("tour-veil");
            root.Add(veil);
            VisualElement card = tourCard = Box(root, "tour-card card soft");
            card.name = "tour-card";
            // The step card names the control behind it, whatever that color happens to be.
            if (plates.TryGetValue(card, out VisualElement plate)) plate.AddToClassList("for-color-pop");
            // Hidden until it has measured itself once, so it doesn't flash at (0,0), the way the popovers do.
            card.style.visibility = Visibility.Hidden;
            tourContent = Ghost(card, "tour-content");
            VisualElement head = Ghost(tourContent, "tour-head");
            tourNumber = Text(Ghost(head, "tour-number"), "", "tour-number-label display");
            tourTitle = Text(head, "", "tour-title display");
            tourBody = Keep(Text(tourContent, "", "tour-body w700"));
            VisualElement foot = Ghost(tourContent, "tour-foot");
            VisualElement dots = Ghost(foot, "tour-dots");
            tourDots.Clear();
            // One dot per step; every dot after the first gets gx.
            for (int i = 0; i < 3; i++) tourDots.Add(Ghost(dots, "tour-dot" + (i > 0 ? " gx" : "")));
            Button skip = Button(foot, "tour-skip btn-lime", SkipTour);
            skip.name = "tour-skip";
            Keep(Text(skip, Loc.T("tour.skip"), "tour-skip-label"), skip, 1);
            Button next = Button(foot, "tour-next btn-yellow", NextTour);
            next.name = "tour-next";
            tourNextLabel = Keep(Text(next, "", "tour-next-label display"), next, 1);
            // The opening tour hands the veil over from the entrance's own. Every beat after that is a move
            // to somewhere else, and moves its hole and its card rather than cutting them.
            if (fade) Motion.Fade(veil, 250);
            // Last front, over an open sheet or the color picker, so the point can be where they are.
            toastPiece?.BringToFront();
            // The tip stays above the toast.
            tipLabel?.BringToFront();
        }

        void RemoveTour()
        {
            if (tourVeil != null) tourVeil.RemoveFromHierarchy();
            // The veil is removed directly; the card goes through Unplace.
            if (tourCard != null) Unplace(tourCard);
            tourVeil = null;
            tourCard = tourContent = null;
            tourNumber = tourTitle = tourBody = tourNextLabel = null;
            tourDots.Clear();
            // The next build is placed fresh, with no move.
            tourPlaced = false;
        }

        /// <summary>The controls behind the veil belong to the workspace, so when that's rebuilt they're new,
        /// and the hole goes back to being measured rather than reusing last screen's position.</summary>
        void RestoreTour()
        {
            // The rebuild has discarded both, so they are forgotten, not removed.
            tourVeil = null; tourCard = null;
            if (tourStep <= 0) return;
            BuildTour(false);
            ShowStep(false);
        }

        void ShowStep(bool move)
        {
            if (tourCard == null) return;
            // Touch devices get their own wording of each step.
            bool touch = PlatformRuntime.Mobile;
            (string title, string body) copy = tourStep switch
            {
                1 => (Loc.T("tour.colors.title"), Loc.T(touch ? "tour.colors.text.touch" : "tour.colors.text")),
                2 => (Loc.T("tour.paint.title"), Loc.T(touch ? "tour.paint.text.touch" : "tour.paint.text")),
                _ => (Loc.T("tour.views.title"), Loc.T(touch ? "tour.views.text.touch" : "tour.views.text")),
            };
            Fonts.Cover(copy.title + copy.body);
            // The step number uses the locale's digits.
            tourNumber.text = Loc.Integer(tourStep, true);
            tourTitle.text = copy.title;
            tourBody.text = copy.body;
            // The last step's button uses the start label; earlier ones use next.
            tourNextLabel.text = Loc.T(tourStep >= 3 ? "tutorial.start" : "tour.next");
            // Dot index is step - 1, so exactly one dot is on.
            for (int i = 0; i < tourDots.Count; i++) tourDots[i].EnableInClassList("on", i == tourStep - 1);
            // The sizes are measured afterwards, in SyncTour, once the card has its real width and height.
            if (move) { holeFrom = holeShown; radiusFrom = radiusShown; cardFrom = cardShown; tourMoved = Time.unscaledTime; }
            else tourMoved = -1;
            // The body changes length from step to step, so the card's height does too, and it's re-centered
            // around the hole each time.
            if ((move || !tourPlaced) && Motion.Enabled)
            {
                // Captured, so the finishing Clear reaches this content even if the tour is
                // rebuilt during the rise.
                VisualElement content = tourContent;
                Motion.Run(content, 0, TourRiseMilliseconds, t =>
                {
                    float eased = Motion.Spring(t);
                    // Fully opaque at 40% of the rise; the spring carries the 16 px slide.
                    content.style.opacity = Mathf.Clamp01(t * 2.5f);
                    content.style.translate = new Translate(0, 16 * (1 - eased));
                }, () => Motion.Clear(content));
            }
            SyncTour();
        }

        /// <summary>Started or finished from here, because the duration is read from the preference.</summary>
        void TourBuilt(bool entering)
        {
            // Leaving the atelier cancels a pending start and ends a running tour without
            // recording it.
            if (app.State != AppScreen.Atelier) { tourDue = -1; if (tourStep > 0) EndTour(); return; }
            RestoreTour();
            // Set only when none is due yet. With motion, a 100 ms entrance delay and a 400 ms
            // entrance push it back 0.5 s, on top of TourDelaySeconds.
            if (entering && tourStep == 0 && tourDue < 0 && Prefs.HintsAndTour && !Verifying && !TourDone)
                tourDue = Time.unscaledTime + (Motion.Enabled ? (Motion.EntranceDelay + EntranceMilliseconds) / 1000f : 0f) + TourDelaySeconds;
        }

        void SyncTour()
        {
            if (tourStep == 0)
            {
                // Somewhere to do it, with nothing else in the way: an open sheet or a prompt needs doing first.
                if (tourDue >= 0 && Time.unscaledTime >= tourDue && app.State == AppScreen.Atelier && modal == null &&
                    colorPop == null && !app.Input.IsPainting)
                {
                    // The preference and the done flag are read again when it fires; if either now
                    // says no, the start is cancelled. A blocked start stays due and is retried on
                    // the next pass.
                    if (Prefs.HintsAndTour && !TourDone) StartTour(); else tourDue = -1;
                }
                return;
            }
            // Leaving the atelier ends the tour without recording it.
            if (app.State != AppScreen.Atelier) { EndTour(); return; }
            if (tourCard?.panel == null) return;
            // Moved on by itself the moment something has really been made: the drawing itself, or the
            // Orbit View that only turns while painting is held.
            if (tourStep == 2 && app.Creation.strokes > tourStrokes && !app.Input.IsPainting) { NextTour(); return; }
            // Any change of view finishes the last step and records the tour.
            if (tourStep == 3 && app.Orbit.ViewName != tourView) { FinishTour(); return; }
            // While the color picker is up its toggle is ghosted (so a stray empty-space press can't count as
            // a dismissal), and its window covers the whole screen; a step card behind that would look live.
            bool covered = colorPop != null;
            tourVeil.style.display = tourCard.style.display = covered ? DisplayStyle.None : DisplayStyle.Flex;
            // The card's plate is shown and hidden with the card.
            if (plates.TryGetValue(tourCard, out VisualElement tourPlate)) tourPlate.style.display = tourCard.style.display;
            // What counts is whether there's anything buried above this card, not a fixed slot to look in.
            if (!covered && tourCard.parent == root && Buried())
            {
                // Raised in this order, so the tip ends on top, then the toast, the card, its
                // plate and the veil.
                tourVeil.BringToFront(); tourPlate?.BringToFront(); tourCard.BringToFront();
                if (toastPiece != null)
                {
                    if (plates.TryGetValue(toastPiece, out VisualElement toastPlate)) toastPlate.BringToFront();
                    toastPiece.BringToFront();
                }
                tipLabel?.BringToFront();
            }
            // None of this can run before the root and the card have been laid out.
            if (covered || float.IsNaN(root.layout.width) || float.IsNaN(tourCard.layout.height)) return;

            // A long sheet is scrolled, and a hole behind the veil doesn't scroll with it.
            if (tourStep == 3 && sheetScroll != null)
            {
                // Scrolls only once the dial has a measured layout.
                if (sheetDial?.panel != null && !float.IsNaN(sheetDial.layout.width))
                {
                    Rect visible = sheetScroll.worldBound, target = sheetDial.worldBound;
                    // A tolerance, because it scrolls a fixed step: without one this redoes itself every frame.
                    if (target.xMax > visible.xMax + 1 || target.xMin < visible.xMin - 1)
                        sheetScroll.ScrollTo(sheetDial);
                }
            }

            Rect hole = TourTarget(out float radius);
            // With nothing to point at yet, the card keeps its last place, and stays hidden until
            // its first.
            if (hole.width <= 0) return;
            // The next button's height moves when a line wraps, so the card is re-measured every time.
            Vector2 card = tourCard.layout.size;
            float gap = Compact ? 12f : 16f;
            float top = Compact ? 64f : 100f;
            // The card's room stops a gap above the action bar, or at the root's bottom without
            // one.
            float cutoff = (actionBar?.panel != null
                ? root.WorldToLocal(actionBar.worldBound).yMin : root.layout.height) - gap;
            if (card.y > cutoff - top)
            {
                // A card too tall for the room widens first; once it has all the width it can get, it may
                // reach down past the bar.
                float widest = Mathf.Min(TourWideCard, root.layout.width - (Compact ? 16 : 48));
                // Returns after widening; this pass leaves the card where it is, and the card is
                // placed again after the new width is measured.
                if (card.x < widest - 1) { tourCard.style.width = widest; return; }
                // At full width, the card may reach past the bar to near the window's bottom.
                cutoff = root.layout.height - (Compact ? 8 : 24);
            }
            // The bottom is at least top + card height, so the area is never shorter than the
            // card.
            Rect area = Rect.MinMaxRect(Compact ? 8 : 24, top, root.layout.width - (Compact ? 8 : 24), Mathf.Max(top + card.y, cutoff));
            Vector2 cardTarget = PlaceTourCard(hole, card, area, gap: gap, rightToLeft: Loc.RightToLeft);

            // Progress of the move: 150 ms into a 300 ms move is 0.5.
            float moving = tourMoved >= 0 ? Mathf.Clamp01((Time.unscaledTime - tourMoved) * 1000f / TourMoveMilliseconds) : 1;
            if (moving >= 1) tourMoved = -1;
            // Unclamped lerps below keep the spring's overshoot.
            float eased = tourMoved >= 0 ? Motion.Spring(moving) : 1;
            holeShown = Lerp(holeFrom, hole, eased);
            radiusShown = Mathf.LerpUnclamped(radiusFrom, radius, eased);
            cardShown = Vector2.LerpUnclamped(cardFrom, cardTarget, eased);
            // The hole is measured in root space; the veil spills past the root, so it is shifted
            // by the same inset.
            Vector2 cover = CoverScreen(tourVeil);
            tourVeil.SetHole(new Rect(holeShown.position + cover, holeShown.size), radiusShown);
            tourCard.style.left = cardShown.x; tourCard.style.top = cardShown.y;
            // Shown only now that it has been placed.
            tourCard.style.visibility = Visibility.Visible;
            tourPlaced = true;
        }

        /// <summary>Whether anything sits above the card that this isn't already handling. A skipped beat has
        /// nothing on top, so this stays false instead of yanking the card around without asking.</summary>
        bool Buried()
        {
            // With a toast up, its plate may sit above the card; the card's own plate counts only
            // when there is no toast.
            plates.TryGetValue(toastPiece ?? tourCard, out VisualElement cover);
            // Only elements later than the card in root are above it.
            for (int i = root.IndexOf(tourCard) + 1; i < root.childCount; i++)
            {
                VisualElement child = root[i];
                if (child == toastPiece || child == tipLabel) continue;
                if (toastPiece != null && child == cover) continue;
                return true;
            }
            return false;
        }

        /// <summary>Spills the veil over the UI Document's whole window, by however much the workspace's safe
        /// area is inset — the same covering the frame does, or a notch would leave a strip of it unveiled.</summary>
        Vector2 CoverScreen(VisualElement e)
        {
            Rect window = document.rootVisualElement.worldBound;
            Rect island = root.worldBound;
            if (float.IsNaN(island.width) || float.IsNaN(window.width)) return Vector2.zero;
            // Insets of the root inside the document's root. A 44 px top inset sets the veil's top
            // to -44 and shifts the hole down 44 px.
            float left = island.xMin - window.xMin, top = island.yMin - window.yMin,
                right = window.xMax - island.xMax, bottom = window.yMax - island.yMax;
            // Writes only when off by more than half a pixel, so this can run every pass without
            // forcing a layout.
            if (Mathf.Abs(e.resolvedStyle.left + left) > 0.5f || Mathf.Abs(e.resolvedStyle.top + top) > 0.5f ||
                Mathf.Abs(e.resolvedStyle.right + right) > 0.5f || Mathf.Abs(e.resolvedStyle.bottom + bottom) > 0.5f)
            { e.style.left = -left; e.style.top = -top; e.style.right = -right; e.style.bottom = -bottom; }
            return new Vector2(left, top);
        }

        static Rect Lerp(Rect a, Rect b, float t) =>
            new(Vector2.LerpUnclamped(a.position, b.position, t), Vector2.LerpUnclamped(a.size, b.size, t));

        Rect TourTarget(out float radius)
        {
            radius = 0;
            // Step 1 points at the palette and step 3 at the dial on compact screens, else the
            // view card; step 2 at the puppet.
            VisualElement el = tourStep == 1 ? paletteHost : tourStep == 3 ? (Compact ? sheetDial : viewCard) : null;
            if (tourStep == 2) return PuppetSpot(out radius);
            if (el?.panel == null || float.IsNaN(el.layout.width)) return default;
            Rect rect = root.WorldToLocal(el.worldBound);
            // At least 16 px, else the element's corner plus 4, so the hole's curve matches its 8
            // px pad.
            radius = Mathf.Max(16f, el.resolvedStyle.borderTopLeftRadius + 4f);
            return new Rect(rect.x - 8, rect.y - 8, rect.width + 16, rect.height + 16);
        }

        /// <summary>The puppet itself, lifted to the screen, so the point lands on what the step is about
        /// rather than at an invisible position next to it. All eight of the bounds' corners are projected.</summary>
        Rect PuppetSpot(out float radius)
        {
            radius = 0;
            if (app.Canvas == null) return default;
            // Assumes the canvas has a Renderer.
            Bounds bounds = app.Canvas.Transform.GetComponent<Renderer>().bounds;
            float minX = float.MaxValue, minY = minX, maxX = float.MinValue, maxY = maxX;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, giving all eight corners.
                Vector3 corner = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 p = app.View.WorldToScreenPoint(corner);
                // Corners behind the camera are left out.
                if (p.z <= 0) continue;
                Vector2 panel = PanelPoint(p);
                if (panel.x < minX) minX = panel.x;
                if (panel.y < minY) minY = panel.y;
                if (panel.x > maxX) maxX = panel.x;
                if (panel.y > maxY) maxY = panel.y;
            }
            // Every corner behind the camera gives an empty rect, and SyncTour then skips
            // placement.
            if (minX > maxX) return default;
            // Padding grows with size: a 200 x 300 puppet gets 28 px on each side and 21 px above
            // and below.
            float padX = 16 + (maxX - minX) * 0.06f, padY = 12 + (maxY - minY) * 0.03f;
            Rect rect = Rect.MinMaxRect(minX - padX, minY - padY, maxX + padX, maxY + padY);
            // Half the shorter side rounds the ends fully.
            radius = Mathf.Min(rect.width, rect.height) / 2f;
            return rect;
        }

        /// <summary>
        /// Tries in order: the reading side, the other side, below, above, then overlapping the
        /// hole on the wider side.
        /// </summary>
        public static Vector2 PlaceTourCard(Rect hole, Vector2 card, Rect area, float gap, bool rightToLeft)
        {
            // Centered on the hole vertically, clamped into the area; a card taller than the area
            // sits at its top.
            float top = Mathf.Clamp(hole.center.y - card.y / 2f, area.yMin, Mathf.Max(area.yMin, area.yMax - card.y));
            // The thing being explained reads first, so the card sits on the reading side of it.
            float right = hole.xMax + gap;
            float left = hole.xMin - gap - card.x;
            bool rightFits = right + card.x <= area.xMax;
            bool leftFits = left >= area.xMin;
            if (rightToLeft ? leftFits : rightFits) return new Vector2(rightToLeft ? left : right, top);
            if (rightToLeft ? rightFits : leftFits) return new Vector2(rightToLeft ? right : left, top);
            // Centered on the hole horizontally, clamped inside the area.
            float centered = Mathf.Clamp(hole.center.x - card.x / 2f, area.xMin, Mathf.Max(area.xMin, area.xMax - card.x));
            if (hole.yMax + gap + card.y <= area.yMax) return new Vector2(centered, hole.yMax + gap);
            if (hole.yMin - gap - card.y >= area.yMin) return new Vector2(centered, hole.yMin - gap - card.y);
            // No room on a side either: overlap whichever has more, rather than refuse to show the point.
            float roomRight = area.xMax - hole.xMax, roomLeft = hole.xMin - area.xMin;
            // A tie in room goes to the right edge in left-to-right and to the left edge in
            // right-to-left.
            return new Vector2(rightToLeft
                ? roomRight > roomLeft ? Mathf.Max(area.xMin, area.xMax - card.x) : area.xMin
                : roomRight >= roomLeft ? Mathf.Max(area.xMin, area.xMax - card.x) : area.xMin, top);
        }
        #endregion

        #region Actions
        bool Workbench => app.State == AppScreen.Atelier && !Compact;
        static bool ShowKeys => Prefs.KeyCaps && !PlatformRuntime.Mobile;
        bool Handed => Prefs.LeftHanded && app.State == AppScreen.Atelier;

        /// <summary>Whether the layout is reflected. Unlike the flip itself, this is synchronous, which is
        /// what a verifier needs: they can ask right after the preference changed, without timing.</summary>
        public bool LeftHandedLayout => root != null && root.ClassListContains("left-handed")
            && app.State == AppScreen.Atelier;
        #endregion
        /// <summary>
        /// Subscribed and unsubscribed in pairs, so a disabled UI gets no calls.
        /// </summary>
        void OnEnable()
        {
            Prefs.Changed += PrefsChanged;
            AccessibilitySettings.fontScaleChanged += SystemTextChanged;
        }

        void OnDisable()
        {
            Prefs.Changed -= PrefsChanged;
            AccessibilitySettings.fontScaleChanged -= SystemTextChanged;
        }

        // Reported live on Android, so flipping it in the system settings moves the text without a restart.
        // Only while the player hasn't made their own choice: picking a size here is a decision, and a
        // system change underneath it shouldn't override it.
        void SystemTextChanged(float scale)
        {
            // A TextSize of 0 means the player hasn't picked one.
            if (Prefs.TextSize == 0) PrefsChanged();
        }

        void PrefsChanged()
        {
            // Only raises a flag; handling is left to whatever reads prefsChanged.
            prefsChanged = true;
        }
    }
}
