/*
 * Draws a filled rectangle with a rounded-rectangle hole cut out of it, and makes the hole
 * transparent to picking. SetHole stores the geometry and requests a repaint. Draw builds the
 * shape from it. ContainsPoint uses InHole so that pointer events inside the hole go to the
 * elements beneath the veil.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    // Dims everything but a rounded hole, and lets touches through the hole only.
    public sealed class SpotlightVeil : VisualElement
    {
        public Rect Hole { get; private set; }
        public float Radius { get; private set; }

        public SpotlightVeil()
        {
            pickingMode = PickingMode.Position;
            generateVisualContent += Draw;
        }

        public void SetHole(Rect hole, float radius)
        {
            // Radius is capped at half the shorter side, so a 100x40 hole with radius 30 gets 20;
            // unchanged values skip the repaint.
            radius = Mathf.Clamp(radius, 0f, Mathf.Min(hole.width, hole.height) / 2f);
            if (hole == Hole && Mathf.Approximately(radius, Radius)) return;
            Hole = hole;
            Radius = radius;
            MarkDirtyRepaint();
        }

        public bool InHole(Vector2 p)
        {
            var hole = Hole;
            if (!hole.Contains(p)) return false;
            var radius = Radius;
            // This is the nearest point of the hole shrunk inward by the radius, and being within
            // the radius of it means being inside the rounded shape. With radius 10 on hole
            // (0,0,100,40), point (2,2) is about 11.3 from (10,10), so it is outside the hole.
            var nearest = new Vector2(
                Mathf.Clamp(p.x, hole.xMin + radius, hole.xMax - radius),
                Mathf.Clamp(p.y, hole.yMin + radius, hole.yMax - radius));
            return (p - nearest).sqrMagnitude <= radius * radius;
        }

        /// <summary>
        /// Points outside the hole count as the veil itself and block input.
        /// </summary>
        public override bool ContainsPoint(Vector2 localPoint)
            => base.ContainsPoint(localPoint) && !InHole(localPoint);

        void Draw(MeshGenerationContext context)
        {
            var rect = contentRect;
            if (rect.width < 1f || rect.height < 1f) return;

            var painter = context.painter2D;
            painter.fillColor = resolvedStyle.color;
            painter.BeginPath();
            painter.MoveTo(new Vector2(rect.xMin, rect.yMin));
            painter.LineTo(new Vector2(rect.xMax, rect.yMin));
            painter.LineTo(new Vector2(rect.xMax, rect.yMax));
            painter.LineTo(new Vector2(rect.xMin, rect.yMax));
            painter.ClosePath();

            var hole = Hole;
            // Holes of one unit or less in either dimension are not cut out, so the veil draws
            // solid.
            if (hole.width > 1f && hole.height > 1f)
            {
                var r = Mathf.Min(Radius, Mathf.Min(hole.width, hole.height) / 2f);
                // The hole is a second closed subpath traced clockwise around its corners, with
                // corner arcs omitted when the radius is zero.
                painter.MoveTo(new Vector2(hole.xMin + r, hole.yMin));
                painter.LineTo(new Vector2(hole.xMax - r, hole.yMin));
                if (r > 0f) painter.Arc(new Vector2(hole.xMax - r, hole.yMin + r), r, -90f, 0f, ArcDirection.Clockwise);
                painter.LineTo(new Vector2(hole.xMax, hole.yMax - r));
                if (r > 0f) painter.Arc(new Vector2(hole.xMax - r, hole.yMax - r), r, 0f, 90f, ArcDirection.Clockwise);
                painter.LineTo(new Vector2(hole.xMin + r, hole.yMax));
                if (r > 0f) painter.Arc(new Vector2(hole.xMin + r, hole.yMax - r), r, 90f, 180f, ArcDirection.Clockwise);
                painter.LineTo(new Vector2(hole.xMin, hole.yMin + r));
                if (r > 0f) painter.Arc(new Vector2(hole.xMin + r, hole.yMin + r), r, 180f, 270f, ArcDirection.Clockwise);
                painter.ClosePath();
            }

            // Odd-even filling leaves the area covered by both subpaths, the hole, unfilled.
            painter.Fill(FillRule.OddEven);
        }
    }
}
