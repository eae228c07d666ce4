using System.IO;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace PuppetAtelier {
    /// <summary>The gallery stage is a slow turntable: a very slight left-right sway and a soft, barely
    /// noticeable breathe, so the puppet does not sit motionless. Never in the Atelier or Photo.</summary>
    public sealed class AtelierApp : MonoBehaviour {
        /// <summary>Peak yaw of the sway.</summary>
        public const float SwayDegrees = 40f;
        public const float SwayPeriod = 60f;
        public const float SwayRest = 3f;
        float swayClock;

        public const float BreathAmount = 0.01f;
        public const float BreathPeriod = 4f;
        public const float PeekDegrees = 20f;
        public const float PeekEvery = 25f;
        public const float PeekMilliseconds = 900f;
        public const float PeekHold = 0.5f;

        public const float HopMilliseconds = 520f;
        public const float HopHeight = 0.021f;
        public const float LandMilliseconds = 650f;
        public const float LandHeight = 0.3f;

        float breathClock, peekClock, peekTime = -1f;
        int peekSide = 1;

        Transform hopped;
        Vector3 hopPosition;
        Vector3 hopScale;
        float hopStart = -1f;
        int hopFrame = -1;
        bool landing;
        float hopDelay;

        /// <summary>Print a snapshot of the canvas, history and heap sizes to the log.</summary>
        [UnityEngine.Scripting.Preserve]
        public void ReportWebMemory() {
            if (Canvas == null) return;
            Debug.Log("ATELIER_MEMORY " + JsonUtility.ToJson(new MemorySample {
                resolution = Canvas.Resolution,
                undo = Canvas.History.UndoCount,
                redo = Canvas.History.RedoCount,
                surfaceTextures = Canvas.SurfaceTextureBytes,
                history = Canvas.History.AllocatedBytes,
                historyBudget = PlatformRuntime.HistoryBudget(PlatformRuntime.Mobile),
                allocated = Profiler.GetTotalAllocatedMemoryLong(),
                reserved = Profiler.GetTotalReservedMemoryLong(),
                managed = Profiler.GetMonoUsedSizeLong()
            }));
        }

        [System.Serializable]
        class MemorySample {
            public int resolution;
            public int undo;
            public int redo;
            public long surfaceTextures;
            public long history;
            public long historyBudget;
            public long allocated;
            public long reserved;
            public long managed;
        }

        /// <summary>A fill counts as a stroke on the side it landed on.</summary>
        public void RecordFill(RaycastHit hit) {
            if (Creation == null) return;
            Creation.strokes++;
            if (hit.point.z < 0f) Creation.frontMarks++; else Creation.backMarks++;
            RecordColor();
            Tap();
        }

        public void RecordAction() {
            if (Creation == null) return;
            Creation.strokes++;
            RecordColor();
            Tap();
        }

        void Tap() {
            if (feedback == null) return;
            feedback.volume = Sound;
            feedback.PlayOneShot(tap);
        }

        void SwayIdle() {
            PuppetIdle();
            HopFrame();
            if (ReducedMotion || (State != AppScreen.Menu && State != AppScreen.Selection)) {
                StopSway();
                return;
            }
            // The sway clock advances only once the camera has gone SwayRest seconds without
            // handling, so the sway resumes where it stopped instead of jumping.
            if (Time.unscaledTime - Orbit.HandledAt > SwayRest) swayClock += Time.unscaledDeltaTime;
            // The yaw is 40·sin(2πt/60), peaking at ±40° at t = 15 s and 45 s of accumulated rest.
            Orbit.SetSway(SwayDegrees * Mathf.Sin(swayClock * 2f * Mathf.PI / SwayPeriod));
        }

        void StopSway() {
            swayClock = 0f;
            Orbit.SetSway(0f);
        }

        /// <summary>In the Atelier the puppet breathes with a tiny scale and now and then peeks toward
        /// the camera; anywhere else, or with reduced motion, the idle is reset.</summary>
        void PuppetIdle() {
            if (ReducedMotion || State != AppScreen.Atelier || Canvas == null) {
                // The reset is applied once; after that the idle already reads 0 and 1, so later
                // frames skip SetIdle.
                if (IdleRunning || Orbit.Peek != 0f || Orbit.Breath != 1f) {
                    IdleRunning = false; IdlePaused = false;
                    breathClock = peekClock = 0f; peekTime = -1f;
                    Orbit.SetIdle(0f, 1f);
                }
                return;
            }

            IdleRunning = true;
            float time = Time.unscaledDeltaTime;
            bool painting = Input.IsPainting;
            bool attended = Time.unscaledTime - Orbit.HandledAt < SwayRest;
            IdlePaused = painting || Orbit.Turning || attended || UI.TourOpen;
            if (!IdlePaused) breathClock += time;
            // The breath runs from 1 at clock 0 up to 1 + BreathAmount at half a period: 1.01 at 2
            // s, then back to 1 at 4 s.
            float breath = 1f + BreathAmount
                * (0.5f - 0.5f * Mathf.Cos(breathClock * 2f * Mathf.PI / BreathPeriod));

            // A peek is a jaunty glance at the camera: the body turns toward the viewer, holds a beat,
            // then turns back to the front. Still interaction restarts the quiet timer.
            if (painting || attended) {
                peekClock = 0f;
            } else if (!IdlePaused && Input.PreviewRegion == 0 && !UI.ColorsOpen && peekTime < 0f) {
                peekClock += time;
            }
            // A peek starts only when none is running, and its own clock restarts, so peeks are at
            // least PeekEvery seconds of quiet apart.
            if (peekTime < 0f && peekClock >= PeekEvery) { peekTime = 0f; peekClock = 0f; }
            float peek = 0f;
            if (peekTime >= 0f) {
                // peekTime freezes while paused, so a peek that is interrupted resumes from the
                // same angle rather than jumping.
                if (!IdlePaused) peekTime += time * 1000f;
                // With the current constants the turn ends at 900 ms, the hold at 1400 ms, and the
                // return at 2300 ms, all counted on peekTime.
                float turn = PeekMilliseconds, hold = turn + PeekHold * 1000f, outward = hold + PeekMilliseconds;
                peek = peekTime < turn
                    ? PeekDegrees * Motion.Spring(peekTime / turn)
                    : peekTime < hold
                        ? PeekDegrees
                        : PeekDegrees * (1f - Motion.Spring(Mathf.Clamp01((peekTime - hold) / PeekMilliseconds)));
                peek *= peekSide;
                // Each finished peek flips the side, so successive glances alternate between left
                // and right.
                if (peekTime >= outward) { peekTime = -1f; peek = 0f; peekSide = -peekSide; }
            }

            Orbit.SetIdle(peek, breath);
        }

        public bool IdleRunning { get; private set; }
        public bool IdlePaused { get; private set; }
        public bool Peeking => peekTime >= 0f;
        public bool Hopping => hopped != null;
        /// <summary>Bring the next glance forward.</summary>
        public void PeekSoon(float seconds = 0f) {
            // Raising the clock brings the next peek nearer without delaying one that is already
            // closer. With seconds = 0 the next quiet frame starts a peek. With 5, the peek starts
            // after at most 5 more seconds of quiet time.
            peekClock = Mathf.Max(peekClock, PeekEvery - seconds);
        }

        public void Hop() => Bounce(false, 0f);

        /// <summary>A returning puppet takes a soft step onto the turntable after the studio appears.</summary>
        public void Land(float delay = 0f) => Bounce(true, delay);

        void Bounce(bool land, float delay) {
            if (ReducedMotion || puppet == null) return;
            // Any running hop is undone first, so the transform captured next is the resting one
            // and not a stretched mid-bounce pose.
            EndHop();
            hopped = puppet.transform;
            hopPosition = hopped.localPosition; hopScale = hopped.localScale;
            landing = land;
            hopStart = Time.unscaledTime + delay;
            hopDelay = delay;
            // The frame is remembered so that HopFrame can restart the clock on the next frame.
            hopFrame = Time.frameCount;
            HopFrame();
        }

        void HopFrame() {
            if (hopped == null) return;
            if (puppet == null || hopped != puppet.transform || ReducedMotion) { EndHop(); return; }
            // A loader may make the first displayed frame enormous. Start the bounce from the first
            // image the player sees, not from elapsed work before that frame existed.
            if (hopFrame >= 0 && Time.frameCount > hopFrame) {
                // hopStart moves to the first later frame. Until then, and during any delay,
                // normalized clamps to 0 and shows the first key.
                hopStart = Time.unscaledTime + hopDelay;
                hopFrame = -1;
            }
            float normalized = Mathf.Clamp01((Time.unscaledTime - hopStart) * 1000f
                / (landing ? LandMilliseconds : HopMilliseconds));
            float rise, wide, tall;
            if (landing) {
                // A landing starts LandHeight of the puppet's height (0.3) above the floor,
                // stretched tall (0.9 wide, 1.1 tall). It squashes to 1.15 and 0.85 at 0.55 of the
                // way, and settles to 1 by the end.
                rise = Motion.Keys(normalized, 0f, LandHeight, 0.55f, 0f, 0.78f, 0.03f, 1f, 0f);
                wide = Motion.Keys(normalized, 0f, 0.9f, 0.55f, 1.15f, 0.78f, 0.95f, 1f, 1f);
                tall = Motion.Keys(normalized, 0f, 1.1f, 0.55f, 0.85f, 0.78f, 1.05f, 1f, 1f);
            } else {
                rise = Motion.Keys(normalized, 0f, 0f, 0.4f, HopHeight, 0.8f, 0f, 1f, 0f);
                wide = Motion.Keys(normalized, 0f, 1f, 0.4f, 0.99f, 0.8f, 1.02f, 1f, 1f);
                tall = Motion.Keys(normalized, 0f, 1f, 0.4f, 1.02f, 0.8f, 0.98f, 1f, 1f);
            }
            var stretch = new Vector3(wide, tall, wide);
            // The bottom centre of the stored bounds is the pivot of the stretch. It is converted
            // into the parent's space because position and scale are local.
            var target = new Vector3(puppetBounds.center.x, puppetBounds.min.y, puppetBounds.center.z);
            var floor = hopped.parent != null ? hopped.parent.InverseTransformPoint(target) : target;
            hopped.localScale = Vector3.Scale(hopScale, stretch);
            // The offset from the floor is scaled by the same stretch as the mesh, so the base
            // stays planted while the body squashes. The lift is a fraction of the puppet's
            // height: 0.021 of it for a hop.
            hopped.localPosition = floor + Vector3.Scale(hopPosition - floor, stretch)
                + Vector3.up * rise * puppetBounds.size.y;
            // The final frame ends the hop, which writes back the exact captured transform so that
            // key rounding leaves no drift.
            if (normalized >= 1f) EndHop();
        }

        public void EndHop() {
            // EndHop is safe to call with no hop running; it only resets the markers.
            if (hopped != null) { hopped.localPosition = hopPosition; hopped.localScale = hopScale; }
            hopped = null;
            hopStart = -1f;
            hopFrame = -1;
        }
        /// <summary>Photos have a fixed export size: square, or portrait when chosen.</summary>
        public const int PhotoWidth = 1200;
        public const int SquareHeight = 1200;
        public const int PortraitHeight = 1600;

        /// <summary>
        /// This gives 1200×1200 square or 1200×1600 portrait.
        /// </summary>
        public static Vector2Int PhotoSize(bool portrait) =>
            new Vector2Int(PhotoWidth, portrait ? PortraitHeight : SquareHeight);
        public bool PhotoPortrait { get; set; }

        /// <summary>Choose the creation's finish, keeping the preview and its saved file in step.</summary>
        public void SetFinish(string finish) {
            if (Creation == null) return;
            // The finish is normalised before comparing, so two spellings of the same finish do
            // not mark the work changed.
            finish = CreationFinish.Of(finish);
            if (CreationFinish.Of(Creation.finish) == finish) return;
            Creation.finish = finish;
            if (Canvas == null) return;
            Canvas.Display.SetFloat(CreationFinish.Property, CreationFinish.Value(finish));
            Canvas.MarkChanged();
        }

        /// <summary>One lighting preset: the key direction (travel, object to light), its color and
        /// strength, and the spherical harmonics of the ambient skylight as a scale and tint.</summary>
        public readonly struct LightPreset {
            public readonly Vector3 from;
            public readonly Color color;
            public readonly float intensity;
            public readonly float ambient;
            public readonly Color ambientTint;

            public LightPreset(Vector3 from, Color color, float intensity, float ambient, Color ambientTint) {
                this.from = from;
                this.color = color;
                this.intensity = intensity;
                this.ambient = ambient;
                this.ambientTint = ambientTint;
            }
        }

        /// <summary>The preset for one photo light.</summary>
        public static LightPreset Preset(PhotoLight light) {
            switch (light) {
                case PhotoLight.Daylight:
                    // Daylight scales the ambient by 1.06 with a cool tint. Its blue coefficients
                    // become 1.06 × 1.08 ≈ 1.145 times the authored ones.
                    return new LightPreset(StudioRig.WindowFrom, StudioClock.Balanced(StudioClock.DaylightKelvin, 1f),
                        1.08f, 1.06f, new Color(0.95f, 1f, 1.08f));
                case PhotoLight.Lamp:
                    // The lamp's own shade strikes from its own side, not from the rig's window.
                    return new LightPreset((StudioRig.Default.bulb - StudioRig.Subject).normalized,
                        StudioClock.Balanced(StudioClock.EveningKelvin, StudioClock.LampBalance), 0.9f, 0.82f, new Color(1f, 0.86f, 0.7f));
                default:
                    // Studio is the authored rig itself; scale 1 and a clear colour leave it as built.
                    return new LightPreset(Vector3.zero, Color.clear, 1f, 1f, Color.white);
            }
        }

        /// <summary>Which preset the shared key and ambient are currently wearing; null until one
        /// is named, so the authored values are captured exactly once, before any turn.</summary>
        PhotoLight? litWith;
        Light key;
        bool lightKnown;
        Quaternion keyRotation;
        float keyIntensity;
        Color keyColor;
        SphericalHarmonicsL2 ambientProbe;

        /// <summary>The light the stage currently wears, studio until it is told otherwise.</summary>
        public PhotoLight LightShown => litWith ?? PhotoLight.Studio;

        /// <summary>The shared stage key light.</summary>
        public Light KeyLight { get { KnowLight(); return key; } }

        void KnowLight() {
            // The flag is set before the search, so a scene with no directional light is searched
            // only once. Key then stays null.
            if (lightKnown) return;
            lightKnown = true;
            // The key is the first directional light in this object's scene.
            foreach (var found in Object.FindObjectsByType<Light>(FindObjectsSortMode.None)) {
                if (found.type != LightType.Directional) continue;
                if (found.gameObject.scene != gameObject.scene) continue;
                key = found; break;
            }
            if (key != null) {
                keyRotation = key.transform.rotation;
                keyIntensity = key.intensity;
                keyColor = key.color;
            }
            // The authored probe is captured once. Every preset is scaled from this copy, so
            // switching presets repeatedly never compounds the scale.
            ambientProbe = RenderSettings.ambientProbe;
        }

        void ApplyLight(PhotoLight light) {
            KnowLight();
            // Re-applying the preset already worn does nothing, so Stage can call this every
            // frame.
            if (litWith == light) return;
            litWith = light;
            var preset = Preset(light);
            if (key != null) {
                // The key travels from its authored side: aim the shadowing toward the object, on
                // the same opposite stage angle the gallery and photo share, then scale its colour.
                key.transform.rotation = preset.from == Vector3.zero
                    ? keyRotation : Quaternion.LookRotation(-preset.from, Vector3.up);
                key.intensity = keyIntensity * preset.intensity;
                key.color = preset.color == Color.clear ? keyColor : preset.color;
            }
            var probe = ambientProbe;
            // SphericalHarmonicsL2 holds 9 coefficients per colour channel. Rows 0, 1 and 2 are
            // red, green and blue.
            for (int i = 0; i < 9; i++) {
                probe[0, i] *= preset.ambient * preset.ambientTint.r;
                probe[1, i] *= preset.ambient * preset.ambientTint.g;
                probe[2, i] *= preset.ambient * preset.ambientTint.b;
            }
            RenderSettings.ambientProbe = probe;
        }

        /// <summary>Put the stage light back where it was authored.</summary>
        void OnDisable() {
            // If the light was never read, nothing was changed, so there is nothing to restore.
            if (lightKnown) ApplyLight(PhotoLight.Studio);
        }

        /// <summary>A photo frame at the export size, cropped as the photo booth shows it.</summary>
        public Texture2D RenderPhoto(bool portrait) {
            var size = PhotoSize(portrait);
            // Render returns a texture the caller owns; it is released in the finally block on
            // every path.
            var target = Render(size.x, size.y, UI.PhotoCrop(portrait));
            var previous = RenderTexture.active;
            var photo = new Texture2D(size.x, size.y, TextureFormat.RGB24, false);
            try {
                RenderTexture.active = target;
                photo.ReadPixels(new Rect(0, 0, size.x, size.y), 0, 0);
                photo.Apply();
                return photo;
            } catch {
                // The texture is destroyed only on failure. On success the caller owns it.
                Object.Destroy(photo);
                throw;
            } finally {
                RenderTexture.active = previous;
                PaintCanvas.Release(target);
            }
        }

        public byte[] CapturePhoto(bool portrait) {
            var photo = RenderPhoto(portrait);
            // Only the PNG bytes leave this method, so the texture is destroyed here.
            try { return photo.EncodeToPNG(); }
            finally { Object.Destroy(photo); }
        }

        /// <summary>Put the photo on the clipboard; a refusal is reported to the player.</summary>
        public void CopyPhoto() {
            // Only the exception types listed below are turned into a status message; anything
            // else propagates.
            try {
                var photo = RenderPhoto(PhotoPortrait);
                try {
                    PhotoClipboard.Copy(photo.EncodeToPNG(), photo.GetPixels32(), photo.width, photo.height);
                } finally { Object.Destroy(photo); }
                UI.Toast(Phrase.Of("status.photo_copied"));
            } catch (System.Exception error)
                when (error is System.InvalidOperationException
                    or System.PlatformNotSupportedException
                    or System.ArgumentException or System.OutOfMemoryException
                    or System.DllNotFoundException or System.EntryPointNotFoundException
                    or UnityException) {
                Say("status.photo_copy_failed", "detail", Loc.Problem(error));
                Debug.LogWarning("Copy to clipboard failed: " + error.Message);
            }
        }

        /// <summary>Replace a camera projection with the exact trapezoid shown by a centered crop.</summary>
        public static Matrix4x4 CropProjection(Matrix4x4 projection, Rect crop) {
            // The crop is a rectangle in 0..1 viewport fractions, and this matrix stretches it to
            // fill clip space. Clip x becomes sx·x + m03·w, so after the divide NDC x becomes sx·x
            // + m03. For a centred crop with x = 0.25 and width = 0.5, sx = 2 and m03 = 0:
            // viewport 0.25 (NDC −0.5) lands on −1, and 0.75 lands on +1.
            float sx = 1f / crop.width;
            float sy = 1f / crop.height;
            Matrix4x4 viewport = Matrix4x4.identity;
            viewport.m00 = sx;
            // The offset term is zero for any crop centred on 0.5, so only an off-centre crop
            // shifts the picture.
            viewport.m03 = -(2f * crop.x + crop.width - 1f) * sx;
            viewport.m11 = sy;
            viewport.m13 = -(2f * crop.y + crop.height - 1f) * sy;
            return viewport * projection;
        }

        /// <summary>The poses the shown puppet's mesh supplies, authored one first.</summary>
        public List<string> Poses => PuppetPoses.Of(Canvas?.Mesh);

        /// <summary>The pose the photo booth would print, clamped to what the mesh supplies.</summary>
        public string PhotoPose => Creation != null && Canvas != null
            ? PuppetPoses.Shown(Canvas.Mesh, Creation.pose) : PuppetPoses.Neutral;

        /// <summary>The pose on the stage, which trails <see cref="PhotoPose"/> while it travels so
        /// the change reads as movement rather than substitution.</summary>
        public string PoseShown => poseBlend?.Pose ?? PuppetPoses.Neutral;
        /// <summary>How far the displayed puppet has traveled between its two shapes.</summary>
        public float PoseWeight => poseBlend?.Weight ?? 0f;
        /// <summary>True while the stage has not yet arrived at the chosen pose.</summary>
        public bool PoseMoving => poseTarget != null;
        /// <summary>The mesh the photo booth should snapshot on any frame: the shared blended form
        /// while posing, nothing otherwise. The canvas's own mesh stays authored.</summary>
        public Mesh PuppetDrawn => poseBlend?.Drawn;

        /// <summary>Stand the puppet in <paramref name="pose"/>. The update travels with the mesh on
        /// <see cref="CreationMetadata.pose"/>, so no undo point is recorded: choosing a pose is the
        /// way the player renders, not part of the drawing.</summary>
        public void SetPose(string pose) {
            if (Creation == null || Canvas == null) return;
            pose = PuppetPoses.Shown(Canvas.Mesh, pose);
            if (PhotoPose == pose) return;
            Creation.pose = pose;
            Canvas.MarkChanged();
            StagePose();
        }

        /// <summary>A fresh canvas gets a fresh pose blend.</summary>
        void AttachPose() {
            DetachPose();
            if (Canvas != null) poseBlend = new PoseBlend(Canvas.Transform.GetComponent<MeshFilter>(), Canvas.Mesh);
        }

        void DetachPose() {
            poseBlend?.Dispose();
            poseBlend = null;
            poseTarget = null;
        }

        /// <summary>Move toward the chosen pose. Only the photo booth is posed: the gallery keeps
        /// every puppet in the same neutral stance, and the Atelier leaves the puppet as the player
        /// shaped it. Reduced motion snaps already there.</summary>
        void StagePose() {
            if (poseBlend == null) return;
            string reach = State == AppScreen.Photo ? PhotoPose : PuppetPoses.Neutral;
            if (State != AppScreen.Photo || ReducedMotion) { poseTarget = null; poseBlend.Show(reach, 1f); return; }
            if (poseBlend.Pose == reach && (reach == PuppetPoses.Neutral || poseBlend.Weight >= 1f)) { poseTarget = null; return; }
            // A fresh choice restarts its own travel but keeps the shape already seen, so changing
            // one's mind now hands over wherever the puppet had reached rather than where it was
            // headed. The outgoing pose then eases out before the newcomer rises.
            if (poseTarget != reach) {
                poseTarget = reach;
                if (poseBlend.Pose != reach) poseClock = 0f;
            }
        }

        void TickPose() {
            if (poseBlend == null || poseTarget == null) return;
            float elapsed = Time.unscaledDeltaTime * 1000f;
            string shown = poseBlend.Pose;
            if (State != AppScreen.Photo) { StagePose(); return; }
            if (shown != PuppetPoses.Neutral && shown != poseTarget) {
                float weight = poseBlend.Weight - elapsed / PoseOutMilliseconds;
                poseBlend.Show(shown, Mathf.Max(0f, weight));
                if (weight <= 0f) poseClock = 0f;
                return;
            }
            if (poseTarget == PuppetPoses.Neutral) { poseTarget = null; return; }
            poseClock += elapsed;
            float travel = Mathf.Clamp01(poseClock / PoseMilliseconds);
            if (travel >= 1f) { poseBlend.Show(poseTarget, 1f); poseTarget = null; return; }
            poseBlend.Show(poseTarget, Mathf.Max(0.001f, Motion.Spring(travel)));
        }

        /// <summary>How long a pose takes to arrive, and how quickly the puppet leaves one.</summary>
        public const float PoseMilliseconds = 450f, PoseOutMilliseconds = 200f;
        PoseBlend poseBlend;
        string poseTarget;
        float poseClock;

        AppleReviewPolicy reviewPolicy;
        int reviewStrokes;
        bool reviewBreak;
        int reviewInteraction;

        /// <summary>Automatic review eligibility uses wall-clock dates rather than Time.time, which
        /// can stop while an app is suspended across its eligibility date.</summary>
        static long ReviewNow => System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>Start the automatic review counter only for a direct player session on a store
        /// that supports it; verification passes and isolated tests never start it.</summary>
        void StartReviews(bool verification) {
            // Verification runs, isolated roots, stores other than Apple and unavailable reviews
            // all leave reviewPolicy null, which turns every later review step into a no-op.
            if (verification || IsolatedRoot != null || Reviews.Store != ReviewStore.Apple || !Reviews.Available) return;
            string local = Path.Combine(Path.GetDirectoryName(Store.Root), "AppleReview.json");
            try {
                reviewPolicy = new AppleReviewPolicy(File.Exists(local) ? File.ReadAllText(local) : null, ReviewNow,
                    json => {
                        string next = local + ".tmp";
                        File.WriteAllText(next, json);
                        // The policy file is written beside the store root through a temporary
                        // file. File.Replace requires an existing target, so the first write is a
                        // Move instead.
                        if (File.Exists(local)) File.Replace(next, local, null); else File.Move(next, local);
                    });
            } catch (System.Exception error) {
                Debug.LogWarning("Automatic reviews disabled: " + error.Message);
            }
        }

        /// <summary>Called after a painting session with the existing save state. A stroke count
        /// alone cannot prove durable persistence, so no request can be queued before the app has
        /// already observed a usable save.</summary>
        void ReviewAfterPainting() {
            // At least 10 strokes are required, counted only by RecordStroke. Fills and other
            // actions do not count. The work must also be fully saved, with the last save not
            // failed.
            if (reviewPolicy == null || reviewBreak || reviewStrokes < 10
                || Saving.Dirty || Saving.State == SaveState.Failed) return;
            // The break is marked before the policy is told, so this code reports at most one
            // completed session per run, even if the call throws.
            reviewBreak = true;
            try { reviewPolicy.CompletedSession(ReviewNow); }
            catch (System.Exception error) {
                // A policy that throws is dropped, which disables automatic reviews for the rest
                // of the run.
                reviewPolicy = null;
                Debug.LogWarning("Automatic reviews disabled: " + error.Message);
                return;
            }
            if (reviewPolicy.Eligible(ReviewNow, Application.version)) StartCoroutine(ReviewAtQuietBreak(false));
        }

        /// <summary>A direct action can preempt a scheduled prompt even before it changes puppet,
        /// screen, pose, finish, brush, undo/redo, display, dialogs, or camera.</summary>
        public void InterruptReview() => reviewInteraction++;

        static readonly System.Func<float> reviewTime = () => Time.realtimeSinceStartup;
        System.Func<bool> reviewFocused = () => Application.isFocused;
        static readonly System.Action nativeReview = AppleReviewNative.Request;

        /// <summary>Hold until no puppet, dialog, save, manipulation, or preview interaction has
        /// occurred for two unscaled seconds. Any new input restarts the wait.</summary>
        bool ReviewQuiet(int interaction, float handled) {
            // The snapshot must match exactly. Any interrupt, any camera handling, losing focus or
            // leaving the Menu ends the wait. It does not postpone it.
            return interaction == reviewInteraction && State == AppScreen.Menu && reviewFocused()
                && !Input.IsPainting && Orbit.HandledAt == handled
                && Reviews?.Store == ReviewStore.Apple && Reviews.Available
                && !Saving.Dirty && !SaveInFlight && Saving.State != SaveState.Failed
                && UI != null && !UI.DialogOpen && !UI.SettingsOpen && !UI.ColorsOpen && !UI.TourOpen;
        }

        System.Collections.IEnumerator ReviewAtQuietBreak(bool approved) {
            // Both the interaction count and the camera handling time are captured once, so the
            // quiet check compares them against this moment.
            int interaction = reviewInteraction;
            // Real time since startup is used, so a paused or scaled timeScale cannot stretch or
            // shrink the two seconds.
            float until = reviewTime() + 2f;
            float handled = Orbit.HandledAt;
            while (true) {
                if (!ReviewQuiet(interaction, handled)) yield break;
                if (reviewTime() >= until) break;
                yield return null;
            }
            // Eligibility is checked again after the wait, because a settings review may have
            // recorded one in the meantime.
            if (reviewPolicy?.Eligible(ReviewNow, Application.version) != true) yield break;
            if (!approved) {
                // The first pass goes through the in-app gate. Approving it starts a second pass,
                // which waits two quiet seconds again before the native request.
                UI.NativeReviewGate(() => StartCoroutine(ReviewAtQuietBreak(true)));
                yield break;
            }
            try { reviewPolicy.Request(ReviewNow, Application.version, nativeReview); }
            catch (System.Exception error) { reviewPolicy = null; Debug.LogWarning("Automatic reviews disabled: " + error.Message); }
        }

        /// <summary>Settings exposes the player-controlled review; the platform counter must not add
        /// another prompt during the same eligibility window.</summary>
        public void SuppressNativeReview() {
            try { reviewPolicy?.Record(ReviewNow, Application.version); }
            catch (System.Exception error) { reviewPolicy = null; Debug.LogWarning("Automatic reviews disabled: " + error.Message); }
        }

        /// <summary>A snapshot's paint and its thumbnail each cost a render target at the canvas
        /// resolution. They are read once the GPU has finished, on a worker, and the main thread
        /// never blocks on either a readback or the encode and disk work.</summary>
        SaveJob saveJob;
        /// <summary>
        /// At most one snapshot is in flight. AutoSave only polls while one exists.
        /// </summary>
        public bool SaveInFlight => saveJob != null;

        /// <summary>Where writing things down goes, if anywhere. A test that stages a save sets a
        /// directory here before the app starts, and the whole store lives under it.</summary>
        public static string IsolatedRoot;

        /// <summary>The folder the player can see: Exports and Photos live there.</summary>
        string visibleRoot;
        public string ExportDirectory => Path.Combine(visibleRoot, "Exports");

        void OpenStores(bool verification) {
            smoke = verification;
            studioBackground = View.backgroundColor;
            if (verification) {
                visibleRoot = PlayerSmoke.EvidenceDirectory;
                Store = new CreationStore(Path.Combine(visibleRoot, "player-saves"));
                Shelf = new ColorShelf(Path.Combine(Store.Root, "Palette.json"));
                return;
            }
            string root;
            if (IsolatedRoot != null) {
                root = visibleRoot = IsolatedRoot;
            } else if (Application.platform == RuntimePlatform.Android) {
                visibleRoot = SaveFolders.Visible;
                root = SaveFolders.Settle();
            } else {
                visibleRoot = Application.persistentDataPath;
                LegacySaves.Adopt(visibleRoot);
                root = Application.platform == RuntimePlatform.IPhonePlayer
                    ? LegacySaves.Hide(visibleRoot, out _) : visibleRoot;
            }
            Store = new CreationStore(Path.Combine(root, "Creations"));
            Shelf = new ColorShelf(Path.Combine(root, "Palette.json"));
        }

        void AutoSave() {
            if (saveJob != null) {
                // The autosave notice is shown only when the joined job succeeds. A failure is
                // reported inside EndSave.
                if (saveJob.Finished && EndSave()) UI?.Autosaved();
                return;
            }
            if ((State != AppScreen.Atelier && State != AppScreen.Photo) || Input.IsPainting)
                return;
            // WebGL waits only 1 s of idle time; other platforms wait SaveTracker.Idle.
            if (Saving.Due(Time.unscaledTime, Application.platform == RuntimePlatform.WebGLPlayer ? 1f : SaveTracker.Idle))
                StartSave();
        }

        /// <summary>Put a snapshot on a worker, or return false with its failure already reported.
        /// Capturing both layers, the base and the strokes, still happens here on the main thread:
        /// the caller may clear the layer the moment this returns, and the worker only copies bytes.</summary>
        bool StartSave() {
            RenderTexture thumbnail = null;
            try {
                // The base colour is copied into the metadata before the copy is taken, so the
                // saved document carries the canvas's current base.
                Creation.baseColor = Canvas.BaseColor;
                thumbnail = RenderThumbnail();
                var document = Creation.Copy();
                document.name = CreationStore.CleanName(document.name);
                // The version is captured now. Strokes made while the worker runs keep the work
                // dirty after Saved(job.Version).
                saveJob = new SaveJob(document, Saving.Capture(), Canvas.Texture, thumbnail,
                    (m, paint, small) => { Store.Save(m, paint, small); Store.Remember(m.id); });
                return true;
            } catch (System.Exception error) {
                // Once the job exists it owns the thumbnail. Before that, this code must release
                // it.
                if (saveJob == null && thumbnail != null) PaintCanvas.Release(thumbnail);
                Fail(Loc.Problem(error), error.Message);
                return false;
            }
        }

        bool EndSave() {
            var job = saveJob;
            // The field is cleared before joining, so a later CompleteSave never joins the same
            // job twice.
            saveJob = null;
            job.Complete();
            if (job.Error != null) { Fail(job.Problem, job.Error); return false; }
            Saving.Saved(job.Version);
            SaveProblem = null;
            // "unsaved" appears here when strokes arrived after the snapshot was captured.
            Say(Saving.Dirty ? "status.unsaved" : "status.saved");
            return true;
        }

        /// <summary>Join a snapshot already in flight so its registration is not left dangling.</summary>
        void CompleteSave() {
            if (saveJob != null) EndSave();
        }

        void Fail(Phrase problem, string detail) {
            Saving.Failed(Time.unscaledTime, detail);
            SaveProblem = problem;
            Say("status.save_failed");
            Debug.LogError("Could not save: " + detail + " Autosave retries in "
                + SaveTracker.Delay(Saving.Failures) + " s.");
        }

        [UnityEngine.Scripting.Preserve]
        /// <summary>The page is being hidden: end input and save what is open.</summary>
        public void SaveBeforePageHide() { Input?.End(); TrySave(); }

        /// <summary>While the page's close confirmation is up, input and the UI are disabled; their
        /// earlier states are kept so a cancelled close can restore them.</summary>
        bool webClosing, inputBeforeClose, uiBeforeClose;
        Color studioBackground;

        [UnityEngine.Scripting.Preserve]
        /// <summary>The page is closing: freeze input and the UI, save, and report the result.</summary>
        public void SaveBeforeWebClose() {
            // Repeated close notices are ignored until a cancel, so the saved enabled states are
            // not overwritten with the disabled ones.
            if (webClosing) return;
            webClosing = true;
            inputBeforeClose = Input != null && Input.enabled;
            uiBeforeClose = UI != null && UI.document.rootVisualElement.enabledSelf;
            Input?.End();
            if (Input != null) Input.enabled = false;
            if (UI != null) UI.document.rootVisualElement.SetEnabled(false);
            WebPlayer.CloseSaved(TrySave());
        }

        [UnityEngine.Scripting.Preserve]
        /// <summary>The close was cancelled: give input and the UI back as they were.</summary>
        public void CancelWebClose() {
            if (!webClosing) return;
            webClosing = false;
            if (Input != null) Input.enabled = inputBeforeClose;
            if (UI != null) UI.document.rootVisualElement.SetEnabled(uiBeforeClose);
        }

        public bool TrySave() {
            // With no canvas there is nothing to lose, so the save counts as successful.
            if (Canvas == null) return true;
            // The join comes first because a finished job can clear the dirty flag. A second
            // snapshot is then taken only if the work is still dirty.
            CompleteSave();                              // join, and register, a snapshot still in flight
            return !Saving.Dirty || (StartSave() && EndSave());
        }

        /// <summary>Leaving the Atelier or the photo booth saves first; if that fails, the player
        /// chooses between retrying and discarding.</summary>
        bool Leave(AppScreen screen) {
            if (State != AppScreen.Atelier && State != AppScreen.Photo) return true;
            // Moving between the Atelier and the photo booth never saves. Leaving either one for
            // any other screen requires a successful save.
            if (screen == AppScreen.Atelier || screen == AppScreen.Photo || TrySave()) return true;
            // Retry calls Show again, which attempts the save again. Discard reverts the work
            // first and then navigates.
            UI.CannotSave(false, () => Show(screen), () => { Discard(); Show(screen); });
            return false;
        }

        void Discard() {
            CompleteSave();
            // If the creation's doll is no longer in the catalog, the first catalog puppet is
            // used.
            var puppet = catalog.Find(Creation.dollId) ?? catalog.puppets[0];
            // Discard reloads the last stored version. A creation never stored, or one that fails
            // to load, is replaced by a fresh puppet.
            if (!Store.Has(Creation.id) || !Load(Creation.id, out _)) NewPuppet(puppet);
            Saving.Saved();
            SaveProblem = null;
            Say("status.left_unsaved");
        }

        /// <summary>A native quit asks only after the library has been brought current; if the write
        /// still fails, the player may choose the loss again.</summary>
        bool quitAnyway;

        /// <summary>A verified pass must be allowed to exit once its evidence has been written.</summary>
        bool smoke;
        public bool QuitRequested() {
            // quitAnyway is checked first so a confirmed loss skips another save attempt. A
            // verification pass may quit even after a failed save.
            if (quitAnyway || TrySave() || smoke) return true;
            UI.CannotSave(true, Application.Quit, () => { quitAnyway = true; Application.Quit(); }, null);
            return false;
        }

        void OnApplicationQuit() {
            // A confirmed loss only joins the save in flight; otherwise the work is saved once more.
            if (quitAnyway) CompleteSave(); else TrySave();
            PlatformRuntime.HideWindowForQuit();
        }

        /// <summary>Write the current work where the player can find it. A named directory only: the
        /// record filename may never become a directory name.</summary>
        public string ExportCopy() {
            // Invalid filename characters are stripped after cleaning. A name left empty, even
            // after the 40-grapheme cut, becomes "Puppet". The local time stamp always keeps
            // folder names distinct to the second.
            var work = string.Concat(CreationStore.CleanName(Creation.name).Split(Path.GetInvalidFileNameChars())).Trim();
            work = Graphemes.Cut(work, 40).Trim();
            work = (work.Length > 0 ? work : "Puppet") + " "
                + System.DateTime.Now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture);
            // Where downloads are used, the same export goes out as a zip named after the folder
            // it would have had.
            if (PhotoShare.Downloads) {
                work += ".zip";
                WebPlayer.Download(ExportCopyArchive(), work, "application/zip");
                return work;
            }
            var folder = Path.Combine(ExportDirectory, work);
            Directory.CreateDirectory(ExportDirectory);
            WriteExport((document, paint, small) => CreationStore.Export(document, paint, small, folder));
            return folder;
        }

        /// <summary>Where no folder can be written, the same export is offered as one archive.</summary>
        public byte[] ExportCopyArchive() {
            byte[] archive = null;
            WriteExport((document, paint, small) => archive = CreationStore.ExportArchive(document, paint, small));
            return archive;
        }

        void WriteExport(System.Action<CreationMetadata, byte[], byte[]> write) {
            var document = Creation.Copy();
            document.baseColor = Canvas.BaseColor;
            document.name = CreationStore.CleanName(document.name);
            // The thumbnail is read at once, while its target still holds this snapshot; a later
            // stroke must not re-render this export's picture.
            var job = new SaveJob(document, Saving.Version, Canvas.Texture, RenderThumbnail(), write);
            // Joining here makes the export synchronous. A failure is rethrown as an IOException
            // that carries its localisation phrase.
            job.Complete();
            if (job.Error != null)
                throw new IOException(job.Error) { Data = { ["l10n-phrase"] = job.Problem } };
        }

        /// <summary>The shelf image: a picture of the puppet, not of the app.</summary>
        RenderTexture RenderThumbnail() {
            // The hop is ended first so the thumbnail shows the puppet at rest.
            EndHop();
            var cameraTransform = View.transform;
            var viewPosition = cameraTransform.position;
            var viewRotation = cameraTransform.rotation;
            var background = View.backgroundColor;
            bool shown = puppet.activeSelf;

            // Fit the puppet's bounds, seen from the authored front pitch, into the square frame.
            var front = Quaternion.Euler(catalog.Find(Creation.dollId)?.frontPitch ?? 8f, 0f, 0f);
            var inverse = Quaternion.Inverse(front);
            var half = Vector3.zero;
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2) {
                        // Each bounding-box corner is rotated into the camera's frame. half
                        // collects the largest extent per camera axis.
                        var corner = inverse * Vector3.Scale(puppetBounds.extents, new Vector3(x, y, z));
                        half = Vector3.Max(half,
                            new Vector3(Mathf.Abs(corner.x), Mathf.Abs(corner.y), Mathf.Abs(corner.z)));
                    }
            const float ThumbnailMargin = 1.12f;
            // Render targets are square, so horizontal and vertical fields of view match. Fitting
            // the larger of x and y with a 12% margin, then adding half.z, puts the front face at
            // the fit distance. With half = (0.5, 0.5, 0.3) and a field of view of 60°, the
            // distance is 0.5 × 1.12 / 0.577 + 0.3 ≈ 1.27.
            float distance = (Mathf.Max(half.x, half.y) * ThumbnailMargin
                / Mathf.Tan(View.fieldOfView * 0.5f * Mathf.Deg2Rad)) + half.z;
            cameraTransform.SetPositionAndRotation(
                puppetBounds.center - front * Vector3.forward * distance, front);
            View.backgroundColor = studioBackground;
            puppet.SetActive(true);
            if (studio != null) studio.SetActive(true);
            Shelves?.Show(false);
            if (photoFloor != null) photoFloor.SetActive(false);
            // The photo floor is hidden for the thumbnail and the shared backdrop tinted.
            var block = (Vector4)studioBackground.linear; block.w = 0f;
            Shader.SetGlobalVector(StudioBackdropId, block);

            // Save images use the front-lit mesh in its neutral model orientation. Capture PNG does
            // not call this method.
            Canvas.Display.SetFloat("_Neutral", 0f);
            ApplyLight(PhotoLight.Studio);
            Lights?.Hold();

            var filter = Canvas.Transform.GetComponent<MeshFilter>();
            var drawn = filter.sharedMesh;
            // The authored mesh is drawn, not the posed blend, so the shelf image is the same in
            // every pose.
            filter.sharedMesh = Canvas.Mesh;
            try { return Render(ThumbnailSize, ThumbnailSize); }
            finally {
                filter.sharedMesh = drawn;
                cameraTransform.SetPositionAndRotation(viewPosition, viewRotation);
                View.backgroundColor = background;
                puppet.SetActive(shown);
                // The neutral flag and the mesh are restored before Stage, which re-applies the
                // studio, shelves, floor, backdrop and light for the current screen.
                Canvas.Display.SetFloat("_Neutral", Neutral ? 1f : 0f);
                Lights?.Release();
                Stage();
            }
        }

        public const int ThumbnailSize = 256;

        RenderTexture scratch, fullTexture;

        /// <summary>Render the view into a new texture of the given size. A crop passes its own
        /// projection; otherwise the camera takes the target's aspect.</summary>
        internal RenderTexture Render(int width, int height, Rect? crop = null) {
            // The intermediate target follows the pipeline's MSAA count, with a minimum of 1.
            int antiAliasing = GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset asset
                ? Mathf.Max(1, asset.msaaSampleCount) : 1;
            var projection = crop is { } region
                ? CropProjection(Matrix4x4.Perspective(View.fieldOfView, View.aspect,
                    View.nearClipPlane, View.farClipPlane), region) : (Matrix4x4?)null;
            Input.HideCursor();
            var drawn = View.targetTexture;
            var active = RenderTexture.active;
            // The scene lands here first; it stays attached to the camera until after the copy.
            var picture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32) { antiAliasing = antiAliasing };
            // The returned frame has no depth and no MSAA. The blit resolves the multisampled
            // picture into it.
            var frame = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            try {
                View.targetTexture = picture;
                if (projection is { } matrix) View.projectionMatrix = matrix;
                else View.aspect = width / (float)height;
                RenderPipeline.SubmitRenderRequest(View,
                    new UniversalRenderPipeline.SingleCameraRequest { destination = picture });
                UnityEngine.Graphics.Blit(picture, frame);
                return frame;
            } catch {
                PaintCanvas.Release(frame);
                throw;
            } finally {
                // The camera's target, projection, aspect and the active texture are all restored
                // whether rendering succeeds or fails. The picture is always destroyed.
                View.targetTexture = drawn;
                if (projection != null) View.ResetProjectionMatrix();
                View.ResetAspect();
                RenderTexture.active = active;
                picture.Release();
                Object.Destroy(picture);
            }
        }

        /// <summary>The full frame as PNG.</summary>
        public byte[] Capture(int width, int height) {
            var target = Render(width, height);
            var previous = RenderTexture.active;
            var photo = new Texture2D(width, height, TextureFormat.RGB24, false);
            try {
                RenderTexture.active = target;
                photo.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                photo.Apply();
                return photo.EncodeToPNG();
            } finally {
                RenderTexture.active = previous;
                PaintCanvas.Release(target);
                Object.Destroy(photo);
            }
        }

        public PaintCanvas Canvas { get; private set; }
        public CreationMetadata Creation { get; private set; }
        public CreationStore Store { get; private set; }
        public ColorShelf Shelf { get; private set; }
        public StudioShelves Shelves { get; private set; }
        public StudioLights Lights { get; private set; }

        /// <summary>Tips. By default it is the storefront the player sees, and a test may substitute
        /// a recorder before Start: nothing the suite does may pay for anything.</summary>
        public TipJar Tips { get; private set; }

        public void UseTips(TipJar jar) {
            // Passing null or the jar already in use does nothing. Otherwise the old jar is
            // disposed before the new one opens.
            if (jar == null || jar == Tips) return;
            Tips?.Dispose();
            Tips = jar;
            Tips.Open();
        }

        /// <summary>Only automatic reviews depend on this test seam.</summary>
        public StoreReview Reviews { get; private set; }

        public void UseReviews(StoreReview review) => Reviews = review;

        public AppScreen State { get; private set; } = AppScreen.Menu;

        /// <summary>A line the player reads on the Menu. Phrases rather than strings, so a status
        /// re-states itself when the language changes.</summary>
        public Phrase StatusPhrase { get; private set; } = Phrase.Of("status.welcome");
        public string Status {
            get => StatusPhrase.Text;
            // A literal phrase keeps this exact text and is not re-translated when the language
            // changes.
            set => StatusPhrase = Phrase.Literal(value);
        }
        public void Say(Phrase message) => StatusPhrase = message;
        public void Say(string key, params object[] args) => StatusPhrase = Phrase.Of(key, args);
        public void Toast(Phrase message) => UI.Toast(message);
        public void BackNavigation() => Show(AppScreen.Menu);
        public Phrase SaveProblem { get; private set; }
        public bool Ready { get; private set; }
        public string LastPhoto { get; private set; }
        public string PhotoDirectory => Path.Combine(visibleRoot ?? SaveFolders.Visible, "Photos");
        public SaveTracker Saving { get; } = new SaveTracker();
        /// <summary>Which light the photo booth stands the puppet under.</summary>
        public PhotoLight PhotoLighting { get; set; } = PhotoLight.Studio;
        public BrushSettings Brush = new BrushSettings();
        public float Sound = 0.3f;
        public float Music = 0.08f;
        public int NewResolution = 2048;

        public PuppetCatalog catalog;
        public Camera View;
        public OrbitCamera Orbit;
        public PaintInput Input;
        public AtelierUI UI;
        public GameObject studio;
        public bool ReducedMotion;
        public bool Neutral;
        GameObject puppet;
        GameObject photoFloor;
        Bounds puppetBounds;
        Material floorMaterial;
        AudioSource feedback;
        BackgroundMusic music;
        AudioClip tap;

        void Start() {
            bool smoke = PlayerSmoke.Requested;
            if (smoke) Application.runInBackground = true;
            Loc.Start(PlatformRuntime.Arguments,
                allowBefore: smoke && !PlayerSmoke.DeviceSessionRequested,
                trusted: IsolatedRoot != null);
            OpenStores(smoke);
            // The stored resolution is clamped by CanvasResolution before use.
            NewResolution = PlayerPrefs.GetInt("resolution", PlatformRuntime.DefaultResolution(PlatformRuntime.Mobile));
            ReducedMotion = PlayerPrefs.GetInt("reducedMotion", 0) == 1;
            Sound = PlayerPrefs.GetFloat("sound", 0.3f);
            Music = PlayerPrefs.GetFloat("music", 0.08f);
            NewResolution = PlatformRuntime.CanvasResolution(NewResolution, PlatformRuntime.Mobile);
            Orbit.view = View; Input.app = this; UI.app = this;
            UseTips(UnityTipStore.Create(smoke && !PlayerSmoke.StoreKitTestRequested));
            Reviews = StoreReview.Create();
            StartReviews(smoke);
            var graphics = PlatformRuntime.GraphicsProblem();
            if (graphics != null) {
                Say(graphics); UI.Fatal(graphics); return;
            }
            if (PlatformRuntime.Mobile) Application.targetFrameRate = 30;
            SetupSound();
            CreatePhotoFloor();
            // A fresh puppet is built first, so a failed reopen still leaves a canvas on screen.
            if (!NewPuppet(catalog.puppets[0])) { UI.Fatal(StatusPhrase); return; }
            string opened = Store.LastCreationId;
            if (opened != null) Open(opened);
            Show(AppScreen.Menu);
            // Lights and shelves are created after the first Show, so everything that touches them
            // treats them as possibly null.
            Lights = new StudioLights(this, PlatformRuntime.Mobile);
            Shelves = new StudioShelves(this, PlatformRuntime.ShelfPreview(PlatformRuntime.Mobile, SystemInfo.systemMemorySize));
            Ready = true;
            // The quit hook is registered only once startup succeeds. An earlier return never
            // installs it.
            Application.wantsToQuit += QuitRequested;
            if (smoke) gameObject.AddComponent<PlayerSmoke>();
        }

        public void Show(AppScreen screen) {
            // Every navigation counts as interaction and cancels a pending review wait.
            InterruptReview();
            Input.End(); Input.HideCursor();
            // A failed save keeps the current screen; the save dialog decides what happens next.
            if (!Leave(screen)) return;
            if (screen != State) StopSway();
            if (State is AppScreen.Gallery or AppScreen.Selection) {
                // Leaving either gallery screen frames the whole puppet from the front again.
                if (screen != State) {
                    Orbit.Frame(puppetBounds, catalog.Find(Creation.dollId)?.frontPitch ?? 8f);
                    Orbit.SetView("Front");
                }
            }
            State = screen;
            StagePose();
            UI.Build();
            // The puppet is hidden on the gallery screens and shown on every other screen.
            puppet?.SetActive(screen != AppScreen.Gallery && screen != AppScreen.Selection);
            if (screen == AppScreen.Menu) ReviewAfterPainting();
        }

        public bool NewPuppet(PuppetDefinition definition) {
            try {
                var (model, canvas) = Build(definition, NewResolution, null, default);
                Swap(model, canvas, CreationStore.New(definition, NewResolution));
                Say("status.fresh");
                return true;
            } catch (System.Exception error) {
                Say("status.new_failed", "detail", Loc.Problem(error));
                Debug.LogWarning("Could not start a new puppet: " + error.Message);
                return false;
            }
        }

        (GameObject model, PaintCanvas canvas) Build(PuppetDefinition definition, int resolution,
            UnityEngine.Texture2D paint, Color baseColor) {
            GameObject model = null;
            PaintCanvas canvas = null;
            try {
                model = Object.Instantiate(definition.prefab);
                model.name = "Active " + definition.displayName;
                var filter = model.GetComponentInChildren<MeshFilter>();
                filter.gameObject.layer = 8;
                // An existing MeshCollider is reused. Either way it is given the filter's shared
                // mesh, so raycasts hit the same shape.
                var collider = filter.GetComponent<MeshCollider>() ?? filter.gameObject.AddComponent<MeshCollider>();
                collider.sharedMesh = filter.sharedMesh;
                canvas = new PaintCanvas(filter, definition.regions, catalog.ceramic, catalog.brush, catalog.maps, resolution);
                if (paint != null) canvas.Load(paint, baseColor);
                filter.GetComponent<MeshRenderer>().sharedMaterial = canvas.Display;
                return (model, canvas);
            } catch {
                canvas?.Dispose();
                // Destroy takes effect at the end of the frame, so the model is deactivated first
                // to keep it out of this frame.
                if (model != null) { model.SetActive(false); Object.Destroy(model); }
                throw;
            }
        }

        void Swap(GameObject next, PaintCanvas canvas, CreationMetadata creation) {
            DisposePuppet();
            puppet = next; Canvas = canvas; Brush.canvasResolution = canvas.Resolution;
            Creation = creation;
            AttachPose(); StagePose();
            Saving.Saved();
            // A locked region belongs to one puppet's layout. A new canvas must always treat a fresh brush
            // as free by default; explicitly resuming Lock regions then protects the new puppet's areas.
            Brush.lockedRegion = 0; Brush.lockRegion = false;
            Canvas.Changed += () => {
                Saving.Changed(Time.unscaledTime);
                if (Saving.State == SaveState.Unsaved) Say("status.unsaved");
            };
            // Derive the shared fit from the puppet's own renderer and its gallery pitch.
            puppetBounds = Canvas.Transform.GetComponent<MeshRenderer>().bounds;
            Orbit.Frame(puppetBounds, catalog.Find(Creation.dollId)?.frontPitch ?? 8f);
            Orbit.SetView("Front");
        }

        /// <summary>Open a creation and put it on screen. A creation made before an update stays
        /// editable: its own version is what its picture is laid over.</summary>
        public bool Open(string id) {
            if (!Load(id, out bool moved)) return false;
            Show(AppScreen.Atelier);
            // Migrated work is saved at once. The "moved" status replaces the load status only if
            // that save succeeds.
            if (moved && TrySave()) Say("status.moved",
                "blank", Loc.PuppetPhrase(catalog.Find(Creation.dollId)));
            return true;
        }

        bool Load(string id, out bool moved) {
            moved = false;
            Texture2D image = null;
            try {
                var stored = Store.Load(id);
                var definition = catalog.Find(stored.metadata.dollId);
                if (definition == null) throw Loc.Mark(new InvalidDataException(
                    "This creation's puppet is not in this version of the game. Its files are preserved."),
                    "error.missing_puppet");
                var paint = stored.Paint;
                // A creation is "moved" when either the model version or the UV version differs
                // from the current definition.
                moved = definition.modelVersion != stored.metadata.modelVersion
                    || definition.uvVersion != stored.metadata.uvVersion;
                if (moved) {
                    var legacy = definition.Legacy(stored.metadata.modelVersion, stored.metadata.uvVersion);
                    if (legacy == null) throw Loc.Mark(new InvalidDataException(
                        "This creation requires a different puppet or UV version. Its files are preserved."),
                        "error.needs_version");
                    paint = PaintMigration.Migrate(legacy.mesh, definition.prefab.GetComponentInChildren<MeshFilter>().sharedMesh, paint, stored.metadata.resolution);
                    // The stored files are backed up before the migrated paint can overwrite them.
                    Store.Backup(stored);
                }
                image = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
                // The decoded image must be square at the stored resolution; otherwise the load is
                // refused.
                if (!image.LoadImage(paint) || image.width != stored.metadata.resolution || image.height != stored.metadata.resolution)
                    throw Loc.Mark(new InvalidDataException(
                        "This artwork could not be decoded. Its files were preserved."),
                        "error.undecodable");
                var (model, canvas) = Build(definition, stored.metadata.resolution, image, stored.metadata.baseColor);
                var metadata = stored.metadata; metadata.modelVersion = definition.modelVersion; metadata.uvVersion = definition.uvVersion;
                Swap(model, canvas, metadata);
                Store.Remember(id);
                // Marking the work changed makes the next save write the migrated paint and the
                // updated versions.
                if (moved) Canvas.MarkChanged();     // the new version owns the work from the start
                Say(stored.recovered ? "status.recovered" : "status.saved");
                return true;
            } catch (System.Exception error) {
                moved = false;
                // A creation that fails to load is forgotten, so it is not reopened automatically
                // at the next start.
                Store.Forget(id);
                Say(Loc.Problem(error)); UI.Build();
                return false;
            } finally {
                // The decode texture is destroyed on every path, whether the load succeeds or
                // fails.
                if (image != null) Destroy(image);
            }
        }

        /// <summary>An ordinary time-stamped PNG in the Photos folder, then shared or reported.</summary>
        public void ExportPhoto(bool portrait) {
            try {
                Directory.CreateDirectory(PhotoDirectory);
                var path = Path.Combine(PhotoDirectory, "Puppet-" + System.DateTime.Now.ToString(
                    "yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".png");
                PhotoPortrait = portrait;
                File.WriteAllBytes(path, CapturePhoto(portrait));
                LastPhoto = path;
                PhotoShare.Open(path);
                Say(PhotoShare.Shares ? Phrase.Of("status.photo_shared")
                                      : Phrase.Of("status.photo_exported", "path",
                                            PhotoShare.Downloads ? Path.GetFileName(path) : path));
                UI.Build();
            } catch (System.Exception error) {
                Say("status.photo_failed", "detail", Loc.Problem(error));
                Debug.LogWarning("Photo export failed: " + error.Message);
                UI.Build();
            }
        }

        public void RecordColor() {
            string color = ColorUtility.ToHtmlStringRGB(Brush.color);
            // Only the first three distinct colours are kept, stored as RGB hex with no alpha.
            if (Creation.usedColors.Count < 3 && !Creation.usedColors.Contains(color)) Creation.usedColors.Add(color);
            Shelf.Use(Brush.color);
        }

        public void RecordStroke(RaycastHit hit) {
            if (Creation == null) return;
            // Only strokes count toward the review threshold.
            reviewStrokes++;
            Creation.strokes++;
            if (hit.point.z < 0f) Creation.frontMarks++; else Creation.backMarks++;
            if (Brush.tool == PaintTool.Stamp) {
                Creation.stampCount++;
                if (Brush.stampId == "flower") Creation.flowerStamps++;
            }
            // Eraser strokes record no colour.
            if (Brush.tool != PaintTool.Eraser) RecordColor();
            feedback.volume = Sound; feedback.PlayOneShot(tap);
        }

        void Update() {
            Tips?.Tick(Time.unscaledDeltaTime);
            if (Canvas != null) {
                Canvas.Display.SetFloat("_Neutral", Neutral ? 1f : 0f);
                Canvas.Display.SetFloat(CreationFinish.Property, CreationFinish.Value(Creation.finish));
                // The order matters: idle and hop first, then pose, then Stage, which sets lights
                // and backdrop for this frame. AutoSave runs last, so it sees this frame's state.
                SwayIdle();
                TickPose();
                Stage();
                AutoSave();
            }
            Lights?.Tick();
            Shelves?.Tick();
            if (music != null) music.Volume = Music;
            UI?.Tick();
        }

        void Stage() {
            // Below this pitch the camera would see the photo floor from underneath.
            bool facing = Orbit.pitch >= -8f;
            bool photo = State == AppScreen.Photo;
            bool studioFits = Orbit.StudioVisible && !photo;
            if (studio != null) studio.SetActive(studioFits);
            Shelves?.Show(State != AppScreen.Gallery);
            // One shared stage key: the studio light everywhere but the photo booth, which uses its own choice.
            ApplyLight(photo ? PhotoLighting : PhotoLight.Studio);
            // The backdrop color is passed in linear space, the same value for the floor and the scene.
            var block = (Vector4)View.backgroundColor.linear;
            if (photoFloor != null) {
                photoFloor.SetActive(photo && facing);
                floorMaterial.SetVector(BackdropId, block);
            }
            // A w of 1 tells shaders that the studio is not shown, so the backdrop colour fills in
            // for it.
            block.w = studioFits ? 0f : 1f;
            Shader.SetGlobalVector(StudioBackdropId, block);
        }

        /// <summary>A floor under the photo booth that receives the puppet's shadow, so the object
        /// rests on a stage instead of hanging in empty space.</summary>
        void CreatePhotoFloor() {
            if (catalog.photoFloor == null) return;
            photoFloor = GameObject.CreatePrimitive(PrimitiveType.Plane);
            photoFloor.name = "Photo floor";
            photoFloor.SetActive(false);
            // The floor has no collider.
            Destroy(photoFloor.GetComponent<Collider>());
            SceneManager.MoveGameObjectToScene(photoFloor, gameObject.scene);
            photoFloor.transform.position = new Vector3(0f, -0.002f, 0f);
            // Unity's plane primitive is 10 units square, so the floor is 16 by 16 units, just
            // below y = 0.
            photoFloor.transform.localScale = new Vector3(1.6f, 1f, 1.6f);
            var renderer = photoFloor.GetComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = true;
            floorMaterial = new Material(catalog.photoFloor);
            renderer.sharedMaterial = floorMaterial;
        }

        static readonly int BackdropId = Shader.PropertyToID("_Backdrop");
        static readonly int StudioBackdropId = Shader.PropertyToID("_AtelierBackdrop");

        public void SaveSettings() {
            PlayerPrefs.SetInt("resolution", NewResolution);
            PlayerPrefs.SetInt("reducedMotion", ReducedMotion ? 1 : 0);
            PlayerPrefs.SetFloat("sound", Sound);
            PlayerPrefs.SetFloat("music", Music);
            PlayerPrefs.Save();
        }

        void SetupSound() {
            feedback = gameObject.AddComponent<AudioSource>();
            music = gameObject.AddComponent<BackgroundMusic>();
            // 2205 samples at 22050 Hz make a 0.1 s tap at 640 Hz with a peak of 0.06. The decay
            // constant of 230 samples is about 10 ms, so the last sample is near e^−9.6 of the
            // peak.
            var pcm = new float[2205];
            for (int i = 0; i < pcm.Length; i++) pcm[i] = Mathf.Sin(i * 2 * Mathf.PI * 640f / 22050) * 0.06f * Mathf.Exp(-i / 230f);
            tap = AudioClip.Create("Original ceramic tap", pcm.Length, 1, 22050, false);
            tap.SetData(pcm, 0);
            music.Initialize(Resources.LoadAll<AudioClip>(BackgroundMusic.ResourcePath), Music, true);
        }

        void DisposePuppet() {
            // Any snapshot in flight is joined before the canvas it came from is disposed.
            CompleteSave();
            Input.End(); DetachPose();
            // The puppet is deactivated before its canvas is disposed, because Destroy only takes
            // effect at the end of the frame.
            if (puppet) puppet.SetActive(false);
            Canvas?.Dispose(); Canvas = null;
            if (puppet) Destroy(puppet);
            puppet = null;
        }

        void OnApplicationFocus(bool focused) {
            if (!focused) InterruptReview();
            if (focused && Ready) Loc.Refresh();
        }

        void OnApplicationPause(bool paused) { if (paused) InterruptReview(); }

        void OnDestroy() {
            Loc.Stop();
            // The quit hook is removed so a destroyed app is never asked whether to quit.
            Application.wantsToQuit -= QuitRequested;
            Tips?.Dispose();
            Shelves?.Dispose(); Lights?.Dispose();
            DisposePuppet();
            if (floorMaterial) Destroy(floorMaterial);
            if (tap) Destroy(tap);
            if (music) Destroy(music);
        }
    }
}
