// Stand-in for part of the Unity engine (not the engine): PlayerPrefs kept in Unity's Linux prefs file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keys held in memory and written by <see cref="Save"/> to persistentDataPath/prefs, as Unity's Linux player
    /// does: &lt;unity_prefs version_major="1" version_minor="1"&gt; with one &lt;pref name type&gt; a key
    /// (int, float, or base64 UTF-8 string). The file is read on first use and again after PlayerLoop.Reset.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> prefs;
        static readonly object gate = new object();

        static PlayerPrefs() { PlayerLoop.Resetting += () => { lock (gate) prefs = null; }; }

        static string FilePath => Path.Combine(Application.persistentDataPath, "prefs");

        static Dictionary<string, object> Prefs
        {
            get
            {
                if (prefs != null) return prefs;
                prefs = new Dictionary<string, object>();
                try
                {
                    if (!File.Exists(FilePath)) return prefs;
                    var root = XDocument.Load(FilePath).Root;
                    foreach (var pref in root.Elements("pref"))
                    {
                        string key = (string)pref.Attribute("name"), text = pref.Value;
                        if (key == null) continue;
                        switch ((string)pref.Attribute("type"))
                        {
                            case "int": if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) prefs[key] = i; break;
                            case "float": if (float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) prefs[key] = f; break;
                            case "string": prefs[key] = Encoding.UTF8.GetString(Convert.FromBase64String(text.Trim())); break;
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is System.Xml.XmlException || e is FormatException || e is UnauthorizedAccessException)
                {
                    Debug.LogWarning("PlayerPrefs: could not read " + FilePath + ": " + e.Message);
                }
                return prefs;
            }
        }

        static T Get<T>(string key, T defaultValue)
        {
            lock (gate) return Prefs.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
        }

        static void Set(string key, object value)
        {
            lock (gate) Prefs[key] = value;
        }

        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");

        public static bool HasKey(string key)
        {
            lock (gate) return Prefs.ContainsKey(key);
        }

        /// <summary>
        /// There is no DeleteAll here, unlike Unity's PlayerPrefs; keys go one at a time.
        /// </summary>
        public static void DeleteKey(string key)
        {
            lock (gate) Prefs.Remove(key);
        }

        /// <summary>Writes every key to the prefs file (through a temporary file, so a crash leaves the old one).</summary>
        public static void Save()
        {
            lock (gate)
            {
                var sb = new StringBuilder("<unity_prefs version_major=\"1\" version_minor=\"1\">\n");
                foreach (var pair in Prefs)
                {
                    string type = pair.Value is int ? "int" : pair.Value is float ? "float" : "string";
                    string text = pair.Value is int i ? i.ToString(CultureInfo.InvariantCulture)
                        : pair.Value is float f ? f.ToString("R", CultureInfo.InvariantCulture)
                        : Convert.ToBase64String(Encoding.UTF8.GetBytes((string)pair.Value));
                    sb.Append("\t<pref name=\"").Append(SecurityElement.Escape(pair.Key)).Append("\" type=\"").Append(type)
                        .Append("\">").Append(text).Append("</pref>\n");
                }
                sb.Append("</unity_prefs>\n");
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                string temporary = FilePath + ".tmp";
                File.WriteAllText(temporary, sb.ToString(), new UTF8Encoding(false));
                File.Move(temporary, FilePath, true);
            }
        }
    }
}
