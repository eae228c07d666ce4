/*
 * Draws a dashed ring by stroking separate short arcs around the content centre, hooked into
 * generateVisualContent so it redraws on repaint.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    // A dashed circle drawn in the element's text colour.
    public sealed class EchoRing : VisualElement
    {
        public const float Width = 2f;
        public const float Dash = 6f;

        public EchoRing()
        {
            generateVisualContent += Draw;
        }

        void Draw(MeshGenerationContext context)
        {
            var rect = contentRect;
            // Subtracting half the stroke width keeps the line inside the content box.
            var radius = Mathf.Min(rect.width, rect.height) / 2f - Width / 2f;
            if (radius < 2f) return;

            // This gives roughly one dash per 12 units of circumference, clamped to 6..64. At
            // radius 20, round(10.47) gives 10 dashes 36° apart, each spanning 55% of that, or
            // 19.8°.
            var dashes = Mathf.Clamp(Mathf.RoundToInt(Mathf.PI * radius / Dash), 6, 64);
            var step = 360f / dashes;
            var painter = context.painter2D;
            painter.strokeColor = resolvedStyle.color;
            painter.lineWidth = Width;
            painter.lineCap = LineCap.Butt;
            for (var i = 0; i < dashes; i++)
            {
                painter.BeginPath();
                painter.Arc(rect.center, radius, i * step, i * step + step * 0.55f, ArcDirection.Clockwise);
                painter.Stroke();
            }
        }
    }
}
