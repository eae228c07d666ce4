/*
 * Turns mouse, pen and touch input into paint strokes on the canvas mesh or into camera moves, and
 * reads keyboard shortcuts. Update runs once a frame and picks one source in turn: a nearby pen
 * through PenOwnsInput, then two-finger navigation, then one-finger turning or ProcessTouch, then
 * the mouse through Pointer. Every painting path ends in ProcessPaint, which raycasts, opens a
 * canvas operation and lays interpolated dabs. Flags such as stroking, touchPending and
 * blockedUntilRelease carry across frames: an operation opened by BeginOperation is closed by End
 * (committed) or CancelTouchForNavigation (discarded), and blockedUntilRelease swallows input
 * until the press lifts. Shortcut keys are resolved against the current keyboard layout and cached
 * until the keyboard or its layout changes.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.InputSystem.Utilities;
using InputTouch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using Pointer = UnityEngine.InputSystem.Pointer;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

namespace PuppetAtelier
{
    public sealed class PaintInput : MonoBehaviour
    {
        public AtelierApp app;
        /// <summary>
        /// True from BeginOperation until End or CancelTouchForNavigation; while it is set the
        /// canvas holds an open operation.
        /// </summary>
        bool stroking;
        /// <summary>
        /// Set after a gesture, pick, fill, stamp or focus change; ProcessPaint ignores held input
        /// until a release (held false) clears it.
        /// </summary>
        bool blockedUntilRelease;
        /// <summary>
        /// A two-finger gesture is under way; it stays set until every finger lifts, so a finger
        /// left behind neither paints nor turns.
        /// </summary>
        bool touchNavigation;
        /// <summary>
        /// Decided on the first frame of a gesture only, then kept for the rest of it.
        /// </summary>
        bool touchNavigationAllowed;
        bool turning;
        /// <summary>
        /// A touch has begun on free canvas but nothing is painted yet; IsPainting counts it
        /// already.
        /// </summary>
        bool touchPending;
        float touchBeganAt;
        Vector2 touchBeganPoint;
        Vector2 lastScreen;
        Vector2 lastTouchCenter;
        Vector2 lastTurn;
        /// <summary>
        /// Finger spread of the previous gesture frame; 0 means there is none, so the next frame
        /// only records.
        /// </summary>
        float lastPinch;
        /// <summary>
        /// Hit of the last dab actually laid, used for spacing and handed to RecordStroke when the
        /// stroke ends.
        /// </summary>
        RaycastHit lastHit;
        /// <summary>
        /// Whether lastScreen and lastHit can be joined to the next point; cleared whenever the
        /// chain breaks.
        /// </summary>
        bool hasLast;
        float lastPressure = 1f;
        /// <summary>
        /// A press that began off the mesh (or in photo) orbits the camera until released.
        /// </summary>
        bool dragTurning;
        bool penNear;
        /// <summary>
        /// Set while a pen is near; touches stay ignored after the pen leaves until every finger
        /// lifts.
        /// </summary>
        bool palmBlocked;
        /// <summary>
        /// Keyboard the cached shortcuts were resolved for.
        /// </summary>
        Keyboard resolved;
        /// <summary>
        /// Scratch copy of the brush whose radius is scaled by pressure; shared by every dab, so
        /// each call of DabBrush overwrites it.
        /// </summary>
        readonly BrushSettings pressed = new BrushSettings();
        /// <summary>
        /// Cache indexed by the Shortcut enum, which has twelve members to match.
        /// </summary>
        readonly KeyControl[] shortcuts = new KeyControl[12];
        public bool IsPainting => stroking || touchPending;
        public event Action<Vector2, RaycastHit> Started;
        /// <summary>Region under the cursor.</summary>
        public int PreviewRegion { get; private set; }
        public bool PenPressure { get; set; } = true;
        public Vector2 HoverPoint { get; private set; }
        public bool Hovering { get; private set; }
        public bool PenAvailable => Pen.current != null;
        /// <summary>
        /// The stored default of 1 leaves pressure on when it was never saved.
        /// </summary>
        void Awake() => PenPressure = PlayerPrefs.GetInt("penPressure", 1) == 1;
        void OnEnable() { EnhancedTouchSupport.Enable(); InputSystem.onDeviceChange += KeyboardChanged; }
        /// <summary>
        /// End first, so an open operation is committed before touch support stops.
        /// </summary>
        void OnDisable() { End(); EnhancedTouchSupport.Disable(); InputSystem.onDeviceChange -= KeyboardChanged; }
        public void SavePenPressure(bool on) { PenPressure = on; PlayerPrefs.SetInt("penPressure", on ? 1 : 0); PlayerPrefs.Save(); }
        /// <summary>
        /// Ray from the view camera through the screen point, at most 30 units long, limited by the
        /// 256 layer mask and ignoring triggers.
        /// </summary>
        public bool Pick(Vector2 point, out RaycastHit hit) =>
            Physics.Raycast(app.View.ScreenPointToRay(point), out hit, 30f, 256, QueryTriggerInteraction.Ignore);
        public void End()
        {
            touchPending = false;
            // Commits the open operation, records it with the last dabbed hit and clears the
            // locked region so the next stroke locks afresh.
            if (stroking) { app.Canvas?.EndOperation(); app.RecordStroke(lastHit); app.Brush.lockedRegion = 0; } stroking = false; hasLast = false;
        }
        public void CancelTouchForNavigation()
        {
            touchPending = false;
            // Unlike End, discards the operation and records nothing, so a touch that turns into a
            // gesture leaves no history step.
            if (stroking) { app.Canvas?.CancelOperation(); app.Brush.lockedRegion = 0; }
            stroking = false; hasLast = false; HideCursor();
            blockedUntilRelease = true;
        }
        public void ProcessTouch(Vector2 point, TouchPhase phase)
        {
            Hovering = false;
            var ended = phase == TouchPhase.Ended;
            // A cancelled touch is over, so nothing is left to wait for and the block is cleared.
            if (phase == TouchPhase.Canceled) { End(); HideCursor(); blockedUntilRelease = false; return; }
            var blocked = app.State != AppScreen.Atelier || app.UI.Blocks(point);
            if (phase == TouchPhase.Began)
            {
                // Closes any leftover stroke; the block is kept only if the touch began on UI or
                // off the atelier screen.
                End(); blockedUntilRelease = blocked;
                if (!blocked) { touchPending = true; touchBeganAt = Time.unscaledTime; touchBeganPoint = point; }
            }
            // Blocked input ends the stroke and stays blocked until the touch ends.
            if (blocked) { End(); blockedUntilRelease = !ended; return; }
            if (touchPending)
            {
                if (Pick(point, out var picked)) Cursor(picked); else HideCursor();
                // Nothing is laid down until the finger has rested briefly; stamps and fills wait
                // for the finger to lift, so a touch that becomes a camera gesture leaves no mark.
                if (!ended && (app.Brush.tool == PaintTool.Stamp || app.Brush.tool == PaintTool.RegionFill ||
                    Time.unscaledTime - touchBeganAt < 0.075f)) return;
                touchPending = false;
                // Brushes start where the finger landed and the second call draws on to the
                // current point; stamps and fills act where the finger lifts. Finger down at
                // (100,100), current point (110,100): start at (100,100), then ceil(10/2)=5 steps
                // to (110,100).
                ProcessPaint(
                    app.Brush.tool == PaintTool.Stamp || app.Brush.tool == PaintTool.RegionFill
                        ? point : touchBeganPoint, true, true, false);
                ProcessPaint(point, false, true, false);
            }
            else if (!ended) ProcessPaint(point, false, true, false);
            // Lifting passes held false, which ends the stroke and clears the block.
            if (ended) ProcessPaint(point, false, false, false);
        }
        void OnApplicationFocus(bool focused)
        {
            End(); blockedUntilRelease = true;
            if (!focused) app?.TrySave();
        }
        void OnApplicationPause(bool paused)
        {
            End(); blockedUntilRelease = true;
            if (paused) app?.TrySave();
        }
        /// <summary>Ends a camera hop in progress, so the raycast below can reach the mesh where it now stands.</summary>
        void RestorePaintingSurface()
        {
            // Colliders follow moved transforms only after SyncTransforms, so without it the
            // raycast would hit the mesh where it stood before the hop.
            if (app.Hopping) { app.EndHop(); Physics.SyncTransforms(); }
        }
        public void ProcessPaint(Vector2 point, bool start, bool held, bool blocked, float pressure = 1f)
        {
            // Blocked: stays blocked for as long as the press is held.
            if (blocked) { End(); blockedUntilRelease = held; return; }
            if (!held) { End(); blockedUntilRelease = false; return; }
            if (blockedUntilRelease) return;
            if (start) RestorePaintingSurface();
            // A miss breaks the chain so the next hit does not join across the gap.
            if (!Pick(point, out var hit)) { hasLast = false; HideCursor(); return; }
            Cursor(hit);
            if (start)
            {
                if (app.Brush.tool == PaintTool.Picker)
                {
                    // The picker reads the colour under the hit and consumes the press.
                    app.Brush.color = app.Canvas.Pick(hit.textureCoord); app.UI.RefreshColor();
                    blockedUntilRelease = true; return;
                }
                // A tap that hits nothing paints nothing and costs no history step.
                if (app.Brush.tool == PaintTool.RegionFill)
                {
                    int region = app.Canvas.RegionAt(hit.textureCoord);
                    if (region > 0) { app.Canvas.Fill(region, app.Brush); app.RecordFill(hit); Started?.Invoke(point, hit); }
                    blockedUntilRelease = true; return;
                }
                // The region lock is chosen by the first dab of a stroke and kept until End or
                // cancel clears it.
                if (app.Brush.lockRegion && app.Brush.lockedRegion == 0)
                    app.Brush.lockedRegion = app.Canvas.RegionAt(hit.textureCoord);
                app.Canvas.BeginOperation(); stroking = true; hasLast = false; Started?.Invoke(point, hit);
            }
            // Held input with no stroke open (after a miss at start, say) draws nothing.
            if (!stroking) return;
            app.Canvas.PrepareVisibility(app.View, app.Brush.mirror);
            // One step per 2 pixels moved, 1 to 128: 9 px gives ceil(4.5)=5 steps, 500 px gives
            // 250, held at 128.
            var steps = hasLast ? Mathf.Clamp(Mathf.CeilToInt(Vector2.Distance(lastScreen, point) / 2f), 1, 128) : 1;
            var startPressure = hasLast ? lastPressure : pressure;
            // Copies every field of the brush into the scratch brush before DabBrush changes its
            // radius.
            if (Scales(startPressure) || Scales(pressure))
                JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(app.Brush), pressed);
            // Snapshot, since hasLast changes inside the loop.
            var hadLast = hasLast;
            for (int step = 1; step <= steps; step++)
            {
                // With no previous point there is one step, at the point itself.
                var screen = hadLast ? Vector2.Lerp(lastScreen, point, step / (float)steps) : point;
                var p = Mathf.Lerp(startPressure, pressure, step / (float)steps);
                var brush = DabBrush(p);
                if (!Pick(screen, out var stepHit)) { hasLast = false; continue; }
                // A hit farther from the last dab than 0.12 or three radii, whichever is larger,
                // breaks the chain instead of painting across the gap; radius 0.1 gives 0.3.
                if (hasLast && Vector3.Distance(lastHit.point, stepHit.point) >
                    Mathf.Max(0.12f, app.Brush.radius * 3f)) { hasLast = false; continue; }
                // Dabs only after moving 16% of the pressure-scaled radius, or on the first step
                // or a start; lastHit moves only when a dab is laid.
                if (!hasLast || Vector3.Distance(lastHit.point, stepHit.point) >= brush.radius * 0.16f || start)
                { app.Canvas.Dab(stepHit.point, stepHit.normal, app.View, brush, Scales(p) ? OpacityAt(p) : 1f); lastHit = stepHit; }
                hasLast = true;
            }
            lastScreen = point; lastPressure = pressure;
            // A stamp lays one dab per press.
            if (app.Brush.tool == PaintTool.Stamp) { End(); blockedUntilRelease = true; }
        }
        /// <summary>The flow a dab runs at under the given pressure.</summary>
        public static float OpacityAt(float pressure) => Mathf.Lerp(0.3f, 1f, Mathf.Sqrt(Mathf.Clamp01(pressure)));
        public static float SizeAt(float pressure)
        {
            // Pressure 0.25 gives 0.35 + 0.65 × 0.5 = 0.675 of the radius; pressure 0 gives 0.35.
            return Mathf.Lerp(0.35f, 1f, Mathf.Sqrt(Mathf.Clamp01(pressure)));
        }
        /// <summary>Pressure scales a dab only while pen pressure is on, the pen is not fully pressed
        /// and the tool is not a stamp.</summary>
        bool Scales(float pressure)
        {
            if (!PenPressure || pressure >= 1f || app.Brush.tool == PaintTool.Stamp) return false;
            return true;
        }

        BrushSettings DabBrush(float pressure)
        {
            // Unscaled dabs use the brush itself; scaled ones get the shared scratch brush.
            if (!Scales(pressure)) return app.Brush;
            pressed.radius = app.Brush.radius * SizeAt(pressure);
            return pressed;
        }
        public void HideCursor()
        {
            // Reset before the null check so the region reads 0 even without a canvas.
            PreviewRegion = 0;
            if (app.Canvas == null) return;
            app.Canvas.Display.SetFloat("_CursorVisible", 0f);
            app.Canvas.Display.SetFloat("_PreviewRegion", 0f);
        }
        void Cursor(RaycastHit hit)
        {
            var m = app.Canvas.Display;
            PreviewRegion = app.Canvas.RegionAt(hit.textureCoord);
            // The region the preview shows: the locked one while a lock is set, otherwise the one
            // under the cursor.
            var locked = app.Brush.lockRegion && app.Brush.lockedRegion > 0 ? app.Brush.lockedRegion : PreviewRegion;
            m.SetFloat("_PreviewRegion", (app.Brush.tool == PaintTool.RegionFill ||
                app.Brush.lockRegion ? locked : 0));
            // Only regions 3 and 4 have a mirror twin, found as 7 minus the region: 3 gives 4, 4
            // gives 3; any other region shows none.
            m.SetFloat("_PreviewMirrorRegion", (app.Brush.mirror && (locked == 3 || locked == 4) ? 7 - locked : 0));
            app.Canvas.Preview(hit.point, hit.normal, app.View, app.Brush);
            var mirror = app.Canvas.MirrorPoint(hit.point);
            // The mirror cursor is hidden when it lies within half a radius of the real one, where
            // the two would overlap.
            bool showMirror = app.Brush.mirror && app.Brush.tool != PaintTool.Picker &&
                app.Brush.tool != PaintTool.RegionFill && Vector3.Distance(mirror, hit.point) > app.Brush.EffectiveRadius * .5f;
            m.SetVector("_CursorMirror", new Vector4(mirror.x, mirror.y, mirror.z, showMirror ? 1f : 0f));
            m.SetVector("_CursorMirrorNormal", app.Canvas.MirrorDirection(hit.normal));
            if (app.UI.CursorRingOn) m.SetFloat("_CursorVisible", 0f);
        }
        void Update()
        {
            if (app.Canvas == null) return;
            var keyboard = Keyboard.current;
            // Escape works while typing only if a dialog is open.
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame && (!app.UI.Typing || app.UI.DialogOpen)) app.UI.Escape();
            var preview = app.State == AppScreen.Gallery || app.State == AppScreen.Selection;
            // On any other screen, input is dropped and all pending state cleared.
            if (app.State != AppScreen.Atelier && app.State != AppScreen.Photo && !preview) { End(); HideCursor(); dragTurning = false; return; }
            if (PenOwnsInput(keyboard, preview)) { Shortcuts(keyboard, preview); return; }
            var touches = InputTouch.activeTouches;
            // After a pen leaves, touches still count as palm until every finger lifts.
            if (palmBlocked) { if (touches.Count > 0) return; palmBlocked = false; }
            if (touches.Count > 0)
            {
                Hovering = false;
                if (touches.Count >= 2)
                {
                    // A second finger ends any stroke the first one started.
                    var claim = app.State == AppScreen.Photo || preview || !blockedUntilRelease;
                    CancelTouchForNavigation(); turning = false;
                    var navCenter = (touches[0].screenPosition + touches[1].screenPosition) * 0.5f;
                    var spread = Vector2.Distance(touches[0].screenPosition, touches[1].screenPosition);
                    // Only two fingers that land on free paper take the camera.
                    if (!touchNavigation) touchNavigationAllowed =
                        claim && !app.UI.Blocks(touches[0].screenPosition) && !app.UI.Blocks(touches[1].screenPosition);
                    // lastPinch above 1 proves a previous frame exists. Zoom uses the spread
                    // ratio: fingers going from 100 to 200 px apart give 0.5.
                    if (touchNavigation && touchNavigationAllowed && lastPinch > 1f)
                    { app.Orbit.Pan(navCenter - lastTouchCenter); if (spread > 1f && lastPinch > 1f) app.Orbit.ZoomAt(lastPinch / spread, app.Orbit.FocusAt(navCenter)); }
                    lastPinch = spread; lastTouchCenter = navCenter;
                    touchNavigation = true; blockedUntilRelease = true;
                    return;
                }
                // Zeroing lastPinch makes a returning second finger record before it moves the
                // camera.
                if (touchNavigation) { lastPinch = 0; return; }
                var touch = touches[0];
                if (touch.phase == TouchPhase.Began && app.State == AppScreen.Atelier && !app.UI.Blocks(touch.screenPosition)) RestorePaintingSurface();
                // A finger that lands on free paper, or anywhere in photo and preview, turns the subject;
                // a finger that landed on the subject keeps painting to the end.
                if (touch.phase == TouchPhase.Began && !app.UI.Blocks(touch.screenPosition) && (app.State == AppScreen.Photo || preview || !Pick(touch.screenPosition, out _))) { End(); HideCursor(); turning = true; lastTurn = touch.screenPosition; return; }
                if (turning)
                {
                    if (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled) { turning = false; return; }
                    // Scaled to screen height: on a 1080 px screen each pixel turns half as far,
                    // so a drag turns the same on any resolution.
                    app.Orbit.Orbit((touch.screenPosition - lastTurn) * (540f / Screen.height));
                    lastTurn = touch.screenPosition; return;
                }
                ProcessTouch(touch.screenPosition, touch.phase); return;
            }
            turning = false;
            // All fingers up ends navigation and lets the next touch paint.
            if (touchNavigation) { touchNavigation = false; blockedUntilRelease = false; return; }
            var mouse = Mouse.current;
            // Mouse pressure is always 1, so it never scales a dab.
            if (mouse != null) Pointer(mouse.position.ReadValue(), mouse.delta.ReadValue(), mouse.leftButton.wasPressedThisFrame, mouse.leftButton.isPressed, mouse.rightButton.isPressed, mouse.middleButton.isPressed, mouse.scroll.ReadValue().y, 1f, keyboard, preview);
            Shortcuts(keyboard, preview);
        }
        /// <summary>
        /// Reads a pen as the pen it is: lifting the tip ends the stroke, pressure scales each dab,
        /// and the barrel button turns the subject. While the pen is near, it owns the input and
        /// touches are ignored as a resting palm.
        /// </summary>
        bool PenOwnsInput(Keyboard k, bool preview)
        {
            var pen = Pen.current;
            // Hovering in range counts as near, not only a pressed tip.
            bool near = pen != null && (pen.inRange.isPressed || pen.tip.isPressed);
            if (!near)
            {
                if (penNear) { penNear = false; End(); HideCursor(); dragTurning = false; blockedUntilRelease = false; }
                return false;
            }
            if (!penNear)
            {
                // On arrival, any stroke or turn begun by touch or mouse is dropped so the pen
                // starts clean.
                penNear = true; End(); HideCursor();
                turning = false; dragTurning = false; blockedUntilRelease = false;
            }
            palmBlocked = true;
            var pressure = pen.pressure.ReadValue();
            if (pressure <= 0f) pressure = 1f; // a pen that reports none is simply pressed
            Pointer(pen.position.ReadValue(), pen.delta.ReadValue(), pen.tip.wasPressedThisFrame,
                pen.tip.isPressed, pen.firstBarrelButton.isPressed, false, 0f, pressure, k, preview);
            return true;
        }
        void Pointer(Vector2 point, Vector2 delta, bool press, bool held, bool turn, bool middle, float scroll, float pressure, Keyboard k, bool preview)
        {
            HoverPoint = point; Hovering = true;
            var blocked = app.UI.Blocks(point);
            // Pan by middle button, or by holding space while pressed and not typing.
            var pan = middle || (k != null && !app.UI.Typing && k.spaceKey.isPressed && held);
            if (press && !blocked && !pan && app.State == AppScreen.Atelier) RestorePaintingSurface();
            // A press that misses the mesh in the atelier, or any press in photo, turns the
            // subject until release.
            if (press && !blocked && !pan && (app.State == AppScreen.Photo || (app.State == AppScreen.Atelier && !Pick(point, out _))))
                dragTurning = true;
            if (!held) dragTurning = false;
            // In preview a held drag always orbits.
            var orbit = turn || (held && !pan && (preview || dragTurning));
            if ((orbit || pan || Mathf.Abs(scroll) > .01f) && !blocked)
            {
                End(); HideCursor(); blockedUntilRelease = held;
                if (orbit) app.Orbit.Orbit(delta); if (pan) app.Orbit.Pan(delta);
                // Each scroll notch scales by 0.85: +1 gives 0.85, −1 about 1.18, and +10 is
                // clamped to 3 for about 0.61.
                if (Mathf.Abs(scroll) > .01f) app.Orbit.ZoomAt(Mathf.Pow(.85f, Mathf.Clamp(scroll, -3f, 3f)), app.Orbit.FocusAt(point));
            }
            else if (app.State == AppScreen.Atelier)
            {
                ProcessPaint(point, press, held, blocked, pressure);
                // While hovering, the cursor follows the pointer.
                if (!held && !blocked && Pick(point, out var hit)) Cursor(hit);
                else if (blocked) HideCursor();
            }
            else { HideCursor(); }
        }
        /// <summary>
        /// Like End, but also hides the cursor and waits for a release.
        /// </summary>
        void Interrupt() { End(); HideCursor(); blockedUntilRelease = true; }
        void Shortcuts(Keyboard k, bool preview)
        {
            if (k == null || app.UI.Typing || app.UI.DialogOpen) return;
            if (k.equalsKey.wasPressedThisFrame || k.numpadPlusKey.wasPressedThisFrame) { Interrupt(); app.Orbit.ZoomStep(true); }
            if (k.minusKey.wasPressedThisFrame || k.numpadMinusKey.wasPressedThisFrame) { Interrupt(); app.Orbit.ZoomStep(false); }
            if (preview) return;
            var blocked = app.State == AppScreen.Photo;
            // Digits 1 to 5 map to Views in order; in photo the fifth is skipped.
            for (int i = 0; i < Views.Length; i++) if (k[(Key)((int)Key.Digit1 + i)].wasPressedThisFrame)
                { if (!blocked || i != 4) { Interrupt(); app.Orbit.TurnTo(Views[i]); } }
            if (blocked) return;
            // End first, so an open stroke is committed before history moves; shift turns undo
            // into redo.
            if (k.ctrlKey.isPressed || k.leftMetaKey.isPressed || k.rightMetaKey.isPressed)
                if (Pressed(Shortcut.Undo))
                { End(); if (k.shiftKey.isPressed) app.Canvas.History.Redo(); else app.Canvas.History.Undo(); }
            // With a modifier held, single-key shortcuts are ignored so they don't fire with
            // combinations.
            if (k.ctrlKey.isPressed || k.altKey.isPressed || k.leftMetaKey.isPressed || k.rightMetaKey.isPressed) return;
            var b = app.Brush.Floor;
            // Shrinks by a fifth but not below the larger of MinRadius and the floor: radius 0.1,
            // floor 0.05 gives 0.08; at or below the floor nothing changes.
            if (Pressed(Shortcut.Smaller) && app.Brush.radius > b)
                app.Brush.radius = Mathf.Max(Mathf.Max(BrushSettings.MinRadius, b), app.Brush.radius * .8f);
            // Grows from the effective radius, not the stored one, by a quarter, capped at
            // MaxRadius.
            if (Pressed(Shortcut.Larger)) app.Brush.radius = Mathf.Min(BrushSettings.MaxRadius, app.Brush.EffectiveRadius * 1.25f);
            if (Pressed(Shortcut.RotateLeft)) app.Brush.rotation -= 15f;
            if (Pressed(Shortcut.RotateRight)) app.Brush.rotation += 15f;
            if (Pressed(Shortcut.Mirror)) app.Brush.mirror = !app.Brush.mirror;
            foreach (var (key, tool) in ToolKeys) if (Pressed(key)) app.Brush.tool = tool;
        }
        /// <summary>The named key that chooses a tool, so the same answer can be printed on its vignette.</summary>
        public static Shortcut ToolKey(PaintTool tool)
        {
            // Tools missing from ToolKeys report the Marker key.
            foreach (var (key, candidate) in ToolKeys) if (candidate == tool) return key;
            return Shortcut.Marker;
        }
        public int KeysVersion { get; private set; }
        bool keysStale = true;
        void KeyboardChanged(InputDevice device, InputDeviceChange change)
        { if (device is Keyboard && change == InputDeviceChange.ConfigurationChanged) keysStale = true; }
        /// <summary>
        /// The key bound to each shortcut on the keyboard as it is laid out right now, falling back to
        /// the physical position a US layout prints there.
        /// </summary>
        public KeyControl ShortcutKey(Shortcut shortcut)
        {
            var board = Keyboard.current;
            if (board == null) return null;
            // Rebuilt on a new keyboard or a stale layout; otherwise the cached controls are
            // returned.
            if (board != resolved || keysStale)
            {
                resolved = board; keysStale = false;
                for (int i = 0; i < shortcuts.Length; i++)
                {
                    // The two size keys come from the public fields; every other slot from
                    // Letters.
                    string character = i switch { 0 => smallerCharacter, 1 => largerCharacter, _ => Letters[i] };
                    // Tries the layout character, then the fallback character, then the fixed
                    // physical key.
                    shortcuts[i] = Find(board, character) ?? Find(board, Fallbacks[i]) ?? board[Physical[i]];
                }
                // The labels follow the keys, so they speak the letter the user types rather than
                // the one a US layout prints there.
                var keys = string.Join(" ", Array.ConvertAll(shortcuts, key => key.displayName));
                // KeysVersion rises only when the joined names change, so callers can tell when
                // labels need redrawing.
                if (keys != keyNames) { keyNames = keys; KeysVersion++; }
            }
            // The enum value indexes the arrays, so their order must match Shortcut.
            return shortcuts[(int)shortcut];
        }
        string keyNames;
        public string smallerCharacter = "[", largerCharacter = "]";
        /// <summary>
        /// Letters, Fallbacks, Defaults and Physical run parallel to Shortcut, twelve entries each.
        /// </summary>
        static readonly string[] Letters = { null, null, "z", "q", "e", "m", "b", "n", "x", "i", "g", "t" };
        static readonly string[] Fallbacks = { ",", ".", null, null, null, null, null, null, null, null, null, null };
        static readonly string[] Defaults = { "[", "]", "Z", "Q", "E", "M", "B", "N", "X", "I", "G", "T" };
        static readonly Key[] Physical = { Key.Comma, Key.Period, Key.Z, Key.Q, Key.E, Key.M, Key.B, Key.N, Key.X, Key.I, Key.G, Key.T };
        bool Pressed(Shortcut shortcut) => ShortcutKey(shortcut)?.wasPressedThisFrame ?? false;
        /// <summary>The letter the user's own keyboard prints where this shortcut lives.</summary>
        public string Label(Shortcut shortcut)
        {
            var name = ShortcutKey(shortcut)?.displayName;
            // A key with no display name falls back to the printed default.
            return string.IsNullOrEmpty(name) ? Defaults[(int)shortcut] : name;
        }
        static KeyControl Find(Keyboard k, string character) =>
            string.IsNullOrEmpty(character) ? null : k.FindKeyOnCurrentKeyboardLayout(character);
        public enum Shortcut { Smaller, Larger, Undo, RotateLeft, RotateRight, Mirror,
            Marker, SoftBrush, Eraser, Picker, Fill, Stamp }
        // The tools' letters live here, once, so the dock's hints can show them.
        public static readonly (Shortcut key, PaintTool tool)[] ToolKeys =
        {
            (Shortcut.Marker, PaintTool.Marker), (Shortcut.SoftBrush, PaintTool.SoftBrush),
            (Shortcut.Eraser, PaintTool.Eraser), (Shortcut.Picker, PaintTool.Picker),
            (Shortcut.Fill, PaintTool.RegionFill), (Shortcut.Stamp, PaintTool.Stamp)
        };
        /// <summary>
        /// Order sets the digit: index 0 is key 1, and index 4 is the one barred in photo.
        /// </summary>
        static readonly string[] Views = { "Front", "Back", "Left", "Right", "Top" };
    }

    /// <summary>
    /// Serializable data only: a script name, a note, and string lists for locales and each
    /// platform.
    /// </summary>
    [Serializable] public sealed class FontChain
    { public string script; public string note; public string[] locales, macos, ios, android, windows, linux, webgl; }
    [Serializable] public sealed class BlockedScript { public string script, reason, instead; }
    /// <summary>
    /// Root of the table: the chains, an emoji chain, blocked scripts, and two integer settings
    /// with defaults of 90 and 9.
    /// </summary>
    [Serializable] public sealed class FontTable
    {
        public FontChain[] chains;
        public FontChain emoji;
        public BlockedScript[] blocked;
        public int samplingPointSize = 90, padding = 9;
    }
}
