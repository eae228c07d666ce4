using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>
    /// Everything about where things sit in the studio, measured off the
    /// built studio rather than copied from it: the bulb under the lamp
    /// shade, the bench, the wall, the gallery shelves.
    /// </summary>
    public readonly struct StudioRig
    {
        public readonly Vector3 bulb;
        /// <summary>The cord's reach; always the built default.</summary>
        public readonly float reach;
        /// <summary>The workbench's top face.</summary>
        public readonly float benchTop;
        /// <summary>
        /// The studio's box: the wall's sides in x, the bench top up in y,
        /// and the wall's inner face as the far edge in z.
        /// </summary>
        public readonly Vector3 boxMin, boxMax;
        /// <summary>
        /// The two gallery shelves' bottom faces (x, y) and top faces
        /// (z, w), lower shelf first.
        /// </summary>
        public readonly Vector4 shelfFaces;
        /// <summary>The lower shelf's depth band (x..y) and half width (z).</summary>
        public readonly Vector3 shelfDepth;
        /// <summary>The window's plane.</summary>
        public const float WindowPlane = -3.6f;

        /// <summary>The direction the window's light comes from.</summary>
        public static readonly Vector3 WindowFrom = new Vector3(-0.73f, 0.37f, -0.56f).normalized;

        /// <summary>Where a window may shine.</summary>
        public static readonly Vector4 WindowRect = new Vector4(1.05f, 2.05f, -0.35f, 0.95f);

        public static readonly Vector3 ProbeCentre = new Vector3(0f, 1f, 0f);

        /// <summary>Where a window aims.</summary>
        public static readonly Vector3 Subject = new Vector3(0f, 1f, 0f);

        /// <summary>The studio as built, for when no studio is measured.</summary>
        public static readonly StudioRig Default = new StudioRig(
            new Vector3(2.15f, 0.95f, 0.5f), 2.6f, -0.2f,
            new Vector3(-3.5f, -0.2f, -6f), new Vector3(3.5f, 4.5f, 1.825f),
            new Vector4(0.055f, 1.155f, 0.145f, 1.245f), new Vector3(1.325f, 1.875f, 2.3f));

        public StudioRig(Vector3 bulb, float reach, float benchTop,
            Vector3 boxMin, Vector3 boxMax, Vector4 shelfFaces, Vector3 shelfDepth)
        {
            this.bulb = bulb;
            this.reach = reach;
            this.benchTop = benchTop;
            this.boxMin = boxMin;
            this.boxMax = boxMax;
            this.shelfFaces = shelfFaces;
            this.shelfDepth = shelfDepth;
        }

        /// <summary>
        /// Measures the lamp shade, workbench, studio wall and gallery
        /// shelves under `studio`, in its own local space. Missing parts
        /// fall back to the built defaults.
        /// </summary>
        public static StudioRig Measure(GameObject studio)
        {
            // A null studio gives the built defaults.
            if (studio == null) return Default;
            var built = Default;
            Bounds? lamp = null, bench = null, wall = null;
            var shelves = new Bounds[2];
            var shelfCount = 0;
            // Parts are found by their renderers' name prefixes.
            foreach (var r in studio.GetComponentsInChildren<MeshRenderer>(true))
            {
                // For lamp, bench and wall the last matching renderer wins. Only the first two
                // shelves found are kept.
                if (r.name.StartsWith("Lamp shade"))
                    lamp = Local(studio, r);
                else if (r.name.StartsWith("Workbench"))
                    bench = Local(studio, r);
                else if (r.name.StartsWith("Studio wall"))
                    wall = Local(studio, r);
                else if (r.name.StartsWith("Gallery shelf") &&
                    shelfCount < shelves.Length)
                    shelves[shelfCount++] = Local(studio, r);
            }
            // The bulb sits 3 cm below the shade's lowest point, at the shade's x/z centre.
            var bulb = lamp != null
                ? new Vector3(lamp.Value.center.x, lamp.Value.min.y - 0.03f,
                    lamp.Value.center.z)
                : built.bulb;
            var benchTop = bench != null ? bench.Value.max.y : built.benchTop;
            // The floor of the box is the bench top; the near z edge keeps the default.
            var boxMin = new Vector3(
                wall != null ? wall.Value.min.x : built.boxMin.x, benchTop,
                built.boxMin.z);
            // The far z edge is the wall's min z, its inner face; the ceiling keeps the default.
            var boxMax = new Vector3(
                wall != null ? wall.Value.max.x : built.boxMax.x,
                built.boxMax.y,
                wall != null ? wall.Value.min.z : built.boxMax.z);
            var shelfFaces = built.shelfFaces;
            var shelfDepth = built.shelfDepth;
            // Shelves replace the defaults only when exactly two are found. One shelf alone keeps
            // both defaults.
            if (shelfCount == 2)
            {
                // Sorted by height so that index 0 is the lower shelf, as shelfFaces expects.
                if (shelves[0].center.y > shelves[1].center.y)
                    (shelves[0], shelves[1]) = (shelves[1], shelves[0]);
                shelfFaces = new Vector4(
                    shelves[0].min.y, shelves[1].min.y,
                    shelves[0].max.y, shelves[1].max.y);
                // Depth and half width come from the lower shelf only.
                shelfDepth = new Vector3(
                    shelves[0].min.z, shelves[0].max.z,
                    shelves[0].extents.x);
            }
            // The cord's reach is never measured.
            return new StudioRig(bulb, built.reach,
                benchTop, boxMin, boxMax, shelfFaces, shelfDepth);
        }

        /// <summary>
        /// A renderer's world bounds, re-expressed in `studio`'s space
        /// (so the rig survives the studio being created under a parent).
        /// </summary>
        static Bounds Local(GameObject studio, Renderer r)
        {
            // Only the centre and the two extreme corners are transformed. With no rotation
            // between world and studio space this gives the same box.
            var b = r.bounds;
            var w2l = studio.transform.worldToLocalMatrix;
            var local = new Bounds(w2l.MultiplyPoint3x4(b.center), Vector3.zero);
            local.Encapsulate(w2l.MultiplyPoint3x4(b.min));
            local.Encapsulate(w2l.MultiplyPoint3x4(b.max));
            return local;
        }
    }
}
