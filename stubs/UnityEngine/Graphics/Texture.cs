// Stand-in for part of the Unity engine (not the engine): textures as CPU pixels, row 0 at the bottom.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8, RGB24, RGBA32, R8 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>The texel at (x, y); the copies between textures read through it.</summary>
        internal virtual Color Texel(int x, int y) => Color.clear;

        /// <summary>Writes the texel at (x, y); the copies between textures write through it.</summary>
        internal virtual void Put(int x, int y, Color c) { }

        internal int Wrap(int i, int size) =>
            wrapMode == TextureWrapMode.Clamp ? Math.Clamp(i, 0, size - 1) : ((i % size) + size) % size;

        /// <summary>A read at (u, v), 0..1, with texel centres at (i + 0.5) / size.</summary>
        internal Color Sample(float u, float v, bool bilinear)
        {
            if (width == 0 || height == 0) return Color.clear;
            if (!bilinear) return Texel(Wrap((int)Math.Floor(u * width), width), Wrap((int)Math.Floor(v * height), height));
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color Row(int y) => Color.LerpUnclamped(Texel(Wrap(x0, width), y), Texel(Wrap(x0 + 1, width), y), tx);
            return Color.LerpUnclamped(Row(Wrap(y0, height)), Row(Wrap(y0 + 1, height)), ty);
        }
    }

    /// <summary>Pixels kept as the raw bytes of their format (RGBA32 4, RGB24 3, R8 and Alpha8 1 per texel).
    /// Mip levels other than 0 are not kept.</summary>
    public sealed class Texture2D : Texture
    {
        byte[] data;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// mipChain and linear are ignored, so only level 0 is stored and no colour-space flag is
        /// kept; Unity allocates a full mip chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { Reshape(width, height, textureFormat); }

        public TextureFormat format { get; private set; }

        internal void Reshape(int w, int h, TextureFormat f)
        {
            width = w; height = h; format = f;
            data = new byte[w * h * (f == TextureFormat.RGBA32 ? 4 : f == TextureFormat.RGB24 ? 3 : 1)];
        }

        internal byte[] Raw => data;

        Color32 Get32(int i)
        {
            switch (format)
            {
                case TextureFormat.RGBA32: return new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
                case TextureFormat.RGB24: return new Color32(data[i * 3], data[i * 3 + 1], data[i * 3 + 2], 255);
                case TextureFormat.R8: return new Color32(data[i], 0, 0, 255);
                default: return new Color32(0, 0, 0, data[i]);
            }
        }

        internal void Set32(int i, Color32 c)
        {
            switch (format)
            {
                case TextureFormat.RGBA32: data[i * 4] = c.r; data[i * 4 + 1] = c.g; data[i * 4 + 2] = c.b; data[i * 4 + 3] = c.a; break;
                case TextureFormat.RGB24: data[i * 3] = c.r; data[i * 3 + 1] = c.g; data[i * 3 + 2] = c.b; break;
                case TextureFormat.R8: data[i] = c.r; break;
                default: data[i] = c.a; break;
            }
        }

        internal override Color Texel(int x, int y) => Get32(y * width + x);
        internal override void Put(int x, int y, Color c) => Set32(y * width + x, c);

        public Color GetPixel(int x, int y) => Texel(Wrap(x, width), Wrap(y, height));
        public Color GetPixelBilinear(float u, float v) => Sample(u, v, true);

        public Color32[] GetPixels32()
        {
            var pixels = new Color32[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Get32(i);
            return pixels;
        }

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < width * height; i++) Set32(i, colors[i]);
        }

        public void SetPixelData(byte[] data, int mipLevel)
        {
            if (mipLevel == 0) Array.Copy(data, this.data, Math.Min(data.Length, this.data.Length));
        }

        public byte[] GetRawTextureData() => (byte[])data.Clone();
        /// <summary>
        /// Returns a fresh copy, so writes to the array never reach the texture; Unity's version
        /// points straight into the texture's own pixel memory.
        /// </summary>
        public NativeArray<T> GetRawTextureData<T>() where T : unmanaged =>
            new NativeArray<T>(MemoryMarshal.Cast<byte, T>(data).ToArray());

        /// <summary>Nothing to upload: the pixels are already where they are read.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>Copies a block of RenderTexture.active (the screen reads as clear) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active;
            bool blank = from == null || from.Blank;
            int x0 = (int)source.x, y0 = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    Set32((destY + y) * width + destX + x, blank ? default : (Color32)from.Texel(x0 + x, y0 + y));
        }

        internal override void OnDestroyed() { data = null; }
    }

    public sealed class Texture2DArray : Texture
    {
        /// <summary>
        /// Only the size is kept: depth and format are dropped and no pixels are stored, unlike
        /// Unity's array, which holds depth slices of the given format.
        /// </summary>
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height;
        }
    }

    public sealed class Cubemap : Texture
    {
        /// <summary>For the Player: the placeholder studio reflection.</summary>
        public Cubemap(int width, TextureFormat textureFormat, bool mipChain) { this.width = height = width; }
    }
}
