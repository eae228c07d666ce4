/*
 * Fits labels to the room they have and lists what that fitting changed, tracks whether focus
 * rings show for keyboard use, and builds the saved-creations gallery. Refit measures a kept label
 * through an off-screen probe with Measure, Widest and Fits. It then steps the size down the type
 * scale, adds line breaks, turns on wrapping, hides the text beside its icon, or widens its box or
 * box group, in that order. Adapted reads the same kept entries and inline styles back as text.
 * The gallery keeps its items, tiles, thumbnail cache and displayed id as shared state. Changing
 * the sort or query rebuilds the tiles through FillGallery and Arrange, and MarkTiles marks the
 * displayed tile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;
namespace PuppetAtelier
{
    public sealed partial class AtelierUI
    {
        /// <summary>
        /// A positive width measures at exactly that width, so the height shows how the text wraps
        /// there. Zero leaves the width undefined and gives the natural single-line extent; the
        /// height is never constrained.
        /// </summary>
        static Vector2 Measure(Label probe, string text, float size, float width = 0)
        {
            return probe.MeasureTextSize(
                text, width, width > 0 ? VisualElement.MeasureMode.Exactly : VisualElement.MeasureMode.Undefined,
                0, VisualElement.MeasureMode.Undefined, size);
        }
        // The line the text needs at its best, broken as the author chose. With soft breaks off,
        // only the words themselves count; they are what cannot be broken further, and the labels
        // asking for those breaks exist to be sure of them.
        static float Widest(Kept k, float size, bool soft = true)
        {
            var widest = 0f;
            foreach (var piece in LineBreaks.Pieces(k.text))
            {
                // When soft is false, unspaced runs are skipped, so only the remaining pieces
                // decide. If every piece is skipped the result is 0, which any width passes.
                if (!soft && LineBreaks.UnspacedRun(piece)) continue;
                widest = Mathf.Max(widest, Measure(k.probe, piece, size).x);
            }
            return widest;
        }
        // Whether the text fits the width at the size, on the lines it had at full size and
        // within the height of its box, if the layout has one.
        static bool Fits(Kept k, float size, float width, bool soft = true)
        {
            if (k.label.resolvedStyle.whiteSpace == WhiteSpace.NoWrap && !k.wrapped && !k.mayWrap)
            {
                // Text that stays on one line only has to fit that line.
                return Measure(k.probe, k.text, size).x <= width + 0.05f;
            }
            // The 0.05 tolerance absorbs rounding in measured widths; a piece 100.04 wide still
            // fits 100.
            if (Widest(k, size, soft) > width + 0.05f) return false;
            // With neither a height limit nor a line count, width alone decides.
            if (k.limit <= 0 && k.lines <= 0) return true;
            // Measures the text as displayed (with any breaks Refit inserted) at the exact width,
            // so the height includes wrapping.
            var h = Measure(k.probe, k.shown ?? k.text, size, width).y;
            if (k.limit > 0 && h > k.limit + 1.5f) return false;
            return k.lines <= 0 || h <= k.lines * Measure(k.probe, LineBreaks.Pieces(k.text)[0], size).y + 1.5f;
        }

        // What the adaptation has done right now: the labels it made smaller, wrapped or broke,
        // the icons it left alone, the boxes it widened and the layouts it tightened or stacked.
        public List<string> Adapted()
        {
            var changes = new List<string>();
            // A detached root reports no changes.
            if (root?.panel == null) return changes;
            // Drops entries whose labels have left the panel, which also prunes the shared list
            // that Refit works from.
            kept.RemoveAll(e => e.label.panel == null);
            foreach (var k in kept)
            {
                var label = k.label;
                var quoted = "\"" + Loc.WithoutIsolates(k.text) + "\"";
                // An Undefined keyword means an inline value is set, as Refit writes when it
                // leaves the design size; Null means the stylesheet decides.
                if (label.style.fontSize.keyword == StyleKeyword.Undefined)
                    changes.Add(quoted + " at " + label.style.fontSize.value.value.ToString() + " units");
                if (k.wrapped) changes.Add(quoted + " wraps");
                if (k.shown != null)
                    changes.Add(quoted + (k.shown.Contains('\n') ? " uses explicit line breaks" : " breaks between clusters"));
                // Refit sets display inline only when it hides an icon-only label's text.
                if (label.style.display.keyword == StyleKeyword.Undefined)
                    changes.Add(quoted + " leaves its icon alone");
                if (k.box != null && k.box.style.minWidth.keyword == StyleKeyword.Undefined)
                    changes.Add(quoted + "'s box grows to " + k.box.style.minWidth.value.value.ToString());
            }
            // Each element carrying one of these classes is named by its name, or by its joined
            // class list when it has none.
            foreach (var cls in new[] { "tight", "tighter", "stacked" })
            {
                root.Query(className: cls).ForEach(e =>
                    changes.Add(cls + " " + (string.IsNullOrEmpty(e.name) ? string.Join(".", e.GetClasses()) : e.name)));
            }
            // Two columns count only while the stored key matches the current localisation
            // version, screen size and text scale.
            if (app.State == AppScreen.Selection
                && twoColumns == Loc.Version.ToString() + ":" + ScreenWidth.ToString() + "x" + ScreenHeight.ToString() + ":" + TextScale.ToString())
                changes.Add("two columns of blanks");
            if (tourCard?.panel != null && tourCard.style.width.keyword == StyleKeyword.Undefined)
                changes.Add("a wider tour card");
            return changes;
        }

        // How far the element reaches past its parent's content box, on either side. An element
        // placed absolutely, or one whose parent has no layout yet, counts zero.
        static float RunsOut(VisualElement e)
        {
            var parent = e.hierarchy.parent;
            // Absolute elements are outside flow, and a NaN parent width means layout has not run
            // yet.
            if (parent == null || e.resolvedStyle.position == Position.Absolute || float.IsNaN(parent.layout.width)) return 0;
            var style = parent.resolvedStyle;
            var left = style.borderLeftWidth + style.paddingLeft;
            var right = parent.layout.width - style.borderRightWidth - style.paddingRight;
            // Both edges are in the parent's coordinates: a parent 200 wide with 10 padding each
            // side has right edge 190, so a child ending at 205 runs out by 15.
            return Mathf.Max(0, Mathf.Max(left - e.layout.xMin, e.layout.xMax - right));
        }

        // Fits a kept label to the room it has: a smaller size from the type scale, then breaks
        // between clusters, then wrapping, an icon on its own, or a wider box.
        void Refit(Kept k)
        {
            var label = k.label;
            // Ellipsized labels already handle overflow themselves, so they are left as styled.
            if (label.panel == null || k.probe.panel == null || string.IsNullOrEmpty(label.text)
                || label.resolvedStyle.textOverflow == TextOverflow.Ellipsis) return;
            // Text differing from what Refit last set means someone else changed the label.
            if (label.text != (k.shown ?? k.text))
            {
                // New text starts over from the design size.
                k.text = label.text;
                k.shown = null;
                k.grown = k.limit = 0;
                k.shave = 0;
                // Grouped boxes keep their shared width, so only a box outside a group is reset.
                if (k.box != null && k.group == null) k.box.style.minWidth = StyleKeyword.Null;
                var restyled = label.style.fontSize.keyword != StyleKeyword.Null || k.wrapped
                    || label.style.display.keyword != StyleKeyword.Null;
                k.wrapped = false;
                label.style.fontSize = StyleKeyword.Null;
                label.style.whiteSpace = StyleKeyword.Null;
                label.style.display = StyleKeyword.Null;
                // When any style had been changed, clearing it alters layout, so the fit waits for
                // the next pass, which measures the design-size layout.
                if (restyled) return;
            }
            var content = label.contentRect;
            // NaN before the first layout; nothing can be measured yet.
            if (float.IsNaN(content.width)) return;
            if (content.width < 1)
            {
                // A zero-width label with a visible parent has no room at all, so the missed
                // callback is raised.
                if (Visible(label.parent)) k.missed?.Invoke();
                return;
            }
            var runsOut = RunsOut(k.box ?? label);
            var scale = label.panel.scaledPixelsPerPoint > 0 ? label.panel.scaledPixelsPerPoint : 1;
            // Snaps the usable width down to whole device pixels: content 100.3 with scale 2 gives
            // floor(200.6)/2 = 100, then the shave is taken off.
            var width = Mathf.Floor((content.width - runsOut) * scale + 0.001f) / scale - k.shave;
            if (width < 1) return;
            var current = label.resolvedStyle.fontSize;
            var design = k.probe.resolvedStyle.fontSize;
            // Text designed below TextFloor keeps its own size as the floor and is never enlarged.
            var floor = Mathf.Min(design, TextFloor);
            var wraps = label.resolvedStyle.whiteSpace != WhiteSpace.NoWrap || k.wrapped;
            if (wraps)
            {
                var height = content.height;
                if (k.box != null && !float.IsNaN(k.box.contentRect.height))
                    height = Mathf.Min(height, k.box.contentRect.height);
                // If the current text, measured one device pixel wider than the content, is taller
                // than the label or its box allows, that height becomes the limit Fits enforces.
                if (Measure(k.probe, label.text, current, content.width + 1 / scale).y > height + 1.5f)
                    k.limit = height;
            }
            var size = design;
            // Each step takes the first TypeScale level below the current size, clamped to the
            // floor, for at most k.steps steps; with levels 24, 20, 17, 15 and floor 16, a 20
            // design goes to 17 and then 16.
            for (var step = 0; step < k.steps && !Fits(k, size, width); step++)
            {
                var next = floor;
                foreach (var level in TypeScale)
                {
                    if (level < size - 0.01f)
                    {
                        next = Mathf.Max(level, floor);
                        break;
                    }
                }
                // Nothing smaller remains, so the floor has been reached.
                if (next >= size - 0.01f) break;
                size = next;
            }
            if (Mathf.Abs(current - size) > 0.01f)
            {
                // Returning to the design size clears the inline value so the stylesheet governs
                // again.
                if (Mathf.Abs(size - design) < 0.01f) label.style.fontSize = StyleKeyword.Null;
                else label.style.fontSize = size;
            }
            // Breaks between clusters are tried only once, and only when every word fits the width
            // on its own but the text as a whole still does not.
            if (wraps && k.shown == null && !Fits(k, size, width) && Widest(k, size, false) <= width + 0.05f)
            {
                var clustered = LineBreaks.Clustered(k.text);
                if (clustered != k.text)
                {
                    k.shown = clustered;
                    label.text = clustered;
                }
            }
            if (wraps && k.shave > 0)
            {
                // With a shave set, the text is broken explicitly at the reduced width, measured
                // at the chosen size by the probe.
                var broken = LineBreaks.Wrapped(k.text, width, t => Measure(k.probe, t, size).x);
                if (broken != label.text)
                {
                    k.shown = broken;
                    label.text = broken;
                }
            }
            // Done when the text fits even without counting soft breaks.
            if (Fits(k, size, width, false)) return;
            if (!wraps && LineBreaks.Pieces(k.text).Count > 1)
            {
                // A no-wrap label with several pieces gets wrapping turned on instead; the next
                // pass measures it again with wrapping.
                k.wrapped = true;
                label.style.whiteSpace = WhiteSpace.Normal;
                return;
            }
            if (k.iconOnly)
            {
                // The text is hidden and the sibling icons lose their side margins so the icon
                // stands alone.
                label.style.display = DisplayStyle.None;
                foreach (var child in label.parent.Children())
                {
                    if (child.ClassListContains("icon"))
                    {
                        child.style.marginLeft = 0f;
                        child.style.marginRight = 0f;
                    }
                }
                return;
            }
            // Without a box, or while the box already overflows its parent, widening would not
            // help, so the missed callback is raised.
            if (k.box == null || runsOut > 0.5f)
            {
                k.missed?.Invoke();
                return;
            }
            var widest = Widest(k, size, false);
            // If every word fits, the box must take the whole text on one line; otherwise it needs
            // the widest word plus the shave.
            var needed = widest <= width + 0.05f ? Measure(k.probe, k.text, size).x : widest + k.shave;
            // Box width plus the shortfall plus one, rounded up: box 120, content 100, needed 130
            // gives 151.
            var grown = Mathf.Ceil(k.box.layout.width + needed - content.width + 1);
            // Boxes only grow: a width no larger than the last grown width or the current box
            // width is ignored, which stops repeated passes from oscillating.
            if (grown <= k.grown + 0.5f || grown <= k.box.layout.width + 0.5f) return;
            k.grown = grown;
            if (k.group == null)
            {
                k.box.style.minWidth = grown;
                return;
            }
            var group = k.group;
            if (group.widths.Count == 0)
            {
                // The first growth in a group records each box's and the container's width before
                // any change.
                foreach (var box in group.boxes) group.widths.Add(box.layout.width);
                group.containerWidth = group.container?.layout.width ?? 0f;
            }
            // Every box in a group takes the widest width any of its labels asked for.
            group.width = Mathf.Max(group.width, grown);
            var added = 0f;
            for (var i = 0; i < group.boxes.Count; i++)
            {
                group.boxes[i].style.minWidth = group.width;
                added += Mathf.Max(0, group.width - group.widths[i]);
            }
            if (group.container != null)
                group.container.style.minWidth = group.containerWidth + added * group.columns / Mathf.Max(1, group.boxes.Count);
        }

        public bool KeyboardNavigation => keyboardNavigation;

        void HookFocus()
        {
            // Syncs the ring class first, even when the hooks are already on this panel.
            root.EnableInClassList("keyboard", keyboardNavigation);
            var panel = document.rootVisualElement.panel;
            if (panel == null || panel == focusPanel) return;
            // Handlers move when the document gets a new panel, so the old panel stops calling
            // them.
            UnhookFocus();
            focusPanel = panel;
            // Trickle-down registration on the visual tree sees these events before their targets
            // handle them.
            panel.visualTree.RegisterCallback<NavigationMoveEvent>(FocusMoved, TrickleDown.TrickleDown);
            panel.visualTree.RegisterCallback<KeyDownEvent>(FocusKey, TrickleDown.TrickleDown);
            panel.visualTree.RegisterCallback<PointerDownEvent>(FocusPressed, TrickleDown.TrickleDown);
        }

        void FocusMoved(NavigationMoveEvent e)
        {
            app.InterruptReview();
            ShowFocusRings(true);
        }

        void FocusKey(KeyDownEvent e)
        {
            app.InterruptReview();
            // Only Tab turns rings on; every key still goes to GateKey.
            if (e.keyCode == KeyCode.Tab) ShowFocusRings(true);
            GateKey(e);
        }

        void FocusPressed(PointerDownEvent e)
        {
            app.InterruptReview();
            ShowFocusRings(false);
        }

        void UnhookFocus()
        {
            if (focusPanel == null) return;
            focusPanel.visualTree.UnregisterCallback<NavigationMoveEvent>(FocusMoved, TrickleDown.TrickleDown);
            focusPanel.visualTree.UnregisterCallback<KeyDownEvent>(FocusKey, TrickleDown.TrickleDown);
            focusPanel.visualTree.UnregisterCallback<PointerDownEvent>(FocusPressed, TrickleDown.TrickleDown);
            focusPanel = null;
        }

        public void ShowFocusRings(bool on)
        {
            keyboardNavigation = on;
            root?.EnableInClassList("keyboard", on);
        }

        void EndKeyboardNavigationOnPress()
        {
            // Polls the Input System devices each call; any button, touch or pen press this frame
            // turns the rings off.
            if (!keyboardNavigation) return;
            var mouse = Mouse.current;
            var touch = Touchscreen.current;
            var pen = Pen.current;
            if (mouse != null && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame || mouse.middleButton.wasPressedThisFrame)
                || touch != null && touch.primaryTouch.press.wasPressedThisFrame
                || pen != null && pen.tip.wasPressedThisFrame)
                ShowFocusRings(false);
        }

        public GallerySort Sort
        {
            get
            {
                // A negative choice means the preference is unread; the stored value is clamped to
                // the range of SortDefs.
                if (sortChoice < 0)
                    sortChoice = Mathf.Clamp(PlayerPrefs.GetInt("gallerySort", 0), 0, SortDefs.Length - 1);
                return (GallerySort)sortChoice;
            }
            set
            {
                sortChoice = (int)value;
                // The choice is saved, the segment buttons restyled and the tiles rebuilt without
                // animation.
                PlayerPrefs.SetInt("gallerySort", sortChoice);
                foreach (var (sort, button) in sortSegments)
                    button.EnableInClassList("active", sort == value);
                FillGallery(false);
            }
        }

        public string GalleryQuery
        {
            get => galleryQuery;
            set
            {
                // Null becomes empty so filtering and the no-results message always have a string.
                galleryQuery = value ?? "";
                FillGallery(false);
            }
        }

        public List<string> GalleryOrder => galleryTiles.Keys.ToList();

        public string GallerySelected => displayedId;

        public bool TileMenuOpen => tileMenu != null;

        public Material GalleryMaterial => galleryMaterials.Count > 0 ? galleryMaterials[0] : null;

        // The saved creations as tiles, with sorting once there are two and a search once there
        // are many; the chosen one is shown in the preview.
        void Gallery(bool entering)
        {
            // Entering the screen starts with no search; rebuilding it in place keeps the query.
            if (entering) galleryQuery = "";
            var card = previewCard = Box(root, "gallery-card card soft");
            // The preview is reframed whenever the card's geometry changes.
            card.RegisterCallback<GeometryChangedEvent>(_ => FramePreview());
            Keep(Text(card, Loc.T("gallery.title"), "gallery-title display"), null, 2, null, 0, false, null, false);
            var saved = galleryItems = app.Store.List();
            // Cached thumbnails for directories no longer in the store are dropped.
            PruneGalleryThumbs(saved.Select(s => s.directory));
            var head = Ghost(card, "gallery-head");
            Keep(Text(head, Loc.T("gallery.subtitle"), "gallery-sub muted w700"), null, 1, null, 0, false,
                () => head.AddToClassList("stacked"), false);
            if (saved.Count == 0)
            {
                ClearDisplayedModel();
                var empty = Ghost(card, "gallery-empty");
                Text(empty, Loc.T("gallery.empty"), "empty-copy muted w700 wrap");
                Pill(empty, "empty-cta btn-yellow lift", Glyph.Sparkle, Loc.T("gallery.first"), 20f, "cta-label display",
                    () => app.Show(AppScreen.Selection), null, false, 10f, 1, false);
            }
            else
            {
                // Sorting is offered only with two or more creations, search only with more than
                // SearchAfter.
                if (saved.Count > 1)
                {
                    var segments = Box(head, "segmented gallery-sort");
                    segments.name = "gallery-sort";
                    foreach (var (sort, key) in SortDefs)
                    {
                        var button = Button(segments, "segment", () => Sort = sort, null);
                        button.name = "sort-" + sort.ToString().ToLowerInvariant();
                        Text(button, Loc.T(key), "segment-label");
                        button.EnableInClassList("active", sort == Sort);
                        sortSegments.Add((sort, button));
                    }
                }
                if (saved.Count > SearchAfter)
                {
                    var row = Ghost(card, "gallery-search-row");
                    Icon(row, "\uE30C", Compact ? 15 : 16, "muted", true);
                    var search = new TextField { value = galleryQuery, maxLength = 40 };
                    search.name = "gallery-search";
                    search.AddToClassList("gallery-search");
                    search.textEdition.placeholder = Loc.T("gallery.search");
                    row.Add(search);
                    search.RegisterValueChangedCallback(e =>
                    {
                        // The typed text goes to Fonts.Cover before the gallery refilters, as tile
                        // names do before display.
                        Fonts.Cover(e.newValue, false, null);
                        GalleryQuery = e.newValue;
                    });
                }
                var scroll = new ScrollView(ScrollViewMode.Vertical)
                {
                    horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                    verticalScrollerVisibility = Compact ? ScrollerVisibility.Hidden : ScrollerVisibility.Auto,
                };
                scroll.AddToClassList("gallery-scroll");
                card.Add(scroll);
                galleryGrid = Ghost(scroll, "gallery-grid");
                FillGallery(entering);
                var shown = Arrange(saved, Sort, galleryQuery, BlankName);
                // Keeps the displayed creation if it is still saved, else the first one the
                // current sort and search show, else the first saved even when the search hides
                // all.
                DisplayCreation(saved.Find(s => s.metadata.id == displayedId) ?? (shown.Count > 0 ? shown[0] : saved[0]));
            }
            if (app.Store.Warnings.Count > 0)
                Text(card, Loc.T("gallery.warnings"), "gallery-note muted w700 wrap");
            if (entering) Motion.Enter(card, new Vector2(0, 22), 0.92f, 0, 500);
        }

        string BlankName(string id)
        {
            var puppet = app.catalog.Find(id);
            // An id missing from the catalog is shown as the id itself.
            return puppet == null ? id : Loc.PuppetName(puppet);
        }

        public static List<StoredCreation> Arrange(IEnumerable<StoredCreation> saved, GallerySort sort, string query, Func<string, string> blankName)
        {
            // The query is trimmed, and null counts as empty.
            var match = new GalleryMatch { blankName = blankName, q = (query ?? "").Trim() };
            var shown = saved.Where(match.Matches).ToList();
            Comparison<StoredCreation> order;
            switch (sort)
            {
                case GallerySort.Name:
                    order = (a, b) =>
                    {
                        var byName = CompareText(a.metadata.name, b.metadata.name);
                        // Equal names fall back to newest first.
                        return byName == 0 ? CompareNewestFirst(a, b) : byName;
                    };
                    break;
                case GallerySort.Blank:
                    order = match.ByBlank;
                    break;
                default:
                    order = CompareNewestFirst;
                    break;
            }
            // List.Sort is not stable, so ties that the comparison leaves at zero may come out in
            // either order.
            shown.Sort(order);
            return shown;
        }

        void FillGallery(bool animate)
        {
            // Nothing to do before Gallery has built the grid and loaded the items.
            if (galleryGrid == null || galleryItems == null) return;
            // The menu belongs to a tile about to be removed, so it is closed first.
            CloseTileMenu();
            galleryGrid.Clear();
            galleryTiles.Clear();
            var shown = Arrange(galleryItems, Sort, galleryQuery, BlankName);
            if (shown.Count == 0)
            {
                Text(galleryGrid, Loc.T("gallery.search.none", "query", galleryQuery.Trim()), "gallery-none muted w700 wrap");
                return;
            }
            var columns = Phone ? 2 : 3;
            for (var i = 0; i < shown.Count; i++)
            {
                var tile = GalleryTile(Cell(galleryGrid, i, columns), shown[i], i, columns);
                // Only the first SearchAfter tiles animate, staggered 50 ms apart from 120 ms.
                if (animate && i < SearchAfter)
                    Motion.Enter(tile, new Vector2(0, 22), 0.92f, 120 + i * 50, 450);
            }
            // Pads the last row with spacers: 5 tiles in 3 columns add one spacer at index 5.
            for (var i = shown.Count; i % columns != 0; i++)
                Ghost(Cell(galleryGrid, i, columns), "tile-spacer" + Gx(i, columns));
            MarkTiles();
        }

        VisualElement GalleryTile(VisualElement row, StoredCreation creation, int i, int columns)
        {
            var meta = creation.metadata;
            var id = meta.id;
            // The row class cycles through three values whatever the column count.
            var tile = Ghost(row, "gallery-tile row-" + (i % 3).ToString() + Gx(i, columns));
            tile.name = "tile-" + id;
            Ghost(tile, "gallery-ring");
            var face = Button(tile, "tile-face", () => SelectTile(id), Loc.T("gallery.display.tip"));
            face.name = "display-" + id;
            var thumbStyle = Ghost(face, "gallery-thumb").style;
            var thumb = Thumb(creation);
            thumbStyle.backgroundImage = thumb != null ? new StyleBackground(thumb) : StyleKeyword.None;
            Fonts.Cover(meta.name, false, null);
            Text(face, Loc.Isolate(meta.name), "tile-name");
            Keep(Text(face, GalleryMeta(BlankName(meta.dollId), meta.modifiedUtc), "tile-meta w700 wrap"), null, 1, null, 0, false, null, false);
            galleryTiles[id] = tile;
            return tile;
        }

        Texture2D Thumb(StoredCreation creation)
        {
            var key = creation.directory;
            // Failed loads are cached as null too, so a broken thumbnail is not read again.
            if (galleryThumbs.TryGetValue(key, out var cached)) return cached;
            var texture = new Texture2D(2, 2);
            var created = texture;
            try
            {
                // LoadImage replaces the 2×2 placeholder with the decoded image's size; true frees
                // the CPU copy after upload.
                if (!texture.LoadImage(creation.Thumbnail, true)) texture = null;
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning("No thumbnail: " + e.Message);
                texture = null;
            }
            // The texture made here is destroyed when no image came of it, so only textures in use
            // stay alive.
            if (texture == null) Destroy(created);
            galleryThumbs[key] = texture;
            return texture;
        }

        public static string GalleryMeta(string blank, string modifiedUtc)
        {
            // A date that does not parse shows just the blank's name; a parsed one keeps its UTC
            // kind and is shown in local time.
            if (!DateTime.TryParse(modifiedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var modified))
                return blank;
            return Loc.T("gallery.meta", "blank", blank, "date", Loc.Date(modified.ToLocalTime()));
        }

        public void SelectTile(string id)
        {
            var creation = galleryItems?.Find(c => c.metadata.id == id);
            if (creation == null) return;
            var changed = displayedId != id;
            // Redisplays when the choice changes, or when nothing is on display.
            if (changed || galleryObjects.Count == 0) DisplayCreation(creation);
            if (changed && galleryTiles.TryGetValue(id, out var tile))
            {
                // The actions row is looked up after display; it is animated in only when the
                // selection changed.
                var actions = tile.Q(className: "tile-actions");
                if (actions != null) Motion.Enter(actions, new Vector2(0, -8), 0.96f, 0, 300);
            }
        }

        void MarkTiles()
        {
            foreach (var (id, tile) in galleryTiles)
            {
                var selected = id == displayedId;
                tile.EnableInClassList("selected", selected);
                var actions = tile.Q(className: "tile-actions");
                // The displayed tile gains its actions if it lacks them, and every other tile
                // loses its own.
                if (selected && actions == null) TileActions(tile, id);
                else if (!selected && actions != null) actions.RemoveFromHierarchy();
            }
        }
    }
}
