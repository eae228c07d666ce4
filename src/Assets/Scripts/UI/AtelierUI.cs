/*
 * Builds and drives several screens of the app's UI. The gallery part gives each tile an edit
 * button and a "more" button that opens a floating rename, duplicate and delete menu. A parental
 * gate dialog with an on-screen keypad runs a continuation only after a correct answer. The
 * atelier gets one-time hints and tutorial tips, and the home menu gets challenge progress, a card
 * for the last creation, action pills and shelves that can be pointed at and pressed. Shared
 * fields carry this state, and SyncGate, SyncHints and SyncHome compare it with what they last
 * saw, so they can be called repeatedly and act only on a change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace PuppetAtelier
{
    public sealed partial class AtelierUI : MonoBehaviour
    {
        // === Gallery =================================================

        void TileActions(VisualElement tile, string id)
        {
            // Holds the edit pill and the "more" button side by side; both get names ending in the
            // creation id so each tile's controls can be found by name.
            var row = Ghost(tile, "tile-actions");
            // The edit pill opens the creation by id, with a smaller label size (14 against 16) on
            // compact layouts.
            var edit = Pill(row, "tile-edit btn-yellow lift", Glyph.Pencil, Loc.T("gallery.edit"), Compact ? 14 : 16,
                "tile-edit-label", () => app.Open(id), null, false, 6, 2, true);
            edit.name = "edit-" + id;

            // Declared before it is assigned so the click lambda can capture the variable and pass
            // the button itself as the menu's anchor; the assignment finishes before any click can
            // run.
            Button more = null;
            more = Button(row, "tile-more btn-white", () => OpenTileMenu(id, more), Loc.T("gallery.more.tip"));
            more.name = "more-" + id;
            // Three empty children draw the dots of the "more" button.
            for (int i = 0; i < 3; i++) Ghost(more, "more-dot");
        }

        // The "rename / duplicate / delete" menu, anchored at the tile it
        // belongs to.
        public void OpenTileMenu(string id, VisualElement anchor = null)
        {
            // Closing any open menu first keeps at most one menu and one shade on screen.
            CloseTileMenu();
            // galleryItems is null after ForgetGallery, in which case nothing is looked up and the
            // method returns without building a menu.
            var creation = galleryItems?.Find(c => c.metadata.id == id);
            if (creation == null || root == null) return;
            HideTip();   // a tip set afloat above this shade would sit on the menu

            // When no anchor is passed, the tile's own "tile-more" element is used; if the tile is
            // unknown the anchor stays null.
            anchor ??= galleryTiles.TryGetValue(id, out var tile) ? tile.Q(null, "tile-more") : null;
            // The shade is added to root before the menu, so the menu draws above it, and any
            // press on the shade closes the menu.
            tileMenuShade = Box(root, "color-shade");
            tileMenuShade.RegisterCallback<PointerDownEvent>(_ => CloseTileMenu());

            var menu = tileMenu = Box(root, "tile-menu card soft");
            menu.name = "tile-menu";
            TileMenuRow(Glyph.TextAa, true, Loc.T("gallery.rename.tip"), "rename-" + id, () =>
            {
                CloseTileMenu();
                AskName(Loc.T("dialog.rename.title"), creation.metadata.name, r =>
                {
                    // Rename returns the name actually stored, which is what the open creation,
                    // the toast and the rebuilt gallery use. Only IO and permission failures
                    // become a toast; any other exception propagates.
                    try { r = app.Store.Rename(id, r); if (app.Creation?.id == id) app.Creation.name = r; ForgetGallery(); ShowGallery(); app.Toast(Phrase.Of("status.renamed", "name", r)); }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { app.Toast(Phrase.Of("status.save_failed")); }
                });
            });
            TileMenuRow(Glyph.Copy, false, Loc.T("gallery.duplicate.tip"), "duplicate-" + id, () =>
            {
                CloseTileMenu();
                // Duplicate returns the new creation's id, and the copy is opened straight away.
                try { app.Open(app.Store.Duplicate(id)); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { app.Toast(Phrase.Of("status.save_failed")); }
            });
            TileMenuRow(Glyph.Trash, false, Loc.T("gallery.delete.tip"), "delete-" + id, () =>
            {
                CloseTileMenu();
                Confirm(Loc.T("dialog.delete.title"), Loc.T("dialog.delete.message", "name", creation.metadata.name),
                    Loc.T("dialog.delete.confirm"), () =>
                    {
                        // Through the bin, so the gallery can offer to bring it back.
                        Trash(id, creation.metadata.name);
                    }, "danger");
            }, "danger");
            // Placement reruns on every geometry change of the menu, so it is positioned once its
            // size is known and again whenever that size changes.
            menu.RegisterCallback<GeometryChangedEvent>(_ => PlaceTileMenu(anchor));
            Motion.Drop(menu);
        }

        /// <summary>
        /// Returns true only when a menu was actually open and has now been closed.
        /// </summary>
        bool CloseTileMenu()
        {
            if (tileMenu == null) return false;
            Unplace(tileMenu);
            tileMenuShade?.RemoveFromHierarchy();
            tileMenu = tileMenuShade = null;
            return true;
        }

        // Thumbnails are whole textures, so only the live tiles keep theirs.
        void PruneGalleryThumbs(IEnumerable<string> live)
        {
            // With live {a, b} and thumbnails {a, b, c}, only c is destroyed and removed.
            var keep = new HashSet<string>(live);
            // The stale keys are copied into an array first, because removing from the dictionary
            // while enumerating its Keys would throw.
            foreach (var stale in galleryThumbs.Keys.Where(key => !keep.Contains(key)).ToArray())
            {
                // Textures are Unity objects and must be destroyed explicitly to release them;
                // removing the dictionary entry alone would not.
                if (galleryThumbs[stale] != null) Object.Destroy(galleryThumbs[stale]);
                galleryThumbs.Remove(stale);
            }
        }

        void ForgetGallery()
        {
            // Drops every reference to gallery elements so the next gallery build starts from
            // nothing.
            galleryItems = null; galleryGrid = tileMenu = tileMenuShade = null;
            galleryTiles.Clear(); sortSegments.Clear();
            // Thumbnails survive while the gallery screen is current, as during a rename rebuild;
            // on any other screen the empty live set destroys all of them.
            if (app.State != AppScreen.Gallery) PruneGalleryThumbs(System.Array.Empty<string>());
        }

        // === Parental gate ===========================================

        public bool GateOpen => gateOpen;
        public bool TipJarOpen => tipJarOpen;

        public void TipJarDialog()
        {
            // The tip jar is opened before the gate is asked; ShowTipJar itself runs only after a
            // correct answer.
            app.Tips.Open();
            GateDialog(fresh: true, next: ShowTipJar);
        }

        internal void NativeReviewGate(Action approved)
        {
            // The gate dialog is closed before the approved action runs.
            GateDialog(fresh: true, next: () =>
            {
                CloseModal();
                approved();
            });
        }

        void GateDialog(bool fresh, Action next, string introKey = "gate.intro")
        {
            // `fresh` means a brand new question; otherwise we are retrying, so
            // the challenge already on the table stays. `next` runs once the
            // answer is right.
            if (fresh) Gate.Ask();
            var card = Dialog(Loc.T("gate.title"), Glyph.Lock);
            gateOpen = true; gateContinue = next; gateIntroKey = introKey;
            // Names the first element with the "dialog" class inside the new modal.
            modal.Q(null, "dialog").name = "parental-gate";

            var row = Ghost(card, "gate-row");
            var side = Ghost(row, "gate-side");
            Text(side, Loc.T(introKey), "dialog-copy muted w700 wrap");
            gateQuestion = Text(side, "", "gate-question display wrap");
            gateQuestion.name = "gate-question";
            gateAnswer = Text(Ghost(side, "gate-answer"), "", "gate-answer-text display");
            gateAnswer.name = "gate-answer";
            gateStatus = Text(side, "", "gate-status w700 wrap");
            gateStatus.name = "gate-status";
            var cancel = Button(side, "dialog-cancel gate-cancel btn-lime", CloseModal);
            cancel.name = "gate-cancel";
            Text(cancel, Loc.T("common.cancel"), "dialog-cancel-label");

            var keypad = Ghost(row, "keypad");
            keypad.name = "gate-keypad";
            // A retry builds a new keypad, so the buttons of the previous one are cleared from the
            // list first.
            gateKeys.Clear();
            // 1-9, then erase / 0 / submit.
            var keys = new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, -1, 0, -2 };
            float glyph = Phone ? 20 : Compact ? 22 : 24;
            for (int i = 0; i < keys.Length; i++)
            {
                // A new row starts at every third key (i = 0, 3, 6, 9), giving four rows; rows
                // after the first carry the "gy" class, and the row just added is the last child
                // of the keypad.
                if (i % 3 == 0) Ghost(keypad, "keypad-row" + (i > 0 ? " gy" : ""));
                var rowEl = keypad[keypad.childCount - 1];
                // Copied into a local so each lambda keeps its own digit; capturing i would leave
                // every button reading keys[12] after the loop ends.
                int key = keys[i];
                Button b;
                if (key >= 0)
                {
                    b = Button(rowEl, "key btn-white" + Gx(i, 3), () => GatePress(key));
                    Text(b, Loc.Integer(key), "key-label display");
                    b.name = "gate-key-" + key;
                }
                else if (key == -1)
                {
                    b = Button(rowEl, "key btn-lime" + Gx(i, 3), GateErase, Loc.T("gate.erase.tip"));
                    Icon(b, Glyph.Backspace, glyph); b.name = "gate-erase";
                }
                else
                {
                    b = Button(rowEl, "key btn-yellow" + Gx(i, 3), GateSubmit, Loc.T("gate.check.tip"));
                    Icon(b, Glyph.Check, glyph); b.name = "gate-check";
                }
                gateKeys.Add(b);
            }

            // Resetting the cached values means SyncGate sees a change and fills in the question,
            // answer and countdown for the new dialog.
            shownGate = shownGateSeconds = -1;
            SyncGate();
        }

        /// <summary>
        /// Redraws only when the gate reports the press or erase was accepted.
        /// </summary>
        void GatePress(int digit) { if (Gate.Press(digit)) SyncGate(); }
        void GateErase() { if (Gate.Erase()) SyncGate(); }

        void GateSubmit()
        {
            var result = Gate.Submit();
            // A correct answer hands over to the continuation and skips the redraw.
            if (result == ParentalGate.Result.Correct) { gateContinue?.Invoke(); return; }
            // A wrong answer shakes the answer box's parent; every result other than Correct then
            // redraws.
            if (result == ParentalGate.Result.Wrong && gateAnswer?.parent != null) Motion.Wiggle(gateAnswer.parent);
            SyncGate();
        }

        void SyncGate()
        {
            // Nothing to do while the gate dialog is not showing.
            if (!gateOpen || gateQuestion == null) return;
            int seconds = Gate.SecondsLeft;
            // Nothing to redraw unless the question or the countdown changed.
            if (shownGate == Gate.Version && shownGateSeconds == seconds) return;
            shownGate = Gate.Version;
            shownGateSeconds = seconds;
            Fonts.Cover(Gate.Question);
            gateQuestion.text = Gate.Question;
            gateAnswer.text = Loc.Digits(Gate.Typed);
            // During a wait the status shows the pluralised countdown, for example 5 seconds, and
            // every key is disabled; at zero the status hides and the keys are enabled again.
            gateStatus.text = seconds > 0 ? Loc.Plural("gate.wait", seconds) : "";
            gateStatus.style.display = seconds > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            // SetEnabled is called only on keys whose state differs from the wanted one.
            foreach (var key in gateKeys)
                if (key.enabledSelf != (seconds == 0)) key.SetEnabled(seconds == 0);
        }

        // Typing answers the question as well as the keypad does.
        void GateKey(KeyDownEvent e)
        {
            if (!gateOpen || gateQuestion == null) return;
            // Negative when the typed character is not a digit.
            int digit = ParentalGate.Digit(e.character);
            if (digit >= 0)
            {
                // A focused keypad button would answer too, so it lets go of
                // the focus first.
                var focused = root?.panel?.focusController?.focusedElement as Button;
                if (focused != null && gateKeys.Contains(focused)) focused.Blur();
                GatePress(digit);
                // Stopping propagation keeps the handled key from reaching other handlers.
                e.StopPropagation();
            }
            else if (e.keyCode == KeyCode.Backspace || e.keyCode == KeyCode.Delete)
            { GateErase(); e.StopPropagation(); }
            else if ((e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                     && !(root?.panel?.focusController?.focusedElement is Button))
            { GateSubmit(); e.StopPropagation(); }
        }

        /// <summary>
        /// Dropping the UI references and the continuation makes later SyncGate and key handling
        /// return early and leaves no stale continuation to run.
        /// </summary>
        void ForgetGate()
        {
            gateOpen = false; gateContinue = null; gateIntroKey = null;
            gateQuestion = gateAnswer = gateStatus = null;
            gateKeys.Clear(); shownGate = shownGateSeconds = -1;
        }

        // Each hint waits until the thing it names has happened once, uses the
        // touch words on touch platforms, keeps quiet during the tour or a
        // dialog, and is shown only once.
        public static bool HintSeen(string hint) => PlayerPrefs.GetInt(hint, 0) == 1;

        /// <summary>
        /// Hints need the hints-and-tour preference on and must not be verifying.
        /// </summary>
        static bool HintsAllowed => Prefs.HintsAndTour && !Verifying;

        /// <summary>
        /// The flag is read and cleared by SyncHints.
        /// </summary>
        public void Autosaved() => autosaveHeard = true;

        void SyncHints()
        {
            var b = app.Brush;
            // toolChanged compares with the tool seen last time; lockTurned fires only when the
            // region lock goes from off to on.
            bool toolChanged = hintTool != b.tool, lockTurned = b.lockRegion && !hintLock;
            // The flag is cleared at once, so an autosave heard while hints are held back is
            // dropped rather than shown later.
            bool saved = autosaveHeard; autosaveHeard = false;

            // The trackers are still updated while hints are held back, so a tool change made
            // during the tour or a dialog does not raise a hint afterwards.
            if (app.State != AppScreen.Atelier || !HintsAllowed || tourStep > 0 || modal != null)
            { hintTool = b.tool; hintLock = b.lockRegion; return; }
            hintTool = b.tool; hintLock = b.lockRegion;

            bool mobile = PlatformRuntime.Mobile;
            // At most one hint per call, in the order fill, stamps, lock, autosave.
            if (toolChanged && b.tool == PaintTool.RegionFill)
                Hint("hintFill", Phrase.Of(mobile ? "hint.fill.touch" : "hint.fill"));
            else if (toolChanged && b.tool == PaintTool.Stamp)
                Hint("hintStamps", mobile ? Phrase.Of("hint.stamps.touch") : Phrase.Of("tutorial.stamps", "left", Left, "right", Right));
            else if (lockTurned)
                Hint("hintLock", Phrase.Of("hint.lock"));
            else if (saved)
                Hint("hintAutosave", Phrase.Of("hint.autosave"));
        }

        /// <summary>
        /// The key is set to 1 and saved before the toast shows, so each hint key is shown at most
        /// once, across sessions too.
        /// </summary>
        void Hint(string hint, Phrase phrase)
        {
            if (HintSeen(hint)) return;
            PlayerPrefs.SetInt(hint, 1);
            PlayerPrefs.Save();
            Toast(phrase);
        }

        // === Tutorial ================================================

        void TutorialTips()
        {
            if (app.State != AppScreen.Atelier) return;
            bool mobile = PlatformRuntime.Mobile;
            // Touch platforms get the touch wording where it differs.
            var brand = brandRow?.Q(null, "brand");   // picked so it can carry its tip
            if (brand != null)
            {
                // PickingMode.Position lets these elements receive the pointer events a tip needs.
                brand.pickingMode = PickingMode.Position;
                Tip(brand, Loc.T("tutorial.title"));
            }
            var namePill = brandRow?.Q(null, "name-pill");
            if (namePill != null) Tip(namePill, Loc.T(mobile ? "tutorial.mobile.4" : "tutorial.desktop.4"));
            if (history != null) { history.pickingMode = PickingMode.Position; Tip(history, Loc.T("tutorial.desktop.3")); }
            if (viewChip != null) { viewChip.pickingMode = PickingMode.Position; Tip(viewChip, Loc.T("tutorial.desktop.2")); }
            // The palette tip is only added on non-compact layouts.
            if (!Compact && paletteHost != null) Tip(paletteHost, Loc.T("tutorial.desktop.1"));
            if (toolsToggle != null) Tip(toolsToggle, Loc.T(mobile ? "tutorial.mobile.1" : "tutorial.compact.1"));
            if (helpButton != null)
                Tip(helpButton, Loc.T("atelier.help.tip") + "\n" + (mobile ? Loc.T("tutorial.mobile.note") : Loc.T("tutorial.desktop.note", "stamps", StampNote)));
        }

        // === Menu ====================================================

        void Menu(bool entering)
        {
            var column = Ghost(root, "menu-col");

            // Challenge progress, earned from what the child does.
            bool[] earned = ChallengeState();
            // The number of challenges earned so far.
            int unlocked = Count(earned);

            // On a compact screen the hero and the creation card scroll, while
            // the creation actions stay below them.
            VisualElement parent = column;
            if (Compact)
            {
                var scroll = new ScrollView(ScrollViewMode.Vertical)
                { horizontalScrollerVisibility = ScrollerVisibility.Hidden, verticalScrollerVisibility = ScrollerVisibility.Hidden };
                scroll.AddToClassList("menu-scroll");
                column.Add(scroll);
                parent = scroll;
                // The two callbacks pin the scroll's style width to its laid-out width and its
                // height to its content height. The size check skips the zero size before the
                // first layout, and the Approximately check stops each style write from triggering
                // another change.
                scroll.RegisterCallback<GeometryChangedEvent>(e =>
                {
                    float w = scroll.layout.width;
                    if (w > 1 && !Mathf.Approximately(scroll.style.width.value.value, w)) scroll.style.width = w;
                });
                scroll.contentContainer.RegisterCallback<GeometryChangedEvent>(_ =>
                {
                    float h = scroll.contentContainer.layout.height;
                    if (h > 1 && !Mathf.Approximately(scroll.style.height.value.value, h))
                        scroll.style.height = h;
                });
            }

            // Phones get tighter spacing between the bubble lines.
            int itemSpacing = Phone ? 1 : 2;

            var hero = Box(parent, "hero card-yellow dots soft");
            var bubble = Ghost(hero, "bubble soft");
            Keep(Text(bubble, Loc.T("home.bubble.first"), "bubble-text first display"),
                 spacing: itemSpacing, wrap: false);
            // Where the lines do not tuck together, the second one sits flush
            // under the first.
            var second = Keep(Text(bubble, Loc.T("home.bubble.second"), "bubble-text second display"),
                              spacing: itemSpacing, wrap: false);
            Ghost(bubble, "bubble-tail");
            // Without tucking, the second bubble line loses its top margin.
            if (!TucksBubbleLines) second.style.marginTop = 0;
            Text(hero, Loc.T("home.hero"), "hero-copy wrap");
            var progressBox = Ghost(hero, "progress-card soft");
            VisualElement fill;
            if (Compact)
            {
                // The compact card is a single line: the challenge chips fold
                // into the count.
                var row = Ghost(progressBox, "progress-row");
                Text(row, Loc.T("home.challenges"), "progress-title");
                Before(Icon(row, Glyph.Medal, 15, "gold", bold: false), 4);
                fill = Ghost(Ghost(row, "bar"), "bar-fill");
                Text(row, Progress(unlocked), "bar-count");
            }
            else
            {
                var head = Ghost(progressBox, "progress-head");
                var progressLabel = Box(head, "progress-label");
                Text(progressLabel, Loc.T("challenge.title"), "progress-title");
                Before(Icon(progressLabel, Glyph.Medal, 18, "gold", bold: false), 8);
                Tip(progressLabel, Loc.T("home.challenges.title"));
                var meter = Box(head, "progress-meter");
                fill = Ghost(Ghost(meter, "bar home-bar"), "bar-fill");
                Text(meter, Progress(unlocked), "bar-count muted");
                Tip(meter, Loc.T("home.challenges.note"));
                var chips = Ghost(progressBox, "challenge-chips");
                // earned is indexed in step with ChallengeDefs, so it needs at least as many
                // entries as there are challenge definitions.
                for (int i = 0; i < ChallengeDefs.Length; i++)
                {
                    var (nameKey, tipKey, icon, hue) = ChallengeDefs[i];
                    var chip = Box(chips, "challenge-chip row-" + i + (i > 0 ? " gx" : ""));
                    chip.name = "challenge-" + i;
                    Tip(chip, Loc.T(tipKey));
                    Icon(Ghost(chip, "chip-tile"), icon, MinimumText, hue, bold: false);
                    Keep(Text(chip, Loc.T(nameKey), "chip-name wrap"), chip, flex: 1);
                    Check(chip, "chip-check", 14, earned[i]);
                }
            }
            // Assumes three challenges in all: 2 unlocked gives 2 / 3 × 100 ≈ 66.7 percent.
            float filled = unlocked / 3f * 100f;
            fill.style.width = Length.Percent(filled);
            if (entering) Motion.Grow(fill, filled);

            // Collects the blocks to animate in, in the order they should land.
            var rows = new List<VisualElement> { hero };

            // Not shown when nothing has been made yet.
            var home = HomeCreation(out bool onBench);
            if (home != null) rows.Add(CreationCard(parent, home, onBench));

            // Also true when loading the last creation failed, since HomeCreation then returns
            // null.
            bool freshInstall = home == null;
            var create = Ghost(column, "menu-row");
            // On a compact fresh install the choose pill gets its own animated row marked primary,
            // and the gallery pill moves to a separate row.
            if (freshInstall && Compact) { rows.Add(create); create.AddToClassList("primary-row"); }
            var choose = Pill(create, freshInstall ? "menu-pill primary btn-yellow lift" : "menu-pill btn-white",
                Glyph.Sparkle, Loc.T(freshInstall ? "home.choose" : Compact ? "home.choose_new.short" : "home.choose_new"),
                Compact ? 16 : 20, freshInstall ? "menu-pill-label cta-label display" : "menu-pill-label", () => app.Show(AppScreen.Selection),
                accent: freshInstall ? null : "gold", bold: false, gap: Compact ? 6 : 8);
            choose.name = "choose-blank";

            // The "gx" class is added only when the row already holds the choose pill.
            var visitRow = freshInstall && Compact ? Ghost(column, "menu-row") : create;
            var gallery = Pill(visitRow, "menu-pill btn-white" + (visitRow.childCount > 0 ? " gx" : ""),
                Glyph.Images, Loc.T(Compact ? "home.gallery.short" : "home.gallery"),
                Compact ? 16 : 20, "menu-pill-label", () => app.Show(AppScreen.Gallery), accent: "rose",
                bold: false, gap: Compact ? 6 : 8);
            gallery.name = "visit-gallery";
            rows.Add(visitRow);

            // On phones the tip-jar pill joins the gallery row and is animated with it; elsewhere
            // it sits under the column and is animated on its own.
            var tipPill = Pill(Phone ? visitRow : column, Phone ? "menu-pill gx btn-white" : "tip-jar-entry btn-white", Glyph.Heart, Loc.T("home.tip_jar"),
                Compact ? 16 : 18, "menu-pill-label", TipJarDialog, accent: "red",
                bold: false, gap: Phone ? 6 : 10);
            tipPill.name = "tip-jar-entry";
            if (!Phone) rows.Add(tipPill);

            // A rebuild without entering skips the entrance animations.
            if (!entering) return;
            // The hero lands first, then the creation card settles before the
            // action pills.
            float[] stagger = { 0f, BrowserLag, 140f, 200f, 260f };
            // Indexes past the end of the stagger reuse the last delay; rows of hero, card,
            // gallery row and tip pill get 0, BrowserLag, 140 and 200.
            for (int i = 0; i < rows.Count; i++)
                Motion.Enter(rows[i], new Vector2(0, 22), 0.92f,
                    delay: stagger[Mathf.Min(i, stagger.Length - 1)]);
            Motion.Float(bubble);
        }

        // The creation the home card picks up: the one on the bench if it is
        // stored, else the newest saved painting. The bool says which it is.
        StoredCreation HomeCreation(out bool onBench)
        {
            // Left false for every path except the bench one.
            onBench = false;
            try
            {
                if (app.Creation != null && app.Store.Has(app.Creation.id))
                {
                    onBench = true;
                    return app.Store.Load(app.Creation.id);   // the durable record carries the thumbnail
                }
                var all = app.Store.List();
                return all.Count > 0 ? all[0] : null;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                // IO, data, permission and argument errors all fall back to no card, so the home
                // page behaves as on a fresh install.
                Debug.LogWarning("Home cannot show the last creation: " + e.Message);
                return null;
            }
        }

        // Whether the home page's creation card is on screen.
        public bool HomeCardShown => root?.Q("creation-card") != null;

        // The creation card: its picture, what it is, and one way to continue.
        VisualElement CreationCard(VisualElement column, StoredCreation stored, bool onBench)
        {
            var info = stored.metadata;
            string id = info.id;
            // The one on the bench is the most current record of itself; a saved
            // painting carries the name and stroke count it was filed with.
            string name = onBench ? app.Creation.name : info.name;
            // Taken from the bench creation when it is the one shown, otherwise from the stored
            // metadata.
            int strokes = onBench ? app.Creation.strokes : info.strokes;
            var def = app.catalog.Find(info.dollId);
            // Falls back to the raw doll id when the catalog does not know it.
            string blankName = def != null ? Loc.PuppetName(def) : info.dollId;
            string modified = info.modifiedUtc;

            var card = Box(column, "creation-card card soft");
            card.name = "creation-card";
            Tip(card, Loc.T("home.current", "blank", blankName, "name", name));

            // The stored thumbnail is the picture.
            var picture = Ghost(card, "creation-thumb");
            // LoadImage resizes the small placeholder to the decoded image. The texture goes into
            // thumbnails even if decoding fails, and the background is set only when LoadImage
            // reports success; its last argument marks the texture non-readable.
            var tex = new Texture2D(2, 2);
            thumbnails.Add(tex);
            try { if (ImageConversion.LoadImage(tex, stored.Thumbnail, true)) picture.style.backgroundImage = new StyleBackground(tex); }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
            { Debug.LogWarning("No thumbnail for the home card: " + e.Message); }

            var text = Ghost(card, "creation-text");
            if (!Phone) Text(text, Loc.T("home.pick_up"), "creation-eyebrow w700");
            Fonts.Cover(name);
            Text(text, Loc.Isolate(name), "creation-name display");
            // Kept as a closure so SyncHome can rebuild the line against the current time; the
            // first refresh is due 20 seconds of unscaled time later.
            homeMetaText = () => Loc.T("home.card.meta", "blank", blankName,
                "strokes", Loc.Plural("home.strokes", strokes), "saved", SavedAgo(modified, DateTime.UtcNow));
            homeMeta = Text(text, homeMetaText(), "creation-meta muted w700");
            homeMetaUntil = Time.unscaledTime + 20f;

            var continueButton = Pill(card, "continue-btn btn-yellow lift", Glyph.Brush, Loc.T("home.continue.short"),
                Compact ? 18 : 20, "continue-label display",
                () => { if (onBench) app.Show(AppScreen.Atelier); else app.Open(id); }, null, false, 8, 1, false);
            continueButton.name = "continue";
            Tip(continueButton, Loc.T("home.continue"));

            return card;
        }

        // A creation's line is as fresh as its last save: "saved just now",
        // "saved an hour ago". Pure so the phrasing can be pinned without a clock.
        public static string SavedAgo(string modifiedUtc, DateTime nowUtc)
        {
            // A missing or unparsable timestamp reads as "saved just now".
            if (!DateTime.TryParse(modifiedUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var modified))
                return Loc.T("home.saved.now");
            // Both sides are converted to UTC, so local and UTC inputs compare correctly.
            var spent = nowUtc.ToUniversalTime() - modified.ToUniversalTime();
            if (spent.TotalMinutes < 1) return Loc.T("home.saved.now");
            // Casting truncates: 59.9 minutes reads as 59 minutes, and 119 minutes reads as 1 hour
            // on the next line.
            if (spent.TotalHours < 1) return Loc.Plural("home.saved.minutes", (long)spent.TotalMinutes);
            if (spent.TotalDays < 1) return Loc.Plural("home.saved.hours", (long)spent.TotalHours);
            // A day or more: say the date.
            return Loc.T("home.saved.on", "date", Loc.Date(modified.ToLocalTime()));
        }

        // === Home shelves ============================================

        // The shelf under a screen point on the home page, or null anywhere
        // else or under UI that blocks it.
        public string ShelfAt(Vector2 screen)
        {
            // Off the home page, without shelves, or over blocking UI, no shelf is reported.
            if (app.State != AppScreen.Menu || app.Shelves == null || Blocks(screen)) return null;
            return app.Shelves.At(app.View, screen);
        }

        void SyncHome()
        {
            // The card's "saved ... ago" line is refreshed now and then so it
            // does not go stale.
            if (homeMeta != null && Time.unscaledTime > homeMetaUntil)
            { homeMetaUntil = Time.unscaledTime + 20f; homeMeta.text = homeMetaText(); }

            // Leaving the home page, or a dialog or the settings being open, clears the shelf tag
            // and forgets any pending press.
            if (app.State != AppScreen.Menu || app.Shelves == null || modal != null || settingsOpen) { PointShelf(null); shelfPressed = null; return; }
            var pointer = Pointer.current;
            if (pointer == null) return;
            var screen = pointer.position.ReadValue();

            // A move counts only past half a pixel (0.25 is the squared distance).
            bool moved = (screen - shelfPointer).sqrMagnitude > 0.25f;
            shelfPointer = screen;
            // Mouse and pen hover; touch points only on a press.
            if (moved && (pointer is Mouse || pointer is UnityEngine.InputSystem.Pen))
                PointShelf(ShelfAt(screen));
            else if (shelfTagId != null) PointShelf(shelfTagId);   // keep the tag where it is

            // A shelf opens only when the press and the release land on the same shelf; pressing
            // on one and releasing over another, or off any shelf, opens nothing.
            if (pointer.press.wasPressedThisFrame) shelfPressed = ShelfAt(screen);
            if (pointer.press.wasReleasedThisFrame)
            {
                var pressed = shelfPressed; shelfPressed = null;
                if (pressed != null && pressed == ShelfAt(screen)) OpenShelf(pressed);
            }
        }

        /// <summary>
        /// Reports the tagged shelf only while its anchor is displayed.
        /// </summary>
        public string ShelfTagShown => shelfAnchor != null && shelfAnchor.style.display != DisplayStyle.None ? shelfTagId : null;
        /// <summary>
        /// Hides the tag first; a null id returns false, otherwise the result of app.Open.
        /// </summary>
        public bool OpenShelf(string id) { PointShelf(null); return id != null && app.Open(id); }
    }
}
