using System.Collections.Generic;
using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>
    /// A puppet on the gallery shelf: its own copy of the model (so each can
    /// be posed and turned on its own) standing on a plinth. It turns slowly
    /// while the shelf is turning, and hops when asked.
    /// </summary>
    public sealed class ShelfFigure
    {
        /// <summary>
        /// A minute per revolution — slow enough to look turned rather
        /// than spun.
        /// </summary>
        public const float TurnSeconds = 60f;

        /// <summary>The model as left, without a pose.</summary>
        public const string Neutral = "neutral";

        public string id;
        public string generation;
        public string name;
        /// <summary>The plinth it stands on.</summary>
        public int plinth;

        /// <summary>
        /// The resting yaw: the way the figure faces on its plinth.
        /// </summary>
        public float rest;
        public float restYaw;

        public GameObject root;
        public Transform turn;
        public Transform model;
        public Renderer surface;
        public Texture2D paint;
        /// <summary>The posed copy of the mesh, or null when the figure is neutral.</summary>
        public Mesh posed;

        float spin;

        /// <summary>The pose the figure's model is shown in.</summary>
        public string pose = Neutral;
        /// <summary>The scale applied in Place; scales lengths, not times.</summary>
        public float Scale { get; private set; } = 1f;
        float height;
        float radius;
        Vector3 top;
        /// <summary>Unscaled Time of the current hop, or -1.</summary>
        float hopStart = -1f;

        /// <summary>Base centre, height and radius measured per mesh and placement.</summary>
        static readonly Dictionary<(Mesh, Matrix4x4), (Vector3, float, float)> shapes =
            new Dictionary<(Mesh, Matrix4x4), (Vector3, float, float)>();

        /// <summary>The space the placed model occupies.</summary>
        public float Height => height * Scale;
        public float Radius => radius * Scale;
        /// <summary>A hop is under way.</summary>
        public bool Hopping => hopStart >= 0f;
        public float Turned => spin;

        /// <summary>
        /// Builds the figure under <paramref name="parent"/>: the model keeps
        /// the placement it has in the puppet's prefab and is moved so its
        /// base centre sits on the figure's origin.
        /// </summary>
        public static ShelfFigure Build(Transform parent, PuppetDefinition def,
            Mesh mesh, Material material, MaterialPropertyBlock block, string pose)
        {
            var f = new ShelfFigure
            {
                pose = pose == null || pose == "" ? Neutral : pose,
                root = new GameObject("Shelf " + def.displayName),
            };
            f.root.transform.SetParent(parent, false);
            f.turn = new GameObject("Turn").transform;
            f.turn.SetParent(f.root.transform, false);
            // Placement comes from the first MeshFilter found in the prefab, inactive ones
            // included.
            var placed = def.prefab.GetComponentInChildren<MeshFilter>(true)
                .transform.localToWorldMatrix;
            f.model = f.Dress(def, mesh, material, block).transform;
            f.model.SetParent(f.turn, false);
            // Column 3 of the matrix is its translation.
            f.model.localPosition = placed.GetColumn(3);
            f.model.localRotation = placed.rotation;
            f.model.localScale = placed.lossyScale;
            // The posed mesh is this figure's own copy, so it is measured with caching off; the
            // shared mesh is cached per placement.
            var shape = Measure(f.posed ?? mesh,
                Matrix4x4.TRS(f.model.localPosition, f.model.localRotation, f.model.localScale),
                f.posed != null);
            // Moves the base centre onto the Turn origin, so the figure stands on the plinth top
            // and turns about its own base.
            f.model.localPosition -= shape.bottom;
            f.height = shape.height;
            f.radius = shape.radius;
            return f;
        }

        /// <summary>One copy of the model: posed when the pose exists,
        /// otherwise neutral on the shared mesh.</summary>
        GameObject Dress(PuppetDefinition def,
            Mesh mesh, Material material, MaterialPropertyBlock block)
        {
            posed = PuppetPoses.Posed(mesh, pose);
            // An unknown pose falls back to Neutral, so pose always names what is actually shown.
            if (posed == null) pose = Neutral;
            var child = new GameObject("Model",
                typeof(MeshFilter), typeof(MeshRenderer));
            child.GetComponent<MeshFilter>().sharedMesh = posed ?? mesh;
            surface = child.GetComponent<MeshRenderer>();
            surface.sharedMaterial = material;
            surface.SetPropertyBlock(block);
            return child;
        }

        /// <summary>
        /// The centre of a mesh's base, its height and its radius about the
        /// vertical axis, with <paramref name="pose"/> applied. Unreadable
        /// meshes are measured by their bounds' corners. Results are kept
        /// for reuse unless <paramref name="once"/> is set.
        /// </summary>
        public static (Vector3 bottom, float height, float radius) Measure(Mesh mesh,
            Matrix4x4 pose, bool once = false)
        {
            // The key includes the whole matrix, so any change in placement is measured afresh.
            if (!once && shapes.TryGetValue((mesh, pose), out var known)) return known;
            // mesh.vertices returns a copy, so the loop below can overwrite points without
            // touching the mesh.
            var points = mesh.isReadable ? mesh.vertices : Corners(mesh.bounds);
            var min = Vector3.positiveInfinity;
            var max = Vector3.negativeInfinity;
            for (var i = 0; i < points.Length; i++)
            {
                var p = pose.MultiplyPoint3x4(points[i]);
                points[i] = p;
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            // The centre is the midpoint of the x/z extents, not the vertex mean. For x spanning
            // -1..3 it is 1, so the radius is at least 2.
            var centre = new Vector2((min.x + max.x) / 2f, (min.z + max.z) / 2f);
            var reach = 0f;
            foreach (var p in points)
                reach = Mathf.Max(reach, (new Vector2(p.x, p.z) - centre).sqrMagnitude);
            var shape = (new Vector3(centre.x, min.y, centre.y), max.y - min.y, Mathf.Sqrt(reach));
            if (!once) shapes[(mesh, pose)] = shape;
            return shape;
        }

        /// <summary>
        /// Bits 0, 1 and 2 of i pick max or min for x, y and z. For example, i = 5 (binary 101)
        /// gives max x, min y, max z.
        /// </summary>
        static Vector3[] Corners(Bounds b)
        {
            var corners = new Vector3[8];
            for (var i = 0; i < 8; i++)
                corners[i] = new Vector3(
                    (i & 1) != 0 ? b.max.x : b.min.x,
                    (i & 2) != 0 ? b.max.y : b.min.y,
                    (i & 4) != 0 ? b.max.z : b.min.z);
            return corners;
        }

        /// <summary>
        /// Where the plinth places a figure, and how far it may spin.
        /// </summary>
        public void Place(Vector3 plinthTop, float height, float radius)
        {
            top = plinthTop;
            // The smaller ratio wins, so the figure fits both limits. A model 2 high with radius
            // 0.5 on a plinth allowing 1 and 0.4 gets min(0.5, 0.8) = 0.5. The 1e-4 floor avoids
            // dividing by zero for a flat model.
            Scale = Mathf.Min(height / Mathf.Max(this.height, 1e-4f),
                radius / Mathf.Max(this.radius, 1e-4f));
            root.transform.SetPositionAndRotation(top, Quaternion.identity);
            root.transform.localScale = Vector3.one * Scale;
            // Re-applies the current turn after moving the root.
            Turn(spin);
        }

        void Turn(float degrees)
        {
            // Does nothing when there is no turn transform.
            if (turn != null) turn.localRotation = Quaternion.Euler(0f,
                rest + degrees, 0f);
        }

        /// <summary>Set the turn directly.</summary>
        public void TurnTo(float degrees)
        {
            spin = Mathf.Repeat(degrees, 360f);
            Turn(spin);
        }

        public void Tick(float dt, bool turning)
        {
            // Turns 360 / 60 = 6 degrees per second. When not turning, spin resets to 0, so the
            // figure snaps back to its rest yaw.
            spin = turning ? Mathf.Repeat(spin + dt * 360f / TurnSeconds, 360f) : 0f;
            Turn(spin);
            if (Hopping) HopFrame(turning);
        }

        public void Hop()
        {
            // Unscaled time keeps the hop running when Time.timeScale is 0 or slowed.
            hopStart = Time.unscaledTime;
            HopFrame(true);
        }

        /// <summary>
        /// Mid-air keeps its shape; a stop folds back onto the plinth.
        /// </summary>
        void HopFrame(bool moving)
        {
            // A hop lasts 650 ms; 0.325 s after the start gives t = 0.5.
            var t = Mathf.Clamp01((Time.unscaledTime - hopStart) * 1000f / 650f);
            // When not moving, the hop jumps to its end, which lands it and clears hopStart below.
            if (!moving) t = 1f;
            // (fraction of the time, value) pairs.
            var lift = Motion.Keys(t,
                0f, .30f, .55f, 0f,
                .78f, .03f, 1f, 0f);
            var stretch = Motion.Keys(t,
                0f, .90f, .55f, 1.15f,
                .78f, .95f, 1f, 1f);
            var squash = Motion.Keys(t,
                0f, 1.10f, .55f, .85f,
                .78f, 1.05f, 1f, 1f);
            // At the end the exact rest values are forced and hopStart cleared, so Hopping turns
            // false.
            if (t >= 1f)
            {
                hopStart = -1f;
                lift = 0f;
                stretch = squash = 1f;
            }
            // Multiplied by Scale so the stretch and squash stay relative to the placed size.
            this.root.transform.localScale = new Vector3(stretch, squash, stretch)
                * Scale;
            // Lift is measured in figure heights above the plinth top.
            this.root.transform.position = top + Vector3.up * lift * Height;
        }

        /// <summary>
        /// The standing figure as a box on its plinth; it doesn't track
        /// the live hop.
        /// </summary>
        public Bounds Standing => new Bounds(
                top + Vector3.up * Height / 2f,
                new Vector3(Radius * 2f, Height, Radius * 2f));

        /// <summary>The plinth top the figure stands on.</summary>
        public Vector3 Top => top;
    }
}
