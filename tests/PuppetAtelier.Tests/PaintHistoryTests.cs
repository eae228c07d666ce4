/*
 * Tests the canvas undo history, a triangle grid lookup and paint migration between UV layouts.
 * Canvas builds a 64-pixel PaintCanvas on a unit quad, with a blank 8 by 8 region mask written
 * under Resources and a registered stamp catalog. Pixels are compared by reading the canvas back
 * to raw RGBA bytes. History works in 32-pixel cells, so a step limited with TouchNone and Touch
 * restores only the cells it named.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PuppetAtelier;
using UnityEngine;
using Xunit;

// Builds canvases through the engine's shared state (Resources, live objects), so it runs apart from other such tests.
[Collection("Engine")]
public class PaintHistoryTests
{
    const int Size = 64;// two history cells a side

    static PaintCanvas Canvas()
    {
        PlayerLoop.Reset();
        // The mask is written as a PNG into the output folder's Resources/Regions so that
        // RegionMask.Load("history-test") finds it by name.
        var mask = Path.Combine(AppContext.BaseDirectory, "Resources", "Regions", "history-test.png");
        Directory.CreateDirectory(Path.GetDirectoryName(mask));
        File.WriteAllBytes(mask, new Texture2D(8, 8, TextureFormat.RGBA32, false, true).EncodeToPNG());
        var stamps = ScriptableObject.CreateInstance<StampCatalog>();
        stamps.shapes = new Texture2DArray(8, 8, 1, TextureFormat.R8, false);
        Resources.Register("StampCatalog", stamps);
        var filter = new GameObject("puppet").AddComponent<MeshFilter>();
        filter.sharedMesh = Quad(new Vector2(0, 0), new[] { 0, 1, 2, 0, 2, 3 });
        return new PaintCanvas(filter, RegionMask.Load("history-test"), null, null, null, Size);
    }

    // A unit square whose UVs fill the square from the corner at the given size.
    static Mesh Quad(Vector2 corner, int[] triangles, float size = 1f) => new Mesh
    {
        vertices = new[] { new Vector3(0, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0), new Vector3(1, 0, 0) },
        uv = new[] { corner, corner + new Vector2(0, size), corner + new Vector2(size, size), corner + new Vector2(size, 0) },
        triangles = triangles
    };

    static Texture2D Picture(int seed)
    {
        var random = new System.Random(seed);
        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false, true);
        // Alpha is drawn from 1 to 255, so no pixel is fully transparent; the seed makes each
        // picture repeatable.
        texture.SetPixels32(Enumerable.Range(0, Size * Size).Select(_ => new Color32((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(1, 256))).ToArray());
        texture.Apply();
        return texture;
    }

    static byte[] Bytes(PaintCanvas canvas) => canvas.Readback().GetRawTextureData();

    [Fact]
    public void UndoRedoAndCancelRestoreTheLoadedPicture()
    {
        using var canvas = Canvas();
        canvas.Load(Picture(1), Color.white);
        var loaded = Bytes(canvas);
        // Reset changes the bytes and is expected to count as exactly one undo step.
        canvas.Reset();
        var cleared = Bytes(canvas);
        Assert.NotEqual(loaded, cleared);
        Assert.Equal(1, canvas.History.UndoCount);
        canvas.History.Undo();
        Assert.Equal(loaded, Bytes(canvas));
        canvas.History.Redo();
        Assert.Equal(cleared, Bytes(canvas));
        canvas.History.Undo();

        // A stroke keeps only the cells it touched.
        canvas.BeginOperation();
        canvas.History.TouchNone();
        // Marks only the cell covering columns 32 to 63 and rows 0 to 31, one of the four cells.
        canvas.History.Touch(new RectInt(32, 0, 32, 32));
        Graphics.Blit(Picture(2), canvas.Texture);
        var painted = Bytes(canvas);
        canvas.EndOperation();
        Assert.Equal(1, canvas.History.UndoCount);
        Assert.Equal(0, canvas.History.RedoCount);
        canvas.History.Undo();
        var undone = Bytes(canvas);
        for (var i = 0; i < undone.Length; i++)
            Assert.Equal(i / 4 % Size >= 32 && i / 4 / Size < 32 ? loaded[i] : painted[i], undone[i]);
        canvas.History.Redo();
        Assert.Equal(painted, Bytes(canvas));

        canvas.BeginOperation();
        Graphics.Blit(Picture(3), canvas.Texture);
        // Cancelling restores the painted bytes and adds no step.
        canvas.CancelOperation();
        Assert.Equal(painted, Bytes(canvas));
        Assert.Equal(1, canvas.History.UndoCount);
    }

    [Fact]
    public void BaseColourIsOneStepRestoredWithThePixels()
    {
        using var canvas = Canvas();
        canvas.Load(Picture(1), Color.white);
        var loaded = Bytes(canvas);
        // Setting the base colour is one step that restores both the colour and the pixels.
        canvas.SetBase(Color.red);
        Assert.Equal(1, canvas.History.UndoCount);
        canvas.History.Undo();
        Assert.Equal(Color.white, canvas.BaseColor);
        Assert.Equal(loaded, Bytes(canvas));
        canvas.History.Redo();
        Assert.Equal(Color.red, canvas.BaseColor);
    }

    [Fact]
    public void BudgetDropsTheOldestStepsAndDisposeReleasesEverything()
    {
        using var canvas = Canvas();
        // Counts live render textures named "Atelier ", so anything the history allocates and
        // fails to release shows up.
        int Live() => Resources.FindObjectsOfTypeAll<RenderTexture>().Count(t => t && t.name.StartsWith("Atelier ") && t.IsCreated());
        var before = Live();
        var image = 4L * Size * Size;
        // The budget is three full images. Each step below blits over the whole canvas, so the
        // history is expected to keep only the newest three of the five steps.
        var history = new PaintHistory(canvas, 3 * image);
        var states = new List<byte[]>();
        for (var i = 0; i < 5; i++)
        {
            states.Add(Bytes(canvas));
            history.Begin();
            Graphics.Blit(Picture(10 + i), canvas.Texture);
            history.End();
            Assert.True(history.AllocatedBytes <= 3 * image);
        }
        Assert.Equal(3, history.UndoCount);
        // states[i] is the picture before step i. Undoing steps 4, 3 and 2 reaches states[2], and
        // the fourth undo finds nothing left.
        for (var i = 0; i < 4; i++) history.Undo();
        Assert.Equal(states[2], Bytes(canvas));
        history.Dispose();
        Assert.Equal(0, history.AllocatedBytes);
        Assert.Equal(before, Live());
    }

    [Fact]
    public void TriangleGridVisitsWhatABruteForceCheckFinds()
    {
        var random = new System.Random(7);
        Vector3 Point() => new Vector3((float)random.NextDouble() * 4, (float)random.NextDouble() * 2, (float)random.NextDouble());
        // Each box has one corner at a random point within 4 by 2 by 1 and the other at most 0.4,
        // 0.2 and 0.1 further along.
        var triangles = Enumerable.Range(0, 400).Select(_ =>
        {
            var bounds = new Bounds(Point(), Vector3.zero);
            bounds.Encapsulate(bounds.center + Point() * 0.1f);
            return bounds;
        }).ToArray();
        var grid = new TriangleGrid(triangles);
        // The queries use small and large radii, one centre outside the points' range and one far
        // away that must find nothing.
        foreach (var (point, radius) in new[] { (Point(), 0.05f), (Point(), 0.3f), (new Vector3(-1, 1, 0.5f), 1.2f), (new Vector3(9, 9, 9), 0.5f) })
        {
            var visited = new List<int>();
            grid.Query(point, radius, visited.Add);
            var expected = Enumerable.Range(0, triangles.Length).Where(t =>
            {
                // Clamping the point into the box gives the box's nearest point, and the box
                // counts when that point lies within the radius.
                var near = Vector3.Max(triangles[t].min, Vector3.Min(point, triangles[t].max));
                return (near - point).sqrMagnitude <= radius * radius;
            });
            // Sorting removes the visiting order; an index visited twice would still fail the
            // comparison.
            Assert.Equal(expected, visited.OrderBy(t => t));
        }
    }

    [Fact]
    public void MigrationMovesThePaintToTheNewLayout()
    {
        // Paint fills the lower-left quarter; the new layout puts the same surface in the upper-right one.
        var picture = new Texture2D(Size, Size, TextureFormat.RGBA32, false, true);
        var pixels = new Color32[Size * Size];
        for (var y = 0; y < Size / 2; y++)
            for (var x = 0; x < Size / 2; x++)
                pixels[y * Size + x] = new Color32((byte)(x * 8), (byte)(y * 8), 9, 255);
        picture.SetPixels32(pixels);
        // The old layout maps the quad to UVs 0 to 0.5, the lower-left quarter; the new one starts
        // at (0.5, 0.5).
        var from = Quad(Vector2.zero, new[] { 0, 1, 2, 0, 2, 3 }, 0.5f);
        // the same triangles, then the other diagonal, which has to find each point on the old surface
        foreach (var triangles in new[] { new[] { 0, 1, 2, 0, 2, 3 }, new[] { 0, 1, 3, 1, 2, 3 } })
        {
            var result = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
            // Migrate returns PNG bytes; LoadImage replaces the 2 by 2 placeholder size with the
            // decoded 64 by 64.
            Assert.True(result.LoadImage(PaintMigration.Migrate(from, Quad(new Vector2(0.5f, 0.5f), triangles, 0.5f), picture.EncodeToPNG(), Size)));
            Assert.Equal(Size, result.width);
            var moved = result.GetPixels32();
            for (var y = 0; y < Size / 2; y++)
                for (var x = 0; x < Size / 2; x++)
                    Assert.Equal(pixels[y * Size + x], moved[(y + Size / 2) * Size + x + Size / 2]);
            // Old pixel (0, 5) maps to column 32, row 37; two columns further left, at column 30,
            // the same colour is expected outside the new chart.
            Assert.Equal(pixels[5 * Size], moved[(Size / 2 + 5) * Size + Size / 2 - 2]);// grown past the chart's edge
            // Pixel (10, 10) lies in no chart of the new layout and is expected to be transparent.
            Assert.Equal(0, moved[10 * Size + 10].a);
        }
    }
}
