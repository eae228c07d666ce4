/*
 * Builds the atelier workbench with UI Toolkit: the tool grid, the palette wells, the brush and
 * view cards, the action bar and modal dialogs. The colour popover is opened by OpenColors,
 * positioned by PlaceColors on each geometry change, and torn down by CloseColors, which nulls the
 * fields that Shelves, SyncShelf and the picker write to. Element lists such as toolTiles, wells,
 * viewTiles and shelfWells are cleared on each build, and their matching shown* fields are reset
 * so the next sync pass redraws selection. Dialog closes any modal and the popover before
 * building, and reopen holds a closure that rebuilds the current dialog with its typed state.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    public sealed partial class AtelierUI : MonoBehaviour
    {
        void Tools(VisualElement parent, int columns, float iconSize)
        {
            var grid = Ghost(parent, "tool-grid");
            // Tiles from an earlier build are dropped, and clearing shownTool makes the next sync
            // mark the active tile again.
            toolTiles.Clear();
            shownTool = null;
            // Compact labels share one keep group tied to the enclosing ScrollView; on desktop the
            // group has no container.
            var group = new KeepGroup { container = Compact ? parent.GetFirstAncestorOfType<ScrollView>() : null, columns = columns };
            for (var index = 0; index < ToolDefs.Length; index++)
            { var (tool, name, glyph, ink, tone, _) = ToolDefs[index];
              // Clicking a tile only sets the brush tool. Gx(index, columns) is appended to the
              // class list for the tile's column position.
              var tile = Button(Cell(grid, index, columns), "tool-tile lift" + Gx(index, columns), () => app.Brush.tool = tool, ToolTip(index));
              tile.AddToClassList("tint-" + tone);
              Icon(tile, glyph, iconSize, ink);
              if (Compact)
              { var label = Text(tile, Loc.T(name), "tool-name"); Fit(label, tile); Keep(label, tile, 1, group, 0, false, null, true); }
              // Tiles are keyed by tool, so a tool listed twice in ToolDefs would keep only its
              // last tile.
              Ghost(tile, "tile-ring"); KeyCap(tile, tool); toolTiles[tool] = tile; }
        }

        void Palette(VisualElement card, int columns)
        {
            // The card is kept so the colour popover can be placed beside it and, in compact mode,
            // hidden while open.
            paletteHost = card;
            var top = Ghost(card, "color-row");
            currentColor = Button(top, "current-color", ToggleColors, Loc.T("colors.mix"));
            Icon(Ghost(currentColor, "swatch-badge"), Glyph.CaretDown, Compact ? 11 : 10);

            // Desktop shows the recent-colour strip in the top row; compact shows a hex text field
            // instead.
            if (!Compact) RecentStrip(top);
            else
            { hex = new TextField { maxLength = 7 }; hex.AddToClassList("hex-field"); hex.languageDirection = LanguageDirection.LTR; top.Add(hex);
              // Whitespace and one or more leading '#' are stripped, and only exactly six hex
              // digits are applied: "#ff8800" becomes "ff8800", parses and sets the brush colour,
              // while "fff" fails the length check even though the parser accepts shorthand.
              hex.RegisterValueChangedCallback(e => { var h = e.newValue.Trim().TrimStart('#'); if (h.Length == 6 && ColorUtility.TryParseHtmlString("#" + h, out var c)) app.Brush.color = c; }); }

            // Resetting shownColor makes the next sync re-mark the selected well among the new
            // cells.
            var wellGrid = Ghost(card, "wells"); wells.Clear(); shownColor = null;
            for (var c = 0; c < PaletteColors.Length; c++)
            { var code = PaletteColors[c]; var well = Ghost(Cell(wellGrid, c, columns), "well-cell" + Gx(c, columns));
              Ghost(Ghost(well, "well-ring"), "well-ring-inner");
              Well(well, "well", code, "Color " + code); wells.Add((code, well)); }

            // Base coat fills the canvas base with the current brush colour, then records the
            // action.
            var baseCoat = Pill(card, "base-coat btn-lime", Glyph.Roller, Loc.T(Compact ? "colors.base_coat.compact" : "colors.base_coat"), 16, "base-label", () =>
            { app.Canvas.SetBase(app.Brush.color); app.RecordAction(); }, "orange", gap: 6);
            Tip(baseCoat, Loc.T("colors.base_coat.tip"));
        }

        void ToggleColors() { if (colorPop != null) CloseColors(); else OpenColors(); }

        public void OpenColors()
        {
            // Any review is interrupted first; the popover opens only on the atelier screen with
            // no modal showing.
            app.InterruptReview();
            if (app.State != AppScreen.Atelier || modal != null) return;
            // In compact mode the palette button may not exist, or the brush tray may be showing:
            // the tray switches to "tools" when the button is missing, otherwise to "", and the UI
            // is rebuilt so currentColor can be found.
            if (Compact && (currentColor == null || openTray == "brush")) { openTray = currentColor == null ? "tools" : ""; Build(); }
            if (colorPop != null || currentColor == null) return;
            // The camera pose is saved every time but flagged for restore only in compact mode,
            // where PlaceColors reframes the camera around the popover.
            colorPose = app.Orbit.SavePose();
            colorPoseSaved = Compact;
            HideTip();

            colorShade = Box(root, "color-shade");
            // A press on the shade closes the popover and stops the event so it does not reach the
            // canvas below.
            colorShade.RegisterCallback<PointerDownEvent>(e => { DismissColors(); e.StopPropagation(); });
            colorPop = Box(root, "color-pop card soft");
            VisualElement body = colorPop, head = colorPop, actions, sides;
            // Only phones with enlarged text get a hidden-scrollbar ScrollView, so the tall
            // popover can still scroll.
            if (TextScale > 1 && Phone)
            { var scroll = new ScrollView(ScrollViewMode.Vertical) { verticalScrollerVisibility = ScrollerVisibility.Hidden, horizontalScrollerVisibility = ScrollerVisibility.Hidden };
              scroll.AddToClassList("color-scroll"); colorPop.Add(scroll); body = scroll; }
            // On phones the head and picker share one side column, and the shelves go beside it in
            // the body.
            sides = Phone ? Ghost(body, "color-side") : body;

            head = Ghost(sides, "color-head");
            colorTile = Ghost(head, "color-tile");
            var name = Ghost(head, "color-name");
            Keep(Text(name, Loc.T("colors.mix"), "color-title display"));
            // Compact shows the hex code as read-only left-to-right text; desktop gets an editable
            // hex entry.
            if (Compact) { colorCode = Text(name, "", "color-code muted w700"); colorCode.languageDirection = LanguageDirection.LTR; }
            else HexEntry(name);
            Icon(Button(head, "close-btn btn-lime", CloseColors, Loc.T("common.close")), Glyph.X, Compact ? 15 : 16, null, true);

            actions = Phone ? sides : Ghost(body, "color-body");
            // Each picker change writes the brush colour and refreshes the popover's tile, code
            // and shelf marks.
            picker = new ColorPicker(app.Brush.color, c => { app.Brush.color = c; RefreshColor(); });
            actions.Add(picker);
            shelfBox = Ghost(Phone ? body : actions, "color-shelves");

            // Layout is NaN until the first pass, so placement runs from the geometry callback
            // rather than here.
            colorPop.RegisterCallback<GeometryChangedEvent>(_ => PlaceColors());
            if (tipLabel != null) tipLabel.BringToFront();
            if (Compact)
            {
                // The palette card and its parked plate are hidden under the popover; CloseColors
                // makes both visible again.
                paletteHost.style.visibility = Visibility.Hidden;
                if (plates.TryGetValue(paletteHost, out var parked)) parked.style.visibility = Visibility.Hidden;
            }
            Shelves(); RefreshColor(); Motion.Drop(colorPop); SyncFlyout();
        }

        void CloseColors()
        {
            // Returns at once when nothing is open, so repeated closes do nothing.
            if (colorPop == null) return;
            if (paletteHost != null)
            {
                paletteHost.style.visibility = Visibility.Visible;
                if (plates.TryGetValue(paletteHost, out var parked)) parked.style.visibility = Visibility.Visible;
            }
            // The pose is restored only if OpenColors flagged it, undoing the compact camera
            // reframing.
            if (colorPoseSaved) app.Orbit.RestorePose(colorPose);
            colorPoseSaved = false;
            Unplace(colorPop); colorShade.RemoveFromHierarchy();
            // All popover references are nulled so SyncShelf and RefreshColor stop touching
            // removed elements.
            colorPop = colorShade = colorTile = shelfBox = null;
            colorCode = saveIcon = saveLabel = null; saveColor = null; picker = null;
            shelfWells.Clear(); shownShelf = -1;
            ColorsClosed();
        }

        /// <summary>
        /// Same as CloseColors, and also stores the frame number of the dismissal in
        /// dismissedFrame.
        /// </summary>
        internal void DismissColors() { CloseColors(); dismissedFrame = Time.frameCount; }

        void PlaceColors()
        {
            // Skips while the popover is closed, the palette card is detached from a panel, or no
            // layout exists yet.
            if (colorPop == null || paletteHost?.panel == null || float.IsNaN(colorPop.layout.height)) return;
            var paletteRect = root.WorldToLocal(paletteHost.worldBound);
            var main = root.WorldToLocal(currentColor.worldBound);
            var gap = Compact ? 8f : 12f;
            // The lower bound is the action bar's top minus the gap, or the root height when the
            // bar is not in the panel.
            var bottom = (actionBar?.panel == null ? root.layout.height : root.WorldToLocal(actionBar.worldBound).yMin) - gap;
            var left = Compact ? 12 : paletteRect.xMax + 12;
            // Top sits a little above the colour button and is clamped to fit: with the button at
            // y 300, bottom 708 and height 500, min(282, 208) gives 208, and the max keeps it at
            // least one gap from the top.
            var top = Mathf.Max(gap, Mathf.Min(main.yMin - (Compact ? 14 : 18), bottom - colorPop.layout.height));
            // True when exactly one of right-to-left layout and the Handed setting holds, which
            // moves the popover to the other side.
            var handNear = Loc.RightToLeft != Handed;
            if (Compact)
            {
                // Compact ignores the button and pins the popover between 8 and 64 pixels from the
                // top while it still fits.
                top = Mathf.Max(8, Mathf.Min(64, root.layout.height - 8 - colorPop.layout.height));
                if (Phone) left = 8;
                // The popover width plus 30 px, as a fraction of the root, keeps the camera
                // framing clear of it: 370 px in a 1000 px root gives 0.4, so content is framed in
                // x 0.03 to 0.6 or 0.4 to 0.97, never narrower than 0.15.
                var width = (colorPop.layout.width + 30) / root.layout.width;
                app.Orbit.FrameContent(new Rect(handNear ? 0.03f : width, 0.16f, Mathf.Max(0.15f, 0.97f - width), 0.68f));
            }
            // On the hand-near side, compact mirrors the left margin from the right edge, and
            // desktop places the popover to the left of the palette card.
            if (handNear) left = Compact ? root.layout.width - colorPop.layout.width - left : paletteRect.xMin - 12 - colorPop.layout.width;
            // Style is written only when the change exceeds half a pixel; each write moves the
            // layout and fires the geometry callback again, so the threshold ends that loop.
            if (Mathf.Abs(colorPop.layout.x - left) > 0.5f) colorPop.style.left = left;
            if (Mathf.Abs(colorPop.layout.y - top) > 0.5f) colorPop.style.top = top;
        }

        void Shelves()
        {
            // The shelf version is recorded so a later check can tell whether the shelves need
            // rebuilding.
            shelfBox.Clear(); shelfWells.Clear(); shownShelf = app.Shelf.Version;
            Text(shelfBox, Loc.T("colors.recent"), "eyebrow shelf-label");
            ShelfRow(app.Shelf.Recent, 0, ColorShelf.RecentLimit);
            var head = Ghost(shelfBox, "shelf-head");
            Text(head, Loc.T("colors.my_palette"), "eyebrow shelf-label");
            saveColor = Button(head, "save-color btn-lime", ToggleSaved, Loc.T("colors.save.tip"));
            saveIcon = Icon(saveColor, Glyph.PlusCircle, 15);
            saveLabel = Text(saveColor, Loc.T("colors.save"), "save-color-label");
            // Saved colours are laid out six per row, rows after the first marked "gy"; each row
            // always has six cells, so a SavedLimit of 10 yields two rows and twelve cells, two
            // extra empty.
            for (var start = 0; start < ColorShelf.SavedLimit; start += 6)
                ShelfRow(app.Shelf.Saved, start, 6).EnableInClassList("gy", start > 0);
            SyncShelf();
        }

        VisualElement ShelfRow(List<string> codes, int start, int count)
        {
            var row = Ghost(shelfBox, "shelf-row");
            for (var index = start; index < start + count; index++)
            { var cell = Ghost(row, "well-cell");
              // Slots past the end of the list show an empty well and are not tracked, so only
              // real colours can be marked or bounced.
              if (index >= codes.Count) Ghost(cell, "well empty");
              else { var code = codes[index]; Ghost(Ghost(cell, "well-ring"), "well-ring-inner"); Well(cell, "well", code, "Shelf " + code); shelfWells.Add((code, cell)); } }
            return row;
        }

        internal void ToggleSaved()
        {
            var color = app.Brush.color;
            var code = ColorShelf.Code(color);
            // Remove is tried first; only when the colour was not saved is Save tried, and if both
            // return false nothing is rebuilt.
            if (app.Shelf.Remove(color) || app.Shelf.Save(color))
            { Shelves(); foreach (var (hex, well) in shelfWells) if (hex == code) Motion.Bounce(well); }
        }

        void SyncShelf()
        {
            // Nothing happens while the popover is closed, since the save button exists only
            // inside it.
            if (saveColor == null) return;
            var code = ColorShelf.Code(app.Brush.color);
            var saved = app.Shelf.Saved.Contains(code);
            // A full shelf blocks saving only for unsaved colours, so a saved colour can still be
            // removed when the shelf is full.
            var full = !saved && app.Shelf.Full;
            foreach (var (hex, well) in shelfWells) well.EnableInClassList("selected", hex == code);
            saveIcon.text = saved ? Glyph.MinusCircle : Glyph.PlusCircle;
            saveLabel.text = Loc.T(saved ? "colors.remove" : full ? "colors.full" : "colors.save");
            saveColor.tooltip = Loc.T(saved ? "colors.remove.tip" : "colors.save.tip");
            saveColor.SetEnabled(!full);
        }

        void Brush(VisualElement card)
        {
            if (!Compact) { DesktopBrush(card); return; }
            SheetBrush(card);
        }

        /// <summary>
        /// Maps any angle to [-180, 180): 190 gives Repeat(370, 360) = 10, minus 180 is -170.
        /// </summary>
        static float Wrap(float degrees) => Mathf.Repeat(degrees + 180, 360) - 180;
        /// <summary>
        /// Rounds to a whole percent before formatting: 0.256 becomes 26, then 0.26.
        /// </summary>
        public static string Percent(float v) => Loc.Percent(Mathf.RoundToInt(v * 100) / 100.0);
        /// <summary>
        /// Radius is scaled by 200 to centimetres, with one decimal below 10: radius 0.04 shows
        /// 8.0, radius 0.1 shows 20.
        /// </summary>
        public static string Centimetres(float radius) { var cm = radius * 200; return Loc.T("format.centimetres", "value", Loc.Number(cm, cm < 10 ? 1 : 0, 0)); }
        public static string Degrees(float v) => Loc.T("format.degrees", "value", Loc.Integer(Mathf.RoundToInt(v)));

        ToySlider SliderRow(VisualElement parent, string glyph, bool bold, string ink, string tint, string name, float min, float max, float value,
            System.Func<float, string> format, System.Action<float> changed, bool green, string tip = null, string iconClass = "mini-icon", bool logarithmic = false)
        {
            var row = Ghost(parent, "slider-row");
            var icon = IconTile(glyph, bold, ink, tint, iconClass, 15);
            row.Add(icon);
            var column = Ghost(row, "slider-column");
            Text(column, name, "slider-label");
            var slider = new ToySlider(min, max, value, format, changed, green, logarithmic);
            column.Add(slider);
            // The tip goes on both the icon and the slider, so hovering either shows it.
            if (tip != null) { Tip(icon, tip); Tip(slider, tip); }
            return slider;
        }

        void Views(VisualElement card, float iconSize)
        {
            if (!Compact)
            {
                var head = Ghost(card, "view-head");
                Text(head, Loc.T("view.title"), "card-title flat");
                viewChip = Text(head, "", "view-chip");
                ViewHead(head);
            }
            var grid = Ghost(card, "view-grid");
            viewTiles.Clear(); shownView = null;
            // DialDefs fills a three-column grid; a null facet leaves a blank placeholder cell.
            for (var i = 0; i < DialDefs.Length; i++)
            { var (facet, icon, bold, help) = DialDefs[i];
              var cell = Cell(grid, i, 3);
              if (facet == null) { Ghost(cell, "view-cell empty" + Gx(i, 3)); continue; }
              // Reset turns the camera to the front view; names starting "Zoom" step the zoom,
              // inward only for "Zoom in".
              var view = facet == "Reset" ? "Front" : facet;
              var zoom = view.StartsWith("Zoom");
              System.Action action = zoom ? () => app.Orbit.ZoomStep(view == "Zoom in") : () => app.Orbit.TurnTo(view);
              var tile = Button(cell, "view-cell" + (facet == "Reset" ? " reset" : zoom ? " zoom" : "") + Gx(i, 3), action, Loc.T(help));
              Icon(tile, icon, facet == "Front" ? iconSize + 4 : iconSize, null, bold);
              // Only directional views are tracked for highlighting; reset and zoom tiles never
              // show a selected state.
              if (facet != "Reset" && !zoom) viewTiles[facet] = tile; }
            if (!Compact) NeutralRow(card);
        }

        VisualElement ActionBar()
        {
            var dock = Ghost(root, "action-dock");
            // actionBar is kept because PlaceColors uses its top edge as the popover's lower
            // bound.
            var bar = actionBar = Box(dock, "action-bar card-cyan soft");
            var tall = Compact ? 22 : 24;
            if (Compact) { toolsToggle = Pill(bar, "tray-toggle", Glyph.Palette, Loc.T("atelier.tools"), tall, "", () => ToggleTray("tools"), gap: 5); Ghost(bar, "divider"); }
            undoButton = Flip<Button>(Round(bar, "raised", Glyph.CounterClockwise, tall, true, () => app.Canvas.History.Undo(), UndoTip));
            redoButton = Flip<Button>(Round(bar, "raised", Glyph.Clockwise, tall, true, () => app.Canvas.History.Redo(), RedoTip));
            if (!Compact) { history = Text(bar, "", "history"); Ghost(bar, "divider"); }
            // Clearing the paint goes through a confirmation dialog before ResetPaint runs.
            Round(bar, "", Glyph.Broom, tall, false, () => Confirm(Phrase.Of("atelier.reset.title"), Phrase.Of("atelier.reset.message"),
                Phrase.Of("atelier.reset.action"), Glyph.Broom, ResetPaint), Loc.T("atelier.reset.tip"));
            Round(bar, "", Glyph.Camera, tall, false, () => app.Show(AppScreen.Photo), Loc.T("atelier.photo.tip"));
            saveButton = Pill(bar, "save-btn btn-yellow lift", Glyph.Floppy, Loc.T(Compact ? "atelier.save.short" : "atelier.save"), Compact ? 20 : 22,
                "save-label display", Save, gap: Compact ? 8 : 10);
            Tip(saveButton, Loc.T("atelier.save"));
            helpButton = Round(bar, "", Glyph.Question, tall, true, ReplayTour, Loc.T("atelier.help.tip")); helpButton.name = "help";
            return bar;
        }

        void Save()
        {
            Motion.Squish(saveButton);
            // The saving state is held before TrySave; confetti and the hop play only when the
            // save succeeds.
            HoldSaving();
            if (app.TrySave()) { Motion.Confetti(saveButton); app.Hop(); }
        }

        void Rename(StoredCreation creation, string typed = null)
        {
            var body = Dialog(Loc.T("gallery.rename.title"), Glyph.TextAa, true, "ink", "");
            // A value typed earlier wins over the stored name, so reopening the dialog keeps
            // unsaved input.
            var field = NameEntry(typed ?? creation.metadata.name);
            field.AddToClassList("rename-field");
            body.Add(field);
            DialogButtons(body, Loc.T("gallery.rename.save"), "btn-yellow", () => Safe(() =>
            { var name = app.Store.Rename(creation.metadata.id, field.value);
              if (app.Creation.id == creation.metadata.id) app.Creation.name = name;
              CloseModal(); Build(); }), true);
            // Focus is scheduled rather than set now, so it runs after the field has joined the
            // panel.
            field.schedule.Execute(() => field.Focus());
            // The closure captures the field, so a rebuild reopens the dialog with whatever text
            // is typed at that moment.
            reopen = () => Rename(creation, field.value);
        }

        TextField NameEntry(string value)
        {
            // The name is cut to NameLength graphemes, so combined characters are never split.
            var field = new TextField { value = Graphemes.Cut(value, CreationStore.NameLength) };
            Fonts.Cover(value);
            field.RegisterValueChangedCallback(e => Fonts.Cover(e.newValue));
            // Typing is not cut per keystroke; the limit is applied again on focus loss without
            // firing change callbacks.
            field.RegisterCallback<FocusOutEvent>(_ => { var cut = Graphemes.Cut(field.value, CreationStore.NameLength); if (cut != field.value) field.SetValueWithoutNotify(cut); });
            return field;
        }

        VisualElement Dialog(string title, string glyph, bool bold, string ink, string tone)
        {
            // Any review, modal, colour popover and tip are cleared first, so only one overlay
            // shows at a time.
            app.InterruptReview(); CloseModal(); CloseColors(); HideTip();
            modal = Box(root, "modal-shade");
            var dialog = Box(modal, "dialog soft");
            var head = Ghost(dialog, "dialog-head dots " + tone); head.style.flexShrink = 0;
            Icon(Ghost(head, "dialog-icon"), glyph, Compact ? 22 : 28, ink, bold);
            Text(head, title, "dialog-title display wrap");
            VisualElement body;
            // Compact screens and enlarged text get a scrolling body so long dialogs stay
            // reachable.
            if (Compact || TextScale > 1)
            { var scroll = new ScrollView(ScrollViewMode.Vertical) { verticalScrollerVisibility = ScrollerVisibility.Hidden, horizontalScrollerVisibility = ScrollerVisibility.Hidden };
              scroll.AddToClassList("dialog-body"); dialog.Add(scroll); body = scroll; }
            else body = Ghost(dialog, "dialog-body");
            Motion.Fade(modal, 250);
            Motion.Enter(dialog, new Vector2(0, 22), 0.92f, 0, 500);
            return body;
        }

        void DialogButtons(VisualElement body, string label, string tone, System.Action primary, bool cancel)
        {
            var actions = Ghost(body, "dialog-buttons");
            var done = Button(actions, "dialog-primary lift " + tone, primary);
            Keep(Text(done, label, "dialog-primary-label display"), done, 1);
            if (cancel) { var close = Button(actions, "dialog-cancel btn-lime", CloseModal); Keep(Text(close, Loc.T("common.cancel"), "dialog-cancel-label"), close, 1); }
        }

        public void Confirm(Phrase title, Phrase message, Phrase action, string glyph, System.Action yes)
        {
            var body = Dialog(title.Text, glyph, false, "danger", "danger");
            Text(body, message.Text, "dialog-copy muted w700 wrap");
            // The modal closes before the callback runs, so the callback may open another dialog.
            DialogButtons(body, action.Text, "btn-red", () => { CloseModal(); yes(); }, true);
            reopen = () => Confirm(title, message, action, glyph, yes);
        }

        void ShowTipJar()
        {
            var body = Dialog(Loc.T("tips.title"), Glyph.Heart, false, "red", "");
            tipJarOpen = true;
            Text(body, Loc.T("tips.intro", "app", Loc.T("app.name")), "dialog-copy muted w700 wrap");
            Text(body, Loc.T("tips.terms"), "dialog-note muted w700 wrap");
            if (app.Tips.UsesStripe)
            { Button checkout = null;
              // The click is honoured only while the jar is open and this button is still the
              // current checkout, so buttons from an earlier build do nothing.
              checkout = Button(body, "tip-choice btn-white", () => { if (tipJarOpen && checkout == tipJarCheckout) app.Tips.OpenCheckout(); });
              tipJarCheckout = checkout;
              checkout.name = "tip-stripe-checkout";
              Text(checkout, Loc.T("tips.stripe_continue"), "tip-choice-title w700"); Icon(checkout, Glyph.Globe, 22); }
            else foreach (var choice in app.Tips.Tips)
            { var id = choice.id;
              Button button = null;
              // Buying needs the button to still be listed in tipChoices, so stale buttons are
              // ignored.
              button = Button(body, "tip-choice btn-white", () => { if (tipJarOpen && tipChoices.Exists(c => c.buy == button)) app.Tips.Buy(id); });
              button.name = "buy-" + id;
              Text(button, Loc.Tip(choice), "tip-choice-title w700");
              // The price starts as the unavailable text and is left for SyncTipJar to update.
              var price = Text(button, Loc.T("tips.price_unavailable"), "tip-price w700");
              tipChoices.Add((id, button, price)); }
            tipJarStatus = Text(body, "", "tip-jar-status muted w700 wrap");
            tipJarStatus.name = "tip-jar-status";
            var actions = Ghost(body, "dialog-buttons");
            if (!app.Tips.UsesStripe)
            { tipJarRefresh = Button(actions, "dialog-primary btn-lime", () => app.Tips.Refresh());
              tipJarRefresh.name = "tip-jar-refresh";
              Text(tipJarRefresh, Loc.T("tips.check"), "dialog-cancel-label"); }
            Text(Button(actions, "dialog-cancel btn-yellow", CloseModal), Loc.T("common.close"), "dialog-cancel-label");
            SyncTipJar();
        }

        void SyncRegion()
        {
            if (!Compact || toolTag == null) return;
            // The key is the tool, stamp, region (the locked one, else the previewed one) and
            // doll; when all four match the last call, the tag is left alone.
            var shown = (app.Brush.tool, app.Brush.stampId, app.Brush.lockRegion ? app.Brush.lockedRegion : app.Input.PreviewRegion, app.Creation.dollId);
            if (shownRegion == shown) return;
            shownRegion = shown;
            // Only a positive region id is named, looked up from the current doll's catalog entry.
            var region = shown.Item3 > 0 ? Loc.Region(app.catalog.Find(app.Creation.dollId), shown.Item3) : null;
            if (Compact && toolTag != null)
            { var index = System.Array.FindIndex(ToolDefs, t => t.tool == app.Brush.tool);
              // Stamps show the stamp's name; other tools use their ToolDefs label, with the
              // region appended when one is set.
              var name = app.Brush.tool == PaintTool.Stamp ? Loc.T("tool.stamp.named", "stamp", StampName) : Loc.T(ToolDefs[index].name);
              toolTag.text = region != null ? Loc.T("tool.with_region", "tool", name, "region", region) : name; }
        }
    }
}
