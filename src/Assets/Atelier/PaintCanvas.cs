/*
 * Paints onto a mesh's uv-space texture with GPU brush dabs and keeps undo entries through
 * PaintHistory. The constructor precomputes per-triangle world bounds, padded uv pixel rectangles,
 * texel sizes and normals. It also bakes position and normal maps and a grown region map, and
 * binds these textures to the brush and display materials. Dab queues up to MaxDabs dabs and marks
 * the 32-pixel cells covered by triangles near each dab; Flush merges those cells into row quads
 * and draws them into the mask and then the paint texture in one command buffer. Operations are
 * bracketed by BeginOperation and EndOperation. A settings change flushes the queue, or rebases
 * the stroke on the current paint when the colour, opacity or erase mode differs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;

namespace PuppetAtelier
{
    /// <summary>
    /// Owns the render textures, materials and helper meshes it creates and frees them in Dispose.
    /// If any setup step in the constructor throws, the constructor disposes the partly built
    /// canvas itself.
    /// </summary>
    public sealed class PaintCanvas : IDisposable
    {
        /// <summary>
        /// With a 1024 canvas this gives 32 × 32 cells. A resolution that is not a multiple of 32
        /// rounds the cell count up, so the last row and column of cells stick out past the texture
        /// edge.
        /// </summary>
        const int Cell = 32;// dirty-rectangle and history granularity

        /// <summary>
        /// Side length in pixels of every square canvas-sized texture; uv coordinates are
        /// multiplied by it to get pixel coordinates.
        /// </summary>
        public readonly int Resolution;
        /// <summary>
        /// Shows the paint over BaseColor; ApplyDisplay and Preview keep its paint, base colour and
        /// cursor properties current.
        /// </summary>
        public readonly Material Display;

        /// <summary>
        /// Triangle world bounds, pixel rectangles and texel sizes are taken from the transform at
        /// construction. Visibility and baking use the transform's matrix at the time of each call.
        /// </summary>
        public PaintCanvas(MeshFilter filter, RegionMask regions, Shader ceramic,
            Shader brushShader, Shader mapsShader, int resolution)
        {
            Mesh = filter.sharedMesh;
            Transform = filter.transform;
            Regions = regions;
            Resolution = resolution;
            // Ceiling division: 1000 pixels give (1000 + 31) / 32 = 32 cells per side.
            cells = (resolution + Cell - 1) / Cell;
            // Row-major flag per cell (index y * cells + x), so a cell touched by several dabs is
            // queued only once.
            marked = new bool[cells * cells];
            var triangleBounds = new Bounds[Mesh.triangles.Length / 3];
            trianglePixels = new RectInt[triangleBounds.Length];
            triangleTexels = new float[triangleBounds.Length];
            triangleNormals = new Vector3[triangleBounds.Length];
            var vertices = Mesh.vertices;
            var triangles = Mesh.triangles;
            var uvs = Mesh.uv;
            double area = 0, uvArea = 0;
            // Each pass handles one triangle of the index list. It fills the grid bounds, the
            // padded uv rectangle, the face normal and the texel size, and adds to the mesh-wide
            // area totals.
            for (var t = 0; t < triangleBounds.Length; t++)
            {
                var a = triangles[t * 3];
                var b = triangles[t * 3 + 1];
                var c = triangles[t * 3 + 2];
                var pa = Transform.TransformPoint(vertices[a]);
                var pb = Transform.TransformPoint(vertices[b]);
                var pc = Transform.TransformPoint(vertices[c]);
                var bounds = new Bounds(pa, Vector3.zero);
                bounds.Encapsulate(pb);
                bounds.Encapsulate(pc);
                triangleBounds[t] = bounds;
                // The uv bounding box of the triangle is turned into pixels and padded by 5 on
                // each side, clamped to the texture. For example, with uv x from 0.1 to 0.2 at
                // 1024, floor(102.4) - 5 = 97 and ceil(204.8) + 5 = 210, giving a width of 113.
                var lo = Vector2.Min(uvs[a], Vector2.Min(uvs[b], uvs[c]));
                var hi = Vector2.Max(uvs[a], Vector2.Max(uvs[b], uvs[c]));
                var left = Mathf.Max(0, Mathf.FloorToInt(lo.x * resolution) - 5);
                var bottom = Mathf.Max(0, Mathf.FloorToInt(lo.y * resolution) - 5);
                trianglePixels[t] = new RectInt(left, bottom,
                    Mathf.Min(resolution, Mathf.CeilToInt(hi.x * resolution) + 5) - left,
                    Mathf.Min(resolution, Mathf.CeilToInt(hi.y * resolution) + 5) - bottom);
                var e1 = pb - pa;
                var e2 = pc - pa;
                var uv1 = uvs[b] - uvs[a];
                var uv2 = uvs[c] - uvs[a];
                // Determinant of the uv edge matrix. Near zero means the triangle collapses in uv,
                // and its texel size is then left at 0.
                var det = uv1.x * uv2.y - uv1.y * uv2.x;
                const float epsilon = 1e-12f;
                triangleNormals[t] = Vector3.Cross(e1, e2).normalized;
                // (e1*uv2.y - e2*uv1.y)/det and (e2*uv1.x - e1*uv2.x)/det are the world-space
                // change per unit u and per unit v. The longer one divided by the resolution is
                // the world size of one texel. Example: e1 = (1,0,0), e2 = (0,1,0), uv1 = (0.5,0),
                // uv2 = (0,0.5) give det 0.25, both vectors of length 2, and 2/1024 at 1024.
                if (Mathf.Abs(det) > epsilon)
                    triangleTexels[t] = Mathf.Max(((e1 * uv2.y - e2 * uv1.y) / det).magnitude,
                        ((e2 * uv1.x - e1 * uv2.x) / det).magnitude) / resolution;
                // Summed world area and uv area give an average texel size for the whole mesh
                // below.
                area += Vector3.Cross(pb - pa, pc - pa).magnitude * 0.5;
                uvArea += Mathf.Abs((uvs[b].x - uvs[a].x) * (uvs[c].y - uvs[a].y) -
                    (uvs[c].x - uvs[a].x) * (uvs[b].y - uvs[a].y)) * 0.5;
            }
            // The average world size of one texel is sqrt(world area / pixel area). For a 2 m²
            // mesh using uv area 0.5 at 1024, that is sqrt(2 / (0.5 · 1048576)) = 2/1024. A mesh
            // with no uv area falls back to 0.002.
            texelWorld = uvArea > 0 ? (float)Math.Sqrt(area / (uvArea * resolution * resolution)) : 0.002f;
            // Spatial index over the world bounds; Dab queries it to find triangles near a dab.
            grid = new TriangleGrid(triangleBounds);
            // Cached once so each grid query reuses one delegate instead of converting the method
            // group on every dab.
            markTriangle = MarkTriangle;

            brush = new Material(brushShader);
            maps = new Material(mapsShader);
            Display = new Material(ceramic);

            // Any failure from here on disposes the partly built canvas and rethrows, so no
            // texture or material created so far is left behind.
            try
            {
                // The paint itself. It is the only canvas target with bilinear filtering, because
                // Make sets point filtering on the data maps.
                Texture = Make(resolution, RenderTextureFormat.ARGB32);
                Texture.filterMode = FilterMode.Bilinear;
                // World-space centre of the mesh bounds. Dab centres, camera positions and the
                // maps material are all expressed relative to this same point.
                origin = Transform.TransformPoint(Mesh.bounds.center);
                maps.SetVector("_Origin", origin);

                positions = Make(resolution, RenderTextureFormat.ARGBHalf);
                normals = Make(resolution, RenderTextureFormat.ARGB32);
                // Square depth-tested target of platform-dependent size that holds the mesh as
                // seen by the brush camera.
                visibility = Make(PlatformRuntime.VisibilitySize(PlatformRuntime.Mobile), RenderTextureFormat.ARGBHalf, 24);
                regionMap = Make(resolution, RenderTextureFormat.ARGB32);
                // Single-channel where the platform supports R8, otherwise falls back to ARGB32.
                mask = Make(resolution, MaskFormat);
                Clear(Texture);
                Clear(mask);

                // Region per triangle plus, per triangle edge, the triangle across it. Both feed
                // the edge band.
                var regionByTriangle = TriangleRegions(Mesh, regions, out var neighbours);
                // The band only widens in world position for faces whose texels are at most twice
                // the average size.
                var band = EdgeBand(Mesh, resolution, regionByTriangle, neighbours, triangleNormals, triangleTexels, texelWorld * 2f);
                // Every blit and readback below can change the active target; the finally block
                // restores this one.
                var savedTarget = RenderTexture.active;
                Texture2D maskImage = null;
                RenderTexture workA = null, seedAlpha = null;
                Stopwatch timer = null;
                double surfaceMs = 0;
                try
                {
                    // Timing covers two phases: surface (maps, region fill and growth) and edge
                    // (pass 5).
                    if (TimeSetup)
                    {
                        // waits for queued GPU work so that it is not counted in the first phase
                        Finish(mask);
                        timer = Stopwatch.StartNew();
                    }
                    // Both maps are baked from the band and the mesh, with mode 0 for positions
                    // and mode 1 for normals.
                    BakeMap(positions, 0, band);
                    BakeMap(normals, 1, band);
                    // The region mask is uploaded as a texture and converted by brush pass 4 into
                    // regionMap, using the canvas resolution and the mask size as the grid.
                    maskImage = regions.Upload();
                    brush.SetTexture("_Regions", maskImage);
                    brush.SetVector("_RegionGrid", new Vector4(resolution, regions.Size));
                    Graphics.Blit(maskImage, regionMap, brush, 4);
                    workA = Make(resolution, RenderTextureFormat.ARGB32);
                    // Each growth pass runs brush pass 1 and copies the result back, because a
                    // blit cannot read and write the same texture.
                    const int growthPasses = 4;
                    for (var pass = 0; pass < growthPasses; pass++)
                    {
                        Graphics.Blit(regionMap, workA, brush, 1);
                        Copy(workA, regionMap);
                    }
                    // The band is drawn with maps pass 2 into a cleared target. Its colour carries
                    // each face's region in red, which gives seeds along chart edges.
                    seedAlpha = Make(resolution, RenderTextureFormat.ARGB32);
                    var stamp = new CommandBuffer { name = "Seed thin charts' regions" };
                    using (stamp)
                    {
                        stamp.SetRenderTarget(seedAlpha);
                        stamp.ClearRenderTarget(true, true, Color.clear);
                        stamp.DrawMesh(band, Transform.localToWorldMatrix, maps, 0, 2);
                        Graphics.ExecuteCommandBuffer(stamp);
                    }
                    // Brush pass 6 merges the seeds into regionMap, and four more growth passes
                    // follow.
                    brush.SetTexture("_RegionSeeds", seedAlpha);
                    Graphics.Blit(regionMap, workA, brush, 6);
                    Copy(workA, regionMap);
                    for (var pass = 0; pass < growthPasses; pass++)
                    {
                        Graphics.Blit(regionMap, workA, brush, 1);
                        Copy(workA, regionMap);
                    }
                    // Finish blocks until the surface phase has drawn, so its time excludes later
                    // work.
                    if (timer != null)
                    {
                        Finish(regionMap);
                        surfaceMs = timer.Elapsed.TotalMilliseconds;
                        timer.Restart();
                    }
                    // Brush pass 5 is the edge phase of the region map.
                    Graphics.Blit(regionMap, workA, brush, 5);
                    Copy(workA, regionMap);
                    if (timer != null)
                    {
                        Finish(regionMap);// reads regionMap back, so its queued work completes inside the measured span
                        LastSetup = new SetupTiming { resolution = resolution, surfaceMs = surfaceMs, edgeMs = timer.Elapsed.TotalMilliseconds };
                    }
                }
                finally
                {
                    brush.SetTexture("_Regions", null);
                    brush.SetTexture("_RegionSeeds", null);
                    Release(workA);
                    Release(seedAlpha);
                    DestroyOwned(maskImage);
                    DestroyOwned(band);
                    RenderTexture.active = savedTarget;
                }
                // Persistent inputs of every brush draw: surface maps, regions, the stroke mask
                // and the texel size.
                brush.SetTexture("_Positions", positions);
                brush.SetTexture("_Normals", normals);
                brush.SetTexture("_RegionMask", regionMap);
                brush.SetTexture("_Mask", mask);
                brush.SetFloat("_TexelWorld", texelWorld);
                Display.SetTexture("_RegionMask", regionMap);
                // Stamps need the shared shape atlas, so setup fails here rather than at the first
                // stamped dab.
                var pack = StampCatalog.Shared;
                if (pack == null || pack.shapes == null)
                    throw new InvalidOperationException("The stamp catalog is missing.");
                brush.SetTexture("_StampShapes", pack.shapes);
                Display.SetTexture("_StampShapes", pack.shapes);
                // Unit quad whose xy are uv coordinates. Fill draws it to cover the whole canvas.
                fullMesh = new Mesh { name = "Atelier canvas quad" };
                fullMesh.vertices = new[] { Vector3.zero, Vector3.up, Vector3.one, Vector3.right };
                fullMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                // Rebuilt on every Flush from the marked cells, hence marked dynamic.
                cellMesh = new Mesh { name = "Atelier brush cells" };
                cellMesh.MarkDynamic();
                // Built after all textures exist; it receives this canvas and a platform-specific
                // budget.
                History = new PaintHistory(this, PlatformRuntime.HistoryBudget(PlatformRuntime.Mobile));
                // Queued dabs reach the paint texture before each scriptable-pipeline render.
                // Dispose removes this handler.
                RenderPipelineManager.beginContextRendering += FlushBeforeRendering;
                ApplyDisplay();
            }
            catch { Dispose(); throw; }
        }

        // When TimeSetup is set, the constructor publishes the time of its two setup phases.
        public static bool TimeSetup;
        /// <summary>
        /// Set only by a constructor that runs while TimeSetup is true; it keeps the values from
        /// the latest such run.
        /// </summary>
        public static SetupTiming LastSetup { get; private set; }

        /// <summary>
        /// Milliseconds of the two setup phases and the resolution they were measured at.
        /// </summary>
        public struct SetupTiming
        {
            public int resolution;
            public double surfaceMs;
            public double edgeMs;
        }

        /// <summary>
        /// Blocks until the GPU has finished the work queued for target by reading one pixel back
        /// into a throwaway linear texture. It restores the active target and destroys the texture
        /// even if the read throws.
        /// </summary>
        static void Finish(RenderTexture target)
        {
            var saved = RenderTexture.active;
            var one = new Texture2D(1, 1, TextureFormat.RGBA32, false, true);
            try
            {
                RenderTexture.active = target;
                one.ReadPixels(new Rect(0, 0, 1, 1), 0, 0, false);
            }
            finally { RenderTexture.active = saved; DestroyOwned(one); }
        }

        public readonly Mesh Mesh;
        public readonly Transform Transform;
        public readonly RegionMask Regions;
        public readonly PaintHistory History;

        readonly Material brush, maps;
        readonly TriangleGrid grid;
        readonly Action<int> markTriangle;
        readonly RectInt[] trianglePixels;
        readonly float[] triangleTexels;
        readonly Vector3[] triangleNormals;
        float texelWorld, dabTexel, dabFineTexel;
        Vector3 dabFacing;

        public RenderTexture Texture { get; private set; }
        readonly int cells;
        readonly bool[] marked;
        readonly List<int> markedCells = new List<int>();
        Mesh cellMesh, fullMesh, copyMesh;

        const int MaxDabs = 32;
        readonly Vector4[] dabCenter = new Vector4[MaxDabs], dabNormal = new Vector4[MaxDabs],
            dabRight = new Vector4[MaxDabs], dabUp = new Vector4[MaxDabs];
        int queued;

        readonly List<Vector3> cellVertices = new List<Vector3>();
        readonly List<int> cellIndices = new List<int>();

        bool maskUsed;
        Batch batch, composited;

        public Color BaseColor { get; set; } = new Color(0.97f, 0.97f, 0.95f);

        // Coalesces per-frame Report() calls within a frame.
        int changedFrame = -1;
        public event Action Changed;

        const int CopyPass = 7;
        static readonly int CopySourceId = Shader.PropertyToID("_CopySource");
        static readonly int CopyTargetId = Shader.PropertyToID("_CopyTarget");
        static readonly int CopyOffsetId = Shader.PropertyToID("_CopyOffset");
        readonly Vector3[] copyCorners = new Vector3[4];

        public int VisibilityRenders { get; private set; } = 0;// instrumentation: visibility renders

        // GPU memory of everything the canvas allocates, as tracked by the runtime.
        public long SurfaceTextureBytes
        {
            get
            {
                long bytes = 0;
                // spare and mirrorVisibility are created lazily, so null entries are skipped.
                foreach (var texture in new[] { Texture, spare, positions, normals, visibility, mirrorVisibility, regionMap, mask })
                    if (texture != null) bytes += Profiler.GetRuntimeMemorySizeLong(texture);
                return bytes;
            }
        }

        /// <summary>
        /// Square, linear, no mips, clamped and point-filtered, since the maps hold data rather
        /// than colour. If creation fails, the texture is destroyed before the exception is thrown.
        /// </summary>
        public static RenderTexture Make(int size, RenderTextureFormat format, int depth = 0)
        {
            var rt = new RenderTexture(size, size, depth, format, RenderTextureReadWrite.Linear)
            {
                useMipMap = false, autoGenerateMips = false
            };
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.filterMode = FilterMode.Point;
            rt.name = "Atelier " + format;
            if (!rt.Create())
            {
                DestroyOwned(rt);
                throw new InvalidOperationException(
                    "Could not allocate " + size + "px " + format + " paint target. Try the 1024 canvas setting.");
            }
            return rt;
        }

        /// <summary>
        /// Whole-texture copy. Both paths expect source and target to have the same size.
        /// </summary>
        public void Copy(RenderTexture source, RenderTexture target)
        {
            // Native where the platform supports it; the draw is the fallback.
            if (PlatformRuntime.NativeCopies) { Graphics.CopyTexture(source, target); return; }
            DrawCopy(source, 0, 0, source.width, source.height, target, 0, 0);
        }

        /// <summary>
        /// Region copy: width × height pixels from (x, y) in source to (targetX, targetY) in
        /// target, mip 0 and slice 0 on the native path.
        /// </summary>
        public void Copy(RenderTexture source, int x, int y, int width, int height, RenderTexture target, int targetX, int targetY)
        {
            if (PlatformRuntime.NativeCopies)
            {
                Graphics.CopyTexture(source, 0, 0, x, y, width, height, target, 0, 0, targetX, targetY);
                return;
            }
            DrawCopy(source, x, y, width, height, target, targetX, targetY);
        }

        /// <summary>
        /// Draws a quad over the target rectangle in 0–1 target coordinates. The shader gets the
        /// pixel offset from target to source. Example: target 1024, targetX 64, width 32 give x
        /// corners 0.0625 and 0.09375, and x 96 gives an offset of 32.
        /// </summary>
        void DrawCopy(RenderTexture source, int x, int y, int width, int height, RenderTexture target, int targetX, int targetY)
        {
            var tw = target.width;
            var th = target.height;
            copyCorners[0] = new Vector3(targetX / (float)tw, targetY / (float)th);
            copyCorners[1] = new Vector3(targetX / (float)tw, (targetY + height) / (float)th);
            copyCorners[2] = new Vector3((targetX + width) / (float)tw, (targetY + height) / (float)th);
            copyCorners[3] = new Vector3((targetX + width) / (float)tw, targetY / (float)th);
            // Vertices are set before triangles on first creation, because the indices must refer
            // to existing vertices. Later calls keep the index list and only move the four
            // corners.
            if (copyMesh == null)
            {
                copyMesh = new Mesh { name = "Atelier copy quad" };
                copyMesh.MarkDynamic();
                copyMesh.vertices = copyCorners;
                copyMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            }
            else
            {
                copyMesh.vertices = copyCorners;
                // The bounds are refreshed so the moved quad is not culled.
                copyMesh.RecalculateBounds();
            }
            brush.SetTexture(CopySourceId, source);
            brush.SetVector(CopyTargetId, new Vector4(tw, th, 0, 0));
            brush.SetVector(CopyOffsetId, new Vector4(x - targetX, y - targetY, 0, 0));
            var saved = RenderTexture.active;
            var commands = new CommandBuffer { name = "Copy texels" };
            using (commands)
            {
                commands.SetRenderTarget(target);
                commands.DrawMesh(copyMesh, Matrix4x4.identity, brush, 0, CopyPass);
                Graphics.ExecuteCommandBuffer(commands);
            }
            // The caller's active target is restored and the source is unbound from brush.
            RenderTexture.active = saved;
            brush.SetTexture(CopySourceId, null);
        }

        /// <summary>
        /// Clears colour and depth of rt to transparent black through the active target, then
        /// restores the previous one.
        /// </summary>
        static void Clear(RenderTexture rt)
        {
            var saved = RenderTexture.active;
            RenderTexture.active = rt;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = saved;
        }

        /// <summary>
        /// Single-channel where the platform supports R8, otherwise falls back to ARGB32.
        /// </summary>
        static RenderTextureFormat MaskFormat => SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.R8)
            ? RenderTextureFormat.R8 : RenderTextureFormat.ARGB32;

        // One quad per triangle edge, widened in uv along the edge's outward normal. Where the
        // neighbour across the edge faces the same way and the face's texels are fine enough,
        // the quad is also widened in position. The face's region rides in the colour's red.
        static Mesh EdgeBand(Mesh mesh, int resolution, byte[] regions, int[] neighbours,
            Vector3[] faceNormals, float[] texels, float maxTexel)
        {
            // Each triangle edge becomes its own quad, so the band has four vertices and six
            // indices per entry of the index list.
            var vertices = mesh.vertices;
            var meshNormals = mesh.normals;
            var uvs = mesh.uv;
            var indices = mesh.triangles;
            var texel = 1f / resolution;
            // Normals are used only when there is one per vertex; otherwise they stay zero.
            var hasNormals = meshNormals.Length == vertices.Length;
            var bandVertices = new Vector3[indices.Length * 4];
            var bandNormals = new Vector3[bandVertices.Length];
            var bandUvs = new Vector2[bandVertices.Length];
            var colors = new Color32[bandVertices.Length];
            var bandIndices = new int[indices.Length * 6];
            var edges = new Vector4[bandVertices.Length];
            var normalEdges = new Vector4[bandVertices.Length];
            for (var e = 0; e < indices.Length; e++)
            {
                // face is the triangle's first index, and to is the next corner in winding order.
                // For e = 7, face = 6, from = indices[7] and to = indices[8]; for e = 8, to wraps
                // to indices[6].
                var face = e - e % 3;
                var from = indices[e];
                var to = indices[face + (e % 3 + 1) % 3];
                var quad = e * 4;
                var along = uvs[to] - uvs[from];
                var length = along.magnitude;
                // An edge that collapses in uv gets an arbitrary direction, so the band still has
                // a defined width.
                along = length > 1e-9f ? along / length : Vector2.right;
                // One texel perpendicular to the edge and one texel along it. The quad spans
                // ±outward and runs one texel past each end.
                var outward = new Vector2(-along.y, along.x) * texel;
                var extend = along * texel;
                var opposite = indices[face + (e % 3 + 2) % 3];
                var e1 = vertices[to] - vertices[from];
                var e2 = vertices[opposite] - vertices[from];
                var uv1 = uvs[to] - uvs[from];
                var uv2 = uvs[opposite] - uvs[from];
                var det = uv1.x * uv2.y - uv1.y * uv2.x;
                var offset = Vector3.zero;
                var neighbour = neighbours[e];
                // The position offset is used only on a paired edge, on a face whose texels are
                // fine enough, on a face with non-degenerate uv, and where the two face normals
                // are within about 18 degrees (dot > 0.95).
                if (neighbour >= 0 && texels[e / 3] <= maxTexel && Mathf.Abs(det) > 1e-12f &&
                    Vector3.Dot(faceNormals[e / 3], faceNormals[neighbour]) > 0.95f)
                    offset = ((e1 * uv2.y - e2 * uv1.y) * outward.x + (e2 * uv1.x - e1 * uv2.x) * outward.y) / det;
                // Each corner pairs +offset with +outward and -offset with -outward. Without an
                // offset, both sides collapse onto the edge itself.
                bandVertices[quad] = vertices[from] + offset;
                bandVertices[quad + 1] = vertices[from] - offset;
                bandVertices[quad + 2] = vertices[to] - offset;
                bandVertices[quad + 3] = vertices[to] + offset;
                if (hasNormals)
                {
                    bandNormals[quad] = bandNormals[quad + 1] = meshNormals[from];
                    bandNormals[quad + 2] = bandNormals[quad + 3] = meshNormals[to];
                }
                bandUvs[quad] = uvs[from] - extend + outward;
                bandUvs[quad + 1] = uvs[from] - extend - outward;
                bandUvs[quad + 2] = uvs[to] + extend - outward;
                bandUvs[quad + 3] = uvs[to] + extend + outward;
                var edge = vertices[to] - vertices[from];
                var normalEdge = hasNormals ? meshNormals[to] - meshNormals[from] : Vector3.zero;
                for (var corner = 0; corner < 4; corner++)
                {
                    // The world edge vector goes in uv1, with w = 0 at the from end and 1 at the
                    // to end.
                    edges[quad + corner] = new Vector4(edge.x, edge.y, edge.z, corner >= 2 ? 1 : 0);
                    // uv2 holds the normal change along the edge and, in w, one texel as a
                    // fraction of the edge's uv length. A uv edge of length 0.1 at 1024 gives
                    // about 0.0098.
                    normalEdges[quad + corner] = new Vector4(normalEdge.x, normalEdge.y, normalEdge.z, length > 1e-9f ? texel / length : 0f);
                }
                // The face's region goes in the red channel, which maps pass 2 uses to seed
                // regionMap.
                colors[quad] = colors[quad + 1] = colors[quad + 2] = colors[quad + 3] = new Color32(regions[e / 3], 0, 0, 255);
                bandIndices[e * 6] = quad;
                bandIndices[e * 6 + 1] = quad + 1;
                bandIndices[e * 6 + 2] = quad + 2;
                bandIndices[e * 6 + 3] = quad;
                bandIndices[e * 6 + 4] = quad + 2;
                bandIndices[e * 6 + 5] = quad + 3;
            }
            var band = new Mesh { name = "Atelier edge band" };
            // 32-bit indices, since four vertices per edge pass 65535 quickly: 6000 triangles
            // already make 72000.
            band.indexFormat = IndexFormat.UInt32;
            band.SetVertices(bandVertices);
            band.SetNormals(bandNormals);
            band.SetUVs(0, bandUvs);
            band.SetUVs(1, edges);
            band.SetUVs(2, normalEdges);
            band.SetColors(colors);
            band.SetTriangles(bandIndices, 0, false);
            // The source mesh bounds are used because the band lies along the mesh surface.
            band.bounds = mesh.bounds;
            return band;
        }

        /// <summary>
        /// Same result without the edge adjacency.
        /// </summary>
        public static byte[] TriangleRegions(Mesh mesh, RegionMask regions) => TriangleRegions(mesh, regions, out _);

        // Region of every triangle, sampled from the mask at its uv centre. Unlabelled triangles take
        // the region of a labelled neighbour across a shared edge, and failing that the nearest
        // labelled triangle. across holds, per triangle edge, the triangle on its other side or -1.
        static byte[] TriangleRegions(Mesh mesh, RegionMask regions, out int[] across)
        {
            var vertices = mesh.vertices;
            var uvs = mesh.uv;
            var indices = mesh.triangles;
            // Object-space centroid, used only for the nearest-triangle fallback.
            Vector3 Centroid(int face) => (vertices[indices[face * 3]] + vertices[indices[face * 3 + 1]] +
                                           vertices[indices[face * 3 + 2]]) / 3f;
            var faces = indices.Length / 3;
            var regionByTriangle = new byte[faces];
            for (var t = 0; t < faces; t++)
            {
                var uvCenter = (uvs[indices[t * 3]] + uvs[indices[t * 3 + 1]] +
                                uvs[indices[t * 3 + 2]]) / 3f;
                // The uv centre is tried first, then points 30% of the way from each corner toward
                // the centre, stopping at the first nonzero region.
                var region = regions.At(uvCenter);
                for (var corner = 0; corner < 3 && region == 0; corner++)
                    region = regions.At(Vector2.Lerp(uvs[indices[t * 3 + corner]], uvCenter, 0.3f));
                // Region values are stored as bytes; 0 means unlabelled.
                regionByTriangle[t] = (byte)region;
            }
            // Vertices at the same position share one index, so edges split by uv seams still connect.
            var vertexByPosition = new Dictionary<Vector3, int>();
            var weldedVertex = new int[vertices.Length];
            for (var v = 0; v < vertices.Length; v++)
            {
                // Welding needs exactly equal positions; nearly equal vertices stay separate.
                if (!vertexByPosition.TryGetValue(vertices[v], out weldedVertex[v]))
                {
                    weldedVertex[v] = vertexByPosition.Count;
                    vertexByPosition[vertices[v]] = weldedVertex[v];
                }
            }
            across = new int[indices.Length];
            var openEdges = new Dictionary<long, int>();
            // The key min·count + max is the same for both directions and unique per welded pair.
            // With 100 welded vertices, the edges 7→3 and 3→7 both give 307.
            long welded = vertexByPosition.Count;
            for (var e = 0; e < indices.Length; e++)
            {
                var from = weldedVertex[indices[e]];
                var to = weldedVertex[indices[e - e % 3 + (e % 3 + 1) % 3]];
                var key = Math.Min(from, to) * welded + Math.Max(from, to);
                across[e] = -1;
                // The second edge with a key pairs with the stored one and removes it. A third
                // edge on the same key therefore starts a new pair.
                if (openEdges.TryGetValue(key, out var other))
                {
                    across[e] = other / 3;
                    across[other] = e / 3;
                    openEdges.Remove(key);
                }
                else openEdges[key] = e;
            }
            // Breadth-first fill: each labelled triangle passes its region to unlabelled
            // neighbours, which are then queued in turn.
            var pending = new Queue<int>();
            for (var t = 0; t < faces; t++)
                if (regionByTriangle[t] > 0) pending.Enqueue(t);
            while (pending.Count > 0)
            {
                var t = pending.Dequeue();
                for (var side = 0; side < 3; side++)
                {
                    var neighbour = across[t * 3 + side];
                    if (neighbour >= 0 && regionByTriangle[neighbour] == 0)
                    {
                        regionByTriangle[neighbour] = regionByTriangle[t];
                        pending.Enqueue(neighbour);
                    }
                }
            }
            // Triangles not reached through edges copy the region of the closest labelled
            // centroid, by a full scan. If nothing at all is labelled, they stay 0.
            for (var t = 0; t < faces; t++)
            {
                if (regionByTriangle[t] != 0) continue;
                var center = Centroid(t);
                var best = float.MaxValue;
                for (var other = 0; other < faces; other++)
                {
                    if (regionByTriangle[other] == 0) continue;
                    var distance = (Centroid(other) - center).sqrMagnitude;
                    if (distance < best)
                    {
                        best = distance;
                        regionByTriangle[t] = regionByTriangle[other];
                    }
                }
            }
            return regionByTriangle;
        }

        // Bake one continuous surface map into a texture. mode 0 = position, 1 = normal.
        // The band and the mesh draw into one command buffer, then four dilation passes follow.
        void BakeMap(RenderTexture target, int mode, Mesh band)
        {
            // Restored at the end because the blits and copies change the active target.
            var saved = RenderTexture.active;
            // The same maps shader pass 0 writes positions or normals depending on this value.
            maps.SetFloat("_MapMode", mode);
            var commands = new CommandBuffer { name = "Bake paint surface" };
            using (commands)
            {
                commands.SetRenderTarget(target);
                commands.ClearRenderTarget(true, true, Color.clear);
                // The mesh is drawn after its edge band in the same buffer.
                commands.DrawMesh(band, Transform.localToWorldMatrix, maps, 0, 0);
                commands.DrawMesh(Mesh, Transform.localToWorldMatrix, maps, 0, 0);
                Graphics.ExecuteCommandBuffer(commands);
            }
            var work = Make(Resolution, target.format);
            // Four dilation passes through a temporary texture of the target's format, which is
            // released afterwards.
            for (var d = 0; d < 4; d++) { Graphics.Blit(target, work, brush, 1); Copy(work, target); }
            Release(work);
            RenderTexture.active = saved;
        }

        /// <summary>
        /// Brush and mirrored camera view-projections, and the mesh pose when visibility was last
        /// rendered. Flush reads these when it draws.
        /// </summary>
        Matrix4x4 brushVP, mirrorVP;
        Matrix4x4 visiblePose;
        Vector3 cameraPosition, mirrorCameraPosition;
        RenderTexture positions, normals, visibility, mirrorVisibility, regionMap;
        RenderTexture spare;
        readonly RenderTexture mask;
        readonly Vector3 origin;// world-space mesh centre; dab positions are sent relative to it
        /// <summary>
        /// mirrorReady is the mirror request of the latest PrepareVisibility; visibilityReady and
        /// mirrorVisible say whether each visibility buffer matches the current camera.
        /// </summary>
        bool mirrorReady, visibilityReady, mirrorVisible;
        RenderTexture strokeBase;// paint copied at a rebase; null means the history snapshot is the base

        /// <summary>
        /// Reflects across the mesh's local yz plane: local (0.2, 1, 0) becomes (-0.2, 1, 0), then
        /// goes back to world.
        /// </summary>
        public Vector3 MirrorPoint(Vector3 world)
        {
            var local = Transform.InverseTransformPoint(world);
            local.x = -local.x;
            return Transform.TransformPoint(local);
        }

        /// <summary>
        /// Same reflection for directions, which ignores translation.
        /// </summary>
        public Vector3 MirrorDirection(Vector3 world)
        {
            var local = Transform.InverseTransformDirection(world);
            local.x = -local.x;
            return Transform.TransformDirection(local);
        }

        /// <summary>
        /// Call before dabbing with a camera. The visibility buffer is re-rendered only when the
        /// camera's view-projection or the mesh pose has changed.
        /// </summary>
        public void PrepareVisibility(Camera camera, bool mirror = false)
        {
            // Projection for rendering into a texture on the current graphics API.
            var projection = GL.GetGPUProjectionMatrix(camera.projectionMatrix, true);
            var viewProjection = projection * camera.worldToCameraMatrix;
            var pose = Transform.localToWorldMatrix;
            if (!visibilityReady || viewProjection != brushVP || pose != visiblePose)
            {
                Flush();// previously queued dabs must not read the replacement visibility
                brushVP = viewProjection;
                visiblePose = pose;
                cameraPosition = camera.transform.position;
                Visibility(visibility, brushVP);
                visibilityReady = true;
                mirrorVisible = false;// the mirrored buffer belongs to the previous camera
            }
            // Stored on every call; a false here stops Dab from adding mirrored dabs even when the
            // mirrored buffer exists.
            mirrorReady = mirror;
            if (!mirror || mirrorVisible) return;
            Flush();// queued mirrored dabs must not read the replacement visibility
            // Created on the first mirrored request, at the same size and format as the main
            // buffer.
            if (mirrorVisibility == null)
                mirrorVisibility = Make(PlatformRuntime.VisibilitySize(PlatformRuntime.Mobile), RenderTextureFormat.ARGBHalf, 24);
            mirrorCameraPosition = MirrorPoint(cameraPosition);
            // A camera is built at the reflected position with reflected forward and up. Its
            // inverse pose is flipped in z to match the view-space convention of
            // Camera.worldToCameraMatrix.
            var rotation = Quaternion.LookRotation(MirrorDirection(camera.transform.forward), MirrorDirection(camera.transform.up));
            var reflectedView = (Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) *
                Matrix4x4.TRS(mirrorCameraPosition, rotation, Vector3.one).inverse);
            mirrorVP = projection * reflectedView;
            Visibility(mirrorVisibility, mirrorVP);
            mirrorVisible = true;
        }

        /// <summary>
        /// Clears target and draws the mesh with maps pass 1 under the given view-projection. It
        /// counts each render in VisibilityRenders.
        /// </summary>
        void Visibility(RenderTexture target, Matrix4x4 viewProjection)
        {
            var saved = RenderTexture.active;
            maps.SetMatrix("_BrushVP", viewProjection);
            VisibilityRenders++;
            var commands = new CommandBuffer { name = "Brush visibility" };
            using (commands)
            {
                commands.SetRenderTarget(target);
                commands.ClearRenderTarget(true, true, Color.clear);
                commands.DrawMesh(Mesh, Transform.localToWorldMatrix, maps, 0, 1);
                Graphics.ExecuteCommandBuffer(commands);
            }
            RenderTexture.active = saved;
        }

        // Begin and End bracket one history entry; a Begin inside a pending operation is ignored.
        public void BeginOperation()
        {
            if (History.Pending) return;
            // Drops any dabs queued outside an operation before the new entry starts.
            Discard();
            History.Begin();
            // A fresh stroke mask, and the history snapshot as the base until a Rebase.
            Clear(mask);
            maskUsed = false;
            strokeBase = null;
        }

        /// <summary>
        /// The flush comes first so the last queued dabs land in this entry.
        /// </summary>
        public void EndOperation()
        {
            Flush();
            History.End();
            Unbase();
        }

        /// <summary>
        /// Queued dabs are dropped even when no operation is pending.
        /// </summary>
        public void CancelOperation()
        {
            Discard();
            if (!History.Pending) return;
            // Read before the state is reset, so the display refreshes only if the cancelled
            // operation had drawn.
            var drawn = maskUsed;
            History.Cancel();
            maskUsed = false;
            Unbase();
            if (drawn) MarkChanged();
        }

        /// <summary>
        /// Returns to the snapshot as base and frees the rebase copy.
        /// </summary>
        void Unbase() { strokeBase = null; Release(spare); spare = null; }

        /// <summary>
        /// Replaces the paint texture, rebinds the display, and returns the old texture without
        /// releasing it.
        /// </summary>
        internal RenderTexture Swap(RenderTexture image)
        {
            var previous = Texture;
            Texture = image;
            ApplyDisplay();
            return previous;
        }

        /// <summary>
        /// The camera only orients the dab's right and up axes. A mirrored dab needs mirror on in
        /// the settings and a mirrored PrepareVisibility.
        /// </summary>
        public void Dab(Vector3 point, Vector3 normal, Camera camera, BrushSettings settings, float strength = 1f)
        {
            var (right, up) = Axes(normal, camera);
            Dab(point, normal, right, up, settings, false, strength);
            if (settings.mirror && mirrorReady)
            {
                var mirrored = MirrorPoint(point);
                // A dab within half a radius of its own reflection is not repeated, so strokes on
                // the mirror plane are not doubled.
                if (Vector3.Distance(mirrored, point) > settings.EffectiveRadiusOn(Resolution) * 0.5f)
                    Dab(mirrored, MirrorDirection(normal), MirrorDirection(right), MirrorDirection(up), settings, true, strength);
            }
        }

        /// <summary>
        /// Starts an operation if none is pending, so a bare dab still forms a history entry.
        /// </summary>
        void Dab(Vector3 point, Vector3 normal, Vector3 right, Vector3 up, BrushSettings settings, bool mirrored, float strength)
        {
            if (!History.Pending) BeginOperation();
            var next = Settings(settings);
            // Any change in batch settings draws the queue with the old settings first.
            if (queued > 0 && !next.Equals(batch)) Flush();
            // Only colour, opacity or erase changes rebase; other changes just flush.
            if (maskUsed && !next.SameComposite(composited)) Rebase();
            batch = next;
            History.TouchNone();
            var radius = settings.EffectiveRadiusOn(Resolution);
            // Starting extremes for the grid callback: dabTexel starts at half the average and the
            // fine size at twice it, so any front-facing triangle moves both.
            dabTexel = texelWorld * 0.5f;
            dabFineTexel = texelWorld * 2f;
            dabFacing = normal;
            // The grid calls MarkTriangle for the triangles it finds near the point, which marks
            // their cells and adjusts the two texel sizes.
            grid.Query(point, radius * 1.4f, markTriangle);
            // The spread between coarsest and finest is added, capped at 0.8 radius and never
            // below the coarsest. For coarsest 0.003, finest 0.001 and radius 0.05, this gives
            // 0.005. With no front-facing triangle, it stays at half the average.
            dabTexel = Mathf.Max(dabTexel, Mathf.Min(dabTexel + Mathf.Max(0f, dabTexel - dabFineTexel), radius * 0.8f));
            // Each dab packs four vectors: centre from origin with radius, normal with mirror
            // flag, right with clamped strength, and up with texel size.
            var center = point - origin;
            dabCenter[queued] = new Vector4(center.x, center.y, center.z, radius);
            dabNormal[queued] = new Vector4(normal.x, normal.y, normal.z, mirrored ? 1 : 0);
            dabRight[queued] = new Vector4(right.x, right.y, right.z, Mathf.Clamp01(strength));
            dabUp[queued] = new Vector4(up.x, up.y, up.z, dabTexel);
            // A full array is drawn at once, and the next dab starts at slot 0.
            if (++queued == MaxDabs) Flush();
        }

        /// <summary>
        /// Grid callback for one triangle near the current dab.
        /// </summary>
        void MarkTriangle(int triangle)
        {
            // Only triangles facing the dab within about 70 degrees (dot > 0.35) adjust the texel
            // sizes, clamped to half and twice the average.
            if (Vector3.Dot(triangleNormals[triangle], dabFacing) > 0.35f)
            {
                var texel = Mathf.Clamp(triangleTexels[triangle], texelWorld * 0.5f, texelWorld * 2f);
                dabTexel = Mathf.Max(dabTexel, texel);
                dabFineTexel = Mathf.Min(dabFineTexel, texel);
            }
            var pixels = trianglePixels[triangle];
            // Pixels 97 to 209 cover cells 3 to 6, since 97/32 = 3 and 209/32 = 6. An empty
            // rectangle marks nothing.
            for (var y = pixels.yMin / Cell; y <= (pixels.yMax - 1) / Cell; y++)
                for (var x = pixels.xMin / Cell; x <= (pixels.xMax - 1) / Cell; x++)
                    Mark(x, y);
        }

        /// <summary>
        /// The first mark of a cell also reports its 32-pixel square to History.Touch.
        /// </summary>
        void Mark(int x, int y)
        {
            var cell = y * cells + x;
            if (marked[cell]) return;
            marked[cell] = true;
            markedCells.Add(cell);
            History.Touch(new RectInt(x * Cell, y * Cell, Cell, Cell));
        }

        /// <summary>
        /// Converts brush settings to the flat values the shader uses and that decide whether two
        /// dabs can share a flush.
        /// </summary>
        static Batch Settings(BrushSettings s)
        {
            // Only the stamp tool looks up a stamp; other tools use stamp 0.
            var stamp = s.tool == PaintTool.Stamp ? StampCatalog.Shared.Resolve(s.stampId) : null;
            return new Batch
            {
                color = s.color.linear,
                opacity = s.opacity,
                erase = s.tool == PaintTool.Eraser ? 1 : 0,
                hardness = BrushSettings.Edge(s.tool, s.hardness),
                stamp = stamp != null ? stamp.slice + 1 : 0,
                depth = stamp != null ? stamp.depth : 0f,
                rotation = s.rotation * Mathf.Deg2Rad,
                locked = s.lockRegion ? s.lockedRegion : 0,
                lockedMirror = s.lockRegion && s.mirror && (s.lockedRegion == 3 || s.lockedRegion == 4) ? 7 - s.lockedRegion : 0
            };
        }

        /// <summary>
        /// Only sets cursor properties on the display material; nothing is queued or drawn into the
        /// paint.
        /// </summary>
        public void Preview(Vector3 point, Vector3 normal, Camera camera, BrushSettings settings)
        {
            var (right, up) = Axes(normal, camera);
            var preview = Settings(settings);
            Display.SetFloat("_CursorVisible", 1f);
            Display.SetVector("_CursorCenter", point);
            Display.SetVector("_CursorNormal", normal);
            Display.SetVector("_CursorRight", right);
            Display.SetVector("_CursorUp", up);
            Display.SetColor("_CursorColor", settings.color.linear);
            Display.SetFloat("_CursorRadius", settings.EffectiveRadiusOn(Resolution));
            Display.SetFloat("_CursorStamp", preview.stamp);
            Display.SetFloat("_CursorStampDepth", preview.depth);
            Display.SetFloat("_CursorHardness", preview.hardness);
            Display.SetFloat("_CursorRotation", preview.rotation);
        }

        /// <summary>
        /// Right is the camera's right projected onto the surface plane; up completes the frame as
        /// right × normal.
        /// </summary>
        static (Vector3, Vector3) Axes(Vector3 normal, Camera camera)
        {
            var right = Vector3.ProjectOnPlane(camera.transform.right, normal).normalized;
            return (right, Vector3.Cross(right, normal).normalized);
        }

        /// <summary>
        /// Uploads one batch's settings to brush before a draw.
        /// </summary>
        void Use(Batch b)
        {
            brush.SetColor("_BrushColor", b.color);
            brush.SetFloat("_Opacity", b.opacity);
            brush.SetFloat("_Erase", b.erase);
            brush.SetFloat("_Hardness", b.hardness);
            brush.SetFloat("_Stamp", b.stamp);
            brush.SetFloat("_StampDepth", b.depth);
            brush.SetFloat("_Rotation", b.rotation);
            brush.SetFloat("_LockedRegion", b.locked);
            brush.SetFloat("_LockedMirrorRegion", b.lockedMirror);
        }

        /// <summary>
        /// Draws queued dabs before the scriptable pipeline renders any camera, so the display
        /// never lags the input.
        /// </summary>
        void FlushBeforeRendering(ScriptableRenderContext context, List<Camera> cameras) => Flush();

        /// <summary>
        /// Draws every queued dab over the marked cells in one call. Without a pending operation
        /// the queue is discarded instead.
        /// </summary>
        public void Flush()
        {
            if (queued == 0) return;
            if (!History.Pending) { Discard(); return; }
            cellVertices.Clear();
            cellIndices.Clear();
            var cellSize = (float)Cell / Resolution;
            // Sorting puts the cells of each row in ascending order, which the run merge below
            // relies on.
            markedCells.Sort();
            var index = 0;
            while (index < markedCells.Count)
            {
                // merge horizontal runs of marked cells within one row into a single quad
                var first = markedCells[index];
                var last = first;
                // A run grows while the next cell index is consecutive and does not wrap to the
                // next row. Cells 3, 4, 5 of row 0 at 1024 give one quad from u 0.09375 to 0.1875.
                while (index + 1 < markedCells.Count && markedCells[index + 1] == last + 1 && (last + 1) % cells != 0)
                {
                    last++;
                    index++;
                }
                index++;
                var left = first % cells * cellSize;
                // The edges are clamped to 1 for cells that extend past the texture. At 1000 with
                // 32 cells, column 31 would end at 1.024.
                var right = Mathf.Min(1f, (last % cells + 1) * cellSize);
                var bottom = first / cells * cellSize;
                var top = Mathf.Min(1f, (first / cells + 1) * cellSize);
                var start = cellVertices.Count;
                cellVertices.Add(new Vector3(left, bottom));
                cellVertices.Add(new Vector3(left, top));
                cellVertices.Add(new Vector3(right, top));
                cellVertices.Add(new Vector3(right, bottom));
                cellIndices.Add(start);
                cellIndices.Add(start + 1);
                cellIndices.Add(start + 2);
                cellIndices.Add(start);
                cellIndices.Add(start + 2);
                cellIndices.Add(start + 3);
            }
            // The cell flags are cleared and the queue is emptied before drawing, so nothing is
            // drawn twice.
            foreach (var cell in markedCells) marked[cell] = false;
            markedCells.Clear();
            var count = queued;
            queued = 0;
            if (cellIndices.Count == 0) return;
            cellMesh.Clear();
            cellMesh.SetVertices(cellVertices);
            cellMesh.SetTriangles(cellIndices, 0, false);
            // Fixed bounds over the unit square so the dynamic quad mesh is never culled.
            cellMesh.bounds = new Bounds(new Vector3(0.5f, 0.5f), Vector3.one);
            Use(batch);
            brush.SetFloat("_DabCount", count);
            brush.SetVectorArray("_DabCenter", dabCenter);
            brush.SetVectorArray("_DabNormal", dabNormal);
            brush.SetVectorArray("_DabRight", dabRight);
            brush.SetVectorArray("_DabUp", dabUp);
            // Dab data is origin-relative, so each view-projection first translates back by
            // origin.
            var fromOrigin = Matrix4x4.Translate(origin);
            brush.SetMatrix("_BrushVP", brushVP * fromOrigin);
            brush.SetMatrix("_MirrorVP", mirrorVP * fromOrigin);
            brush.SetTexture("_Visibility", visibility);
            // Without a mirrored buffer the main buffer is bound, so the shader always has a
            // texture to sample.
            brush.SetTexture("_MirrorVisibility", mirrorVisibility != null ? mirrorVisibility : visibility);
            brush.SetVector("_CameraPos", cameraPosition - origin);
            brush.SetVector("_MirrorCameraPos", mirrorCameraPosition - origin);
            Draw(cellMesh, 0);
            // Per-frame notice: several flushes in one frame raise Changed once.
            Report(true);
        }

        /// <summary>
        /// The base is the rebase copy if there is one, otherwise the history snapshot.
        /// </summary>
        void Draw(Mesh area, int maskPass)
        {
            brush.SetTexture("_Base", strokeBase != null ? strokeBase : History.Snapshot);
            maskUsed = true;
            // Remembers which composite settings the mask now holds; Dab and Fill compare against
            // it before reusing the mask.
            composited = batch;
            var saved = RenderTexture.active;
            var commands = new CommandBuffer { name = "Brush" };
            using (commands)
            {
                // The stroke mask is drawn first with maskPass, then the paint with pass 2, in one
                // buffer.
                commands.SetRenderTarget(mask);
                commands.DrawMesh(area, Matrix4x4.identity, brush, 0, maskPass);
                commands.SetRenderTarget(Texture);
                commands.DrawMesh(area, Matrix4x4.identity, brush, 0, 2);
                Graphics.ExecuteCommandBuffer(commands);
            }
            RenderTexture.active = saved;
        }

        /// <summary>
        /// Draws pending dabs, then copies the current paint to spare and uses it as the new base.
        /// It clears the mask, so the next composite starts from the painted result.
        /// </summary>
        void Rebase()
        {
            Flush();
            if (spare == null) spare = Make(Resolution, RenderTextureFormat.ARGB32);
            Copy(Texture, spare);
            strokeBase = spare;
            Clear(mask);
            maskUsed = false;
        }

        /// <summary>
        /// Drops queued dabs and cell marks without drawing; history is left untouched.
        /// </summary>
        void Discard()
        {
            queued = 0;
            foreach (var cell in markedCells) marked[cell] = false;
            markedCells.Clear();
        }

        /// <summary>
        /// Paints a whole region with one full-canvas quad, pass 3 into the mask. If an operation
        /// is already pending, the fill joins it and the EndOperation here closes it.
        /// </summary>
        public void Fill(int region, BrushSettings settings)
        {
            Flush();
            BeginOperation();
            var next = Settings(settings);
            if (maskUsed && !next.SameComposite(composited)) Rebase();
            batch = next;
            Use(batch);
            brush.SetFloat("_Region", region);
            // With mirroring, regions 3 and 4 fill their partner as well.
            brush.SetFloat("_MirrorRegion", settings.mirror && (region == 3 || region == 4) ? 7 - region : 0);
            Draw(fullMesh, 3);
            Report(false);
            EndOperation();
        }

        /// <summary>
        /// A base colour change is recorded with RecordColor when nothing is pending, and otherwise
        /// joins the pending operation.
        /// </summary>
        public void SetBase(Color color)
        {
            if (History.Pending) History.TouchNone();
            else History.RecordColor();
            BaseColor = color;
            MarkChanged();
            EndOperation();
        }

        /// <summary>
        /// Clears the paint inside an operation bracket, so the clear is one history entry.
        /// </summary>
        public void Reset()
        {
            Flush();
            BeginOperation();
            Clear(Texture);
            MarkChanged();
            EndOperation();
        }

        /// <summary>
        /// Reads the region from the CPU-side mask, not from the GPU region map.
        /// </summary>
        public int RegionAt(Vector2 uv) => Regions.At(uv);

        /// <summary>
        /// Draws queued dabs first so the picked colour includes them.
        /// </summary>
        public Color Pick(Vector2 uv)
        {
            Flush();
            var saved = RenderTexture.active;
            RenderTexture.active = Texture;
            var pixel = new Texture2D(1, 1, TextureFormat.RGBA32, false, true);
            // uv is clamped to valid pixels, so uv 1 reads the last row or column.
            pixel.ReadPixels(new Rect(Mathf.Clamp((int)(uv.x * Resolution), 0, Resolution - 1),
                Mathf.Clamp((int)(uv.y * Resolution), 0, Resolution - 1), 1, 1), 0, 0);
            pixel.Apply();
            var paint = pixel.GetPixel(0, 0);
            DestroyOwned(pixel);
            RenderTexture.active = saved;
            var baseColor = BaseColor.linear;
            // The paint is premultiplied and composited over the linear base. Paint (0.5, 0, 0,
            // 0.5) over white gives (1, 0.5, 0.5) before the conversion to gamma.
            return new Color(paint.r + baseColor.r * (1f - paint.a),
                paint.g + baseColor.g * (1f - paint.a),
                paint.b + baseColor.b * (1f - paint.a), 1f).gamma;
        }

        /// <summary>
        /// Returns a new linear texture of the whole paint; the caller owns it and must destroy it.
        /// </summary>
        public Texture2D Readback()
        {
            Flush();
            var saved = RenderTexture.active;
            RenderTexture.active = Texture;
            var image = new Texture2D(Resolution, Resolution, TextureFormat.RGBA32, false, true);
            image.ReadPixels(new Rect(0, 0, Resolution, Resolution), 0, 0);
            image.Apply();
            RenderTexture.active = saved;
            return image;
        }

        /// <summary>
        /// LoadImage resizes the placeholder texture to the decoded image. The texture is destroyed
        /// even when decoding fails.
        /// </summary>
        public void Load(byte[] png, Color baseColor)
        {
            var image = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
            try
            {
                if (!image.LoadImage(png))
                    throw new InvalidOperationException("Paint image could not be decoded.");
                Load(image, baseColor);
            }
            finally { DestroyOwned(image); }
        }

        /// <summary>
        /// Only a square image at the canvas resolution is accepted. Queued dabs are dropped and
        /// the history is cleared, so undo cannot cross a load.
        /// </summary>
        public void Load(Texture2D tex, Color baseColor)
        {
            if (tex.width != Resolution || tex.height != Resolution)
                throw new InvalidOperationException("Paint image resolution does not match metadata.");
            Discard();
            var saved = RenderTexture.active;
            // The blit changes the active target, which is then restored.
            Graphics.Blit(tex, Texture);
            RenderTexture.active = saved;
            BaseColor = baseColor;
            History.Clear();
            ApplyDisplay();
        }

        /// <summary>
        /// Rebinds the paint texture and the linear base colour; needed after Swap, a load or a
        /// base change.
        /// </summary>
        public void ApplyDisplay()
        {
            Display.SetTexture("_Paint", Texture);
            Display.SetVector("_BaseColor", BaseColor.linear);
        }

        /// <summary>
        /// Raises Changed on every call, unlike Report.
        /// </summary>
        public void MarkChanged()
        {
            ApplyDisplay();
            Changed?.Invoke();
        }

        /// <summary>
        /// With perFrame set, only the first call in a frame refreshes and notifies; changedFrame
        /// starts at -1, so the first call always does.
        /// </summary>
        void Report(bool perFrame)
        {
            if (perFrame && changedFrame == Time.frameCount) return;
            changedFrame = Time.frameCount;
            ApplyDisplay();
            Changed?.Invoke();
        }

        /// <summary>
        /// Null-tolerant. It clears the active target if it points at rt, then releases the GPU
        /// memory and destroys the object.
        /// </summary>
        public static void Release(RenderTexture rt)
        {
            if (rt == null) return;
            if (RenderTexture.active == rt) RenderTexture.active = null;
            rt.Release();
            DestroyOwned(rt);
        }

        /// <summary>
        /// Safe on a partly built canvas, since every release here accepts null. Removing the
        /// render handler first stops later flushes.
        /// </summary>
        public void Dispose()
        {
            RenderPipelineManager.beginContextRendering -= FlushBeforeRendering;
            Discard();
            History?.Dispose();
            Release(Texture);
            Release(spare);
            Release(positions);
            Release(normals);
            Release(visibility);
            Release(mirrorVisibility);
            Release(regionMap);
            Release(mask);
            DestroyOwned(brush);
            DestroyOwned(maps);
            DestroyOwned(Display);
            DestroyOwned(cellMesh);
            DestroyOwned(fullMesh);
            DestroyOwned(copyMesh);
        }

        /// <summary>
        /// Destroy is used in play mode and DestroyImmediate in edit mode; null is ignored.
        /// </summary>
        public static void DestroyOwned(UnityEngine.Object obj)
        {
            if (obj == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(obj);
            else UnityEngine.Object.DestroyImmediate(obj);
        }

        /// <summary>
        /// Shader settings of one flush. Equal batches can share a draw.
        /// </summary>
        struct Batch : IEquatable<Batch>
        {
            public Vector4 color;
            public float opacity;
            public float erase;
            public float hardness;
            public float stamp;
            public float depth;
            public float rotation;
            public float locked;
            public float lockedMirror;

            /// <summary>
            /// Only colour, opacity and erase decide whether the existing mask can keep compositing
            /// over the current base.
            /// </summary>
            public bool SameComposite(Batch b) => color == b.color && opacity == b.opacity && erase == b.erase;

            /// <summary>
            /// Full equality also compares the shape settings; any difference forces a flush.
            /// </summary>
            public bool Equals(Batch b) => SameComposite(b) && hardness == b.hardness && stamp == b.stamp &&
                depth == b.depth && rotation == b.rotation && locked == b.locked && lockedMirror == b.lockedMirror;
        }
    }
}
