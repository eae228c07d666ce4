/*
 * Tests OrbitCamera's framing, named views, dragging, zoom limits, zoom anchored at the cursor,
 * pan limits, framing into part of the screen, focus picking and eased turns. Each test builds a
 * fresh camera with Framed, which resets the shared loop, frames the bounds and snaps to the Front
 * view. Most checks are made in viewport space, where 0 to 1 covers the screen on each axis.
 */
using PuppetAtelier;
using UnityEngine;
using Xunit;

// The orbit camera on a real Camera (1280 x 800, 60 degrees); its eased turns run on the engine's shared loop.
[Collection("Engine")]
public class OrbitCameraTests
{
    // A puppet-sized box: 0.8 wide, 1.9 high, 0.6 deep, feet on the floor.
    static readonly Bounds Tall = new Bounds(new Vector3(0f, 0.95f, 0f), new Vector3(0.8f, 1.9f, 0.6f));

    static OrbitCamera Framed(Bounds bounds)
    {
        PlayerLoop.Reset();
        PlayerLoop.FixedStep = 0.05f;
        var camera = new GameObject("Main Camera");
        var orbit = camera.AddComponent<OrbitCamera>();
        orbit.view = camera.AddComponent<Camera>();
        orbit.Frame(bounds);
        orbit.SetView("Front");
        return orbit;
    }

    static Vector3 Viewport(OrbitCamera orbit, Vector3 world) => orbit.view.WorldToViewportPoint(world);

    static void InView(OrbitCamera orbit, Bounds bounds, Rect rect)
    {
        for (int i = 0; i < 8; i++)
        {
            // The bits of i choose each corner's signs: i % 2 for x, i / 2 % 2 for y and i / 4 for
            // z. For example, i = 5 gives (+1, -1, +1), so all eight corners are visited.
            var corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3(i % 2 * 2 - 1, i / 2 % 2 * 2 - 1, i / 4 * 2 - 1));
            var v = Viewport(orbit, corner);
            // v.z > 0 requires the corner to lie in front of the camera, because a point behind it
            // can still project inside the rect.
            Assert.True(rect.Contains(new Vector2(v.x, v.y)) && v.z > 0, $"corner {corner} at {v} is outside {rect}");
        }
    }

    static void Near(Vector3 expected, Vector3 actual, float within = 1e-3f) =>
        Assert.True((expected - actual).magnitude < within, $"{expected} != {actual}");

    [Fact]
    public void TheFrontViewFitsATallAndAWideModelWholeWithTheirCentreInTheMiddle()
    {
        var orbit = Framed(Tall);
        InView(orbit, Tall, new Rect(0, 0, 1, 1));
        Near(new Vector3(0.5f, 0.5f), (Vector2)Viewport(orbit, Tall.center));
        // The Front view places the camera on the negative z side, more than one unit from the
        // origin.
        Assert.True(orbit.view.transform.position.z < -1f);

        var wide = new Bounds(new Vector3(0f, 0.3f, 0f), new Vector3(3f, 0.6f, 1f));
        orbit = Framed(wide);
        InView(orbit, wide, new Rect(0, 0, 1, 1));
    }

    [Fact]
    public void NamedViewsLookAtTheModelFromBehindItsLeftSideAndAbove()
    {
        var orbit = Framed(Tall);
        orbit.SetView("Back");
        Assert.True(orbit.view.transform.position.z > 1f);
        Near(new Vector3(0.5f, 0.5f), (Vector2)Viewport(orbit, Tall.center));
        orbit.SetView("Left");
        Assert.True(orbit.view.transform.position.x > 1f);
        orbit.SetView("Top");
        Assert.True(orbit.view.transform.position.y > 2.5f);
        Assert.Equal("Top", orbit.ViewName);
    }

    [Fact]
    public void DraggingOrbitsAboutTheAimAndStopsShortOfThePole()
    {
        var orbit = Framed(Tall);
        var distance = (orbit.view.transform.position - orbit.target).magnitude;
        // A 300-pixel horizontal drag is expected to swing the camera round to negative x and
        // change ViewName to Free.
        orbit.Orbit(new Vector2(300f, 0f));
        Assert.Equal("Free", orbit.ViewName);
        Assert.True(orbit.view.transform.position.x < -1f);
        // A large vertical drag is expected to clamp pitch at 89, short of straight overhead,
        // while the camera keeps its distance from the target and the target stays centred.
        orbit.Orbit(new Vector2(0f, -1000f));
        Assert.Equal(89f, orbit.pitch);
        Assert.Equal(distance, (orbit.view.transform.position - orbit.target).magnitude, 3);
        Near(new Vector3(0.5f, 0.5f), (Vector2)Viewport(orbit, orbit.target));
    }

    [Fact]
    public void ZoomStopsAtItsNearestAndFarthestDistance()
    {
        var orbit = Framed(Tall);
        // ZoomStep(true) zooms in; twenty steps in either direction are enough to reach the clamp.
        for (int i = 0; i < 20; i++) orbit.ZoomStep(true);
        Assert.Equal(OrbitCamera.MinDistance, orbit.distance, 4);
        for (int i = 0; i < 20; i++) orbit.ZoomStep(false);
        Assert.Equal(OrbitCamera.MaxDistance, orbit.distance, 4);
    }

    [Fact]
    public void WheelZoomKeepsThePointUnderTheCursorWhereItIsOnScreen()
    {
        var orbit = Framed(Tall);
        var focus = new Vector3(0.3f, 1.5f, -0.3f);
        var before = Viewport(orbit, focus);
        // After zooming in to less than three units, the focus point must keep its viewport
        // position within 1e-3.
        orbit.ZoomAt(0.7f, focus);
        Assert.True(orbit.distance < 3f);
        Near((Vector2)before, (Vector2)Viewport(orbit, focus));
    }

    [Fact]
    public void PanningStopsAtTheModelsEdgeOrWithoutBoundsAtItsHead()
    {
        var orbit = Framed(Tall);
        // A huge horizontal pan stops with the target on the bounds' left edge, and its height
        // stays at the centre.
        orbit.Pan(new Vector2(100000f, 0f));
        Assert.Equal(Tall.min.x, orbit.target.x, 4);
        Assert.Equal(Tall.center.y, orbit.target.y, 3);

        // Frame(1.5f) frames without bounds; a large downward pan then stops with the target at
        // height 1.5.
        orbit.Frame(1.5f);
        orbit.SetView("Front");
        orbit.Pan(new Vector2(0f, -100000f));
        Assert.Equal(1.5f, orbit.target.y, 4);
    }

    [Fact]
    public void FramingIntoARectangleFitsTheModelThereAndLetsZoomGoFartherOut()
    {
        var orbit = Framed(Tall);
        var right = new Rect(0.5f, 0f, 0.5f, 1f);
        orbit.FrameContent(right);
        InView(orbit, Tall, right);
        Assert.True(Viewport(orbit, Tall.center).x > 0.6f);

        // Fitting the model into a 0.2-wide corner needs a distance beyond MaxDistance; zooming
        // out from there is expected to stop at twice that fitted distance.
        orbit.FrameContent(new Rect(0.8f, 0.8f, 0.2f, 0.2f));
        float fitted = orbit.distance;
        Assert.True(fitted > OrbitCamera.MaxDistance);
        for (int i = 0; i < 20; i++) orbit.ZoomStep(false);
        Assert.Equal(fitted * 2, orbit.distance, 3);
    }

    [Fact]
    public void FocusStandsOnThePuppetLayerAndElseOnThePlaneThroughTheAim()
    {
        var orbit = Framed(Tall);
        var wall = new GameObject("wall", typeof(MeshFilter), typeof(MeshCollider));
        wall.GetComponent<MeshCollider>().sharedMesh = new Mesh
        {
            vertices = new[] { new Vector3(-2, -1, -0.3f), new Vector3(-2, 3, -0.3f), new Vector3(2, 3, -0.3f), new Vector3(2, -1, -0.3f) },
            triangles = new[] { 0, 1, 2, 0, 2, 3 },
        };
        // With nothing on layer 8, FocusAt at the aim's screen point gives the aim itself. Once
        // the wall is on layer 8, FocusAt hits it at z -0.3 under the same pixel.
        var middle = (Vector2)orbit.view.WorldToScreenPoint(orbit.target);
        Near(orbit.target, orbit.FocusAt(middle));
        wall.layer = 8;
        var hit = orbit.FocusAt(middle);
        Assert.Equal(-0.3f, hit.z, 3);
        Near(middle, (Vector2)orbit.view.WorldToScreenPoint(hit), 0.5f);
    }

    [Fact]
    public void TurningToAViewEasesFromWhereTheCameraWasAndLandsOnIt()
    {
        // Motion.Enabled is set to true so that the eased path of TurnTo is the one exercised.
        Motion.Enabled = true;
        var orbit = Framed(Tall);
        var front = orbit.view.transform.position;
        // The Right position is recorded by snapping there with SetView and back to Front before
        // the eased turn begins.
        orbit.SetView("Right");
        var right = orbit.view.transform.position;
        orbit.SetView("Front");

        orbit.TurnTo("Right");
        Assert.True(orbit.Turning);
        // ViewName reports the destination at once, while the position still matches Front until a
        // frame runs.
        Assert.Equal("Right", orbit.ViewName);
        Near(front, orbit.view.transform.position);
        PlayerLoop.Frame();
        PlayerLoop.Frame();
        var partway = orbit.view.transform.position;
        Assert.True((partway - front).magnitude > 0.1f && (partway - right).magnitude > 0.1f);
        // Twelve more frames, fourteen in all, are expected to finish the turn exactly on the
        // Right position.
        for (int i = 0; i < 12; i++) PlayerLoop.Frame();
        Assert.False(orbit.Turning);
        Near(right, orbit.view.transform.position);
    }
}
