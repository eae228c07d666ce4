/*
 * Builds a colour picker from a saturation/value field and a hue strip. Each is a drag target
 * whose pointer position, scaled to 0..1, sets HSV components. Every pick runs through Emit, which
 * rebuilds the hex code, redraws the knobs and calls the changed callback, while Show sets a
 * colour from outside without calling it. Both textures are static and shared by every picker, so
 * the field is repainted only when the drawn hue differs from the one last painted, tracked in
 * fieldHue. Release destroys both textures, and the getters make them again on next use.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    /// <summary>
    /// A colour you can drag: a saturation/value field beside a hue strip. The field is one
    /// texture - x is saturation, y is value at the current hue - repainted when the hue changes.
    /// </summary>
    public sealed class ColorPicker : VisualElement
    {
        public const int FieldSize = 64;
        public const int StripSize = 256;

        private static Texture2D strip, field;
        /// <summary>
        /// -1 lies outside the clamped 0..1 hue range, so the first Draw after creation or release
        /// always repaints.
        /// </summary>
        private static float fieldHue = -1;
        /// <summary>
        /// One buffer is reused by every FieldPixels call, so each call overwrites the array the
        /// previous call returned.
        /// </summary>
        private static readonly Color32[] fieldPixels = new Color32[FieldSize * FieldSize];
        private readonly VisualElement area, areaKnob, areaFill, hueStrip, hueKnob, hueFill;
        private readonly Action<Color> changed;

        public float Hue { get; private set; }
        public float Saturation { get; private set; }
        public float Value { get; private set; }

        /// <summary>The hex code of the colour shown, without a leading '#'.</summary>
        public string Code { get; private set; }

        public ColorPicker(Color color, Action<Color> changed)
        {
            this.changed = changed;
            AddToClassList("picker");
            area = Part(this, "sv-field", false);
            area.style.backgroundImage = new StyleBackground(FieldTexture);
            areaKnob = Part(area, "sv-knob", true);
            areaFill = Part(areaKnob, "knob-fill", true);
            hueStrip = Part(this, "hue-strip", false);
            Part(hueStrip, "hue-track", true).style.backgroundImage = new StyleBackground(StripTexture);
            hueKnob = Part(hueStrip, "hue-knob", true);
            hueFill = Part(hueKnob, "knob-fill", true);
            // Panel y grows downward, so 1 - p.y puts full value at the top, matching Draw, which
            // sets the knob's top to (1 - Value).
            Drag(area, p => PickField(p.x, 1 - p.y));
            Drag(hueStrip, p => PickHue(p.x));
            // Show rather than Emit, so building the picker does not call changed; Code starts
            // null, so Show's early return cannot skip this first call.
            Show(color);
        }

        private static VisualElement Part(VisualElement parent, string name, bool ghost)
        {
            var element = new VisualElement();
            element.AddToClassList(name);
            // Ignoring picking lets pointer events fall through knobs and fills to the field or
            // strip that registered the drag.
            if (ghost) element.pickingMode = PickingMode.Ignore;
            parent.Add(element);
            return element;
        }

        private static void Drag(VisualElement e, Action<Vector2> to)
        {
            e.RegisterCallback<PointerDownEvent>(p =>
            {
                // Capture keeps move events arriving after the pointer leaves the element; the
                // move handler acts only while captured, and pointer up releases it.
                e.CapturePointer(p.pointerId);
                to(Normal(e, p.position));
                p.StopPropagation();
            });
            e.RegisterCallback<PointerMoveEvent>(p =>
            {
                if (e.HasPointerCapture(p.pointerId)) to(Normal(e, p.position));
            });
            e.RegisterCallback<PointerUpEvent>(p =>
            {
                if (e.HasPointerCapture(p.pointerId)) e.ReleasePointer(p.pointerId);
            });
        }

        private static Vector2 Normal(VisualElement e, Vector2 panel)
        {
            Vector2 local = e.WorldToLocal(panel);
            // Max(1, ...) avoids dividing by zero before layout. With a width of 200, a local x of
            // 250 gives 1.25, which is clamped to 1.
            return new Vector2(Mathf.Clamp01(local.x / Mathf.Max(1, e.layout.width)),
                Mathf.Clamp01(local.y / Mathf.Max(1, e.layout.height)));
        }

        public void PickField(float saturation, float value)
        {
            Saturation = Mathf.Clamp01(saturation);
            Value = Mathf.Clamp01(value);
            Emit();
        }

        public void PickHue(float hue)
        {
            Hue = Mathf.Clamp01(hue);
            Emit();
        }

        private void Emit()
        {
            Color color = Color.HSVToRGB(Hue, Saturation, Value);
            Code = ColorUtility.ToHtmlStringRGB(color);
            // Knobs and field are updated before changed runs, so the callback sees the picker
            // already showing the new colour.
            Draw();
            changed(color);
        }

        public void Show(Color color)
        {
            string code = ColorUtility.ToHtmlStringRGB(color);
            // Comparing hex codes means a colour that rounds to the current code, such as one
            // echoed back from changed, leaves HSV and the knobs where they are.
            if (code == Code) return;

            Code = code;
            (Hue, Saturation, Value) = Mix(color, Hue, Saturation);
            Draw();
        }

        /// <summary>
        /// The hue to show for a colour. A black or grey has no hue of its own, and keeping
        /// the last one stops the field repainting and the cursor wandering.
        /// </summary>
        public static (float, float, float) Mix(Color color, float hue, float saturation)
        {
            Color.RGBToHSV(color, out float h, out float s, out float v);

            // Black keeps the previous hue and saturation, so the knob drops straight down its
            // column: hue 0.3, saturation 0.8 and black give (0.3, 0.8, 0).
            if (v <= 0) return (hue, saturation, 0);
            // Grey keeps the hue but takes its value from the colour, with saturation 0.
            if (s <= 0) return (hue, 0, v);
            return (h, s, v);
        }

        private void Draw()
        {
            // Exact float comparison against the painted hue, so dragging only in the field never
            // repaints the texture.
            if (fieldHue != Hue) Paint(Hue);

            areaKnob.style.left = Length.Percent(Saturation * 100);
            areaKnob.style.top = Length.Percent((1 - Value) * 100);
            areaFill.style.backgroundColor = Color.HSVToRGB(Hue, Saturation, Value);
            hueKnob.style.left = Length.Percent(Hue * 100);
            hueFill.style.backgroundColor = Color.HSVToRGB(Hue, 1, 1);
        }

        /// <summary>
        /// The field at a hue, one pixel per cell, each sampled at the cell's centre.
        /// </summary>
        public static Color32[] FieldPixels(float hue)
        {
            for (int y = 0; y < FieldSize; y++)
            {
                for (int x = 0; x < FieldSize; x++)
                {
                    // Sampling at cell centres keeps both ends inside the range: x = 0 gives
                    // saturation 0.5/64 ≈ 0.008, and x = 63 gives ≈ 0.992.
                    fieldPixels[y * FieldSize + x] = Color.HSVToRGB(hue, (x + 0.5f) / FieldSize, (y + 0.5f) / FieldSize);
                }
            }

            return fieldPixels;
        }

        private static void Paint(float hue)
        {
            Texture2D texture = FieldTexture;
            texture.SetPixels32(FieldPixels(hue));
            // Passing false skips mipmaps and keeps the texture readable, so later Paint calls can
            // write to it again.
            texture.Apply(false);
            fieldHue = hue;
        }

        private static Texture2D Make(int width, int height, string name) => new Texture2D(width, height, TextureFormat.RGBA32, false, false)
        {
            name = name,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.HideAndDontSave,
        };

        public static Texture2D FieldTexture
        {
            get
            {
                if (@field == null)
                {
                    @field = Make(FieldSize, FieldSize, "Atelier color field");
                    // A newly made field is blank, so resetting fieldHue forces the next Draw to
                    // paint it.
                    fieldHue = -1;
                }

                return @field;
            }
        }

        /// <summary>
        /// A ready texture, so a strip can paint its own background and never wait a frame for
        /// a generateVisualContent to find the layout.
        /// </summary>
        public static Texture2D StripTexture
        {
            get
            {
                if (strip != null) return strip;

                strip = Make(StripSize, 1, "Atelier hue strip");

                var pixels = new Color32[StripSize];
                // Index i samples hue (i + 0.5)/256, so i = 0 gives ≈ 0.002 and i = 255 gives ≈
                // 0.998.
                for (int i = 0; i < StripSize; i++) pixels[i] = Color.HSVToRGB((i + 0.5f) / StripSize, 1, 1);

                strip.SetPixels32(pixels);
                // The second true makes the texture no longer readable and frees its CPU copy,
                // because the strip is never written again.
                strip.Apply(false, true);
                return strip;
            }
        }

        /// <summary>Destroys the shared textures; they are made again when next needed.</summary>
        public static void Release()
        {
            if (field != null) PaintCanvas.DestroyOwned(field);
            if (strip != null) PaintCanvas.DestroyOwned(strip);
            // Fields are cleared after destroying so the getters build new textures, and fieldHue
            // is reset so the rebuilt field gets painted.
            strip = null;
            field = null;
            fieldHue = -1;
        }
    }
}
