/*
 * Builds the selection browser: a grid of blank puppets grouped by shelf, with shelf jump buttons,
 * scroll-tracking of the visible shelf, a random "surprise" pick and a detail card for the chosen
 * blank. It also shows a 3D preview of either a blank or a saved creation. Every clone, material
 * and texture a preview creates is recorded in the gallery lists, so that ClearDisplayedModel can
 * destroy them before the next preview. FramePreview fits the camera into the screen space the
 * cards leave free. On the compact bench, SyncBench compares cached "shown" values with live brush
 * and shelf state and updates only what changed; ForgetBench and ForgetBrowser drop the element
 * references when the UI is torn down.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    public sealed partial class AtelierUI : MonoBehaviour
    {
        // ------------------------------ build -----------------------------

        /// <summary>
        /// Puts the camera back where the sheet found it, but keeps the view the maker switched
        /// to while the sheet was open.
        /// </summary>
        private void RestoreSheetPose()
        {
            // Runs at most once per saved pose, because the flag is cleared before any work, so a
            // second call does nothing.
            if (!sheetPoseSaved) return;
            sheetPoseSaved = false;
            OrbitCamera orbit = app.Orbit;
            // The view name and angles are read before RestorePose overwrites them, so the maker's
            // choice can be put back afterwards.
            string view = orbit.ViewName;
            float yaw = orbit.yaw, pitch = orbit.pitch;
            orbit.RestorePose(sheetPose);
            // If the restored pose already carries the same view, the restore is complete.
            if (view == orbit.ViewName) return;
            // "Free" is not handed to SetView; instead the angles captured before the restore are
            // written back and applied by hand.
            if (view == "Free")
            {
                orbit.yaw = yaw;
                orbit.pitch = pitch;
                orbit.Apply();
                return;
            }
            orbit.SetView(view);
        }

        private void ForgetBench()
        {
            // The -1 and null values mark "nothing shown", so the next SyncBench compares them
            // with live state and refreshes every bench part.
            miniPalette = miniRecent = brushSheet = sheetDial = toolChip = null;
            sheetScroll = null;
            miniTool = sheetHandle = null;
            miniToolIcon = toolChipIcon = sheetSummary = null;
            miniWells.Clear();
            shownMiniRecent = -1;
            shownMiniColor = shownSummary = null;
            shownBenchTool = null;
            summaryInputs = null;
            miniColorInput = null;
        }

        private void ToolChip()
        {
            // Clearing chipInk and shownBenchTool makes the next SyncBench fill in the icon and
            // ink class, and because shownBenchTool is null that call counts as the first and
            // plays no wiggle.
            toolChip = Ghost(root, "compact-tool-name tool-chip");
            toolChip.name = "tool-chip";
            toolChipIcon = Icon(toolChip, Glyph.Pen, 15f);
            chipInk = null;
            toolTag = Text(toolChip, "", "tool-chip-label");
            shownBenchTool = null;
        }
        // The compact bench: the recent color wells, the tool button and chip, and the open
        // sheet's summary update in place when the shelf, the color, the tool or the brush changes.
        private void SyncBench()
        {
            // Bench syncing runs only on the atelier screen in the compact layout.
            if (app.State != AppScreen.Atelier || !Compact) return;
            if (miniRecent != null)
            {
                // The wells are rebuilt only when the shelf version moves; resetting the two
                // colour caches makes the highlight step below run again for the new wells.
                if (shownMiniRecent != app.Shelf.Version)
                {
                    shownMiniRecent = app.Shelf.Version;
                    shownMiniColor = null;
                    miniColorInput = null;
                    miniRecent.Clear();
                    miniWells.Clear();
                    List<string> recent = app.Shelf.Recent;
                    // There are always three slots: with one recent colour you get one real well
                    // and two empty placeholders, and placeholders never enter miniWells, so they
                    // are never highlighted.
                    for (int i = 0; i < 3; i++)
                    {
                        if (i >= recent.Count) Ghost(Ghost(miniRecent, "mini-well empty"), "mini-dot");
                        else miniWells.Add((recent[i], MiniWell(miniRecent, recent[i])));
                    }
                }
                // Built colors update in place, so only a changed brush walks the wells.
                if (miniColorInput != app.Brush.color)
                {
                    // The brush colour is stored, then turned into the same code the shelf uses,
                    // so that wells can be matched by string.
                    miniColorInput = app.Brush.color;
                    string color = ColorShelf.Code(app.Brush.color);
                    shownMiniColor = color;
                    // Only a well whose code equals the brush's code carries "current"; every
                    // other well has the class removed.
                    foreach ((string code, VisualElement well) in miniWells)
                        well.EnableInClassList("current", code == color);
                }
            }
            // The stamp rebuild check below reads as (tool == Stamp) != stampSection, so the sheet
            // is rebuilt only when the stamp state differs from what the open sheet shows.
            if (shownBenchTool != app.Brush.tool)
            {
                // The first sync after ToolChip or ForgetBench only sets the icons; Bounce and
                // Wiggle play only on later tool changes.
                bool first = shownBenchTool == null;
                shownBenchTool = app.Brush.tool;
                var (_, name, icon, ink, _, _) = Array.Find(ToolDefs, t => t.tool == app.Brush.tool);
                if (miniToolIcon != null)
                {
                    miniToolIcon.text = icon;
                    // The previous ink class is removed before the new one is added, so the icon
                    // carries exactly one ink class.
                    if (miniInk != null) miniToolIcon.RemoveFromClassList(miniInk);
                    miniToolIcon.AddToClassList(miniInk = ink);
                    miniTool.tooltip = Loc.T(name);
                    if (!first) Motion.Bounce(miniTool);
                }
                if (toolChipIcon != null)
                {
                    toolChipIcon.text = icon;
                    if (chipInk != null) toolChipIcon.RemoveFromClassList(chipInk);
                    toolChipIcon.AddToClassList(chipInk = ink);
                    if (!first) Motion.Wiggle(toolChip);
                }
                // A stamp's sheet holds different controls, so switching to or from it rebuilds the open sheet.
                if (SheetOpen && app.Brush.tool == PaintTool.Stamp != stampSection)
                    SheetBrush(brushSheet);
            }
            if (sheetSummary != null)
            {
                // The tuple holds every input the summary text depends on; if none changed, the
                // method returns here, and since this is its last step nothing else is skipped.
                BrushSettings brush = app.Brush;
                (PaintTool, float, float, float, float) shownInputs =
                    (brush.tool, brush.EffectiveRadius, brush.opacity, brush.hardness, brush.rotation);
                if (summaryInputs == shownInputs) return;
                summaryInputs = shownInputs;
                // A stamp summary shows size and rotation; other tools show size, opacity and the
                // edge value that BrushSettings.Edge derives from tool and hardness.
                string summary = brush.tool == PaintTool.Stamp
                    ? Loc.T("brush.summary.stamp", "size", Centimetres(brush.EffectiveRadius), "rotation", Degrees(Wrap(brush.rotation)))
                    : Loc.T("brush.summary", "size", Centimetres(brush.EffectiveRadius), "opacity", Percent(brush.opacity), "hardness", Percent(BrushSettings.Edge(brush.tool, brush.hardness)));
                // The label's text is assigned only when the formatted string actually changes.
                if (summary != shownSummary) { shownSummary = summary; sheetSummary.text = summary; }
            }
        }
        public string SelectedBlank => selectedBlank;
        public string ActiveShelf => activeShelf;

        /// <summary>
        /// Unknown ids, and calls made off the selection screen, are ignored, so neither the
        /// selection nor the preview moves.
        /// </summary>
        public void SelectBlank(string id)
        {
            PuppetDefinition chosen = app.catalog.Find(id);
            if (chosen == null || app.State != AppScreen.Selection) return;
            selectedBlank = id;
            ShowBlank(chosen);
        }

        /// <summary>
        /// The current work is saved before a new puppet starts; if saving or NewPuppet fails, the
        /// screen stays on selection.
        /// </summary>
        public void StartSelectedBlank()
        {
            PuppetDefinition chosen = app.catalog.Find(selectedBlank);
            if (chosen == null || !app.TrySave() || !app.NewPuppet(chosen)) return;
            app.Show(AppScreen.Atelier);
        }

        /// <summary>
        /// Regions that can wear paint: every named region after the base at index 0.
        /// </summary>
        public static int PaintableParts(PuppetDefinition d)
        {
            // For example, regionNames {"base","head","","arm"} counts 2, because index 0 and the
            // empty name are skipped; a null definition or null names count 0.
            int count = 0;
            if (d?.regionNames != null)
                for (int part = 1; part < d.regionNames.Length; part++)
                    if (!string.IsNullOrEmpty(d.regionNames[part])) count++;
            return count;
        }

        /// <summary>
        /// Builds the browser card and the detail card, then selects the remembered blank, or the
        /// current creation's doll if the remembered id is not in the catalog.
        /// </summary>
        private void SelectionBrowser(bool entering)
        {
            // On a phone with enlarged text the card is a tray; when that tray is a ScrollView the
            // whole card scrolls and later serves as the navigation list.
            var card = previewCard = Phone && TextScale > 1f
                ? Tray("selection-card model-browser card soft")
                : Box(root, "selection-card model-browser card soft");
            if (card is ScrollView tall) tall.verticalScrollerVisibility = ScrollerVisibility.Auto;
            var head = Ghost(card, "selection-head");
            // The back arrow is mirrored in right-to-left layouts.
            Flip(Icon(Button(head, "back-btn btn-lime", () => app.BackNavigation(),
                Loc.T("common.back")), Glyph.ArrowLeft, Compact ? 16 : 18, null, true));
            Button pick = null;
            Keep(Text(head, Loc.T("selection.title"), "selection-title display"), limit: 2,
                with: () => (this as LayoutAware)?.Relayout());
            pick = Pill(head, "surprise-btn btn-lime", Glyph.Sparkle, Loc.T("selection.surprise"),
                Compact ? 16 : 18, "surprise-label", () => Surprise(), "gold", false, 8f, 1, false);
            pick.name = "surprise-me";
            Tip(pick, Loc.T("selection.surprise.tip"));
            Keep(Text(card, Loc.T("selection.subtitle"), "selection-sub muted w700 wrap"));

            // Shelf jumps: a horizontal strip above the list on a phone, a side rail elsewhere.
            jumpStrip = null;
            // Jump buttons go into whichever rail is built here; only the phone strip is kept in
            // jumpStrip, so SpyShelves can scroll it.
            VisualElement rail = Phone
                ? jumpStrip = new ScrollView(ScrollViewMode.Horizontal)
                    { horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                      verticalScrollerVisibility = ScrollerVisibility.Hidden }
                : Ghost(card, "shelf-jumps");
            if (Phone)
            {
                jumpStrip.AddToClassList("shelf-jumps");
                card.Add(jumpStrip);
            }
            ScrollView scroll = puppetScroll = new ScrollView(ScrollViewMode.Vertical)
                { horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                  verticalScrollerVisibility = Phone ? ScrollerVisibility.Hidden : ScrollerVisibility.Auto };
            scroll.AddToClassList("puppet-scroll");
            card.Add(scroll);
            // Puppets are counted per shelf, with a null shelf keyed as "", and these totals
            // become the counts on the jump buttons.
            var sizes = new Dictionary<string, int>();
            foreach (PuppetDefinition one in app.catalog.puppets)
            {
                string key = one.shelf ?? "";
                sizes[key] = sizes.TryGetValue(key, out int seen) ? seen + 1 : 1;
            }
            shelfJumps.Clear();
            activeShelf = null;
            // Two columns when text is enlarged, or when a compact layout has already found three
            // too narrow for this screen size, language and text scale; three otherwise.
            VisualElement current = null;
            string shelf = null;
            // twoColumns is compared with this key, so a change in language version, screen size
            // or text scale makes the compact layout try three columns again.
            string layoutKey = Loc.Version + ":" + ScreenWidth + "x" + ScreenHeight + ":" + TextScale;
            int columns = TextScale > 1f || (Compact && twoColumns == layoutKey) ? 2 : 3;
            int cells = 0;
            foreach (PuppetDefinition one in app.catalog.puppets)
            {
                // A new section starts whenever the shelf differs from the previous puppet's, so a
                // shelf split across two runs in catalog order gets two titles and two jumps, each
                // showing the shelf's full count.
                if (current == null || one.shelf != shelf)
                {
                    PadShelfRow();
                    string name = Loc.Shelf(one.shelf);
                    Label title = Text(scroll, name, "shelf-title display" +
                        (current == null ? "" : " later"));
                    title.name = "shelf-" + one.shelf;
                    Button jump = Button(rail, "shelf-jump btn-lime", () => ScrollToShelf(one.shelf), name);
                    jump.name = "jump-" + one.shelf;
                    Text(jump, name, "shelf-jump-name");
                    Text(jump, Loc.Integer(sizes[one.shelf ?? ""], true), "shelf-count w700");
                    shelfJumps.Add((one.shelf, title, jump));
                    current = Ghost(scroll, "puppet-grid");
                    shelf = one.shelf;
                    cells = 0;
                }
                // The row class cycles through three offsets so the grid reads hand-placed.
                var wrap = Ghost(Cell(current, cells, columns), "puppet-wrap" + Gx(cells, columns));
                // For example, with 3 columns, cell 4 gives 4/3 = 1 and 4%3 = 1, so (1+1)%3 = 2
                // and the class is "row-2".
                Button it = Button(wrap, "puppet-card row-" + ((cells / columns + cells % columns) % 3), () => SelectBlank(one.id));
                selectionButtons[one.id] = it;
                it.name = "blank-" + one.id;
                Ghost(Ghost(it, "puppet-circle"), "puppet-portrait").style.backgroundImage =
                    new StyleBackground(PuppetPortraits.For(app.catalog, one));
                Label nameLabel = Text(it, Loc.PuppetName(one), "puppet-name display");
                this.Fit(nameLabel, it);
                Keep(nameLabel, null, 3, null, 0, false, () => DropToTwoColumns(), true);
                if (!Phone) Text(it, Loc.Plural("selection.part_count", PaintableParts(one)), "part-count");
                cells++;
            }
            PadShelfRow();
            // Scroll spying and restoring follow whichever element actually scrolls: the card if
            // it is a ScrollView, else the inner list.
            ScrollView navigation = card as ScrollView ?? scroll;
            navigation.verticalScroller.valueChanged += _ => SpyShelves();
            navigation.RegisterCallback<GeometryChangedEvent>(evt => SpyShelves());
            // The saved offset is copied before scheduling and applied after layout, once
            // highValue is known; a saved 900 with a highValue of 600 resumes at 600.
            Vector2 restored = selectionScroll;
            navigation.schedule.Execute(() =>
            {
                float resume = Mathf.Max(0f, Mathf.Min(restored.y, navigation.verticalScroller.highValue));
                navigation.scrollOffset = new Vector2(0f, resume);
                SpyShelves();
            });

            VisualElement detail = previewDetail = Box(root, "model-detail card soft");
            var preview = Ghost(detail, "preview-head");
            previewName = Text(preview, "", "preview-title display");
            previewDescription = Text(preview, "", "preview-description wrap");
            partsEyebrow = Text(detail, "", "eyebrow parts-eyebrow");
            if (Phone)
            {
                partChips = new ScrollView(ScrollViewMode.Horizontal)
                    { horizontalScrollerVisibility = ScrollerVisibility.Hidden,
                      verticalScrollerVisibility = ScrollerVisibility.Hidden };
                partChips.AddToClassList("part-strip");
                detail.Add(partChips);
            }
            else partChips = Ghost(detail, "part-chips");
            var row = Ghost(detail, "preview-row");
            Pill(row, "preview-start btn-yellow", Glyph.Brush, Loc.T("selection.start"),
                20f, "display", StartSelectedBlank, null, false, 10f, 3, false).name = "start-painting";
            Label hint = Text(row, Loc.T(PlatformRuntime.Mobile ? "selection.hint.touch" : "selection.hint"), "preview-hint muted wrap");
            Keep(hint, hint);
            card.RegisterCallback<GeometryChangedEvent>(evt => FramePreview());
            detail.RegisterCallback<GeometryChangedEvent>(evt => FramePreview());
            // If the remembered blank is gone from the catalog, the current creation's doll id is
            // used, and SelectBlank ignores it too if it is unknown.
            SelectBlank(app.catalog.Find(selectedBlank)?.id ?? app.Creation.dollId);
        }

        private void SpyShelves()
        {
            // Nothing happens before any shelf exists or while the list is detached from a panel.
            if (shelfJumps.Count == 0 || puppetScroll?.panel == null) return;
            ScrollView list = previewCard as ScrollView ?? puppetScroll;
            float offset = list.scrollOffset.y, viewport = list.contentViewport.layout.height;
            float maximum = list.verticalScroller.highValue;
            // The default is the first shelf; within 1 unit of the bottom the last shelf wins even
            // if its title never reaches the top; otherwise it is the last title at or above
            // offset plus max(24, 20% of the viewport), so a 500 viewport gives a threshold of
            // 100.
            string active = shelfJumps[0].shelf;
            if (maximum > 1f && offset >= maximum - 1f) active = shelfJumps[shelfJumps.Count - 1].shelf;
            else foreach ((string key, Label title, _) in shelfJumps)
                if (list.contentContainer.WorldToLocal(title.worldBound.position).y
                    <= offset + Mathf.Max(24f, float.IsNaN(viewport) ? 0f : viewport * 0.2f)) active = key;
            // Classes and strip scrolling are touched only when the active shelf changes.
            if (active == activeShelf) return;
            activeShelf = active;
            foreach ((string key, _, Button jump) in shelfJumps)
            {
                jump.EnableInClassList("active", key == active);
                // Only the phone's horizontal strip scrolls to keep the active jump in view.
                if (key == active && jumpStrip != null) jumpStrip.ScrollTo(jump);
            }
        }

        public void Surprise()
        {
            PuppetDefinition[] all = app.catalog.puppets;
            // At least two puppets are needed, so the loop below can find an id other than the
            // current one; it keeps drawing until it does.
            if (all.Length < 2 || app.State != AppScreen.Selection) return;
            string next = selectedBlank;
            while (next == selectedBlank)
                next = all[surprise.Next(all.Length)].id;
            SelectBlank(next);
            // Scrolling and bouncing happen only when a card was built for that id.
            if (selectionButtons.TryGetValue(next, out Button card))
            {
                ScrollView list = previewCard as ScrollView ?? puppetScroll;
                if (list != null) list.ScrollTo(card);
                Motion.Bounce(card);
            }
        }
        private void ForgetBrowser()
        {
            previewDetail = partChips = null; partsEyebrow = null; puppetScroll = jumpStrip = null;
            shelfJumps?.Clear(); activeShelf = null;
        }

        private void ClearDisplayedModel()
        {
            // Clearing displayedGeneration defeats DisplayCreation's reuse check; clones are
            // deactivated first because Destroy takes effect only at the end of the frame.
            displayedGeneration = null;
            foreach (GameObject gallery in galleryObjects)
                if (gallery != null) { gallery.SetActive(false); Destroy(gallery); }
            galleryObjects.Clear();
            foreach (Material material in galleryMaterials) Destroy(material);
            galleryMaterials.Clear();
            foreach (Texture2D paint in galleryPaints) Destroy(paint);
            galleryPaints.Clear();
        }

        private void ShowBlank(PuppetDefinition definition)
        {
            // Each new clone and material is added to the gallery lists, so the next
            // ClearDisplayedModel destroys it.
            ClearDisplayedModel();
            GameObject clone = Instantiate(definition.prefab);
            galleryObjects.Add(clone);
            var material = new Material(app.catalog.ceramic);
            galleryMaterials.Add(material);
            // The light base colour is written as sRGB converted to linear.
            material.SetVector("_BaseColor", new Color(0.92f, 0.9f, 0.84f).linear);
            var renderer = clone.GetComponentInChildren<MeshRenderer>();
            renderer.sharedMaterial = material;
            app.Orbit.Frame(renderer.bounds, definition.frontPitch);
            app.Orbit.SetView("Front");
            FramePreview();

            previewName.text = Loc.PuppetName(definition);
            previewDescription.text = Loc.PuppetDescription(definition);
            if (partChips != null)
            {
                partChips.Clear();
                // Chips skip index 0 and empty names, the same rule PaintableParts counts by, so
                // the chips match the eyebrow count.
                for (int part = 1; definition.regionNames != null && part < definition.regionNames.Length; part++)
                    if (!string.IsNullOrEmpty(definition.regionNames[part]))
                        Text(partChips, Loc.Region(definition, part), "part-chip").name = "part-" + part;
                partsEyebrow.text = Loc.Plural("selection.parts", PaintableParts(definition));
            }
            foreach (var pair in selectionButtons)
                pair.Value.EnableInClassList("selected", pair.Key == selectedBlank);
        }

        private void FramePreview()
        {
            // Framing needs an attached browser card and a displayed model.
            if (previewCard?.panel == null || galleryObjects.Count == 0) return;
            Rect card = previewCard.worldBound, page = document.rootVisualElement.worldBound;
            float width = page.width;
            if (width < 1f) return;
            bool rightToLeft = Loc.RightToLeft;
            // The model starts 20 units past the card's far edge, as a fraction of page width
            // clamped to 0.25–0.8; width 1000 with card.xMax 400 gives left 0.42 and length 0.55.
            float left = Mathf.Clamp(((rightToLeft ? width - card.xMin : card.xMax) + 20f) / width, 0.25f, 0.8f);
            float length = Mathf.Max(0.15f, 0.97f - left);
            float top = 0.1f, height = 0.73f;
            if (app.State == AppScreen.Selection)
            {
                top = 0.3f;
                // The model keeps to the band above the detail card once that card is laid out.
                if (previewDetail?.panel != null && !float.IsNaN(previewDetail.layout.height) && page.height > 1f)
                    top = Mathf.Clamp((page.yMax - previewDetail.worldBound.yMin) / page.height + 0.03f,
                        0.3f, 0.6f);
                height = Mathf.Max(0.2f, 0.83f - top);
            }
            // In right-to-left layouts the rect starts at 0.03, with the same length, which
            // mirrors the card's side.
            app.Orbit.FrameContent(new Rect(rightToLeft ? 0.03f : left, top, length, height));
        }

        private void DisplayCreation(StoredCreation listed)
        {
            // The same creation from the same directory, still on screen, is only reframed and its
            // tiles marked, with no reload.
            if (displayedId == listed.metadata.id && displayedGeneration == listed.directory && galleryObjects.Count > 0)
            {
                FramePreview();
                MarkTiles();
                return;
            }
            ClearDisplayedModel();
            Texture2D source = null;
            RenderTexture scaled = null;
            // The active render texture is saved here and restored in finally, whether the load
            // succeeds or fails.
            RenderTexture previous = RenderTexture.active;
            displayedId = listed.metadata.id;
            try
            {
                StoredCreation creation = app.Store.Load(listed.metadata.id, true);
                PuppetDefinition definition = app.catalog.Find(creation.metadata.dollId);
                bool assetsMatch = definition != null &&
                    definition.uvVersion == creation.metadata.uvVersion &&
                    definition.modelVersion == creation.metadata.modelVersion;
                // A legacy model is looked up only when the definition exists but its versions
                // differ; a missing definition leaves legacy null and the next line throws.
                LegacyModel legacy = assetsMatch || definition == null ? null :
                    definition.Legacy(creation.metadata.modelVersion, creation.metadata.uvVersion);
                if (!assetsMatch && legacy == null)
                    throw Loc.Mark(new InvalidDataException("This puppet needs its original asset version."), "error.preview_version");
                // LoadImage replaces the 2×2 placeholder, and the decoded size must equal the
                // stored resolution.
                source = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
                if (!source.LoadImage(creation.Paint) ||
                    source.width != creation.metadata.resolution || source.height != creation.metadata.resolution)
                    throw Loc.Mark(new InvalidDataException("This artwork's preview could not be decoded. Its files are preserved."), "error.preview_undecodable");
                // Any stored resolution is resampled to 1024×1024 through the blit and then read
                // back into a readable texture.
                scaled = RenderTexture.GetTemporary(1024, 1024, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                Graphics.Blit(source, scaled);
                RenderTexture.active = scaled;
                Texture2D copy = new Texture2D(1024, 1024, TextureFormat.RGBA32, false, true);
                // The copy is registered before it is filled, so a failure after this point still
                // leaves it to ClearDisplayedModel.
                galleryPaints.Add(copy);
                copy.ReadPixels(new Rect(0, 0, 1024, 1024), 0, 0);
                copy.Apply();
                GameObject clone = Instantiate(definition.prefab);
                galleryObjects.Add(clone);
                if (legacy != null) clone.GetComponentInChildren<MeshFilter>().sharedMesh = legacy.mesh;
                var material = new Material(app.catalog.ceramic);
                galleryMaterials.Add(material);
                material.SetTexture("_Paint", copy);
                material.SetVector("_BaseColor", creation.metadata.baseColor.linear);
                material.SetFloat(CreationFinish.Property, CreationFinish.Value(creation.metadata.finish));
                var renderer = clone.GetComponentInChildren<MeshRenderer>();
                renderer.sharedMaterial = material;
                app.Orbit.Frame(renderer.bounds, definition.frontPitch);
                app.Orbit.SetView("Front");
                FramePreview();
                // The generation is recorded only after everything succeeds, so a failed load
                // never matches the reuse check.
                displayedGeneration = listed.directory;
                if (creation.recovered) app.Say("status.showing_backup");
            }
            catch (Exception problem) when (problem is IOException || problem is InvalidDataException ||
                problem is UnauthorizedAccessException || problem is ArgumentException || problem is UnityException)
            {
                // Any partly built clone, material or texture is destroyed; exception types not
                // listed above propagate, and finally still runs.
                ClearDisplayedModel();
                app.Say("status.preview_unavailable", "detail", Loc.Problem(problem));
                Debug.LogWarning("Preview unavailable: " + problem.Message);
            }
            finally
            {
                RenderTexture.active = previous;
                if (scaled != null) RenderTexture.ReleaseTemporary(scaled);
                if (source != null) Destroy(source);
                // Tiles are marked after success and after a handled failure alike.
                MarkTiles();
            }
        }

        public string Handover { get; private set; }
        /// <summary>
        /// Handing over lasts exactly as long as the leaving root is still attached to a panel.
        /// </summary>
        public bool HandingOver => leavingRoot?.panel != null;

        private void KeepLeaving()
        {
            // Any earlier leaving root is removed first; the current root becomes the candidate,
            // and leavingFrom records the built screen, or null if nothing has been built.
            leavingRoot?.RemoveFromHierarchy();
            leavingRoot = null;
            leavingCandidate = root;
            leavingFrom = built ? builtState : (AppScreen?)null;
        }
    }
}
