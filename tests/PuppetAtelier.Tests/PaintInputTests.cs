/*
 * Tests how PaintInput turns mouse and touch events into strokes and undo steps. It covers filling
 * in along fast moves, splitting a stroke that leaves the surface, and ignoring presses on UI or
 * off the panel. It also covers single-press stamps, region fills, the wait before a touch paints
 * and cancelling a touch for navigation. The constructor wires an inactive AtelierApp, a
 * PaintInput and a 512-pixel canvas on a panel mesh, then sets Canvas and State through
 * reflection. In the ProcessPaint calls, the flags mark a press, a held button and a press that
 * landed on UI.
 */
using System.Collections.Generic;
using PuppetAtelier;
using UnityEngine;
using Xunit;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;

// Paint input on an app that is not started: a camera, a paintable panel on the puppet layer and its canvas,
// wired by hand. Nothing is drawn here, so where the dabs fell is read from the cells the stroke's undo restores.
[Collection("Engine")]
public class PaintInputTests
{
    const int Resolution = 512;
    readonly AtelierApp app;
    readonly PaintInput input;
    readonly List<Vector2> started = new List<Vector2>();

    public PaintInputTests()
    {
        PlayerLoop.Reset();
        PlayerLoop.FixedStep = 0.05f;
        var stamps = ScriptableObject.CreateInstance<StampCatalog>();
        stamps.shapes = new Texture2DArray(64, 64, 1, TextureFormat.R8, false);
        // A single stamp is defined because the stamp test switches the brush to PaintTool.Stamp.
        stamps.stamps = new[] { new StampDefinition { id = "heart", minRadius = 0.01f } };
        Resources.Register("StampCatalog", stamps);
        // Region 1 on the left half, 2 on the right, and air (0) along the top eighth.
        var mask = new Texture2D(8, 8, TextureFormat.R8, false, true);
        var slots = new Color32[64];
        // For slot i, the column is i % 8 and the row is i / 8. Slots from 56 up form the last
        // row, which is air; columns 0 to 3 are region 1 and 4 to 7 are region 2. For example, i =
        // 13 is in column 5, so it is region 2.
        for (int i = 0; i < 64; i++) slots[i] = new Color32((byte)(i >= 56 ? 0 : i % 8 < 4 ? 1 : 2), 0, 0, 255);
        mask.SetPixels32(slots);
        Resources.Register("Regions/panel", new TextAsset(mask.EncodeToPNG()));

        var view = new GameObject("View").AddComponent<Camera>();
        // The camera stands 3.7 units in front of the panel, level with its middle at height 1.
        view.transform.position = new Vector3(0f, 1f, -3.7f);
        // The panel goes on layer 8, the puppet layer, and the same mesh serves for drawing and
        // for ray hits.
        var panel = new GameObject("panel", typeof(MeshFilter), typeof(MeshCollider)) { layer = 8 };
        panel.GetComponent<MeshFilter>().sharedMesh = panel.GetComponent<MeshCollider>().sharedMesh = Panel(32);
        var atelier = new GameObject("Atelier");
        // The object is inactive while the components are added, so in Unity their Awake does not
        // run and their fields are wired by hand below.
        atelier.SetActive(false);
        app = atelier.AddComponent<AtelierApp>();
        input = atelier.AddComponent<PaintInput>();
        input.app = app;
        app.View = view;
        app.UI = atelier.AddComponent<AtelierUI>();
        var canvas = new PaintCanvas(panel.GetComponent<MeshFilter>(), RegionMask.Load("panel"), Shader.Find("Atelier/Ceramic"),
            Shader.Find("Atelier/Brush"), Shader.Find("Atelier/Maps"), Resolution);
        typeof(AtelierApp).GetProperty(nameof(AtelierApp.Canvas)).SetValue(app, canvas);
        typeof(AtelierApp).GetProperty(nameof(AtelierApp.State)).SetValue(app, AppScreen.Atelier);
        app.Brush.tool = PaintTool.Marker;
        app.Brush.radius = 0.02f;
        // Records the screen point at which each stroke starts, for the tests that count or
        // compare starts.
        input.Started += (point, hit) => started.Add(point);
    }

    // A 2 x 2 panel facing the camera at z 0, from x -1 to 1 and y 0 to 2, in cells x cells quads; UV runs with x and y.
    static Mesh Panel(int cells)
    {
        var vertices = new List<Vector3>();
        var uvs = new List<Vector2>();
        var triangles = new List<int>();
        for (int y = 0; y <= cells; y++)
            for (int x = 0; x <= cells; x++)
            {
                var uv = new Vector2(x / (float)cells, y / (float)cells);
                uvs.Add(uv);
                vertices.Add(new Vector3(uv.x * 2f - 1f, uv.y * 2f, 0f));
            }
        for (int y = 0; y < cells; y++)
            for (int x = 0; x < cells; x++)
            {
                // a is a cell's lower-left vertex and b the one above it; the two triangles cover
                // the cell. For example, with 32 cells, cell (0, 0) has a = 0 and b = 33.
                int a = y * (cells + 1) + x, b = a + cells + 1;
                triangles.AddRange(new[] { a, b, b + 1, a, b + 1, a + 1 });
            }
        var mesh = new Mesh();
        mesh.SetVertices(vertices);
        mesh.uv = uvs.ToArray();
        mesh.triangles = triangles.ToArray();
        return mesh;
    }

    // The screen point over a UV of the panel.
    Vector2 At(float u, float v) => app.View.WorldToScreenPoint(new Vector3(u * 2f - 1f, v * 2f, 0f));

    static Texture2D Filled(Color32 colour)
    {
        var texture = new Texture2D(Resolution, Resolution, TextureFormat.RGBA32, false, true);
        var pixels = new Color32[Resolution * Resolution];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = colour;
        texture.SetPixels32(pixels);
        return texture;
    }

    // Runs one stroke over a canvas of solid red, wipes it, and undoes the stroke: the undo brings back red
    // exactly in the cells the stroke's dabs touched. Answers whether the cell under a UV was touched.
    System.Func<float, float, bool> Touched(System.Action stroke)
    {
        // The canvas starts solid red, so the cells the stroke saved for undo hold red again after
        // the wipe and undo.
        Graphics.Blit(Filled(new Color32(255, 0, 0, 255)), app.Canvas.Texture);
        stroke();
        // The whole stroke must be a single undo step, whatever it painted.
        Assert.Equal(1, app.Canvas.History.UndoCount);
        Graphics.Blit(Filled(new Color32(0, 0, 0, 0)), app.Canvas.Texture);
        app.Canvas.History.Undo();
        var shot = app.Canvas.Readback();
        // The red channel above 0.5 tells restored cells from the transparent wipe; the sample is
        // taken at a UV.
        return (u, v) => shot.GetPixelBilinear(u, v).r > 0.5f;
    }

    [Fact]
    public void AFastMoveIsFilledInAlongTheWayAndTheStrokeIsOneUndoStep()
    {
        var touched = Touched(() =>
        {
            // The move from u 0.15 to 0.85 is far wider than the 0.02 brush radius, so the middle
            // at 0.5 is painted only if the gap is filled in.
            input.ProcessPaint(At(0.15f, 0.5f), true, true, false);
            Assert.True(app.Canvas.History.Pending);
            input.ProcessPaint(At(0.85f, 0.5f), false, true, false);
            input.ProcessPaint(At(0.85f, 0.5f), false, false, false);
        });
        Assert.True(touched(0.15f, 0.5f) && touched(0.5f, 0.5f) && touched(0.85f, 0.5f));
        // Height 0.2 lies away from the stroke's row, so its cell must be untouched.
        Assert.False(touched(0.5f, 0.2f));
        Assert.Equal(new[] { At(0.15f, 0.5f) }, started);
    }

    [Fact]
    public void LeavingTheSurfaceSplitsTheStrokeSoReenteringDoesNotJoinTheMarks()
    {
        var touched = Touched(() =>
        {
            input.ProcessPaint(At(0.15f, 0.5f), true, true, false);
            // u -0.8 maps to x -2.6, off the panel, which ends the marks there. After re-entering
            // at 0.85, the middle stays unpainted, yet everything is still one undo step.
            input.ProcessPaint(At(-0.8f, 0.5f), false, true, false);
            input.ProcessPaint(At(0.85f, 0.5f), false, true, false);
            input.ProcessPaint(At(0.85f, 0.5f), false, false, false);
        });
        Assert.True(touched(0.15f, 0.5f) && touched(0.85f, 0.5f));
        Assert.False(touched(0.5f, 0.5f));
    }

    [Fact]
    public void APressOnUiOrOffTheSurfacePaintsNothingUntilReleased()
    {
        // Landing on UI holds off even a press reported again while still down.
        input.ProcessPaint(At(0.3f, 0.5f), true, true, true);
        // Reported as a press again while still down after landing on UI, this call is expected to
        // be ignored as well.
        input.ProcessPaint(At(0.4f, 0.5f), true, true, false);
        input.ProcessPaint(At(0.5f, 0.5f), false, true, false);
        input.ProcessPaint(At(0.5f, 0.5f), false, false, false);
        // A press and release off the panel also start nothing.
        input.ProcessPaint(At(-0.8f, 0.5f), true, true, false);
        input.ProcessPaint(At(-0.8f, 0.5f), false, false, false);
        Assert.Empty(started);
        Assert.False(app.Canvas.History.Pending);
        Assert.Equal(0, app.Canvas.History.UndoCount);

        // A plain press and release on the panel afterwards still paints, showing that the earlier
        // blocks have ended.
        input.ProcessPaint(At(0.3f, 0.5f), true, true, false);
        input.ProcessPaint(At(0.3f, 0.5f), false, false, false);
        Assert.Single(started);
        Assert.Equal(1, app.Canvas.History.UndoCount);
    }

    [Fact]
    public void AStampIsOnePressAndTheDragAfterItPaintsNothing()
    {
        // A stamp commits on the press itself, so nothing is pending, and the drag and release add
        // no paint.
        app.Brush.tool = PaintTool.Stamp;
        var touched = Touched(() =>
        {
            input.ProcessPaint(At(0.15f, 0.5f), true, true, false);
            Assert.False(app.Canvas.History.Pending);
            input.ProcessPaint(At(0.85f, 0.5f), false, true, false);
            input.ProcessPaint(At(0.85f, 0.5f), false, false, false);
        });
        Assert.True(touched(0.15f, 0.5f));
        Assert.False(touched(0.5f, 0.5f) || touched(0.85f, 0.5f));
    }

    [Fact]
    public void AFillTakesTheRegionUnderThePressAndATapOnAirCostsNoStep()
    {
        app.Brush.tool = PaintTool.RegionFill;
        // (0.5, 0.95) falls in the top eighth, which is air, so the tap adds no step and records
        // no start.
        input.ProcessPaint(At(0.5f, 0.95f), true, true, false);
        input.ProcessPaint(At(0.5f, 0.95f), false, false, false);
        Assert.Equal(0, app.Canvas.History.UndoCount);
        Assert.Empty(started);

        input.ProcessPaint(At(0.7f, 0.5f), true, true, false);
        // The press at u 0.7 shows region 2, the right half. Dragging to 0.2 and releasing still
        // makes exactly one fill step.
        Assert.Equal(2, input.PreviewRegion);
        input.ProcessPaint(At(0.2f, 0.5f), false, true, false);
        input.ProcessPaint(At(0.2f, 0.5f), false, false, false);
        Assert.Equal(1, app.Canvas.History.UndoCount);
        Assert.Single(started);
    }

    [Fact]
    public void ATouchWaitsBeforePaintingFromWhereItLandedAndATapStillPaints()
    {
        input.ProcessTouch(At(0.15f, 0.5f), TouchPhase.Began);
        input.ProcessTouch(At(0.3f, 0.5f), TouchPhase.Moved);
        // After Began and one move, IsPainting is true but nothing is pending until two frames
        // have passed.
        Assert.False(app.Canvas.History.Pending);
        Assert.True(input.IsPainting);
        PlayerLoop.Frame();
        PlayerLoop.Frame();
        input.ProcessTouch(At(0.4f, 0.5f), TouchPhase.Moved);
        Assert.True(app.Canvas.History.Pending);
        // Once painting begins, the stroke starts from where the touch landed, not from the later
        // moved point.
        Assert.Equal(new[] { At(0.15f, 0.5f) }, started);
        input.ProcessTouch(At(0.4f, 0.5f), TouchPhase.Ended);
        Assert.Equal(1, app.Canvas.History.UndoCount);

        // A Began followed straight by Ended, with no frames in between, still paints one step.
        input.ProcessTouch(At(0.6f, 0.5f), TouchPhase.Began);
        input.ProcessTouch(At(0.6f, 0.5f), TouchPhase.Ended);
        Assert.Equal(2, app.Canvas.History.UndoCount);
    }

    [Fact]
    public void ASecondFingerTakesBackTheStrokeTheFirstOneStarted()
    {
        input.ProcessTouch(At(0.15f, 0.5f), TouchPhase.Began);
        PlayerLoop.Frame();
        PlayerLoop.Frame();
        input.ProcessTouch(At(0.4f, 0.5f), TouchPhase.Moved);
        Assert.True(app.Canvas.History.Pending);
        // Cancelling after a stroke is under way takes it back: later moves and the end add
        // nothing, and no undo step remains.
        input.CancelTouchForNavigation();
        input.ProcessTouch(At(0.6f, 0.5f), TouchPhase.Moved);
        input.ProcessTouch(At(0.6f, 0.5f), TouchPhase.Ended);
        Assert.False(app.Canvas.History.Pending);
        Assert.Equal(0, app.Canvas.History.UndoCount);
    }
}
