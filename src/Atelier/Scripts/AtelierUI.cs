using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    /// <summary>
    /// Owns the app's UI Document: builds the menu, the picker, the atelier overlay and the
    /// pause sheet, and turns the app's callbacks and input into what the player sees.
    /// </summary>
    public sealed partial class AtelierUI : MonoBehaviour
    {
        // ----- screen handover -------------------------------------------------------------

        /// <summary>
        /// Keeps the screen just left on top of the rebuilt one while its cards slide or lift
        /// away, for the menu-to-selection and selection-to-atelier moves only.
        /// </summary>
        private void BeginHandover(bool entering)
        {
            // Both leaving fields are cleared before any early return, so each departing screen is
            // handed over at most once and never survives into the next rebuild.
            VisualElement old = leavingCandidate;
            AppScreen? from = leavingFrom;
            leavingCandidate = null;
            leavingFrom = null;
            Handover = null;
            // Nothing to animate when leaving, when nothing was kept, when the old element is the
            // new root itself, or when motion is off; Handover then stays null.
            if (!entering || old == null || old == root || !Motion.Enabled) return;
            bool browsing = from == AppScreen.Menu && app.State == AppScreen.Selection;
            bool starting = from == AppScreen.Selection && app.State == AppScreen.Atelier;
            if (!browsing && !starting) return;
            Handover = browsing ? "browse" : "start";
            leavingRoot = old;
            VisualElement host = document.rootVisualElement;
            // The old screen goes back into the document's root just ahead of the new root, so it
            // keeps its layout while its cards animate.
            host.Insert(host.IndexOf(root), old);
            // The departing screen must not catch clicks or hovers meant for the new one, so it
            // and every descendant ignore picking.
            old.pickingMode = PickingMode.Ignore;
            old.Query<VisualElement>().ForEach(e => e.pickingMode = PickingMode.Ignore);
            string[] survivors = browsing ? new[] { "menu-col" } : new[] { "selection-card", "model-detail" };
            // Only the survivor cards stay visible; every other child of the old screen disappears
            // at once.
            foreach (VisualElement child in old.Children().ToList())
                if (!survivors.Any(child.ClassListContains)) child.style.display = DisplayStyle.None;
            // Mirrored layouts slide the other way: at the end of the ease the card sits 220 to
            // the left, or 220 to the right when mirrored.
            float side = Motion.Mirrored ? -1 : 1;
            foreach (string className in survivors)
            {
                VisualElement card = old.Q(className: className);
                if (card == null) continue;
                if (className == "model-detail") Lift(card);
                else
                    Motion.Run(card, 0f, 450f, t =>
                    {
                        float o = Motion.EaseInOut(t);
                        card.style.translate = new Translate(-220f * side * o, 0f);
                        card.style.opacity = 1f - o;
                    }, null);
            }
            // Removal waits a little past the longest animation: 540 ms against the 500 ms lift,
            // 490 ms against the 450 ms slide.
            old.schedule.Execute(() =>
            {
                old.RemoveFromHierarchy();
                // A later handover may already have replaced leavingRoot; only clear it if it
                // still points at this screen.
                if (leavingRoot == old) leavingRoot = null;
            }).StartingIn(starting ? 540 : 490);
            if (starting)
            {
                // Only the start move sets the entrance delay to LandLag before calling app.Land.
                Motion.EntranceDelay = LandLag;
                app.Land(0.12f);
            }
        }

        /// <summary>
        /// Carries the chosen model's card down to the bottom centre of the screen, measured once
        /// the card has a layout, shrinking and fading it on the way.
        /// </summary>
        private void Lift(VisualElement card)
        {
            // The target stays zero until the card and root have a real layout, so the card does
            // not move before it can be measured.
            Vector2 to = default;
            bool measured = false;
            Motion.Run(card, 0f, 500f, t =>
            {
                if (!measured && !float.IsNaN(card.layout.width) && card.layout.width > 0f && !float.IsNaN(root.layout.width))
                {
                    measured = true;
                    Rect box = root.WorldToLocal(card.worldBound);
                    // Offset from the card's centre to the bottom centre, 64 (compact) or 68 above
                    // the bottom edge. With a root of 800×600 and the card centred at (200, 300),
                    // the offset is (400, 532) − (200, 300) = (200, 232).
                    to = new Vector2(root.layout.width / 2f, root.layout.height - (Compact ? 64 : 68)) - box.center;
                }
                float a = Motion.Spring(t);
                card.style.translate = new Translate(to.x * a, to.y * a);
                // LerpUnclamped lets a spring overshoot past 1 shrink the card briefly below 0.6.
                card.style.scale = new Scale(Vector2.one * Mathf.LerpUnclamped(1f, 0.6f, a));
                // Opacity reaches zero at t = 0.8, so the card is already invisible for the last
                // 100 of its 500 ms.
                card.style.opacity = Mathf.Clamp01(1f - t * 1.25f);
            }, null);
        }

        /// <summary>Brings the selection screen's cards in behind the menu that is leaving.</summary>
        private void FinishHandover()
        {
            // Only the browse move brings cards in here. The start move's arrival goes through
            // app.Land instead.
            if (Handover != "browse") return;
            VisualElement card = root.Q(className: "selection-card");
            if (card != null) Motion.Enter(card, new Vector2(-220f, 0f), 1f, BrowserLag, 450f);
            VisualElement detail = root.Q(className: "model-detail");
            if (detail != null) Motion.Enter(detail, new Vector2(0f, 22f), 0.92f, 280f, 450f);
        }

        // ----- cursor ring -----------------------------------------------------------------

        /// <summary>
        /// Whether the tool ring is drawn at all (the Cursor ring toggle). A pinned RingPointer
        /// always shows it; otherwise it is hidden whenever the pointer is not hovering, because a
        /// pencil or finger has no resting position to hover over.
        /// </summary>
        public bool CursorRingOn { get { return cursorRing != null && Prefs.CursorRing && (RingPointer.HasValue || !PlayerSmoke.Requested && app.Input.isActiveAndEnabled && app.Input.Hovering); } }

        /// <summary>Whether the ring or its Ghost is actually put on screen this frame.</summary>
        public bool CursorRingShown { get { return cursorRing != null && (cursorRing.style.display == DisplayStyle.Flex || cursorGhost.style.display == DisplayStyle.Flex); } }

        /// <summary>Whether the mirrored echo is on screen.</summary>
        public bool MirrorEchoShown { get { return cursorEcho != null && cursorEcho.style.display == DisplayStyle.Flex; } }

        /// <summary>The box of whichever of the ring or its ghost is shown.</summary>
        public Rect CursorRect { get { return CursorRingShown ? (cursorRing.style.display == DisplayStyle.Flex ? cursorRing.layout : cursorGhost.layout) : default; } }

        private void CursorRing()
        {
            // No cursor exists on a touchscreen.
            if (PlatformRuntime.Mobile) return;
            cursorGhost = new VisualElement { pickingMode = PickingMode.Ignore, name = "cursor-ghost" };
            cursorGhost.AddToClassList("cursor-ghost");
            // Each element goes in at index 0, ending up in the order echo, ring, ghost ahead of
            // the rest of the screen.
            root.Insert(0, cursorGhost);
            cursorRing = new VisualElement { pickingMode = PickingMode.Ignore, name = "cursor-ring" };
            cursorRing.AddToClassList("cursor-ring");
            root.Insert(0, cursorRing);
            cursorCore = new VisualElement { pickingMode = PickingMode.Ignore };
            cursorCore.AddToClassList("cursor-core");
            cursorRing.Add(cursorCore);
            cursorEcho = new EchoRing { pickingMode = PickingMode.Ignore, name = "cursor-echo" };
            cursorEcho.AddToClassList("cursor-echo");
            root.Insert(0, cursorEcho);
            // The elements start hidden and the system pointer stays up until SyncCursor first
            // places the ring.
            HideRing();
        }

        /// <summary>
        /// Drops references to the cursor's elements once the document is gone, and gives the
        /// system pointer back.
        /// </summary>
        private void ForgetCursor()
        {
            cursorRing = cursorCore = cursorGhost = null;
            cursorEcho = null;
            ShowPointer(true);
        }

        private void HideRing()
        {
            Shown(cursorRing, false);
            Shown(cursorGhost, false);
            Shown(cursorEcho, false);
            ShowPointer(true);
        }

        /// <summary>
        /// Shows or hides the system pointer. The tool ring replaces it while painting, so leaving
        /// it up would put two cursors on the stage; putting it back once the screen no longer takes
        /// strokes keeps every other control in the app usable with the mouse.
        /// </summary>
        private void ShowPointer(bool visible)
        {
            // Cursor.visible is written only when the wanted state changes. pointerHidden records
            // the last value written.
            if (pointerHidden == !visible) return;
            pointerHidden = !visible;
            Cursor.visible = visible;
        }

        private void SyncCursor()
        {
            if (cursorRing == null)
            {
                ShowPointer(true);
                return;
            }
            // A pinned RingPointer takes precedence over the live hover point.
            Vector2 screen = RingPointer ?? app.Input.HoverPoint;
            // Whenever the ring cannot be shown, HideRing also gives the system pointer back.
            if (!CursorRingOn || app.State != AppScreen.Atelier || app.Canvas == null || root.panel == null || Blocks(screen))
            {
                HideRing();
                return;
            }
            BrushSettings brush = app.Brush;
            float size = brush.EffectiveRadius;
            // Aim at the cloth if there is any, otherwise at the orbit's focus.
            bool onCloth = app.Input.Pick(screen, out RaycastHit hit);
            Vector2 at = PanelPoint(screen);
            // A floor of 3 keeps a tiny brush's ring from vanishing.
            float panelSize = Mathf.Max(3f, PanelRadius(screen, onCloth ? hit.point : app.Orbit.FocusAt(screen), size));
            // A stamp with artwork shows its own silhouette where it will land; without one it
            // falls back to the plain disc.
            bool stamping = brush.tool == PaintTool.Stamp;
            StampDefinition definition = stamping ? StampCatalog.Shared?.Resolve(brush.stampId) : null;
            if (stamping && definition?.icon != null)
            {
                float a = brush.rotation * Mathf.Deg2Rad, cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                Vector2 local = definition.iconCentre;
                // This rotates the icon centre by the brush angle with y flipped. At 0° a centre
                // (x, y) becomes (x, −y); at 90° it becomes (y, x). It is then scaled by the
                // ring's panel radius.
                Vector2 offset = new Vector2(local.x * cos + local.y * sin, local.x * sin - local.y * cos) * panelSize;
                Shown(cursorRing, false);
                // The ghost's half-size is panelSize × iconHalf, so it matches the pop thrown by
                // StampPop.
                Place(cursorGhost, at + offset, panelSize * definition.iconHalf, round: false);
                cursorGhost.style.backgroundImage = new StyleBackground(definition.icon);
                cursorGhost.style.unityBackgroundImageTintColor = brush.color;
                cursorGhost.style.rotate = new Rotate(brush.rotation);
            }
            else
            {
                Shown(cursorGhost, false);
                Place(cursorRing, at, panelSize, round: true);
                VisualElement core = cursorCore;
                // The core's corners track the ring radius less one, never negative, so it stays a
                // disc inside the border.
                float inset = Mathf.Max(0f, panelSize - 1f);
                core.style.borderTopLeftRadius = core.style.borderTopRightRadius = core.style.borderBottomRightRadius = core.style.borderBottomLeftRadius = inset;
                core.EnableInClassList("eraser", brush.tool == PaintTool.Eraser);
                // Eraser and picker show no fill. The null keyword hands the colour back to the
                // stylesheet.
                if (brush.tool == PaintTool.Eraser || brush.tool == PaintTool.Picker)
                    core.style.backgroundColor = new StyleColor(StyleKeyword.Null);
                else
                {
                    Color fill = brush.color;
                    fill.a = RingFill();
                    core.style.backgroundColor = fill;
                }
            }

            // Echoes only where a mirrored stroke would actually land, apart from the stroke itself.
            bool over = onCloth && brush.mirror && brush.tool != PaintTool.Picker && brush.tool != PaintTool.RegionFill;
            Vector3 mirrorPoint = default;
            if (over)
            {
                mirrorPoint = app.Canvas.MirrorPoint(hit.point);
                // The echo appears only when the twin lies more than half a brush radius from the
                // stroke, so it does not sit on the ring, and when the twin's surface would
                // actually take paint.
                over = Vector3.Distance(mirrorPoint, hit.point) > size * 0.5f && Facing(mirrorPoint, app.Canvas.MirrorDirection(hit.normal), size);
            }
            if (over)
            {
                Vector2 twin = app.View.WorldToScreenPoint(mirrorPoint);
                Place(cursorEcho, PanelPoint(twin), Mathf.Max(3f, PanelRadius(twin, mirrorPoint, size)), round: false);
                cursorEcho.MarkDirtyRepaint();
            }
            else Shown(cursorEcho, false);
            // Reached only when the ring or ghost has been placed, so the system pointer is hidden
            // only while a tool ring stands in for it.
            ShowPointer(false);
        }

        /// <summary>
        /// Converts a screen point (bottom-left origin) into panel space, which is what a floating
        /// element's left and top are measured in. Dividing through the panel's scale is what keeps
        /// the two in step on a screen other than the one the document was laid out for.
        /// </summary>
        private Vector2 PanelPoint(Vector2 screen)
        {
            // The screen's y grows upward and the panel's grows downward, hence the flip. The
            // 0.001 floor keeps a zero scale from dividing by zero.
            return root.WorldToLocal(new Vector2(screen.x, ScreenHeight - screen.y) / Mathf.Max(0.001f, root.panel.scaledPixelsPerPoint));
        }

        /// <summary>
        /// How wide one brush reads on screen at that point, measured by projecting the radius
        /// through the camera rather than modelled.
        /// </summary>
        private float PanelRadius(Vector2 screen, Vector3 at, float radius)
        {
            Camera view = app.View;
            // The brush radius, laid along the camera's right axis, measured in screen pixels at
            // that depth.
            float reach = Vector2.Distance(view.WorldToScreenPoint(at), view.WorldToScreenPoint(at + view.transform.right * radius));
            // That pixel width is carried into panel units by mapping a horizontal segment of the
            // same length.
            return Vector2.Distance(PanelPoint(screen), PanelPoint(screen + Vector2.right * reach));
        }

        /// <summary>
        /// Whether a stroke would actually land here: the surface faces the camera and the view ray
        /// meets the paintable surface at that very spot.
        /// </summary>
        private bool Facing(Vector3 point, Vector3 normal, float radius)
        {
            Vector3 eye = app.View.transform.position;
            Vector3 toward = point - eye;
            // Reconstructed normals wobble back and forth along an edge; without this the ring
            // flickers on and off as the cursor crosses one.
            if (Vector3.Dot(normal, -toward.normalized) < 0.15f) return false;
            // The ray runs 0.05 past the point so a hit on the point itself still counts. A hit
            // farther than 0.02 + radius/4 away means something else covers the spot; a radius of
            // 0.08 allows 0.04.
            return Physics.Raycast(eye, toward.normalized, out RaycastHit cover, toward.magnitude + 0.05f, 256, QueryTriggerInteraction.Ignore)
                   && Vector3.Distance(cover.point, point) < 0.02f + radius * 0.25f;
        }

        private static void Place(VisualElement e, Vector2 centre, float radius, bool round)
        {
            e.style.display = DisplayStyle.Flex;
            e.style.left = centre.x - radius;
            e.style.top = centre.y - radius;
            // Width and height are twice the radius, so the element is centred on the point.
            e.style.width = e.style.height = 2f * radius;
            if (round) e.style.borderTopLeftRadius = e.style.borderTopRightRadius = e.style.borderBottomRightRadius = e.style.borderBottomLeftRadius = radius;
        }

        // ----- stroke feedback -------------------------------------------------------------

        /// <summary>Feedback played but not yet finished.</summary>
        public int FeedbackShowing { get; private set; }

        /// <summary>
        /// Subscribes once per singleton, never per screen: a screen change rebuilds every element,
        /// so per-screen subscriptions would pile up on the same events.
        /// </summary>
        private void HookFeedback()
        {
            // Guarded so a second call never adds a second handler. If Input is missing, the flag
            // stays false and a later call can still hook.
            if (feedbackHooked || app.Input == null) return;
            feedbackHooked = true;
            app.Input.Started += StrokeStarted;
        }

        private void UnhookFeedback()
        {
            if (feedbackHooked && app != null && app.Input != null) app.Input.Started -= StrokeStarted;
            // The flag is cleared even when Input is gone, so a later HookFeedback can subscribe
            // again.
            feedbackHooked = false;
        }

        /// <summary>The core's fill alpha: pale at rest, easing up to the pressed fill while painting.</summary>
        private float RingFill()
        {
            if (!app.Input.IsPainting)
            {
                // Resetting the press time makes the next press ease up from the pale fill again.
                pressedAt = -1f;
                return 0.33f;
            }
            if (pressedAt < 0f) pressedAt = Time.unscaledTime;
            if (!Motion.Enabled) return PressedFill;
            // The ramp lasts 160 ms: after 80 ms the eased input is 0.5.
            return Mathf.Lerp(0.33f, PressedFill, Motion.EaseOut(Mathf.Clamp01((Time.unscaledTime - pressedAt) * 1000f / 160f)));
        }

        /// <summary>
        /// Plays a ripple (or a stamp pop) where a stroke starts, and a dashed echo where its
        /// mirrored twin lands.
        /// </summary>
        private void StrokeStarted(Vector2 screen, RaycastHit hit)
        {
            if (!Motion.Enabled || root?.panel == null || app.State != AppScreen.Atelier || app.Canvas == null) return;
            BrushSettings brush = app.Brush;
            float size = brush.EffectiveRadius;
            Vector2 at = PanelPoint(screen);
            // The ripple diameter is at least 8 and, below, capped at 44.
            float radius = Mathf.Max(4f, PanelRadius(screen, hit.point, size));
            if (brush.tool == PaintTool.Stamp) StampPop(at, radius);
            else Ripple(at, Mathf.Min(2f * radius, 44f), false, null);

            // The same rule as the cursor echo: no twin for region fill or picker, or when
            // mirroring is off.
            if (!brush.mirror || brush.tool == PaintTool.RegionFill || brush.tool == PaintTool.Picker) return;
            Vector3 twin = app.Canvas.MirrorPoint(hit.point);
            if (Vector3.Distance(twin, hit.point) <= size * 0.5f || !Facing(twin, app.Canvas.MirrorDirection(hit.normal), size)) return;
            Vector2 there = app.View.WorldToScreenPoint(twin);
            Ripple(PanelPoint(there), Mathf.Min(2f * Mathf.Max(4f, PanelRadius(there, twin, size)), 44f), true, null);
        }

        /// <summary>A ring that expands and fades; the mirrored echo is dashed.</summary>
        private void Ripple(Vector2 centre, float diameter, bool dashed, Color? color)
        {
            VisualElement ring = dashed ? new EchoRing() : new VisualElement();
            ring.pickingMode = PickingMode.Ignore;
            ring.AddToClassList(dashed ? "stroke-echo" : "stroke-ripple");
            Spot(ring, centre, diameter);
            if (color.HasValue) ring.style.borderTopColor = ring.style.borderRightColor = ring.style.borderBottomColor = ring.style.borderLeftColor = color.Value;
            Play(ring, 300, t =>
            {
                float e = Motion.EaseOut(t);
                ring.style.scale = new Scale(Vector2.one * Mathf.Lerp(1f, RippleScale, e));
                ring.style.opacity = 0.9f * (1f - t);
            });
        }

        /// <summary>
        /// The stamp artwork thrown down at the size and angle it will be laid with, springing in
        /// and then fading, with a tinted puff around it. With no artwork, the plain Ripple.
        /// </summary>
        private void StampPop(Vector2 centre, float size)
        {
            BrushSettings brush = app.Brush;
            StampDefinition definition = StampCatalog.Shared?.Resolve(brush.stampId);
            if (definition?.icon == null)
            {
                Ripple(centre, Mathf.Min(2f * size, 44f), false, null);
                return;
            }
            float a = brush.rotation * Mathf.Deg2Rad, cos = Mathf.Cos(a), sin = Mathf.Sin(a);
            Vector2 local = definition.iconCentre;
            // The same rotation of the icon centre as the ghost uses, so the pop lands where the
            // ghost stood.
            Vector2 at = centre + new Vector2(local.x * cos + local.y * sin, local.x * sin - local.y * cos) * size;
            float diameter = size * definition.iconHalf;
            VisualElement pop = new VisualElement { pickingMode = PickingMode.Ignore };
            pop.AddToClassList("stamp-pop");
            // The pop spans 2 × size × iconHalf, the same width as the ghost.
            Spot(pop, at, 2f * diameter);
            pop.style.backgroundImage = new StyleBackground(definition.icon);
            pop.style.unityBackgroundImageTintColor = brush.color;
            pop.style.rotate = new Rotate(brush.rotation);
            Play(pop, 440f, t =>
            {
                // The first PopMilliseconds spring the mark in at full strength; the rest fade it.
                float elapsed = t * 440f;
                pop.style.scale = new Scale(Vector2.one * Mathf.LerpUnclamped(1.2f, 1f, Motion.Spring(Mathf.Clamp01(elapsed / PopMilliseconds))));
                // It stays at 0.9 through the spring, then loses all opacity over 120 ms.
                pop.style.opacity = elapsed < PopMilliseconds ? 0.9f : 0.9f * (1f - (elapsed - PopMilliseconds) / 120f);
            });
            VisualElement puff = new VisualElement { pickingMode = PickingMode.Ignore };
            puff.AddToClassList("stamp-puff");
            Spot(puff, at, 2f * diameter);
            Color tint = brush.color;
            // Full alpha keeps the puff's border visible even for a translucent brush colour.
            tint.a = 1f;
            puff.style.borderTopColor = puff.style.borderRightColor = puff.style.borderBottomColor = puff.style.borderLeftColor = tint;
            Play(puff, 450, t =>
            {
                float e = Motion.EaseOut(t);
                puff.style.scale = new Scale(Vector2.one * Mathf.Lerp(0.6f, 1.9f, e));
                puff.style.opacity = 0.9f * (1f - t);
            });
        }

        /// <summary>The checkmark's expanding ring, parented to its own mark.</summary>
        private void Burst(VisualElement check)
        {
            if (!Motion.Enabled || check?.panel == null) return;
            VisualElement ring = new VisualElement { pickingMode = PickingMode.Ignore };
            ring.AddToClassList("check-burst");
            check.Add(ring);
            // Counted before the run starts and uncounted only in the completion callback, so
            // FeedbackShowing covers the whole animation.
            FeedbackShowing++;
            Motion.Run(ring, 0f, 500, t =>
            {
                float e = Motion.EaseOut(t);
                ring.style.scale = new Scale(Vector2.one * Mathf.Lerp(0.8f, 2.2f, e));
                ring.style.opacity = 0.9f * (1f - t);
            }, () => { ring.RemoveFromHierarchy(); FeedbackShowing--; });
        }

        private void Spot(VisualElement e, Vector2 centre, float diameter)
        {
            e.style.position = Position.Absolute;
            e.style.left = centre.x - diameter * 0.5f;
            e.style.top = centre.y - diameter * 0.5f;
            e.style.width = e.style.height = diameter;
            StyleLength disc = new StyleLength(diameter * 0.5f);
            // An echo ring's own strokes carry the discs; a radius style would override them.
            if (!(e is EchoRing))
                e.style.borderTopLeftRadius = e.style.borderTopRightRadius = e.style.borderBottomRightRadius = e.style.borderBottomLeftRadius = disc;
            root.Insert(0, e);   // under the chrome, above nothing the player taps
        }

        private void Play(VisualElement e, float milliseconds, Action<float> step)
        {
            // Every Play is matched by a decrement when its element is removed.
            FeedbackShowing++;
            Motion.Run(e, 0f, milliseconds, step, () => { e.RemoveFromHierarchy(); FeedbackShowing--; });
        }

        // -------------------------------------------------------------------------- line breaks

        // A Label with no text, or one that only shows an icon, has no line breaks worth watching.
        private static bool Watchable(Label l) { return !string.IsNullOrEmpty(l.text) && !l.ClassListContains("icon"); }

        /// <summary>
        /// Starts observing every Label showing at this moment, and drops whatever the last screen
        /// was being watched for.
        /// </summary>
        public void WatchLines()
        {
            // Cleared first, so a screen without a panel leaves nothing watched.
            watchedLabels.Clear();
            if (root?.panel == null) return;
            root.Query<Label>().ForEach(l =>
            {
                if (!Watchable(l)) return;
                LineBreaks.Watch(l);
                watchedLabels.Add(l);
            });
        }

        /// <summary>
        /// True once every showing watched Label has a known set of line starts, so LineProblems
        /// can be judged against a final answer.
        /// </summary>
        public bool LinesReady
        {
            get
            {
                foreach (Label l in watchedLabels)
                    if (l.panel != null && Visible(l) && LineBreaks.Starts(l) == null) return false;
                return true;
            }
        }

        private static bool Visible(VisualElement e)
        {
            for (VisualElement p = e; p != null; p = p.hierarchy.parent)
            {
                IResolvedStyle s = p.resolvedStyle;
                // Any ancestor that is hidden, not displayed or nearly transparent hides the
                // label.
                if (s.display == DisplayStyle.None || s.visibility == Visibility.Hidden || s.opacity < 0.01f) return false;
            }
            // The width is NaN before the first layout pass.
            return !float.IsNaN(e.layout.width) && e.layout.width > 0f;
        }

        /// <summary>
        /// Every showing Label whose last wrap broke inside a word, as "text: fragment" pairs.
        /// </summary>
        public List<string> LineProblems()
        {
            List<string> problems = new List<string>();
            foreach (Label l in watchedLabels)
            {
                if (l.panel == null || !Visible(l)) continue;
                int[] starts = LineBreaks.Starts(l);
                // Fewer than two starts means one line, so there is no break to judge.
                if (starts == null || starts.Length < 2) continue;
                string text;
                // parsedText can throw; such a label is skipped instead of failing the whole
                // check.
                try { text = l.parsedText; }
                catch (InvalidOperationException) { continue; }
                // Text inside a Button is judged with the control rules.
                bool control = l.GetFirstAncestorOfType<Button>() != null;
                // Index 0 is the start of the text, not a break.
                for (int i = 1; i < starts.Length; i++)
                    if (!LineBreaks.Allowed(text, starts[i], control))
                        problems.Add("\"" + Loc.WithoutIsolates(text) + "\" breaks inside a word: " + Loc.WithoutIsolates(LineBreaks.Show(text, starts[i])));
            }
            return problems;
        }

        /// <summary>
        /// Every layout problem at once: the general layout checks, the phone rules on a mobile
        /// phone, and words broken across lines.
        /// </summary>
        public List<string> FitProblems()
        {
            List<string> problems = LayoutProblems();
            // The phone rules apply only when both Phone and PlatformRuntime.Mobile hold.
            problems.AddRange(PhoneProblems(Phone && PlatformRuntime.Mobile));
            problems.AddRange(LineProblems());
            return problems;
        }

        /// <summary>Clears the watched set.</summary>
        public void ForgetLines() { watchedLabels.Clear(); }

        /// <summary>The smallest a kept line's text may be shaved to.</summary>
        private float TextFloor { get { return Phone ? MinimumText : 10f; } }

        /// <summary>
        /// Registers a label to be refitted whenever it or its box changes size, with a hidden
        /// probe copy of it for measuring, and starts the per-frame check for mid-word breaks.
        /// </summary>
        private Label Keep(Label label, VisualElement box = null, int steps = 1, KeepGroup group = null, int lines = 0, bool iconOnly = false, Action missed = null, bool mayWrap = false)
        {
            // Entries for labels no longer in a panel are dropped before the new one is added.
            kept.RemoveAll(e => e.label.panel == null);
            // The probe copies the text and every class so it measures exactly like the label.
            // Being absolute, it does not push its siblings; it needs label.parent to exist.
            Label probe = new Label(label.text) { pickingMode = PickingMode.Ignore };
            foreach (string c in label.GetClasses()) probe.AddToClassList(c);
            probe.style.position = Position.Absolute;
            probe.style.visibility = Visibility.Hidden;   // laid out, never drawn, never hit
            label.parent.Add(probe);
            Kept entry = new Kept { label = label, probe = probe, box = box, group = group, steps = steps, lines = lines, text = label.text, iconOnly = iconOnly, missed = missed, mayWrap = mayWrap };
            if (box != null && group != null) group.boxes.Add(box);
            kept.Add(entry);
            label.RegisterCallback<GeometryChangedEvent>(_ => Refit(entry), TrickleDown.NoTrickleDown);
            box?.RegisterCallback<GeometryChangedEvent>(_ => Refit(entry), TrickleDown.NoTrickleDown);
            // Line breaks can move without any geometry event firing, so they are watched too.
            LineBreaks.Watch(label);
            // A rebuilt root gets a fresh per-frame check, since the old schedule belonged to the
            // old root. Every(0) runs it each frame.
            if (keptLines == null || keptRoot != root)
            {
                keptRoot = root;
                keptLines = root.schedule.Execute(KeepLines).Every(0);
            }
            return label;
        }

        /// <summary>
        /// Checks every kept line against the wrap it last had and shaves it one step further, up
        /// to four times, while a break still lands inside a word. Cheap when nothing changed —
        /// one integer compare a label.
        /// </summary>
        private void KeepLines()
        {
            foreach (Kept entry in kept)
            {
                Label label = entry.label;
                // Each label is shaved at most four times.
                if (label.panel == null || entry.shave >= 4) continue;
                int version = LineBreaks.Version(label);
                // An unchanged break version means nothing to do for this label.
                if (version == entry.seen) continue;
                entry.seen = version;
                string text;
                try { text = label.parsedText; }
                catch (InvalidOperationException) { continue; }
                // A negative result means no break falls inside a word.
                if (LineBreaks.BadBreak(label, text, true) < 0) continue;
                entry.shave++;
                Refit(entry);
            }
        }
    }
}
