// Stand-in for part of the Unity engine (not the engine): Mesh, its data kept on the CPU.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Vertex data, triangles, UV channels and blend shapes. As in Unity, getters hand back copies and
    /// setters copy what they are given, so callers may reuse their arrays.
    /// </summary>
    public sealed class Mesh : Object
    {
        internal Vector3[] positions = new Vector3[0];
        internal int[] indices = new int[0];
        Vector3[] normalArray = new Vector3[0];
        Vector4[] tangentArray = new Vector4[0];
        internal Vector4[][] channels = new Vector4[8][];
        // each blend shape: its name and frames, a frame being its vertex, normal and tangent deltas
        List<(string name, List<Vector3[][]> frames)> shapes = new List<(string, List<Vector3[][]>)>();

        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable => true;

        public Vector3[] vertices { get => (Vector3[])positions.Clone(); set => positions = Copied(value); }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = Copied(value); }
        public Vector4[] tangents { get => (Vector4[])tangentArray.Clone(); set => tangentArray = Copied(value); }

        /// <summary>Assigning triangles recalculates the bounds, as in Unity.</summary>
        public int[] triangles { get => (int[])indices.Clone(); set { indices = Copied(value); RecalculateBounds(); } }

        public Vector2[] uv { get => Uv(0); set => SetUVs(0, value); }
        public Vector2[] uv2 { get => Uv(1); set => SetUVs(1, value); }

        public void SetVertices(IEnumerable<Vector3> inVertices) => positions = inVertices.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        /// <summary>Vertex colours are only drawn.</summary>
        public void SetColors(Color32[] inColors) { }
        public void SetUVs(int channel, Vector2[] uvs) => channels[channel] = uvs?.Select(u => new Vector4(u.x, u.y)).ToArray();
        public void SetUVs(int channel, Vector4[] uvs) => channels[channel] = Copied(uvs);

        public void SetTriangles(IEnumerable<int> triangles, int submesh, bool calculateBounds = true)
        {
            indices = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (positions.Length == 0) { bounds = default; return; }
            var b = new Bounds(positions[0], Vector3.zero);
            foreach (var p in positions) b.Encapsulate(p);
            bounds = b;
        }

        /// <summary>Unity keeps meshes on the GPU; here the hint changes nothing.</summary>
        public void MarkDynamic() { }

        public void Clear()
        {
            positions = new Vector3[0]; indices = new int[0]; normalArray = new Vector3[0];
            tangentArray = new Vector4[0]; channels = new Vector4[8][];
            ClearBlendShapes();
        }

        public int blendShapeCount => shapes.Count;

        public int GetBlendShapeIndex(string shapeName) => shapes.FindIndex(s => s.name == shapeName);

        public int GetBlendShapeFrameCount(int shapeIndex) => shapes[shapeIndex].frames.Count;

        /// <summary>Copies a frame's deltas into the arrays given; a null array is skipped.</summary>
        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var frame = shapes[shapeIndex].frames[frameIndex];
            var into = new[] { deltaVertices, deltaNormals, deltaTangents };
            for (int i = 0; i < 3; i++) if (into[i] != null) frame[i]?.CopyTo(into[i], 0);
        }

        /// <summary>Adds a frame to the named shape, making the shape if it is new (the Player's placeholder poses).</summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            int index = GetBlendShapeIndex(shapeName);
            if (index < 0) { shapes.Add((shapeName, new List<Vector3[][]>())); index = shapes.Count - 1; }
            shapes[index].frames.Add(new[] { Copied(deltaVertices), Copied(deltaNormals), Copied(deltaTangents) });
        }

        public void ClearBlendShapes() => shapes = new List<(string, List<Vector3[][]>)>();

        /// <summary>Instantiate's copy owns its channels and shapes.</summary>
        internal override Object Copy()
        {
            var copy = (Mesh)base.Copy();
            copy.channels = (Vector4[][])channels.Clone();
            copy.shapes = shapes.Select(s => (s.name, s.frames.ToList())).ToList();
            return copy;
        }

        Vector2[] Uv(int channel) => channels[channel]?.Select(u => new Vector2(u.x, u.y)).ToArray() ?? new Vector2[0];

        static T[] Copied<T>(T[] source) => source == null ? null : (T[])source.Clone();
    }
}
