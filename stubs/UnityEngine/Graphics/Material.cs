// Stand-in for part of the Unity engine (not the engine): shaders, materials and property blocks as stores of what is set.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A named placeholder: the game's shaders are not here and nothing runs them.</summary>
    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        internal Shader() { }

        static Shader() { PlayerLoop.Resetting += () => { lock (ids) { globals.Clear(); found.Clear(); } }; }

        /// <summary>The same id for the same name for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out var id)) ids[name] = id = ids.Count + 1;
                return id;
            }
        }

        public static Shader Find(string name)
        {
            lock (ids)
            {
                // Any name gives a shader here, made once and kept until a reset; Unity's
                // Shader.Find returns null for a name no shader has.
                if (!found.TryGetValue(name, out var shader) || shader == null) found[name] = shader = new Shader { name = name };
                return shader;
            }
        }

        public static void SetGlobalVector(int nameID, Vector4 value) { lock (ids) globals[nameID] = value; }
        public static void SetGlobalTexture(int nameID, Texture value) { lock (ids) globals[nameID] = value; }

        public bool isSupported => true;
    }

    public class Material : Object
    {
        Dictionary<int, object> values = new Dictionary<int, object>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }

        public void SetFloat(string name, float value) => values[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetColor(string name, Color value) => values[Shader.PropertyToID(name)] = value;
        public void SetVector(string name, Vector4 value) => values[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetMatrix(string name, Matrix4x4 value) => values[Shader.PropertyToID(name)] = value;
        public void SetVectorArray(string name, Vector4[] values) => this.values[Shader.PropertyToID(name)] = values.Clone();
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;

        public Texture GetTexture(string name) => values.TryGetValue(Shader.PropertyToID(name), out var value) ? value as Texture : null;
    }

    /// <summary>Per-renderer overrides; nothing is drawn with them, so nothing is kept.</summary>
    public sealed class MaterialPropertyBlock
    {
        /// <summary>
        /// These setters keep nothing in this stub; Unity's property block stores each value for
        /// the renderers it is set on.
        /// </summary>
        public void SetTexture(int nameID, Texture value) { }
        public void SetVector(int nameID, Vector4 value) { }
        public void SetFloat(int nameID, float value) { }
    }
}
