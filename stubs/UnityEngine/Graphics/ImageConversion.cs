// Stand-in for part of the Unity engine (not the engine): PNG encode and decode through StbImageSharp / StbImageWriteSharp.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>PNG rows run top down and texture rows bottom up, so every pass flips them.</summary>
    public static class ImageConversion
    {
        /// <summary>8-bit PNG: RGBA32 as colour type 6, RGB24 as 2, R8 and Alpha8 as grey.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int channels = tex.format == TextureFormat.RGBA32 ? 4 : tex.format == TextureFormat.RGB24 ? 3 : 1;
            return Png(tex.Raw, tex.width, tex.height, channels);
        }

        public static byte[] EncodeArrayToPNG(byte[] array, GraphicsFormat format, uint width, uint height) =>
            Png(array, (int)width, (int)height, format == GraphicsFormat.R8_UNorm ? 1 : 4);

        public static NativeArray<byte> EncodeNativeArrayToPNG(NativeArray<byte> input, GraphicsFormat format, uint width, uint height) =>
            new NativeArray<byte>(EncodeArrayToPNG(input.Items, format, width, height));

        /// <summary>Decodes a PNG (or other image stb reads) into the texture, which takes the image's size and
        /// becomes R8 for grey, RGB24 for RGB and RGBA32 otherwise. False when the bytes are no image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var source = image.SourceComp;
            tex.Reshape(image.Width, image.Height, source == StbImageSharp.ColorComponents.Grey ? TextureFormat.R8
                : source == StbImageSharp.ColorComponents.RedGreenBlue ? TextureFormat.RGB24 : TextureFormat.RGBA32);
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    tex.Set32(y * image.Width + x, new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]));
                }
            return true;
        }

        static byte[] Png(byte[] raw, int width, int height, int channels)
        {
            int row = width * channels;
            var flipped = new byte[row * height];
            for (int y = 0; y < height; y++) Buffer.BlockCopy(raw, (height - 1 - y) * row, flipped, y * row, row);
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(flipped, width, height, channels == 4 ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha
                : channels == 3 ? StbImageWriteSharp.ColorComponents.RedGreenBlue : StbImageWriteSharp.ColorComponents.Grey, stream);
            return stream.ToArray();
        }
    }
}
