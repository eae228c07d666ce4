using System;
using System.Collections.Generic;
using UnityEngine;

namespace PuppetAtelier
{
    /// Named extra body shapes. "neutral" is the model as it arrives.
    ///
    /// Each pose is a blend shape on the model's own mesh: the renderer, skinning and
    /// materials are unchanged.
    public static class PuppetPoses
    {
        /// <summary>
        /// Never looked up as a blend shape: Has rejects it.
        /// </summary>
        public const string Neutral = "neutral";
        /// The poses we add. Extra shapes a model arrived with are its own business.
        public static readonly string[] Order = { "wave", "hooray", "tilt", "sit", "bow" };

        /// the shapes a model offers on top of neutral, in Order
        public static List<string> Of(Mesh mesh)
        {
            var found = new List<string>();
            if (mesh == null || mesh.blendShapeCount == 0) return found;
            foreach (string name in Order)
                if (mesh.GetBlendShapeIndex(name) >= 0) found.Add(name);
            return found;
        }

        /// Only the poses in Order count.
        public static bool Has(Mesh mesh, string pose)
        {
            return pose != null && pose != Neutral && Array.IndexOf(Order, pose) >= 0 && mesh != null
                && mesh.GetBlendShapeIndex(pose) >= 0;
        }

        /// only what mesh can actually show — anything else is the neutral pose
        public static string Shown(Mesh mesh, string pose) { return Has(mesh, pose) ? pose : Neutral; }

        /// the shape, frozen into a mesh in its own right — nothing for neutral
        public static Mesh Posed(Mesh mesh, string pose)
        {
            if (!Has(mesh, pose)) return null;
            var result = Copy(mesh, pose);
            Shape.Of(mesh, pose).Write(result, 1f);
            return result;
        }

        /// the skinning, materials and name — but the model's own shapes dropped, so a posed
        /// mesh renders exactly as the neutral one plus our pose, and not also that pose
        internal static Mesh Copy(Mesh mesh, string pose)
        {
            var copy = UnityEngine.Object.Instantiate(mesh);
            copy.name = mesh.name + " (" + pose + ")";
            // Instantiate copies the blend shapes too, so they are cleared here.
            copy.ClearBlendShapes();
            return copy;
        }

        internal sealed class Shape
        {
            public readonly Mesh mesh;
            public readonly string pose;
            /// cached for every Write
            private readonly Vector3[] vertices, normals, offsets;
            private readonly Vector4[] tangents;
            private readonly Quaternion[] turns;                 // each vertex's own swing
            private Vector3[] outVertices, outNormals;
            private Vector4[] outTangents;
            /// the shapes kept, most-recent first
            private const int Kept = 8;
            /// <summary>
            /// Shared by every PoseBlend. Each entry holds its mesh, so up to Kept meshes stay
            /// referenced.
            /// </summary>
            private static readonly LinkedList<Shape> recent = new LinkedList<Shape>();

            /// one shape per mesh and pose, reused while it stays among the most recent
            public static Shape Of(Mesh mesh, string pose)
            {
                // Least recently used first to go: a hit moves to the front. A Shape already
                // handed out keeps working after it is evicted.
                for (var node = recent.First; node != null; node = node.Next)
                    if (node.Value.mesh == mesh && node.Value.pose == pose)
                    {
                        recent.Remove(node);
                        recent.AddFirst(node);
                        return node.Value;
                    }
                var shape = new Shape(mesh, pose);
                recent.AddFirst(shape);
                while (recent.Count > Kept) recent.RemoveLast();
                return shape;
            }

            private Shape(Mesh mesh, string pose)
            {
                this.mesh = mesh;
                this.pose = pose;
                int index = mesh.GetBlendShapeIndex(pose);
                if (index < 0) throw new ArgumentException(mesh.name + " has no pose " + pose);

                vertices = mesh.vertices;
                normals = mesh.normals;
                tangents = mesh.tangents;
                int count = vertices.Length;
                offsets = new Vector3[count];
                // The last frame is the full-weight offset. Its normal and tangent deltas are not
                // read; directions are rotated by turns instead.
                mesh.GetBlendShapeFrameVertices(index, mesh.GetBlendShapeFrameCount(index) - 1,
                    offsets, null, null);
                var posedAt = new Vector3[count];
                for (int i = 0; i < count; i++) posedAt[i] = vertices[i] + offsets[i];

                // vertices at the same rest position share one group and take its summed turns
                var group = new int[count];
                // Vertices split at UV seams or hard edges share a rest position, so they turn
                // alike and the seam stays closed.
                var byPosition = new Dictionary<Vector3, int>(count);
                for (int i = 0; i < count; i++)
                    if (!byPosition.TryGetValue(vertices[i], out group[i]))
                        byPosition[vertices[i]] = group[i] = byPosition.Count;
                var swingBefore = new Vector3[byPosition.Count];
                var swingAfter = new Vector3[byPosition.Count];
                var triangles = mesh.triangles;
                // face areas are scaled by the mesh size, so tiny meshes keep usable magnitudes
                float size = Mathf.Max(mesh.bounds.size.magnitude, 1e-6f);
                // For example, a mesh 0.01 across has faces about 1e-4 in area, and a weight of
                // 1e4 brings them near 1.
                float weigh = 1f / (size * size);
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                    // The cross product is the face normal scaled by twice the face area, so each
                    // group sums an area-weighted normal.
                    Vector3 sa = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]) * weigh;
                    Vector3 sb = Vector3.Cross(posedAt[b] - posedAt[a], posedAt[c] - posedAt[a]) * weigh;
                    swingBefore[group[a]] += sa; swingBefore[group[b]] += sa; swingBefore[group[c]] += sa;
                    swingAfter[group[a]] += sb; swingAfter[group[b]] += sb; swingAfter[group[c]] += sb;
                }

                turns = new Quaternion[count];
                for (int i = 0; i < count; i++)
                {
                    Vector3 before = swingBefore[group[i]], after = swingAfter[group[i]];
                    float beforeLength = before.magnitude, afterLength = after.magnitude;
                    // Degenerate faces or vertices in no triangle sum to zero, and then get no
                    // turn.
                    turns[i] = before.Equals(after) || beforeLength <= 0f || afterLength <= 0f
                        ? Quaternion.identity
                        : Quaternion.FromToRotation(before / beforeLength, after / afterLength);
                }
            }

            /// <summary>
            /// Weight 1 is the full pose. SlerpUnclamped lets weights beyond 0..1 overshoot rather
            /// than stop. The out arrays are reused across calls.
            /// </summary>
            public void Write(Mesh target, float weight)
            {
                int count = vertices.Length;
                if (outVertices == null) outVertices = new Vector3[count];
                if (outNormals == null) outNormals = new Vector3[count];
                if (outTangents == null) outTangents = new Vector4[count];

                // An absent normal or tangent array has length 0, and then the target's own array
                // is left untouched.
                bool haveNormals = normals.Length == count, haveTangents = tangents.Length == count;
                for (int i = 0; i < count; i++)
                {
                    outVertices[i] = vertices[i] + offsets[i] * weight;
                    Quaternion turn = turns[i];
                    if (turn == Quaternion.identity)
                    {
                        if (haveNormals) outNormals[i] = normals[i];
                        if (haveTangents) outTangents[i] = tangents[i];
                        continue;
                    }
                    Quaternion swing = Quaternion.SlerpUnclamped(Quaternion.identity, turn, weight);
                    if (haveNormals) outNormals[i] = swing * normals[i];
                    if (haveTangents)
                    {
                        Vector4 tangent = tangents[i];
                        Vector3 direction = swing * new Vector3(tangent.x, tangent.y, tangent.z);
                        // w keeps the tangent's handedness sign.
                        outTangents[i] = new Vector4(direction.x, direction.y, direction.z, tangent.w);
                    }
                }
                target.vertices = outVertices;
                if (haveNormals) target.normals = outNormals;
                if (haveTangents) target.tangents = outTangents;
                // Offsets can move vertices outside the old bounds.
                target.RecalculateBounds();
            }
        }
    }

    /// <summary>One puppet wearing a pose: its renderer's mesh goes in and out of the shape.
    /// Owns one mesh, only while the puppet shows a pose.</summary>
    public sealed class PoseBlend : IDisposable
    {
        private readonly MeshFilter filter;
        public readonly Mesh Neutral;
        private Mesh posed;
        private PuppetPoses.Shape shape;
        public string Pose { get; private set; } = PuppetPoses.Neutral;
        public float Weight { get; private set; }

        public PoseBlend(MeshFilter filter, Mesh neutral) { this.filter = filter; Neutral = neutral; }

        /// what the filter is showing now
        public Mesh Drawn { get { return filter != null ? filter.sharedMesh : null; } }

        /// a name the mesh has not got, or a weight of none, is the neutral pose
        public void Show(string pose, float weight)
        {
            if (filter == null) return;
            // A neutral result leaves posed allocated for the next pose.
            if (!PuppetPoses.Has(Neutral, pose) || Mathf.Approximately(weight, 0f))
            {
                Pose = PuppetPoses.Neutral; Weight = 0f;
                filter.sharedMesh = Neutral;
                return;
            }
            if (shape == null || shape.pose != pose) shape = PuppetPoses.Shape.Of(Neutral, pose);
            if (posed == null)
            {
                // One copy serves every pose this puppet shows. Each Write overwrites its
                // vertices.
                posed = PuppetPoses.Copy(Neutral, "pose");
                // Vertices are rewritten on every Show.
                posed.MarkDynamic();
            }
            shape.Write(posed, weight);
            Pose = pose; Weight = weight;
            filter.sharedMesh = posed;
        }

        public void Dispose()
        {
            // Only puts the neutral mesh back if this blend's mesh is still showing, so another
            // assigned mesh is not replaced.
            if (filter != null && filter.sharedMesh == posed) filter.sharedMesh = Neutral;
            PaintCanvas.DestroyOwned(posed);
            posed = null;
            shape = null;
        }
    }
}
