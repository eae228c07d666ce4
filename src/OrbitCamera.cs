using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace PuppetAtelier
{
    /// <summary>Orbit, pan and distance follow one aim point.</summary>
    public sealed class OrbitCamera : MonoBehaviour
    {
        public Camera view;

        /// <summary>What the user asked for.</summary>
        public Vector3 target = new Vector3(0f, 1f, 0f);
        public float yaw, pitch = 10f, distance = 3.7f;
        public string ViewName { get; private set; } = "Front";

        public const float TurnMilliseconds = 520,
            MinDistance = .9f, MaxDistance = 6.5f;
        float turn, turnStart = -1, turnFrom;
        Vector2 homeCentre;
        Bounds modelBounds;
        bool hasBounds;
        float previewDistance;
        Vector3 panOffset;

        /// <summary>
        /// Judged on the rendered heading yaw + Rig, folded by DeltaAngle into -180..180, so the
        /// studio counts as visible within 75 degrees either side of the front.
        /// </summary>
        public bool StudioVisible => pitch >= -8 && Mathf.Abs(Mathf.DeltaAngle(0, yaw + Rig)) < 75;

        public float Sway { get; private set; }

        public bool Turning => turnStart >= 0;

        public float Breath { get; private set; } = 1;

        public float Peek { get; private set; }

        public void SetIdle(float peek, float breath)
        {
            // Exact equality skips the transform update when the idle values repeat frame after
            // frame.
            if (peek == Peek && breath == Breath) return;
            Peek = peek;
            Breath = breath;
            Apply();
        }

        /// <summary>What the camera actually does: the stabiliser's lean, a peek of
        /// the side and any orbit turn, as one angle about the vertical.</summary>
        float Rig => Sway + turn + Peek;

        public Pose SavePose() => new Pose
        {
            target = target,
            yaw = yaw,
            pitch = pitch,
            distance = distance,
            content = content,
            name = ViewName,
            panOffset = panOffset,
            previewDistance = previewDistance
        };

        public void RestorePose(Pose pose)
        {
            target = pose.target;
            yaw = pose.yaw;
            pitch = pose.pitch;
            distance = pose.distance;
            content = pose.content;
            ViewName = pose.name;
            panOffset = pose.panOffset;
            previewDistance = pose.previewDistance;
            Apply();
        }

        /// <summary>
        /// Resets framing for an empty space. With height 1.93: homeDistance = 2.58 / .697 ≈ 3.70
        /// and homeHeight = 2.23 - .331 * 3.70 ≈ 1.00, the field defaults.
        /// </summary>
        public void Frame(float height)
        {
            hasBounds = false;
            content = new Rect(0, 0, 1, 1);
            panOffset = Vector3.zero;
            previewDistance = 0;
            homeCentre = Vector2.zero;
            puppetHeight = height;
            homeDistance = (height + .65f) / .697f;
            homeHeight = height + .3f - .331f * homeDistance;
        }

        public void Frame(Bounds bounds, float preferredPitch = 8)
        {
            // Runs the height overload first to reset pan, preview and content; its homeDistance
            // then serves as a lower bound.
            Frame(bounds.size.y);
            modelBounds = bounds;
            hasBounds = true;
            frontPitch = preferredPitch;
            content = new Rect(0, 0, 1, 1);
            homeCentre = new Vector2(bounds.center.x, bounds.center.z);
            homeHeight = bounds.center.y;
            float halfHeight = Mathf.Tan(view.fieldOfView * .5f * Mathf.Deg2Rad);
            // Fits the height plus .2 into 78% of the vertical view, plus half the depth so the
            // near face is not clipped.
            homeDistance = Mathf.Max(homeDistance, (bounds.size.y + .2f) / (2 * halfHeight * .78f) + bounds.extents.z);
            float width = Mathf.Max(bounds.size.x, bounds.size.z);
            // Wide models must also fit across 58% of the view; the aspect is taken as at least 1.
            if (width > bounds.size.y)
                homeDistance = Mathf.Max(homeDistance,
                    (width + .3f) / (2 * halfHeight * Mathf.Max(1, view.aspect) * .58f) + Mathf.Min(bounds.size.x, bounds.size.z) * .5f);
        }

        public void Orbit(Vector2 delta)
        {
            HandledAt = Time.unscaledTime;
            ViewName = "Free";
            // An orbit during a named-view turn folds the remaining turn into yaw, so the view
            // does not jump, and ends the turn.
            if (Turning) { yaw += turn; turn = 0; turnStart = -1; }
            yaw += delta.x * .3f;
            // Pitch stays inside ±89 so LookAt in Apply never looks straight along the up axis.
            pitch = Mathf.Clamp(pitch - delta.y * .3f, -89, 89);
            FitContent();
            Apply();
        }

        /// <summary>Mouse wheel zoom: keeps the part of the model under the cursor fixed.</summary>
        public void ZoomAt(float factor, Vector3 focus)
        {
            HandledAt = Time.unscaledTime;
            // The focus arrives in rendered space; Unsway brings it into the unswung frame that
            // target lives in.
            Zoom(factor, Unsway(focus));
        }

        /// <summary>Buttons have no screen position; they zoom on the model at its own
        /// place in the current view.</summary>
        public void ZoomStep(bool closer)
        {
            HandledAt = Time.unscaledTime;
            Zoom(closer ? 0.8f : 1.25f, target);
        }

        void Zoom(float factor, Vector3 focus)
        {
            // The far limit grows to twice a fitted preview distance, so a fitted recording can be
            // zoomed out past MaxDistance.
            float next = Mathf.Clamp(distance * factor, MinDistance,
                Mathf.Max(MaxDistance, previewDistance * 2));
            // At a limit the clamp returns the same distance; returning here leaves target
            // unmoved.
            if (Mathf.Approximately(next, distance)) return;
            // Moving target toward the focus by the distance ratio keeps the focus fixed on
            // screen: distance 4 to 3.2 brings target 20% closer to it.
            target = focus + (target - focus) * (next / distance);
            distance = next;
            // A recording fitted to a small rectangle fills the stage even when the
            // camera is far away. Browsing back must not remove that framing; the
            // user can still use Frame or View buttons.
            if (content.width >= .99f) Clamp();
            Apply();
        }

        /// <summary>What a right click stands on and turns about: the surface hit on
        /// the puppet's layer, or the plane through the aim for a click that hits
        /// nothing.</summary>
        public Vector3 FocusAt(Vector2 screen)
        {
            var ray = view.ScreenPointToRay(screen);
            // Only layer 8 counts, triggers are ignored, and hits beyond 30 units are missed.
            if (Physics.Raycast(ray, out var hit, 30, 1 << 8, QueryTriggerInteraction.Ignore))
                return hit.point;
            // The plane faces the camera through the rendered aim; a ray parallel to it falls back
            // to the aim itself.
            var plane = new Plane(-view.transform.forward, Swung(target));
            return plane.Raycast(ray, out float distance) ? ray.GetPoint(distance) : Swung(target);
        }

        public void Pan(Vector2 pixels)
        {
            // World height of one pixel at the aim; pixelHeight is floored at 1 to avoid dividing
            // by zero.
            float heightAtTarget = 2 * distance * Mathf.Tan(view.fieldOfView * .5f * Mathf.Deg2Rad)
                / Mathf.Max(1, view.pixelHeight);
            HandledAt = Time.unscaledTime;
            // The camera axes are rendered ones; turning by -Rig moves the pan into target's
            // unswung frame.
            target -= Quaternion.Euler(0, -Rig, 0) * (view.transform.right * pixels.x
                + view.transform.up * pixels.y) * heightAtTarget;
            Clamp();
            Apply();
        }

        void Clamp()
        {
            if (hasBounds)
            {
                // Limits shift by panOffset so a content-fitted target, which sits off the model
                // centre, stays inside them.
                target.x = Mathf.Clamp(target.x, modelBounds.min.x + panOffset.x, modelBounds.max.x + panOffset.x);
                target.y = Mathf.Clamp(target.y, modelBounds.min.y + panOffset.y, modelBounds.max.y + panOffset.y);
                target.z = Mathf.Clamp(target.z, modelBounds.min.z + panOffset.z, modelBounds.max.z + panOffset.z);
                return;
            }
            // An empty space is as large as its floor: you may look up at the head, not
            // past it, and never below the heels. This is what stops panning off into
            // empty air and running the model down, while leaving the rotation centre
            // close enough to the puppet to keep a mark where the brush put it.
            target.x = Mathf.Clamp(target.x, -.6f, .6f);
            target.y = Mathf.Clamp(target.y, .1f, puppetHeight);
            target.z = Mathf.Clamp(target.z, -.6f, .6f);
        }

        public void FrameContent(Rect normalized)
        {
            // A sum is NaN or infinite if any part is; empty or negative rectangles are rejected
            // before FitContent divides by them.
            if (float.IsNaN(normalized.x + normalized.y + normalized.width + normalized.height)
                || float.IsInfinity(normalized.x + normalized.y + normalized.width + normalized.height)
                || normalized.width <= 0 || normalized.height <= 0) return;
            content = normalized;
            FitContent();
            Apply();
        }

        void FitContent()
        {
            // Only a sub-rectangle of the screen needs fitting; a full-screen content keeps the
            // normal framing.
            if (!hasBounds || content.width >= .99f && content.height >= .99f) return;
            var rotation = Quaternion.Euler(pitch, yaw, 0);
            var inverse = Quaternion.Inverse(rotation);
            Vector3 half = Vector3.zero;
            // The eight bound corners turned into camera space; half keeps the largest extent
            // along each camera axis.
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                    {
                        var point = inverse * Vector3.Scale(modelBounds.extents, new Vector3(x, y, z));
                        half = Vector3.Max(half, new Vector3(Mathf.Abs(point.x), Mathf.Abs(point.y), Mathf.Abs(point.z)));
                    }
            float tangent = Mathf.Tan(view.fieldOfView * .5f * Mathf.Deg2Rad);
            // Fills the content rectangle with a 12% margin plus half the depth; width and height
            // floored at .1 cap the distance at ten times the full-screen fit.
            distance = Mathf.Max(half.x / (tangent * view.aspect * Mathf.Max(.1f, content.width)),
                half.y / (tangent * Mathf.Max(.1f, content.height))) * 1.12f + half.z;
            float visible = 2 * distance * tangent;
            // Offsets the aim so the model centre lands on the content centre: a centre at x .75
            // places the model a quarter of the view right of the screen centre.
            target = modelBounds.center - rotation * new Vector3((content.center.x - .5f) * visible * view.aspect,
                (content.center.y - .5f) * visible, 0);
            previewDistance = distance;
            // Clamp uses this offset to keep the fitted aim reachable.
            panOffset = target - modelBounds.center;
        }

        public void SetView(string name)
        {
            turn = 0; turnStart = -1;
            ViewName = name;
            target = new Vector3(homeCentre.x, homeHeight, homeCentre.y);
            distance = homeDistance * (PlatformRuntime.Mobile ? 1.1621622f : 1);
            // Any name not listed gets the front pitch and yaw 0.
            pitch = name == "Top" ? 89 : name == "Bottom" ? -89 : frontPitch;
            yaw = name == "Back" ? 180 : name == "Left" ? -90 : name == "Right" ? 90 : 0;
            FitContent();
            Apply();
        }

        public void SetSway(float degrees)
        {
            if (degrees == Sway) return;
            Sway = degrees;
            Apply();
        }

        /// <summary>Turn to a named view about its own vertical axis, from wherever
        /// the model is already pointing. The remaining part of the turn is eased
        /// out over the following frames.</summary>
        public void TurnTo(string name)
        {
            // The heading shown before the reset; after SetView the difference becomes the turn,
            // so the view starts where it was and eases home.
            float spun = yaw + turn;
            SetView(name);
            float ahead = Mathf.DeltaAngle(yaw, spun);
            // With motion off, or a turn under half a degree, the view snaps.
            if (!Motion.Enabled || Mathf.Abs(ahead) < .5f) return;
            turnFrom = turn = ahead;
            turnStart = Time.unscaledTime;
            Apply();
        }

        void LateUpdate()
        {
            if (turnStart < 0) return;
            // Unscaled time keeps the turn running while the time scale is zero.
            float t = Mathf.Clamp01((Time.unscaledTime - turnStart) * 1000 / TurnMilliseconds);
            // At the end turn is set to exactly 0 rather than relying on Spring(1).
            turn = t >= 1 ? 0 : turnFrom * (1 - Motion.Spring(t));
            if (t >= 1) turnStart = -1;
            Apply();
        }

        /// <summary>
        /// Once bounds are known the model turns about its centre, not about the moving aim.
        /// </summary>
        Vector3 Pivot => hasBounds ? modelBounds.center : target;

        /// <summary>A Vector3 turned about the same axis and heart as the model's render
        /// rotation.</summary>
        Vector3 Swung(Vector3 point)
        {
            var heart = Pivot;
            return heart + Quaternion.Euler(0, Rig, 0) * (point - heart);
        }

        Vector3 Unsway(Vector3 world)
        {
            var heart = Pivot;
            return heart + Quaternion.Euler(0, -Rig, 0) * (world - heart);
        }

        Vector3 Base => (hasBounds ? new Vector3(modelBounds.center.x, modelBounds.min.y, modelBounds.center.z)
            : new Vector3(target.x, 0, target.z));

        public void Apply()
        {
            var aim = Swung(target);
            var point = aim + Quaternion.Euler(pitch, yaw + Rig, 0) * new Vector3(0, 0, -distance);
            // Distances from the swung base are divided by Breath: 1.25 brings camera and aim 20%
            // closer to it, and 1 leaves them unchanged.
            if (Breath != 1)
            {
                var base_ = Swung(Base);
                point = base_ + (point - base_) / Breath;
                aim = base_ + (aim - base_) / Breath;
            }
            view.transform.position = point;
            view.transform.LookAt(aim);
        }

        public float HandledAt { get; private set; } = float.NegativeInfinity;
        float homeHeight = 1, homeDistance = 3.7f, puppetHeight = 1.93f, frontPitch = 8;
        Rect content = new Rect(0, 0, 1, 1);
        /// <summary>
        /// Fields are internal, so only this assembly can read or build a pose.
        /// </summary>
        public struct Pose { internal Vector3 target, panOffset; internal float yaw, pitch, distance, previewDistance; internal Rect content; internal string name; }
    }
}
