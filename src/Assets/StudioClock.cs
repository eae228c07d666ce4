using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>
    /// The hour shown in the studio, and the light it makes: a lamp
    /// that runs at 2500 K through the night, warms up to 3500 K by
    /// day and back to 2600 K in the evening, bright at night and
    /// dimmed by day; a daylight window carrying the hour from first
    /// light to dusk. A curve rather than a handful of scenes: the
    /// studio is on minutes. Pure, so anything can ask for any hour.
    /// </summary>
    public static class StudioClock
    {
        /// <summary>The window's full daylight temperature.</summary>
        public const float DaylightKelvin = 7000f;

        public const float EveningKelvin = 2700f;
        /// <summary>How far the lamp's colour leans from white towards its tint.</summary>
        public const float LampBalance = 0.75f;

        /// <summary>
        /// Pairs of (hour, value). Day turns the hours into 0..1, and the 0 h and 24 h values match
        /// so midnight joins up.
        /// </summary>
        static readonly float[] LampKelvin = Day(
            0f, 2500f, 5f, 2500f, 8f, 3500f, 15.5f, 3500f,
            18.5f, 2900f, 21f, 2600f, 24f, 2500f);
        static readonly float[] LampLevel = Day(
            0f, 1f, 6f, .9f, 8.5f, .3f, 15.5f, .3f, 18.5f, .8f, 20.5f, 1f, 24f, 1f);
        static readonly float[] WindowKelvin = Day(
            0f, 4000f, 6f, 4000f, 9f, 7000f, 16f, 7000f, 19.5f, 4000f, 24f, 4000f);
        static readonly float[] WindowLevel = Day(
            0f, 0f, 5.5f, 0f, 8f, 1f, 16.5f, 1f, 19.5f, 0f, 24f, 0f);

        public readonly struct State
        {
            public readonly float hour, lampKelvin, lampLevel, windowKelvin, windowLevel;

            public State(float hour, float lampKelvin, float lampLevel,
                float windowKelvin, float windowLevel)
            {
                this.hour = hour;
                this.lampKelvin = lampKelvin;
                this.lampLevel = lampLevel;
                this.windowKelvin = windowKelvin;
                this.windowLevel = windowLevel;
            }

            public Color LampColor => Balanced(lampKelvin, LampBalance);
            public Color WindowColor => Kelvin(windowKelvin);

            public override string ToString() =>
                $"{hour:0.00} h: lamp {lampKelvin:0} K at {lampLevel:0.00}, " +
                $"window {windowKelvin:0} K at {windowLevel:0.00}";
        }

        public static State At(float hour)
        {
            // Wraps any hour into 0..24, so 25 becomes 1 and -1 becomes 23.
            hour = Mathf.Repeat(hour, 24f);
            return new State(hour, Key(hour, LampKelvin), Key(hour, LampLevel),
                Key(hour, WindowKelvin), Key(hour, WindowLevel));
        }

        /// <summary>
        /// 18:30 local time gives 18.5.
        /// </summary>
        public static State At(System.DateTime local) =>
            At((float)local.TimeOfDay.TotalHours);

        static float Key(float hour, float[] keys) => Motion.Keys(hour / 24f, keys);

        /// <summary>`keys` as hours; the curve itself runs on 0..1.</summary>
        static float[] Day(params float[] keys)
        {
            // Only even indices are hours and are divided in place; 15.5 becomes about 0.646.
            for (var i = 0; i < keys.Length; i += 2) keys[i] /= 24f;
            return keys;
        }

        /// <summary>
        /// Blackbody colour, normalised to luminance 1 so brightness is
        /// supplied once, by whatever multiplies it; white where the
        /// colour has no luminance.
        /// </summary>
        public static Color Kelvin(float kelvin)
        {
            // Clamped to 1000..20000 K before conversion.
            var c = Mathf.CorrelatedColorTemperatureToRGB(Mathf.Clamp(kelvin, 1000f, 20000f));
            // Rec. 709 luminance weights.
            var lum = 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
            return lum > 1e-4f ? new Color(c.r / lum, c.g / lum, c.b / lum, 1f) : Color.white;
        }

        /// <summary>
        /// The tint leaned `amount` of the way from white towards the
        /// blackbody colour at its peak, then normalised to luminance 1.
        /// </summary>
        public static Color Balanced(float kelvin, float amount)
        {
            // LerpUnclamped lets an amount above 1 push past the peak tint. LampBalance 0.75 lands
            // three quarters of the way from white.
            var c = Color.LerpUnclamped(Color.white, Peak(Kelvin(kelvin)), amount);
            var lum = 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
            return new Color(c.r / lum, c.g / lum, c.b / lum, 1f);
        }

        /// <summary>Useful warmth for a colour already normalised by Balanced.</summary>
        public static float Warmth(Color c) => c.r / Mathf.Max(1e-4f, c.b);

        /// <summary>The colour scaled so its brightest channel is 1.</summary>
        static Color Peak(Color c)
        {
            var max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            return new Color(c.r / max, c.g / max, c.b / max, 1f);
        }
    }
}
