/*
 * Shrinks a square 8-bit RGB or RGBA PNG into a small bottom-up RGBA preview, and halves a preview
 * repeatedly into a chain of smaller levels. Decode collects the IDAT chunks, then inflates and
 * unfilters one row at a time and box-averages blocks, skipping fully transparent pixels. Chain
 * applies the same averaging rule two by two. Both hand each finished strip to Average, which also
 * clears the running sums.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace PuppetAtelier
{
public static class PaintPreview
{
    public static byte[] Decode(byte[] png, int size)
    {
        if (png == null || png.Length < 8 || png[0] != 137 || png[1] != 80 || png[2] != 78 || png[3] != 71 ||
            png[4] != 13 || png[5] != 10 || png[6] != 26 || png[7] != 10)
            throw new InvalidDataException("Not a PNG image.");
        int width = 0, height = 0, channels = 0;
        using (var data = new MemoryStream())
        {
            int at = 8;
            while (at + 12 <= png.Length)
            {
                int length = Int(png, at);
                string type = Encoding.ASCII.GetString(png, at + 4, 4);
                // 12L keeps the sum in long so a huge length cannot wrap past this check; a length
                // of 2^31 or more reads as negative from Int and is also rejected.
                if (length < 0 || at + 12L + length > png.Length) throw new InvalidDataException("Truncated PNG image.");
                if (type == "IHDR")
                {
                    width = Int(png, at + 8);
                    height = Int(png, at + 12);
                    int color = png[at + 17];
                    // Offsets 16, 17 and 20 are bit depth, color type and interlace method.
                    if (png[at + 16] != 8 || (color != 6 && color != 2) || png[at + 20] != 0)
                        throw new NotSupportedException("Not an 8-bit RGBA paint image.");
                    channels = color == 6 ? 4 : 3;
                }
                else if (type == "IDAT") data.Write(png, at + 8, length);
                else if (type == "IEND") break;
                at += 12 + length;
            }
            if (channels == 0 || width != height || size < 1 || width < size || width % size != 0 || data.Length < 2)
                throw new NotSupportedException("Unexpected paint image size.");
            // DeflateStream expects raw deflate, so the two zlib header bytes are skipped; the
            // Adler-32 trailer is never checked.
            data.Position = 2;
            using (var inflate = new DeflateStream(data, CompressionMode.Decompress))
            {
                // Example: width 1024 and size 64 give ratio 16, one output pixel per 16×16 block.
                int ratio = width / size;
                byte[] row = new byte[width * channels], above = new byte[row.Length];
                int[] sum = new int[size * 4];
                int[] count = new int[size];
                byte[] output = new byte[size * size * 4];
                for (int y = 0; y < height; y++)
                {
                    int filter = inflate.ReadByte();
                    Read(inflate, row);
                    Unfilter(filter, row, above, channels);
                    for (int x = 0, s = 0; x < width; x++, s += channels)
                    {
                        // Transparent pixels add nothing, so a block's color and alpha are the
                        // mean of its visible pixels only; a block with none stays all zero.
                        if (channels == 4 && row[s + 3] == 0) continue;
                        int i = x / ratio; count[i]++; i *= 4;
                        sum[i] += row[s]; sum[i + 1] += row[s + 1]; sum[i + 2] += row[s + 2];
                        sum[i + 3] += channels == 4 ? row[s + 3] : 255;
                    }
                    if ((y + 1) % ratio == 0)
                    {
                        // PNG rows run top-down, so strip y / ratio goes to output row size - 1 -
                        // y / ratio; with ratio 16, source row 15 completes output row 63.
                        int start = (size - 1 - y / ratio) * size * 4;
                        Average(sum, count, output, start);
                    }
                    byte[] swap = above; above = row; row = swap;
                }
                return output;
            }
        }
    }
    /// <summary>
    /// For size 64 the result holds seven arrays, sides 64 down to 1, the first being preview
    /// itself.
    /// </summary>
    public static byte[][] Chain(byte[] preview, int size)
    {
        var output = new List<byte[]> { preview };
        for (int source = size; source > 1; source /= 2)
        {
            byte[] previous = output[output.Count - 1];
            int width = source / 2;
            byte[] reduced = new byte[width * width * 4];
            int[] sum = new int[width * 4]; int[] count = new int[width];
            for (int y = 0; y < source; y++)
            {
                for (int x = 0; x < source; x++)
                {
                    int from = (y * source + x) * 4;
                    if (previous[from + 3] == 0) continue;
                    int at = x / 2; count[at]++; at *= 4;
                    for (int channel = 0; channel < 4; channel++) sum[at + channel] += previous[from + channel];
                }
                if (y % 2 == 1) Average(sum, count, reduced, y / 2 * width * 4);
            }
            output.Add(reduced);
        }
        return output.ToArray();
    }
    private static void Average(int[] sums, int[] counts, byte[] output, int at)
    {
        for (int i = 0; i < counts.Length; i++)
        {
            int n = counts[i];
            for (int channel = 0; channel < 4; channel++)
            {
                int source = i * 4 + channel;
                // Rounds to nearest: three texels summing to 10 give (10 + 1) / 3 = 3.
                output[at + source] = n == 0 ? (byte)0 : (byte)((sums[source] + n / 2) / n);
                // Clearing here lets callers reuse sum and count for the next strip.
                sums[source] = 0;
            }
            counts[i] = 0;
        }
    }
    private static int Int(byte[] b, int i) { return (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3]; }
    private static void Read(Stream stream, byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            // Stream.Read may return fewer bytes than asked, hence the loop.
            int n = stream.Read(buffer, read, buffer.Length - read);
            if (n <= 0) throw new InvalidDataException("Truncated PNG image data.");
            read += n;
        }
    }
    /// <summary>
    /// bpp is the byte distance to the pixel on the left; byte addition wraps modulo 256 and bytes
    /// left of the row start count as zero, as the PNG format expects.
    /// </summary>
    private static void Unfilter(int filter, byte[] row, byte[] above, int bpp)
    {
        switch (filter)
        {
            case 0: break;
            case 1: for (int x = bpp; x < row.Length; x++) row[x] += row[x - bpp]; break;
            case 2: for (int x = 0; x < row.Length; x++) row[x] += above[x]; break;
            case 3: for (int x = 0; x < row.Length; x++) row[x] += (byte)(((x < bpp ? 0 : row[x - bpp]) + above[x]) >> 1); break;
            case 4:
                for (int x = 0; x < row.Length; x++)
                {
                    int a = x < bpp ? 0 : row[x - bpp], b = above[x], c = x < bpp ? 0 : above[x - bpp];
                    int p = a + b - c, pa = System.Math.Abs(p - a), pb = System.Math.Abs(p - b), pc = System.Math.Abs(p - c);
                    row[x] += (byte)(pa <= pb && pa <= pc ? a : pb <= pc ? b : c);
                }
                break;
            default: throw new InvalidDataException("Invalid PNG row filter.");
        }
    }
}
}
