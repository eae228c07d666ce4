/*
 * Re-projects paint from an older mesh's UV layout onto a current one and returns it as a PNG of
 * the given resolution. Migrate decodes the old paint and rasterises each new UV triangle. For
 * every texel centre inside a triangle, it finds the matching spot on the old surface: the same
 * triangle and weights when the triangles are identical, otherwise the nearest old triangle, found
 * by Nearest and Closest through a grid of old triangle bounds. The old UV at those weights is
 * bilinearly sampled by Sample. A few growth passes then fill uncovered texels from covered
 * neighbours, and both textures are destroyed whether or not decoding succeeds.
 */
using System.IO;
using System.Linq;
using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>
    /// Lays a creation's paint, made on an older model or UV layout, over the
    /// current one, on the CPU: each texel of the new layout takes the paint
    /// at the same place on the old surface.
    /// </summary>
    public static class PaintMigration
    {
        const int Bleed = 4;// texels grown past each chart's edge, so filtering never reads the empty gutter

        public static byte[] Migrate(Mesh from, Mesh to, byte[] png, int resolution)
        {
            var source = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
            var target = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false, true);
            try
            {
                // LoadImage replaces the 2x2 placeholder size with the PNG's own size.
                if (!source.LoadImage(png))
                    throw Loc.Mark(new InvalidDataException("This artwork could not be decoded. Its files were preserved."), "error.undecodable");
                // The texels are row-major with the bottom row first, which is the same y
                // direction that Sample uses.
                var paint = source.GetPixels32();
                int width = source.width, height = source.height;
                var oldVertices = from.vertices;
                var oldTriangles = from.triangles;
                var oldUv = from.uv;
                var vertices = to.vertices;
                var triangles = to.triangles;
                var uv = to.uv;
                // Every old and every new vertex needs a UV, and without old triangles there is
                // nothing to map from.
                if (oldTriangles.Length == 0 || oldUv.Length != oldVertices.Length || uv.Length != vertices.Length)
                    throw Loc.Mark(new InvalidDataException("This creation's earlier model cannot be mapped."), "error.needs_version");
                // A UV-only change keeps each point's triangle and weights; otherwise the nearest old point is searched.
                var same = oldVertices.Length == vertices.Length && oldTriangles.SequenceEqual(triangles);
                TriangleGrid grid = null;
                if (!same)
                {
                    // One box per old triangle is built for the grid that Nearest searches.
                    var bounds = new Bounds[oldTriangles.Length / 3];
                    for (var t = 0; t < bounds.Length; t++)
                    {
                        bounds[t] = new Bounds(oldVertices[oldTriangles[t * 3]], Vector3.zero);
                        bounds[t].Encapsulate(oldVertices[oldTriangles[t * 3 + 1]]);
                        bounds[t].Encapsulate(oldVertices[oldTriangles[t * 3 + 2]]);
                    }
                    grid = new TriangleGrid(bounds);
                }
                // Covered marks the texels already written, so where UV triangles overlap, the
                // first triangle to reach a texel keeps it.
                var result = new Color32[resolution * resolution];
                var covered = new bool[result.Length];
                for (var t = 0; t < triangles.Length / 3; t++)
                {
                    // UVs are scaled to texel units, so the area below and its degenerate cutoff
                    // are measured in texels.
                    Vector2 a = uv[triangles[t * 3]] * resolution, b = uv[triangles[t * 3 + 1]] * resolution, c = uv[triangles[t * 3 + 2]] * resolution;
                    var area = Cross(b - a, c - a);
                    if (Mathf.Abs(area) < 1e-9f) continue;
                    var lo = Vector2.Min(a, Vector2.Min(b, c));
                    var hi = Vector2.Max(a, Vector2.Max(b, c));
                    // The loop scans the triangle's bounding box, widened to whole texels and
                    // clamped to the texture.
                    for (var y = Mathf.Max(0, Mathf.FloorToInt(lo.y)); y <= Mathf.Min(resolution - 1, Mathf.CeilToInt(hi.y)); y++)
                        for (var x = Mathf.Max(0, Mathf.FloorToInt(lo.x)); x <= Mathf.Min(resolution - 1, Mathf.CeilToInt(hi.x)); x++)
                        {
                            var texel = y * resolution + x;
                            if (covered[texel]) continue;
                            // These are the barycentric weights of the texel centre. For a =
                            // (0,0), b = (4,0) and c = (0,4), the area is 16 and the centre
                            // (1.5,0.5) gets wb 6/16, wc 2/16 and a weight of 0.5 for a.
                            var q = new Vector2(x + 0.5f, y + 0.5f) - a;
                            var wb = Cross(q, c - a) / area;
                            var wc = Cross(b - a, q) / area;
                            var weights = new Vector3(1f - wb - wc, wb, wc);
                            // The small negative tolerance keeps a centre lying on a shared edge
                            // from falling outside both triangles.
                            if (weights.x < -1e-5f || wb < -1e-5f || wc < -1e-5f) continue;
                            // With identical triangles, the new triangle's index and weights
                            // address the same old triangle.
                            var old = t;
                            if (!same)
                            {
                                // This is the texel's position on the new surface in model space.
                                var point = weights.x * vertices[triangles[t * 3]] + wb * vertices[triangles[t * 3 + 1]] + wc * vertices[triangles[t * 3 + 2]];
                                old = Nearest(grid, point, oldVertices, oldTriangles, out weights);
                            }
                            var at = weights.x * oldUv[oldTriangles[old * 3]] + weights.y * oldUv[oldTriangles[old * 3 + 1]] + weights.z * oldUv[oldTriangles[old * 3 + 2]];
                            result[texel] = Sample(paint, width, height, at);
                            covered[texel] = true;
                        }
                }
                // Each pass reads only the coverage from before it, so the paint grows one texel
                // per pass, up to Bleed texels past every chart.
                for (var pass = 0; pass < Bleed; pass++)
                {
                    var grown = (bool[])covered.Clone();
                    for (var texel = 0; texel < result.Length; texel++)
                    {
                        if (covered[texel]) continue;
                        int x = texel % resolution, y = texel / resolution;
                        // Neighbours are tried left, right, below, then above, and the first
                        // covered one is copied.
                        var next = x > 0 && covered[texel - 1] ? texel - 1
                            : x < resolution - 1 && covered[texel + 1] ? texel + 1
                            : y > 0 && covered[texel - resolution] ? texel - resolution
                            : y < resolution - 1 && covered[texel + resolution] ? texel + resolution : -1;
                        if (next < 0) continue;
                        result[texel] = result[next];
                        grown[texel] = true;
                    }
                    covered = grown;
                }
                target.SetPixels32(result);
                target.Apply();
                return target.EncodeToPNG();
            }
            finally
            {
                PaintCanvas.DestroyOwned(source);
                PaintCanvas.DestroyOwned(target);
            }
        }

        /// <summary>
        /// This 2D cross product gives twice the signed area spanned by u and v.
        /// </summary>
        static float Cross(Vector2 u, Vector2 v) => u.x * v.y - u.y * v.x;

        // Premultiplied paint, so the four texels blend as they are.
        static Color32 Sample(Color32[] paint, int width, int height, Vector2 uv)
        {
            // The half-texel shift makes a UV at a texel centre read that texel alone. For
            // example, width 4 and uv.x 0.375 give sx 1, x0 1 and fx 0.
            float sx = uv.x * width - 0.5f, sy = uv.y * height - 0.5f;
            int x0 = Mathf.FloorToInt(sx), y0 = Mathf.FloorToInt(sy);
            float fx = sx - x0, fy = sy - y0;
            // Reads past an edge repeat the edge texel, so uv 0 on width 4 blends texel 0 with
            // itself.
            Color32 P(int x, int y) => paint[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
            Color32 p00 = P(x0, y0), p10 = P(x0 + 1, y0), p01 = P(x0, y0 + 1), p11 = P(x0 + 1, y0 + 1);
            byte Mix(byte a, byte b, byte c, byte d) => (byte)Mathf.RoundToInt(
                (a * (1 - fx) + b * fx) * (1 - fy) + (c * (1 - fx) + d * fx) * fy);
            return new Color32(Mix(p00.r, p10.r, p01.r, p11.r), Mix(p00.g, p10.g, p01.g, p11.g),
                Mix(p00.b, p10.b, p01.b, p11.b), Mix(p00.a, p10.a, p01.a, p11.a));
        }

        // The old triangle nearest the point, widening the search until the nearest lies inside it.
        static int Nearest(TriangleGrid grid, Vector3 point, Vector3[] vertices, int[] triangles, out Vector3 weights)
        {
            var best = -1;
            var bestDistance = float.MaxValue;
            var bestWeights = Vector3.zero;
            // The radius doubles from 0.001, and the search stops once a triangle has been found
            // no farther away than the radius just searched.
            for (var radius = 0.001f; best < 0 || bestDistance > radius; radius *= 2f)
                grid.Query(point, radius, t =>
                {
                    Vector3 a = vertices[triangles[t * 3]], b = vertices[triangles[t * 3 + 1]], c = vertices[triangles[t * 3 + 2]];
                    var w = Closest(point, a, b, c);
                    var distance = (w.x * a + w.y * b + w.z * c - point).magnitude;
                    if (distance < bestDistance) { best = t; bestDistance = distance; bestWeights = w; }
                });
            weights = bestWeights;
            return best;
        }

        // Barycentric weights of the point of triangle abc nearest p.
        static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            // This solves for p projected onto the triangle's plane, with v weighting b and w
            // weighting c. Collinear corners give a near-zero denominator and go straight to the
            // edge test.
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d00 = Vector3.Dot(ab, ab), d01 = Vector3.Dot(ab, ac), d11 = Vector3.Dot(ac, ac);
            var denominator = d00 * d11 - d01 * d01;
            if (denominator > 1e-12f)
            {
                var v = (d11 * Vector3.Dot(ap, ab) - d01 * Vector3.Dot(ap, ac)) / denominator;
                var w = (d00 * Vector3.Dot(ap, ac) - d01 * Vector3.Dot(ap, ab)) / denominator;
                if (v >= 0 && w >= 0 && v + w <= 1) return new Vector3(1 - v - w, v, w);
            }
            // Outside the face: the nearest point lies on an edge.
            var best = Vector3.zero;
            var bestDistance = float.MaxValue;
            void Edge(Vector3 from, Vector3 to, Vector3 fromWeight, Vector3 toWeight)
            {
                var along = to - from;
                // s is the clamped fraction along the edge, and it is 0 for a zero-length edge.
                var s = along.sqrMagnitude > 0 ? Mathf.Clamp01(Vector3.Dot(p - from, along) / along.sqrMagnitude) : 0f;
                var distance = (from + along * s - p).sqrMagnitude;
                if (distance >= bestDistance) return;
                bestDistance = distance;
                best = fromWeight * (1 - s) + toWeight * s;
            }
            // The unit vectors stand for corners a, b and c, so a point a quarter of the way from
            // b to c gets weights (0, 0.75, 0.25).
            Edge(a, b, Vector3.right, Vector3.up);
            Edge(b, c, Vector3.up, Vector3.forward);
            Edge(c, a, Vector3.forward, Vector3.right);
            return best;
        }
    }
}
