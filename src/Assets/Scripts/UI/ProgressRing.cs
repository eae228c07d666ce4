using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    /// <summary>
    /// A circular progress arc. UI Toolkit has no useful CSS for this, so the ring is a
    /// plain VisualElement stroked with the painter API. Value is 0..1 and writes the
    /// arc directly - no tween.
    /// </summary>
    public sealed class ProgressRing : VisualElement
    {
        public const float Thickness = 4;

        public float Value;

        public ProgressRing() => generateVisualContent += Draw;

        private void Draw(MeshGenerationContext context)
        {
            if (Value <= 0) return;

            Rect r = contentRect;
            // Insetting by half the stroke keeps the arc inside contentRect, so a 40×40 ring gets
            // radius 18.
            float radius = Mathf.Min(r.width, r.height) / 2 - Thickness / 2;

            if (radius <= 0) return;

            Painter2D painter = context.painter2D;
            painter.strokeColor = resolvedStyle.color;
            painter.lineWidth = Thickness;
            painter.lineCap = LineCap.Butt;
            painter.BeginPath();
            painter.Arc(r.center, radius, new Angle(-90),
                new Angle(-90 + 360 * Mathf.Min(1, Value) - (Value >= 1 ? 0.01f : 0)));
            painter.Stroke();
        }
    }
}
