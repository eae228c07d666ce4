/*
 * Drives short UI Toolkit animations by writing inline translate, scale, rotate, opacity or width
 * styles from a per-frame step callback. Run is the core: it applies the step at time zero, then
 * polls on the element's scheduler using unscaled time. Each named effect (Enter, Bounce, Pulse
 * and so on) is a step function plus a Clear when it finishes. Spring, EaseOut, EaseInOut/Bezier
 * and the keyframe helper Keys turn a 0..1 progress into values. After every step, Mirror copies
 * the element's transform and opacity onto any follower registered with Follow, so the static
 * switches and the follower map are shared by all callers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    public static class Motion
    {
        /// <summary>
        /// Global switch: when false, each effect method returns at once without writing any style;
        /// Run, Clear and Follow ignore it.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// When set, Enter flips the horizontal part of its start offset, so entrances slide in
        /// from the opposite side.
        /// </summary>
        public static bool Mirrored;
        /// <summary>
        /// Milliseconds added to every Enter delay, on top of the delay passed in.
        /// </summary>
        public static float EntranceDelay;
        /// <summary>
        /// Maps each leader to a single follower; Follow replaces any earlier follower for the same
        /// leader, and entries stay until Forget clears them all.
        /// </summary>
        private static readonly Dictionary<VisualElement, VisualElement> followers = new Dictionary<VisualElement, VisualElement>();
        /// <summary>
        /// Eight launch offsets in pixels, in left/right mirrored pairs with negative y (upward);
        /// Confetti indexes it with 0..7, so its length must match that loop.
        /// </summary>
        private static readonly Vector2[] ConfettiPaths = new[]
        {
            new Vector2(70f, -60f), new Vector2(-70f, -60f), new Vector2(92f, -12f), new Vector2(-92f, -12f),
            new Vector2(55f, -92f), new Vector2(-55f, -92f), new Vector2(22f, -104f), new Vector2(-22f, -104f)
        };

        public static void Follow(VisualElement leader, VisualElement follower) => followers[leader] = follower;

        public static void Forget() => followers.Clear();

        /// <summary>
        /// Copies only inline style values, so a follower shows what was written on the leader, not
        /// what the leader gets from stylesheets.
        /// </summary>
        static void Mirror(VisualElement e)
        {
            if (!followers.TryGetValue(e, out var follower)) return;
            follower.style.translate = e.style.translate;
            follower.style.scale = e.style.scale;
            follower.style.rotate = e.style.rotate;
            follower.style.opacity = e.style.opacity;
        }

        /// <summary>
        /// Overshooting ease-out: 0 maps to 0 and 1 maps to 1, but mid-way the result passes 1;
        /// t=0.5 gives s=-0.5 and 1 - 0.338 + 0.425 ≈ 1.088, so motion settles back from beyond the
        /// target.
        /// </summary>
        public static float Spring(float t)
        {
            t -= 1f;
            return 1f + 2.70158f * t * t * t + 1.70158f * t * t;
        }

        /// <summary>
        /// Cubic ease-out; t=0.5 gives 1 - 0.125 = 0.875.
        /// </summary>
        public static float EaseOut(float t) => 1f - (1f - t) * (1f - t) * (1f - t);

        public static float EaseInOut(float t) => Bezier(Mathf.Clamp01(t), 0.4f, 0f, 0.6f, 1f);

        // A unit cubic Bézier timing function:
        // Newton-Raphson first, bisection where the slope vanishes.
        public static float Bezier(float t, float x1, float y1, float x2, float y2)
        {
            // Evaluates one coordinate of a cubic Bézier whose end points are fixed at 0 and 1,
            // with i and j the two control-point values for that axis.
            float At(float s, float i, float j) => 3 * i * (1f - s) * (1f - s) * s + 3 * j * (1f - s) * s * s + s * s * s;
            var solved = t;
            for (var step = 0; step < 6; step++)
            {
                var error = At(solved, x1, x2) - t;
                // Derivative of the x curve at solved, used as the Newton step divisor.
                var slope = 3 * x1 * (1f - solved) * (1f - solved) + 6 * (x2 - x1) * (1f - solved) * solved + 3 * (1f - x2) * solved * solved;
                if (Mathf.Abs(error) < 0.00001f) return At(solved, y1, y2);
                // A near-zero slope would make the Newton step blow up, so control passes to
                // bisection; six steps without converging also fall through to it.
                if (Mathf.Abs(slope) < 0.000001f) break;
                solved = Mathf.Clamp01(solved - error / slope);
            }
            // Bisection assumes x rises with s over 0..1, which holds when x1 and x2 lie in that
            // range; it restarts from t and narrows the bracket up to 20 times.
            float low = 0f, high = 1f;
            solved = t;
            for (var step = 0; step < 20; step++)
            {
                var x = At(solved, x1, x2);
                if (Mathf.Abs(x - t) < 0.00001f) break;
                if (x < t) low = solved;
                else high = solved;
                solved = (low + high) / 2f;
            }
            return At(solved, y1, y2);
        }

        /// <summary>
        /// Smoothstep: zero slope at both ends, so each keyframe segment starts and stops gently.
        /// </summary>
        static float Smooth(float t) => t * t * (3f - 2f * t);

        // Keyframes as time/value pairs, eased between neighbours.
        public static float Keys(float t, params float[] k)
        {
            // k holds time, value, time, value…; the first key time at or past t ends the segment,
            // blended from the previous value by smoothstep. For Bounce's scale at t=0.5, 0.35 is
            // passed but 0.65 is not, so the fraction is 0.15/0.3 = 0.5 and the result is halfway
            // between 1.16 and 0.95, 1.055. Max guards two keys with equal times.
            for (var i = 2; i < k.Length; i += 2)
                if (t <= k[i]) return Mathf.LerpUnclamped(k[i - 1], k[i + 1], Smooth((t - k[i - 2]) / Mathf.Max(0.0001f, k[i] - k[i - 2])));
            // Past the last key time the last value holds; callers must pass at least one pair,
            // with times ascending.
            return k[k.Length - 1];
        }

        public static void Run(VisualElement e, float delayMs, float durationMs, Action<float> step, Action done = null)
        {
            // Start time is in unscaled seconds, so animations run at real speed even when
            // Time.timeScale is slowed or zero.
            var start = Time.unscaledTime + delayMs / 1000f;
            // Applying the zero state at once keeps the element in its starting pose during any
            // delay instead of showing its final look.
            step(0f);
            Mirror(e);
            // Declared before the lambda so the callback can pause the very scheduled item that
            // runs it.
            IVisualElementScheduledItem item = null;
            item = e.schedule.Execute(() =>
            {
                if (Time.unscaledTime < start) return;
                // Progress is clamped, so a late tick lands exactly on 1; with delay 200 ms and
                // duration 500 ms, 0.45 s after the call t = 0.25 / 0.5 = 0.5.
                var t = Mathf.Clamp01((Time.unscaledTime - start) / (durationMs / 1000f));
                step(t);
                Mirror(e);
                // Pausing at t=1 means step(1) and done each run once per Run.
                if (t >= 1f)
                {
                    item.Pause();
                    done?.Invoke();
                }
            }).Every(1);
        }

        /// <summary>
        /// Null drops the inline values so the stylesheet's values apply again; the follower is
        /// reset the same way.
        /// </summary>
        public static void Clear(VisualElement e)
        {
            e.style.translate = StyleKeyword.Null;
            e.style.scale = StyleKeyword.Null;
            e.style.rotate = StyleKeyword.Null;
            e.style.opacity = StyleKeyword.Null;
            Mirror(e);
        }

        public static void Enter(VisualElement e, Vector2 from, float fromScale, float delay = 0f, float durationMs = 500f)
        {
            if (!Enabled) return;
            // Only x flips, and from is a copy, so the caller's vector is untouched.
            if (Mirrored) from.x = -from.x;
            Run(e, delay + EntranceDelay, durationMs, t =>
            {
                var r = Spring(t);
                // Opacity is full a third of the way in, while the motion is still springing.
                e.style.opacity = Mathf.Clamp01(t * 3f);
                // The offset shrinks toward zero by 1 - r; with from.x = 40 and r ≈ 1.088 at t =
                // 0.5 the element sits about 3.5 px past its rest point before settling.
                e.style.translate = new Translate(from.x * (1f - r), from.y * (1f - r));
                // Scale is written only when it differs from 1, so entrances without a scale leave
                // that style alone.
                if (fromScale != 1f) e.style.scale = new Scale(Vector2.one * Mathf.LerpUnclamped(fromScale, 1f, r));
            }, () => Clear(e));
        }

        public static void Fade(VisualElement e, float durationMs = 250f)
        {
            if (!Enabled) return;
            Run(e, 0f, durationMs, t => e.style.opacity = t, () => Clear(e));
        }

        public static void Bounce(VisualElement e, int turn = 1, float durationMs = 450f)
        {
            if (!Enabled) return;
            Run(e, 0f, durationMs, t =>
            {
                // turn sets the tilt's direction and size; -1 mirrors it.
                e.style.scale = new Scale(Vector2.one * Keys(t, 0f, 1f, 0.35f, 1.16f, 0.65f, 0.95f, 1f, 1f));
                e.style.rotate = new Rotate(Keys(t, 0f, 0f, 0.35f, -4f * turn, 0.65f, 3f * turn, 1f, 0f));
            }, () => Clear(e));
        }

        public static void Pulse(VisualElement e)
        {
            if (!Enabled) return;
            Run(e, 0f, 350f, t =>
            {
                e.style.scale = new Scale(Vector2.one * Keys(t, 0f, 0.88f, 0.6f, 1.06f, 1f, 1f));
                // Opacity rises from 0.5 and is full by t = 0.625.
                e.style.opacity = Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(t * 1.6f));
            }, () => Clear(e));
        }

        public static void Wiggle(VisualElement e, int turn = 1)
        {
            if (!Enabled) return;
            Run(e, 0f, 400f, t =>
            {
                e.style.rotate = new Rotate(Keys(t, 0f, 0f, 0.4f, -7f * turn, 0.7f, 5f * turn, 1f, 0f));
                e.style.scale = new Scale(Vector2.one * Keys(t, 0f, 0.8f, 0.4f, 1.08f, 1f, 1f));
                // Fades in over the first 40%, while the rotation reaches its first peak.
                e.style.opacity = Mathf.Clamp01(t / 0.4f);
            }, () => Clear(e));
        }

        public static void Squish(VisualElement e)
        {
            if (!Enabled) return;
            // X and Y keys move in opposite directions, widening while flattening and then the
            // reverse, for a squash-and-stretch look.
            Run(e, 0f, 450f, t => e.style.scale = new Scale(new Vector2(
                Keys(t, 0f, 1f, 0.3f, 1.1f, 0.6f, 0.95f, 1f, 1f),
                Keys(t, 0f, 1f, 0.3f, 0.86f, 0.6f, 1.06f, 1f, 1f))), () => Clear(e));
        }

        public static void Drop(VisualElement e)
        {
            if (!Enabled) return;
            Run(e, 0f, 300f, t =>
            {
                var r = Spring(t);
                e.style.opacity = Mathf.Clamp01(t * 3f);
                // Starts 14 px above and springs down, overshooting slightly below rest.
                e.style.translate = new Translate(0f, -14f * (1f - r));
                e.style.scale = new Scale(Vector2.one * Mathf.LerpUnclamped(0.96f, 1f, r));
            }, () => Clear(e));
        }

        public static void Grow(VisualElement bar, float percent)
        {
            if (!Enabled) return;
            // No done callback, so the width stays at percent after the 350 ms delay and 900 ms
            // fill; step(0) sets it to 0 straight away.
            Run(bar, 350f, 900f, t => bar.style.width = Length.Percent(percent * EaseOut(t)));
        }

        public static void Float(VisualElement e)
        {
            if (!Enabled) return;
            // Idle bob that starts 0.8 s later and has no end time or pause, running on each
            // scheduler tick.
            var start = Time.unscaledTime + 0.8f;
            e.schedule.Execute(() =>
            {
                if (Time.unscaledTime < start) return;
                // Phase in radians for a 3.4 s period; at phase 0 the translate is 0, at half
                // period it is -6 px (up), and rotation swings between -0.6 and 0.6 degrees.
                var t = (Time.unscaledTime - start) / 3.4f * Mathf.PI * 2f;
                e.style.translate = new Translate(0f, -3f + 3f * Mathf.Cos(t));
                e.style.rotate = new Rotate(-0.6f * Mathf.Cos(t));
                Mirror(e);
            }).Every(1);
        }

        public static void Confetti(VisualElement host)
        {
            if (!Enabled) return;
            for (var i = 0; i < 8; i++)
            {
                // Even indices make 11 px pieces with half-size corners (circles), odd ones 9 px
                // squares with 2 px rounding, and the two kinds spin opposite ways.
                var size = i % 2 == 0 ? 11 : 9;
                var piece = new VisualElement { pickingMode = PickingMode.Ignore };
                var path = ConfettiPaths[i];
                var spin = i % 2 == 0 ? 200f : -200f;
                piece.style.position = Position.Absolute;
                // Left/top at 50% plus negative half-size margins centre each piece on the host's
                // midpoint.
                piece.style.left = Length.Percent(50f);
                piece.style.top = Length.Percent(50f);
                piece.style.width = size;
                piece.style.height = size;
                piece.style.marginLeft = -size / 2f;
                piece.style.marginTop = -size / 2f;
                var corner = new StyleLength(i % 2 == 0 ? size / 2f : 2f);
                piece.style.borderTopLeftRadius = corner;
                piece.style.borderTopRightRadius = corner;
                piece.style.borderBottomLeftRadius = corner;
                piece.style.borderBottomRightRadius = corner;
                piece.AddToClassList("confetti-" + i);
                host.Add(piece);
                // Each piece removes itself from the hierarchy when its 750 ms flight ends, so no
                // Clear is needed; position eases out while opacity falls linearly.
                Run(piece, 0f, 750f, t =>
                {
                    var eased = EaseOut(t);
                    piece.style.translate = new Translate(path.x * eased, path.y * eased);
                    piece.style.scale = new Scale(Vector2.one * Mathf.Lerp(1f, 0.3f, eased));
                    piece.style.rotate = new Rotate(spin * eased);
                    piece.style.opacity = 1f - t;
                }, piece.RemoveFromHierarchy);
            }
        }
    }
}
