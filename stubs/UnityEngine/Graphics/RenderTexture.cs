// Stand-in for part of the Unity engine (not the engine): render targets as CPU pixels, plain copies, clears and screen capture.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32, ARGBHalf, R8 }
    public enum RenderTextureReadWrite { Default, Linear }
    public enum ColorSpace { Linear }

    /// <summary>RGBA float texels; the buffer is made at the first texel that is not clear, so a target
    /// that was only cleared costs nothing. Shader passes never write here: only copies and clears do.</summary>
    public class RenderTexture : Texture
    {
        Color[] pixels;
        bool created;
        static RenderTexture current;

        static RenderTexture() { PlayerLoop.Resetting += () => current = null; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            this.width = width; this.height = height; this.format = format;
            // 8-bit colour targets hold sRGB unless asked for linear (the project renders in linear space)
            sRGB = format == RenderTextureFormat.ARGB32 && readWrite != RenderTextureReadWrite.Linear;
        }

        public static RenderTexture active { get => current; set => current = value; }

        public RenderTextureFormat format { get; }
        public bool sRGB { get; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer, format, readWrite);

        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);

        public bool Create() { created = true; return true; }
        public bool IsCreated() => created;
        public void Release() { created = false; pixels = null; }

        /// <summary>Nothing but clear has been written since the last clear or release.</summary>
        internal bool Blank => pixels == null;

        internal override Color Texel(int x, int y) => pixels == null ? Color.clear : pixels[y * width + x];

        internal override void Put(int x, int y, Color c)
        {
            created = true;
            if (pixels == null)
            {
                if (c.Equals(Color.clear)) return;
                pixels = new Color[width * height];
            }
            pixels[y * width + x] = c;
        }

        internal void Fill(Color c)
        {
            created = true;
            if (c.Equals(Color.clear)) pixels = null;
            else Array.Fill(pixels ??= new Color[width * height], c);
        }

        /// <summary>A whole copy of a target of the same size.</summary>
        internal void Take(RenderTexture from) { created = true; pixels = (Color[])from.pixels?.Clone(); }

        internal override void OnDestroyed()
        {
            Release();
            if (ReferenceEquals(current, this)) current = null;
        }
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest, scaled with the source's filter when the sizes differ; dest becomes active.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            RenderTexture.active = dest;
            if (source == null || dest == null) return;
            bool same = source.width == dest.width && source.height == dest.height;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.Put(x, y, same ? source.Texel(x, y)
                        : source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height, source.filterMode != FilterMode.Point));
        }

        /// <summary>A shader pass: the game's shaders are not here, so only dest becomes active.</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) => RenderTexture.active = dest;

        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src is RenderTexture from && dst is RenderTexture to && from.width == to.width && from.height == to.height) to.Take(from);
            else CopyTexture(src, 0, 0, 0, 0, src.width, src.height, dst, 0, 0, 0, 0);
        }

        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            Texture dst, int dstElement, int dstMip, int dstX, int dstY)
        {
            for (int y = 0; y < srcHeight; y++)
                for (int x = 0; x < srcWidth; x++)
                    dst.Put(dstX + x, dstY + y, src.Texel(srcX + x, srcY + y));
        }

        public static void ExecuteCommandBuffer(Rendering.CommandBuffer buffer) => buffer.Execute();
    }

    public static class GL
    {
        /// <summary>Clears RenderTexture.active; the screen is not kept.</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor && RenderTexture.active != null) RenderTexture.active.Fill(backgroundColor);
        }

        /// <summary>The stand-in's targets use the projection as it is.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }

    /// <summary>The screen is not drawn: captures are blank images of the screen's size.</summary>
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);

        public static void CaptureScreenshot(string filename)
        {
            var shot = CaptureScreenshotAsTexture();
            try { File.WriteAllBytes(filename, shot.EncodeToPNG()); }
            finally { Object.DestroyImmediate(shot); }
        }
    }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }
}
