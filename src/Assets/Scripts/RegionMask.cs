using System;
using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>Which paint slot of one puppet a painted pixel belongs to — a real body
    /// region, or the air round it. Held as one byte per pixel.</summary>
    public sealed class RegionMask
    {
        public readonly string Id;
        public readonly int Size;
        private readonly byte[] ids;
        private RegionMask(string id, int size, byte[] ids) { Id = id; Size = size; this.ids = ids; }

        /// <summary>
        /// Row-major, with row y = 0 first. Unlike At, it does not clamp.
        /// </summary>
        public int this[int x, int y] { get { return ids[y * Size + x]; } }

        /// <summary>the slot under a UV, clamped to the image</summary>
        public int At(Vector2 uv)
        {
            // uv 1.0 would index Size, hence the clamp. With Size 512, uv (1, 0.5) reads x 511, y
            // 256.
            return ids[Mathf.Clamp((int)(uv.y * Size), 0, Size - 1) * Size + Mathf.Clamp((int)(uv.x * Size), 0, Size - 1)];
        }

        public int[] Histogram()
        {
            // Slot ids are bytes, so 256 counts cover every value.
            var counts = new int[256];
            foreach (byte b in ids) counts[b]++;
            return counts;
        }

        public UnityEngine.Texture2D Upload()
        {
            var tex = new UnityEngine.Texture2D(Size, Size, UnityEngine.TextureFormat.R8, false, true);
            tex.filterMode = UnityEngine.FilterMode.Point;
            tex.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            tex.name = "Atelier regions " + Id;
            tex.SetPixelData(ids, 0);
            tex.Apply(false, true);                 // no longer readable once uploaded
            return tex;
        }

        /// <summary>
        /// Holds only the last mask loaded. Asking for another id replaces it, and repeated loads
        /// return the same instance.
        /// </summary>
        private static RegionMask recent;

        public static RegionMask Load(string id)
        {
            if (recent != null && recent.Id == id) return recent;
            var text = UnityEngine.Resources.Load<UnityEngine.TextAsset>("Regions/" + id);
            if (text == null) throw new InvalidOperationException("Missing paint regions for " + id + ".");
            // The 2×2 size is a placeholder: LoadImage resizes the texture.
            var tex = new UnityEngine.Texture2D(2, 2, UnityEngine.TextureFormat.R8, false, true);
            try
            {
                if (!UnityEngine.ImageConversion.LoadImage(tex, text.bytes) || tex.width != tex.height)
                    throw new InvalidOperationException("Damaged paint regions for " + id + ".");
                int want = tex.width * tex.height;

                // R8 is the format the mask is made in; a decoder may still hand back another
                // format, and then the red channel holds the slot
                byte[] values;
                if (tex.format == UnityEngine.TextureFormat.R8 || tex.format == UnityEngine.TextureFormat.Alpha8)
                    values = tex.GetRawTextureData();
                else
                {
                    var colors = tex.GetPixels32();
                    values = new byte[want];
                    for (int i = 0; i < want; i++) values[i] = colors[i].r;
                }
                // Catches a raw format that is not one byte per pixel.
                if (values.Length != want) throw new InvalidOperationException("Damaged paint regions for " + id + ".");
                return recent = new RegionMask(id, tex.width, values);
            }
            finally { PaintCanvas.DestroyOwned(tex); UnityEngine.Resources.UnloadAsset(text); }
        }
    }
}
