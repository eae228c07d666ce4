// Stand-in for part of the Unity engine (not the engine): Resources, from the Resources folder beside the build and from objects the Player registers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] data;

        internal TextAsset(string name, byte[] data)
        {
            this.name = name;
            this.data = data;
        }

        /// <summary>For the Player: a TextAsset made in code (a placeholder region mask).</summary>
        public TextAsset(ReadOnlySpan<byte> bytes) : this("", bytes.ToArray()) { }

        public byte[] bytes => (byte[])data.Clone();
        public string text => new StreamReader(new MemoryStream(data), Encoding.UTF8, true).ReadToEnd();
    }

    public static class Resources
    {
        static readonly List<(string path, Object asset)> registered = new List<(string, Object)>();
        static readonly Dictionary<string, TextAsset> loaded = new Dictionary<string, TextAsset>(StringComparer.OrdinalIgnoreCase);

        static string Folder => Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>For the Player and tests: puts an object (placeholder art, a ScriptableObject) at a path that Load finds.</summary>
        public static void Register(string path, Object asset)
        {
            lock (registered) registered.Add((path, asset));
        }

        public static T Load<T>(string path) where T : Object
        {
            lock (registered)
                foreach (var (p, asset) in registered)
                    if (asset is T found && found && string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) return found;
            return typeof(T).IsAssignableFrom(typeof(TextAsset)) ? (T)(Object)Text(path) : null;
        }

        /// <summary>The registered objects of type T in the folder the path names (the game loads only clips this way).</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            lock (registered)
                return registered.Where(r => r.path.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)).Select(r => r.asset).OfType<T>().Where(t => t).ToArray();
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live().OfType<T>().ToArray();

        public static void UnloadAsset(Object assetToUnload)
        {
            if (assetToUnload is TextAsset text)
                lock (loaded)
                    foreach (var key in loaded.Where(p => ReferenceEquals(p.Value, text)).Select(p => p.Key).ToList()) loaded.Remove(key);
        }

        /// <summary>A file under the Resources folder named by the path without its extension, loaded once until unloaded.</summary>
        static TextAsset Text(string path)
        {
            lock (loaded)
            {
                if (loaded.TryGetValue(path, out var cached) && cached) return cached;
                string dir = Path.GetDirectoryName(Path.Combine(Folder, path)), stem = Path.GetFileName(path);
                if (!Directory.Exists(dir)) return null;
                var file = Directory.GetFiles(dir).Where(f => Path.GetFileNameWithoutExtension(f) == stem).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
                if (file == null) return null;
                return loaded[path] = new TextAsset(stem, File.ReadAllBytes(file));
            }
        }

        internal static void Reset()
        {
            lock (registered) registered.Clear();
            lock (loaded) loaded.Clear();
        }
    }
}
