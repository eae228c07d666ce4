using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PuppetAtelier
{
    /// <summary>
    /// The studio's two gallery shelves: a figure of each of the newest
    /// saved creations, newest first, except the one on the bench. Previews
    /// are decoded off the main thread; a figure that arrives once the
    /// shelves have been filled hops onto its plinth.
    /// </summary>
    public sealed class StudioShelves : IDisposable
    {
        /// <summary>Plinths on each shelf; the upper shelf comes first.</summary>
        public const int PerShelf = 4;
        public const int Plinths = 2 * PerShelf;

        static readonly int PaintId = Shader.PropertyToID("_Paint");
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        /// <summary>A creation waiting for its preview before it stands.</summary>
        sealed class Pending
        {
            public StoredCreation stored;
            public PuppetDefinition def;
            public Mesh mesh;
            public int plinth;
            public bool hop;
            public Task<byte[][]> preview;
        }

        readonly AtelierApp app;
        /// <summary>Preview texels a side; 0 shows the base colour only.</summary>
        readonly int previewSize;
        readonly StudioRig rig;
        /// <summary>One material for all; each figure's paint is in its own block.</summary>
        readonly Material material;
        readonly float height, radius;
        GameObject root;
        readonly Dictionary<string, ShelfFigure> figures = new Dictionary<string, ShelfFigure>();
        readonly Dictionary<string, Pending> pending = new Dictionary<string, Pending>();
        readonly List<string> shown = new List<string>();
        List<string> wanted = new List<string>();
        /// <summary>The store version and bench creation last listed; -1 for never.</summary>
        int listedVersion = -1;
        string listedOpen;

        public StudioShelves(AtelierApp app, int previewSize)
        {
            this.app = app;
            this.previewSize = previewSize;
            rig = StudioRig.Measure(app.studio);
            material = new Material(app.catalog.ceramic) { name = "Shelf ceramic" };
            // Under the studio, so the figures hide with it.
            root = new GameObject("Studio shelves");
            if (app.studio != null) root.transform.SetParent(app.studio.transform, false);
            // Room to hop under the shelf above, and to turn within a plinth.
            height = (rig.shelfFaces.y - rig.shelfFaces.z) * 0.55f;
            radius = Mathf.Min(rig.shelfDepth.z / PerShelf,
                (rig.shelfDepth.y - rig.shelfDepth.x) / 2f) * 0.8f;
        }

        /// <summary>
        /// Nothing is on its way: the shelves are listed, every preview has
        /// arrived and no figure is hopping, or they are released.
        /// </summary>
        public bool Settled
        {
            get
            {
                if (Released) return true;
                if (root == null || listedVersion < 0 || pending.Count > 0) return false;
                foreach (var f in figures.Values)
                    if (f.Hopping) return false;
                return true;
            }
        }

        /// <summary>Release dropped the figures; the next Show(true) fills the shelves again.</summary>
        public bool Released { get; private set; }

        /// <summary>The creations standing on the shelves, in plinth order (newest first).</summary>
        public IReadOnlyList<string> Shown => shown;

        /// <summary>The figure of a creation, or null when it is not on a shelf.</summary>
        public ShelfFigure Figure(string id) =>
            id != null && figures.TryGetValue(id, out var f) ? f : null;

        /// <summary>Called every frame: cheap when nothing changes.</summary>
        public void Show(bool visible)
        {
            if (visible) Released = false;
            if (root != null && root.activeSelf != visible) root.SetActive(visible);
        }

        public void Tick()
        {
            if (root == null || Released) return;
            // The store's version moves on every save, delete and restore.
            if (app.Store.Version != listedVersion || app.Creation?.id != listedOpen) List();
            if (pending.Count > 0)
                foreach (var p in new List<Pending>(pending.Values))
                    if (p.preview == null || p.preview.IsCompleted) Arrive(p);
            var turning = root.activeInHierarchy && !app.ReducedMotion;
            foreach (var f in figures.Values) f.Tick(Time.unscaledDeltaTime, turning);
        }

        /// <summary>Works out who stands where, and starts the previews still missing.</summary>
        void List()
        {
            // The first fill stands still; later arrivals hop.
            var hop = listedVersion >= 0;
            listedVersion = app.Store.Version;
            listedOpen = app.Creation?.id;
            wanted = new List<string>();
            foreach (var stored in app.Store.List())
            {
                if (wanted.Count == Plinths) break;
                var m = stored.metadata;
                var def = app.catalog.Find(m.dollId);
                var mesh = def == null ? null : MeshOf(def, m);
                if (m.id == listedOpen || mesh == null) continue;
                var plinth = wanted.Count;
                wanted.Add(m.id);
                // A re-saved creation keeps its old figure until the new one arrives.
                if (figures.TryGetValue(m.id, out var f) && f.plinth != plinth) Place(f, plinth);
                if (f != null && f.generation == stored.directory) pending.Remove(m.id);
                else if (pending.TryGetValue(m.id, out var p) && p.stored.directory == stored.directory)
                    p.plinth = plinth;
                else pending[m.id] = new Pending
                {
                    stored = stored, def = def, mesh = mesh, plinth = plinth, hop = hop,
                    preview = previewSize > 0 ? PlatformRuntime.Run(() => Preview(stored, previewSize)) : null,
                };
            }
            foreach (var id in new List<string>(figures.Keys))
                if (!wanted.Contains(id)) { Drop(figures[id]); figures.Remove(id); }
            foreach (var id in new List<string>(pending.Keys))
                if (!wanted.Contains(id)) pending.Remove(id);
            Listed();
        }

        /// <summary>The current mesh, or the earlier one the creation was painted on.</summary>
        static Mesh MeshOf(PuppetDefinition def, CreationMetadata m)
        {
            if (def.modelVersion == m.modelVersion && def.uvVersion == m.uvVersion)
                return def.prefab.GetComponentInChildren<MeshFilter>(true).sharedMesh;
            return def.Legacy(m.modelVersion, m.uvVersion)?.mesh;
        }

        /// <summary>On a worker: the paint, shrunk and mipmapped.</summary>
        static byte[][] Preview(StoredCreation stored, int size) =>
            PaintPreview.Chain(PaintPreview.Decode(stored.Paint, size), size);

        /// <summary>Builds the figure whose preview has arrived.</summary>
        void Arrive(Pending p)
        {
            var m = p.stored.metadata;
            pending.Remove(m.id);
            Texture2D paint = null;
            if (p.preview != null && p.preview.IsFaulted)
                Debug.LogWarning("Shelf preview unavailable: " + p.preview.Exception.GetBaseException().Message);
            else if (p.preview != null)
            {
                paint = new Texture2D(previewSize, previewSize, TextureFormat.RGBA32, true, true) { name = "Shelf " + m.id };
                var chain = p.preview.Result;
                for (var level = 0; level < chain.Length; level++) paint.SetPixelData(chain[level], level);
                paint.Apply(false, true);
            }
            var block = new MaterialPropertyBlock();
            if (paint != null) block.SetTexture(PaintId, paint);
            block.SetVector(BaseColorId, m.baseColor.linear);
            block.SetFloat(CreationFinish.Property, CreationFinish.Value(m.finish));
            var figure = ShelfFigure.Build(root.transform, p.def, p.mesh, material, block, m.pose);
            figure.id = m.id;
            figure.generation = p.stored.directory;
            figure.name = m.name;
            figure.paint = paint;
            var newcomer = !figures.TryGetValue(m.id, out var old);
            if (!newcomer) Drop(old);
            figures[m.id] = figure;
            Place(figure, p.plinth);
            if (p.hop && newcomer) figure.Hop();
            Listed();
        }

        /// <summary>Stands a figure on its plinth, turned a little toward the bench.</summary>
        void Place(ShelfFigure f, int plinth)
        {
            f.plinth = plinth;
            var half = rig.shelfDepth.z;
            var x = half * ((plinth % PerShelf + 0.5f) * 2f / PerShelf - 1f);
            f.rest = f.restYaw = 10f * x / half;
            var top = new Vector3(x, plinth < PerShelf ? rig.shelfFaces.w : rig.shelfFaces.z,
                (rig.shelfDepth.x + rig.shelfDepth.y) / 2f);
            f.Place(root.transform.TransformPoint(top), height, radius);
        }

        void Listed()
        {
            shown.Clear();
            foreach (var id in wanted)
                if (figures.ContainsKey(id)) shown.Add(id);
        }

        static void Drop(ShelfFigure f)
        {
            foreach (Object o in new Object[] { f.root, f.paint, f.posed })
                if (o != null) Object.Destroy(o);
        }

        /// <summary>
        /// The figure's standing box on screen, in pixels, with its distance
        /// from the camera; null when it is not shown or not wholly in front.
        /// </summary>
        public Rect? ScreenRect(Camera view, string id, out float depth)
        {
            depth = 0f;
            var f = Figure(id);
            if (f == null || !root.activeInHierarchy) return null;
            var b = f.Standing;
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = -min;
            for (var i = 0; i < 8; i++)
            {
                var p = view.WorldToScreenPoint(new Vector3(
                    (i & 1) != 0 ? b.max.x : b.min.x,
                    (i & 2) != 0 ? b.max.y : b.min.y,
                    (i & 4) != 0 ? b.max.z : b.min.z));
                if (p.z <= 0f) return null;
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
            depth = view.WorldToScreenPoint(b.center).z;
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        /// <summary>The creation whose figure is under a screen point; the nearest wins.</summary>
        public string At(Camera view, Vector2 screen)
        {
            string found = null;
            var nearest = float.MaxValue;
            foreach (var id in shown)
                if (ScreenRect(view, id, out var depth) is { } rect && rect.Contains(screen) && depth < nearest)
                {
                    found = id;
                    nearest = depth;
                }
            return found;
        }

        /// <summary>Drops the figures and their previews; Show(true) fills the shelves again.</summary>
        public void Release()
        {
            foreach (var f in figures.Values) Drop(f);
            figures.Clear();
            pending.Clear();
            wanted.Clear();
            shown.Clear();
            listedVersion = -1;
            Released = true;
        }

        public void Dispose()
        {
            Release();
            if (root != null) Object.Destroy(root);
            root = null;
            if (material != null) Object.Destroy(material);
        }
    }
}
