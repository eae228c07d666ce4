/*
 * Writes small slot images as PNG TextAssets under "Regions/" and loads them with RegionMask.Load.
 * The tests check UV lookup and clamping, the histogram, slots read from red, reuse of the last
 * load, and refusal of missing or non-square masks.
 */
using System;
using PuppetAtelier;
using UnityEngine;
using Xunit;

// Region masks registered as Resources TextAssets, as the Player does for its placeholder art.
[Collection("Engine")]
public class RegionMaskTests
{
    // Each id is used once: the mask keeps the most recent load across tests.
    static string Register(string id, int width, int height, Func<int, int, Color32> pixel, TextureFormat format = TextureFormat.R8)
    {
        var texture = new Texture2D(width, height, format, false, true);
        var pixels = new Color32[width * height];
        // Row y starts at y * width, so row 0 is the image's bottom row.
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++) pixels[y * width + x] = pixel(x, y);
        texture.SetPixels32(pixels);
        Resources.Register("Regions/" + id, new TextAsset(texture.EncodeToPNG()));
        return id;
    }

    // Four quadrants: 1 lower left, 2 lower right, 3 upper left, 4 upper right.
    static Color32 Quadrant(int x, int y) => new Color32((byte)(1 + (x >= 4 ? 1 : 0) + (y >= 4 ? 2 : 0)), 0, 0, 255);

    [Fact]
    public void AUvFindsTheSlotUnderItWithVFromTheBottomAndClampsOutsideTheImage()
    {
        PlayerLoop.Reset();
        // In an 8×8 image the quadrants meet at pixel 4.
        var mask = RegionMask.Load(Register("quadrants", 8, 8, Quadrant));
        Assert.Equal(8, mask.Size);
        // u = v = 0.2 falls on pixel (1,1), in the lower-left quadrant. With v = 0.8 it falls on
        // row 6, upper left, so v counts up from the bottom.
        Assert.Equal(1, mask.At(new Vector2(0.2f, 0.2f)));
        Assert.Equal(2, mask.At(new Vector2(0.8f, 0.2f)));
        Assert.Equal(3, mask.At(new Vector2(0.2f, 0.8f)));
        // The indexer takes x, then y: (7,0) is in the lower-right quadrant.
        Assert.Equal(2, mask[7, 0]);
        // u = v = 1 would be pixel 8, which is clamped to 7, in the upper-right quadrant.
        Assert.Equal(4, mask.At(new Vector2(1f, 1f)));
        // Negative coordinates clamp to pixel 0. For (7, 0), u clamps to column 7 on row 0, which
        // gives slot 2.
        Assert.Equal(1, mask.At(new Vector2(-3f, -0.5f)));
        Assert.Equal(2, mask.At(new Vector2(7f, 0f)));
        // Each quadrant holds 4 × 4 = 16 pixels, and slot 0 holds none.
        Assert.Equal(16, mask.Histogram()[3]);
        Assert.Equal(0, mask.Histogram()[0]);
    }

    [Fact]
    public void AColourMaskKeepsItsSlotInTheRedChannel()
    {
        PlayerLoop.Reset();
        var mask = RegionMask.Load(Register("colour", 8, 8, (x, y) => new Color32(Quadrant(x, y).r, 200, 90, 255), TextureFormat.RGBA32));
        Assert.Equal(2, mask.At(new Vector2(0.8f, 0.2f)));
        // All 64 pixels fall in slots 1 to 4, even though green and blue are set.
        Assert.Equal(64, mask.Histogram()[1] + mask.Histogram()[2] + mask.Histogram()[3] + mask.Histogram()[4]);
    }

    [Fact]
    public void TheMostRecentMaskIsReusedAndAMissingOrNonSquareOneIsRefused()
    {
        PlayerLoop.Reset();
        var id = Register("reused", 8, 8, Quadrant);
        Assert.Same(RegionMask.Load(id), RegionMask.Load(id));
        Assert.Contains("Missing", Assert.Throws<InvalidOperationException>(() => RegionMask.Load("nowhere")).Message);
        // An 8×4 image loads but is refused as damaged.
        Assert.Contains("Damaged", Assert.Throws<InvalidOperationException>(() => RegionMask.Load(Register("wide", 8, 4, Quadrant))).Message);
    }
}
