// Stand-in for part of the Unity engine (not the engine): HTML colour codes.
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        /// <summary>"RRGGBB" in upper-case hex, from the colour's bytes.</summary>
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return $"{c.r:X2}{c.g:X2}{c.b:X2}";
        }

        /// <summary>Reads "#RRGGBB" or "#RRGGBBAA" (the game always writes the '#'); false (and clear) otherwise.</summary>
        public static bool TryParseHtmlString(string text, out Color color)
        {
            color = Color.clear;
            string h = text.Substring(1);
            if (h.Length == 6) h += "FF";
            if (h.Length != 8 || !uint.TryParse(h, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v))
                return false;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
    }
}
