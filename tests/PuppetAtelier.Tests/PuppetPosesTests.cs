/*
 * Builds small meshes with hand-made blend shapes to check PuppetPoses and PoseBlend. The tests
 * cover which shapes count as poses, baking a pose into a new mesh, normals on seam vertices and
 * partial blends drawn through a MeshFilter. Each test starts from PlayerLoop.Reset before its
 * mesh is made.
 */
using PuppetAtelier;
using UnityEngine;
using Xunit;

// Poses as blend shapes on a mesh made in code; meshes are engine objects on the shared loop.
[Collection("Engine")]
public class PuppetPosesTests
{
    // A unit square standing in the XY plane and facing -z. "bow" folds its top edge forward until
    // the square lies flat (a quarter turn about x); its first frame goes only half way.
    static Mesh Square()
    {
        // The reset runs inside the helper, so every test that uses this square starts on a fresh
        // loop.
        PlayerLoop.Reset();
        var mesh = new Mesh
        {
            name = "square",
            vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 0) },
            normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back },
            triangles = new[] { 0, 2, 1, 0, 3, 2 },
        };
        // Adding fold to the top corners moves (1,1,0) to (1,0,-1), so the top edge comes down to
        // y = 0, one unit in front.
        var fold = new Vector3(0, -1, -1);
        // "smile" moves nothing, and the tests expect it never to be listed or shown as a pose.
        mesh.AddBlendShapeFrame("smile", 100, new Vector3[4], null, null);
        mesh.AddBlendShapeFrame("bow", 50, new[] { Vector3.zero, Vector3.zero, fold * 0.5f, fold * 0.5f }, null, null);
        mesh.AddBlendShapeFrame("bow", 100, new[] { Vector3.zero, Vector3.zero, fold, fold }, null, null);
        mesh.AddBlendShapeFrame("wave", 100, new[] { Vector3.zero, Vector3.right, Vector3.zero, Vector3.zero }, null, null);
        return mesh;
    }

    static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-4f, $"{expected} != {actual}");

    [Fact]
    public void OnlyOurPosesCountInTheirOwnOrderAndAnythingElseShowsNeutral()
    {
        var mesh = Square();
        // "wave" comes before "bow" although "bow" was added first, so the order comes from
        // PuppetPoses and not from the mesh.
        Assert.Equal(new[] { "wave", "bow" }, PuppetPoses.Of(mesh));
        Assert.Equal("bow", PuppetPoses.Shown(mesh, "bow"));
        Assert.Equal(PuppetPoses.Neutral, PuppetPoses.Shown(mesh, "smile"));
        Assert.Equal(PuppetPoses.Neutral, PuppetPoses.Shown(mesh, "sit"));
        Assert.Equal(PuppetPoses.Neutral, PuppetPoses.Shown(null, "bow"));
        // The neutral pose gives no baked mesh at all.
        Assert.Null(PuppetPoses.Posed(mesh, PuppetPoses.Neutral));
    }

    [Fact]
    public void APosedMeshFreezesTheLastFrameTurnsNormalsWithTheirFacesAndDropsTheShapes()
    {
        var mesh = Square();
        var posed = PuppetPoses.Posed(mesh, "bow");
        Near(new Vector3(1, 0, -1), posed.vertices[2]);
        Near(new Vector3(0, 0, 0), posed.vertices[0]);
        // All four normals face down, the unmoved bottom corners too, because each normal turns
        // with its face.
        foreach (var normal in posed.normals) Near(Vector3.down, normal);
        Assert.Equal(0, posed.blendShapeCount);
        Assert.Equal("square (bow)", posed.name);
        // The source keeps its three shapes, with bow's two frames counted as one, and its unmoved
        // corner.
        Assert.Equal(3, mesh.blendShapeCount);
        Near(new Vector3(1, 1, 0), mesh.vertices[2]);
    }

    [Fact]
    public void SplitVerticesOnASeamTurnAsOne()
    {
        PlayerLoop.Reset();
        // Two squares side by side with their own corners on the seam at x = 1; the right one folds forward.
        var mesh = new Mesh
        {
            vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(0, 1, 0),
                new Vector3(1, 0, 0), new Vector3(2, 0, 0), new Vector3(2, 1, 0), new Vector3(1, 1, 0) },
            normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back, Vector3.back, Vector3.back, Vector3.back, Vector3.back },
            triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 6, 5, 4, 7, 6 },
        };
        // The right square's outer edge moves from x = 2 to x = 1, one unit in front, so that face
        // ends up facing -x.
        var fold = new Vector3(-1, 0, -1);
        mesh.AddBlendShapeFrame("bow", 100, new[] { Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, Vector3.zero, fold, fold, Vector3.zero }, null, null);
        var normals = PuppetPoses.Posed(mesh, "bow").normals;
        Near(Vector3.back, normals[0]);
        Near(-Vector3.right, normals[5]);
        // Vertices 1 and 4 share a position, so they get one normal between the flat face's back
        // and the folded face's -x, equal to neither.
        Near(normals[1], normals[4]);
        Assert.InRange(Vector3.Dot(Vector3.back, normals[1]), 0.2f, 0.98f);
    }

    [Fact]
    public void ABlendShowsPartOfThePoseAndGoesBackToTheNeutralMeshAtNoWeightOrAnUnknownPose()
    {
        var mesh = Square();
        var filter = new GameObject("puppet").AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        using var blend = new PoseBlend(filter, mesh);

        // Weight 0.5 lands on bow's half frame: corner 2 goes to (1, 0.5, -0.5), and the normals
        // turn 45° between back and down.
        blend.Show("bow", 0.5f);
        Assert.NotSame(mesh, blend.Drawn);
        Assert.Equal("bow", blend.Pose);
        Near(new Vector3(1, 0.5f, -0.5f), blend.Drawn.vertices[2]);
        Near(new Vector3(0, -Mathf.Sqrt(0.5f), -Mathf.Sqrt(0.5f)), blend.Drawn.normals[1]);

        // No weight, or a shape that is not a pose, draws the original mesh object itself.
        blend.Show("bow", 0f);
        Assert.Same(mesh, blend.Drawn);
        Assert.Equal(PuppetPoses.Neutral, blend.Pose);
        blend.Show("smile", 1f);
        Assert.Same(mesh, blend.Drawn);

        // "wave" moves corner 1 one unit right, from (1,0,0) to (2,0,0).
        blend.Show("wave", 1f);
        Near(new Vector3(2, 0, 0), blend.Drawn.vertices[1]);
        blend.Dispose();
        Assert.Same(mesh, filter.sharedMesh);
    }
}
