// The start: a stand-in for the Unity player and the game's scene (its objects and placeholder art made in code), not the player.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier.Player
{
    /// <summary>
    /// Builds what the Unity scene holds, wired as the game's public fields expect, and the placeholder
    /// art the game loads: puppets, shaders, stamps and region masks. Blank where the art is missing.
    /// </summary>
    public static class Scene
    {
        /// <summary>The puppet ids the game's code names, on ten shelves (the smoke expects ten, the last four
        /// named as PuppetPortraits names them); pebble first, the start puppet; pizho and kaito carry poses.</summary>
        static readonly (string shelf, string[] ids)[] Puppets =
        {
            ("starters", new[] { "pebble" }), ("folk", new[] { "pizho" }), ("garden", new[] { "sprout" }),
            ("friends", new[] { "mallow" }), ("toys", new[] { "car", "rocket", "balloon" }), ("manga", new[] { "kaito" }),
            ("everyday-objects", new[] { "cup", "tshirt", "sneaker", "house", "teapot" }),
            ("little-wonders", new[] { "flower", "mushroom", "icecream", "turtle" }),
            ("curious-things", new[] { "chest", "bell", "whistle" }), ("folk-pottery", new[] { "stomna", "plate", "bowl" }),
        };

        /// <summary>Body, head and a left/right arm pair (3 and 4: the mirror lock takes 7 - r).</summary>
        static readonly string[] RegionNames = { "", "Body", "Head", "Left arm", "Right arm" };

        /// <summary>Boxes of the figure (centre, size, region): 1.9 high, feet at y 0, front facing -z,
        /// symmetric about x = 0, arms at x = ±0.43 and y = 0.65, the head's front at z -0.38 round y 1.4.</summary>
        static readonly (Vector3 centre, Vector3 size, int region)[] Parts =
        {
            (new Vector3(0f, 0.55f, 0f), new Vector3(0.6f, 1.1f, 0.56f), 1),
            (new Vector3(0f, 1.5f, 0f), new Vector3(0.72f, 0.8f, 0.76f), 2),
            (new Vector3(0.43f, 0.65f, 0f), new Vector3(0.26f, 0.6f, 0.26f), 3),
            (new Vector3(-0.43f, 0.65f, 0f), new Vector3(0.26f, 0.6f, 0.26f), 4),
        };

        /// <summary>The pebble's earlier model (version 0): an armless figure, a longer body under a smaller head,
        /// on the same atlas cells, so its paint is carried over through the nearest point of the old surface.</summary>
        static readonly (Vector3 centre, Vector3 size, int region)[] EarlierPebble =
        {
            (new Vector3(0f, 0.6f, 0f), new Vector3(0.7f, 1.2f, 0.6f), 1),
            (new Vector3(0f, 1.55f, 0f), new Vector3(0.6f, 0.7f, 0.66f), 2),
        };

        static readonly Vector3[] Normals = { Vector3.back, Vector3.forward, -Vector3.right, Vector3.right, Vector3.up, Vector3.down };

        /// <summary>Registers the assets, then builds the scene's objects and wakes them as a loaded scene
        /// does (Awake, OnEnable); Start and the frames are the player loop's.</summary>
        public static AtelierApp Build()
        {
            var catalog = ScriptableObject.CreateInstance<PuppetCatalog>();
            catalog.name = "Catalog";
            catalog.ceramic = Shader.Find("Atelier/Ceramic");
            catalog.brush = Shader.Find("Atelier/Brush");
            catalog.maps = Shader.Find("Atelier/Maps");
            catalog.uiComposite = Shader.Find("Atelier/UIComposite");
            catalog.photoFloor = Shader.Find("Atelier/PhotoFloor");
            catalog.motes = Shader.Find("Atelier/Motes");
            catalog.studioReflection = new Cubemap(16, TextureFormat.RGBA32, false);
            byte[] mask = RegionMask();
            var puppets = new List<PuppetDefinition>();
            foreach (var (shelf, ids) in Puppets)
                foreach (string id in ids)
                {
                    puppets.Add(new PuppetDefinition
                    {
                        id = id, displayName = char.ToUpperInvariant(id[0]) + id.Substring(1), shelf = shelf,
                        regionNames = RegionNames, prefab = Prefab(id, id == "pizho" || id == "kaito"),
                        legacy = id != "pebble" ? null : new[] { new LegacyModel
                            { mesh = Prefab(id, false, EarlierPebble).GetComponent<MeshFilter>().sharedMesh, modelVersion = 0 } }
                    });
                    Resources.Register("Regions/" + id, new TextAsset(mask) { name = id });
                }
            catalog.puppets = puppets.ToArray();
            Resources.Register("StampCatalog", Stamps());

            var camera = new GameObject("Main Camera");
            var light = new GameObject("Directional Light");
            var app = new GameObject("Atelier");
            var ui = new GameObject("UI");
            var studio = new GameObject("Studio");
            var scene = new[] { camera, light, app, ui, studio };
            foreach (var go in scene) go.SetActive(false);

            var view = camera.AddComponent<Camera>();
            camera.transform.position = new Vector3(0f, 1f, -3.7f);
            var orbit = camera.AddComponent<OrbitCamera>();
            orbit.view = view;
            var key = light.AddComponent<Light>();
            key.type = LightType.Directional;
            light.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            var document = ui.AddComponent<UIDocument>();
            document.panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
            var atelierUI = ui.AddComponent<AtelierUI>();
            atelierUI.document = document;
            var input = app.AddComponent<PaintInput>();
            var atelier = app.AddComponent<AtelierApp>();
            atelier.catalog = catalog;
            atelier.View = view;
            atelier.Orbit = orbit;
            atelier.Input = input;
            atelier.UI = atelierUI;
            atelier.studio = studio;
            input.app = atelier;
            atelierUI.app = atelier;
            foreach (var go in scene) go.SetActive(true);
            return atelier;
        }

        /// <summary>The figure as one mesh with MeshFilter, MeshRenderer and MeshCollider on one object, kept
        /// out of the scene as a prefab. Each box face has its own cell of a 6 x 4 UV atlas. The boxes are the
        /// figure's Parts unless others are given.</summary>
        static GameObject Prefab(string id, bool poses, (Vector3 centre, Vector3 size, int region)[] parts = null)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            int cell = 0;
            foreach (var (centre, size, _) in parts ?? Parts)
                foreach (var n in Normals)
                {
                    // U = n x V and V make corners whose (0, 2, 1) winding is clockwise seen from outside
                    Vector3 up = n.y != 0f ? Vector3.forward : Vector3.up, across = Vector3.Cross(n, up);
                    Vector3 middle = centre + Vector3.Scale(n, size) * 0.5f;
                    Vector3 u = Vector3.Scale(across, size) * 0.5f, v = Vector3.Scale(up, size) * 0.5f;
                    int first = vertices.Count;
                    Vector2 corner = new Vector2(cell % 6 / 6f, cell / 6 / 4f);
                    for (int c = 0; c < 4; c++)
                    {
                        float s = c == 1 || c == 2 ? 1f : 0f, t = c >= 2 ? 1f : 0f;
                        vertices.Add(middle + u * (s * 2f - 1f) + v * (t * 2f - 1f));
                        normals.Add(n);
                        uvs.Add(corner + new Vector2((0.05f + 0.9f * s) / 6f, (0.05f + 0.9f * t) / 4f));
                    }
                    triangles.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
                    cell++;
                }
            var mesh = new Mesh { name = id };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals.ToArray());
            mesh.uv = uvs.ToArray();
            mesh.triangles = triangles.ToArray();
            if (poses)
            {
                // wave lifts the left arm, hooray both: 24 vertices a box, the arms are boxes 2 and 3
                foreach (var (pose, arms) in new[] { ("wave", 1), ("hooray", 2) })
                {
                    var deltas = new Vector3[vertices.Count];
                    for (int i = 48; i < 48 + 24 * arms; i++) deltas[i] = new Vector3(0f, 0.5f, 0f);
                    mesh.AddBlendShapeFrame(pose, 100f, deltas, null, null);
                }
            }
            var prefab = new GameObject(id, typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider));
            prefab.GetComponent<MeshFilter>().sharedMesh = mesh;
            prefab.GetComponent<MeshCollider>().sharedMesh = mesh;
            return PlayerLoop.AsPrefab(prefab);
        }

        /// <summary>A 64 x 64 R8 PNG: each atlas cell holds its box's region, the margins too.</summary>
        static byte[] RegionMask()
        {
            const int size = 64;
            var texture = new Texture2D(size, size, TextureFormat.R8, false, true);
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int cell = (y * 4 / size) * 6 + x * 6 / size;
                    pixels[y * size + x] = new Color32((byte)Parts[cell / 6].region, 0, 0, 255);
                }
            texture.SetPixels32(pixels);
            return texture.EncodeToPNG();
        }

        /// <summary>The stamps the game names, in two groups, with blank shapes and icons.</summary>
        static StampCatalog Stamps()
        {
            var stamps = ScriptableObject.CreateInstance<StampCatalog>();
            stamps.name = "StampCatalog";
            var ids = new[] { ("heart", "Shapes"), ("star", "Shapes"), ("flower", "Shapes"), ("eyes", "Faces"), ("smile", "Faces") };
            stamps.shapes = new Texture2DArray(64, 64, ids.Length, TextureFormat.R8, false);
            stamps.stamps = new StampDefinition[ids.Length];
            for (int i = 0; i < ids.Length; i++)
                stamps.stamps[i] = new StampDefinition
                {
                    id = ids[i].Item1, displayName = char.ToUpperInvariant(ids[i].Item1[0]) + ids[i].Item1.Substring(1),
                    group = ids[i].Item2, slice = i, minRadius = 0.01f, icon = new Texture2D(64, 64),
                    ink = new Color(0.2f, 0.2f, 0.2f), iconCentre = new Vector2(0.5f, 0.5f), iconHalf = 0.5f
                };
            return stamps;
        }
    }
}
