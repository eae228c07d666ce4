using System;
using System.Collections.Generic;
using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>
    /// A uniform grid over the triangles' world-space bounds, so that a dab
    /// visits only the triangles near it instead of the whole mesh.
    /// </summary>
    public sealed class TriangleGrid
    {
        const int MaxCells = 32;// per axis: enough to cut a puppet into dab-sized pieces

        readonly Bounds[] triangles;
        readonly List<int>[] cells;
        readonly int[] seen;// the query that last visited each triangle
        readonly Vector3 min;
        readonly float size;
        readonly int nx, ny, nz;
        /// <summary>
        /// Stamp of the current Query; raising it makes every older stamp in seen stale without
        /// clearing the array.
        /// </summary>
        int query;

        public TriangleGrid(Bounds[] triangleBounds)
        {
            triangles = triangleBounds;
            seen = new int[triangles.Length];
            // Seeded from the first triangle so an origin-centred empty box does not stretch the
            // bounds. With no triangles it stays an empty box at the origin.
            var all = triangles.Length > 0 ? triangles[0] : new Bounds();
            float extent = 0;
            foreach (var b in triangles)
            {
                all.Encapsulate(b.min);
                all.Encapsulate(b.max);
                extent += Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            }
            min = all.min;
            var span = all.size;
            // About one triangle a cell, but never more than MaxCells a side.
            size = Mathf.Max(Mathf.Max(extent / Mathf.Max(1, triangles.Length), 1e-6f),
                Mathf.Max(span.x, Mathf.Max(span.y, span.z)) / MaxCells);
            nx = Count(span.x);
            ny = Count(span.y);
            nz = Count(span.z);
            cells = new List<int>[nx * ny * nz];
            for (var t = 0; t < triangles.Length; t++)
            {
                Cell(triangles[t].min, out var x0, out var y0, out var z0);
                Cell(triangles[t].max, out var x1, out var y1, out var z1);
                // A triangle is listed in every cell its box overlaps; Query's seen stamps stop
                // repeat visits.
                for (var z = z0; z <= z1; z++)
                    for (var y = y0; y <= y1; y++)
                        for (var x = x0; x <= x1; x++)
                            (cells[(z * ny + y) * nx + x] ??= new List<int>()).Add(t);
            }
        }

        int Count(float span) => Mathf.Clamp(Mathf.CeilToInt(span / size), 1, MaxCells);

        void Cell(Vector3 p, out int x, out int y, out int z)
        {
            // Clamping maps points outside the bounds to the edge cells, so a query sphere
            // reaching past the mesh still indexes in range.
            x = (int)Mathf.Clamp((p.x - min.x) / size, 0, nx - 1);
            y = (int)Mathf.Clamp((p.y - min.y) / size, 0, ny - 1);
            z = (int)Mathf.Clamp((p.z - min.z) / size, 0, nz - 1);
        }

        /// <summary>Visits once each triangle whose bounds meet the sphere of the radius around the point.</summary>
        public void Query(Vector3 point, float radius, Action<int> visit)
        {
            var reach = new Vector3(radius, radius, radius);
            Cell(point - reach, out var x0, out var y0, out var z0);
            Cell(point + reach, out var x1, out var y1, out var z1);
            query++;
            for (var z = z0; z <= z1; z++)
                for (var y = y0; y <= y1; y++)
                    for (var x = x0; x <= x1; x++)
                    {
                        var cell = cells[(z * ny + y) * nx + x];
                        if (cell == null) continue;
                        foreach (var t in cell)
                        {
                            if (seen[t] == query) continue;
                            seen[t] = query;
                            // The test uses each triangle's box, so a triangle may be visited when
                            // its box meets the sphere but the triangle itself does not.
                            if (SqrDistance(triangles[t], point) <= radius * radius) visit(t);
                        }
                    }
        }

        // Squared distance from a point to a box; zero inside it.
        static float SqrDistance(Bounds b, Vector3 p)
        {
            var lo = b.min;
            var hi = b.max;
            var dx = Mathf.Max(0f, Mathf.Max(lo.x - p.x, p.x - hi.x));
            var dy = Mathf.Max(0f, Mathf.Max(lo.y - p.y, p.y - hi.y));
            var dz = Mathf.Max(0f, Mathf.Max(lo.z - p.z, p.z - hi.z));
            return dx * dx + dy * dy + dz * dz;
        }
    }
}
