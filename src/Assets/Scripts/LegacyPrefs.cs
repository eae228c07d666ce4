using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

using UnityEngine;

namespace PuppetAtelier
{
    /// <summary>
    /// Copies the settings that earlier builds of the app left under their old
    /// names into this build's prefs.
    /// </summary>
    public static class LegacyPrefs
    {
        /// <summary>
        /// Set once the earlier settings have been copied, so later startups
        /// do not try again.
        /// </summary>
        public const string DoneKey = "legacyPrefs";

        /// <summary>
        /// Registry value types as reported by RegEnumValueW; values of any other type are never
        /// decoded.
        /// </summary>
        private const int RegSz = 1, RegBinary = 3, RegDword = 4, RegQword = 11;
        private const uint KeyRead = 0x20019;
        private const int MoreData = 234;
        /// <summary>
        /// Matches a self-closing pref, whose body group is then empty, and one with a body.
        /// Singleline lets a body span lines, and the lazy body stops at the first closing tag.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex LinuxPref =
            new System.Text.RegularExpressions.Regex(
                @"<pref\s+name=""([^""]*)""\s+type=""([^""]*)""\s*(?:/>|>(.*?)</pref>)",
                System.Text.RegularExpressions.RegexOptions.Singleline);
        /// <summary>
        /// Only the root element's minor version is read. A file without it is treated as holding
        /// plain strings.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex LinuxVersion =
            new System.Text.RegularExpressions.Regex(
                @"<unity_prefs\b[^>]*\bversion_minor=""(\d+)""");
        /// <summary>
        /// The greedy first group strips only the last hash suffix: "Volume_h123" gives "Volume",
        /// and "a_h1_h2" gives "a_h1".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Hashed =
            new System.Text.RegularExpressions.Regex(@"^(.+)_h[0-9]+$",
                System.Text.RegularExpressions.RegexOptions.Singleline);

        // Raw Win32, reading the earlier product's key; Unity's own prefs
        // API only reaches the current product.
        private static readonly IntPtr CurrentUser = new IntPtr(unchecked((int)0x80000001));

        /// <summary>
        /// A zero result means the key was opened; the handle it returns must be closed with
        /// RegCloseKey.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyExW(IntPtr key, string subKey,
            uint options, uint access, out IntPtr opened);
        /// <summary>
        /// Both lengths go in as buffer sizes and come back as the sizes used. The name length is
        /// counted in characters, without the terminator.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegEnumValueW(IntPtr key, uint index,
            [Out] char[] name, ref uint nameLength, IntPtr reserved,
            out uint type, [Out] byte[] data, ref uint dataLength);
        [DllImport("advapi32.dll")]
        private static extern int RegCloseKey(IntPtr key);

        /// <summary>
        /// First launch only: copies the earlier products' settings and marks
        /// the copy as done, whether or not anything was found.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Startup()
        {
            bool linux = Application.platform == RuntimePlatform.LinuxPlayer;
            bool mac = Application.platform == RuntimePlatform.OSXPlayer;
            bool windows = Application.platform == RuntimePlatform.WindowsPlayer;
            // Smoke runs leave the marker unset, so a later ordinary launch still copies.
            if (!(linux || mac || windows) || PlayerSmoke.Requested
                || PlayerPrefs.GetInt(DoneKey, 0) == 1)
            {
                return;
            }
            // Used only in the log messages.
            string source = "earlier app names";
            try
            {
                // Each platform kept its prefs in its own place; no mac domain reader is in this build.
                int copied = linux ? FromFiles(Application.persistentDataPath, PlayerPrefs.HasKey, Set) : 0;
                // Names are read in LegacyNames order and a key already set is skipped, so the
                // first earlier name holding a key decides its value.
                foreach (string earlier in windows ? LegacySaves.LegacyNames : Array.Empty<string>())
                {
                    copied += Copy(Registry(earlier), PlayerPrefs.HasKey, Set);
                }
                // Set even when nothing was copied, so later startups return early.
                PlayerPrefs.SetInt(DoneKey, 1);
                PlayerPrefs.Save();
                if (copied > 0)
                {
                    Debug.Log($"Copied {copied} settings from {source}");
                }
            }
            catch (Exception error)
            {
                // An exception skips the marker, so the next launch tries the copy again.
                Debug.LogWarning($"Could not copy settings from {source}: {error.Message}");
            }
        }
        /// <summary>
        /// Values of any other type are ignored; Copy only passes int, float and string.
        /// </summary>
        public static void Set(string key, object value)
        {
            switch (value)
            {
                case int integer: PlayerPrefs.SetInt(key, integer); break;
                case float number: PlayerPrefs.SetFloat(key, number); break;
                case string text: PlayerPrefs.SetString(key, text); break;
            }
        }

        /// <summary>
        /// Keys that belong to the engine or the operating system rather than
        /// the app, and this copy's own marker; these are never carried over.
        /// </summary>
        public static bool Engine(string key)
        {
            // The NS rule needs an upper-case third letter: "NSWindow Frame" is skipped, while
            // "NSfoo" and "NS" are kept.
            return key == DoneKey
                || key == "UnitySelectMonitor"
                || key.StartsWith("Screenmanager ", StringComparison.Ordinal)
                || key.StartsWith("unity.", StringComparison.Ordinal)
                || key.StartsWith("unity_connect.", StringComparison.Ordinal)
                || (key.Length > 2 && key.StartsWith("NS", StringComparison.Ordinal) && char.IsUpper(key[2]))
                || key.StartsWith("Apple", StringComparison.Ordinal)
                || key.StartsWith("com.apple.", StringComparison.Ordinal);
        }

        /// <summary>
        /// Carries one legacy source's keys into the current prefs. A key already set here
        /// wins, and engine keys are skipped.
        /// </summary>
        public static int Copy(IEnumerable<(string key, object value)> earlier, Func<string, bool> has, Action<string, object> set)
        {
            var copied = 0;
            foreach (var (key, value) in earlier)
            {
                // Null or empty keys, engine keys, keys already set and values of other types,
                // null included, are all dropped.
                if (!string.IsNullOrEmpty(key) && !Engine(key) && !has(key)
                    && (value is int || value is float || value is string))
                {
                    set(key, value);
                    // Counts keys written, not keys seen.
                    copied++;
                }
            }
            return copied;
        }

        /// <summary>
        /// The earlier product's prefs file, at
        /// &lt;config&gt;/&lt;name&gt;/&lt;name&gt;/prefs, found from the
        /// current data path.
        /// </summary>
        public static string LinuxPrefs(string current, string name)
        {
            // The trailing separator is trimmed first, since otherwise the first GetDirectoryName
            // would only drop it. Example: "/h/.config/unity3d/A/B/" gives "/h/.config/unity3d",
            // then "/h/.config/unity3d/Calterix/Calterix/prefs".
            var folders = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(current).TrimEnd('/', '\\')));
            return Path.Combine(folders, name, name, "prefs");
        }


        /// <summary>Reads each earlier product's prefs file and copies what this build has not set.</summary>
        public static int FromFiles(string current, Func<string, bool> has, Action<string, object> set)
        {
            var copied = 0;
            foreach (var name in LegacySaves.LegacyNames)
            {
                var path = LinuxPrefs(current, name);
                // A name with no prefs file adds nothing; read or parse errors reach the caller.
                if (File.Exists(path))
                {
                    copied += Copy(ParseLinux(File.ReadAllText(path)), has, set);
                }
            }
            return copied;
        }

        /// <summary>The int, float and string prefs held in a Unity prefs file.</summary>
        public static List<(string key, object value)> ParseLinux(string xml)
        {
            var results = new List<(string key, object value)>();
            // Files marked with a minor version of 1 or more hold their strings base64-encoded.
            var encoded = LinuxVersion.Match(xml);
            // A missing version attribute or a minor version of 0 leaves strings as read.
            bool decode = encoded.Success && int.Parse(encoded.Groups[1].Value, CultureInfo.InvariantCulture) >= 1;
            foreach (System.Text.RegularExpressions.Match match in LinuxPref.Matches(xml))
            {
                // The key is unescaped but the type is compared raw. A CDATA body loses its
                // 9-character opener and 3-character closer, 12 characters in all.
                string key = Unescape(match.Groups[1].Value), type = match.Groups[2].Value, body = match.Groups[3].Value;
                // A CDATA body is literal and never unescaped.
                body = body.StartsWith("<![CDATA[", StringComparison.Ordinal) && body.EndsWith("]]>", StringComparison.Ordinal)
                    ? body.Substring(9, body.Length - 12) : Unescape(body);
                // Other types are dropped. A self-closing int or float has an empty body and fails
                // to parse, so it is dropped; a self-closing string yields "".
                switch (type)
                {
                    case "int":
                        // Surrounding whitespace is trimmed; an out-of-range or non-numeric value
                        // drops the entry.
                        if (int.TryParse(body.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                        {
                            results.Add((key, number));
                        }
                        break;
                    case "float":
                        // Invariant culture keeps "0.5" readable whatever the machine's locale.
                        if (float.TryParse(body.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var floating))
                        {
                            results.Add((key, floating));
                        }
                        break;
                    case "string":
                        // Base64 decoding applies to strings only; numbers are never encoded.
                        results.Add((key, decode ? FromBase64(body) : body));
                        break;
                }
            }
            return results;
        }

        /// <summary>
        /// Decodes base64-encoded UTF-8; text that is not valid base64 or not
        /// valid UTF-8 is returned as it was.
        /// </summary>
        static string FromBase64(string text)
        {
            // throwOnInvalidBytes makes bad UTF-8 throw an ArgumentException subtype, so it falls
            // back the same way bad base64 does. Example: "aGk=" gives "hi", while "hi!" comes
            // back unchanged.
            try { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(Convert.FromBase64String(text.Trim())); }
            catch (Exception error) when (error is FormatException || error is ArgumentException) { return text; }
        }

        static string Unescape(string text)
        {
            // Only the five XML named entities and numeric references are replaced; any other
            // "&name;" is left as written. Example: "&lt;&#65;&#x42;" gives "<AB".
            return Regex.Replace(text, @"&(#x[0-9A-Fa-f]+|#[0-9]+|amp|lt|gt|quot|apos);", match =>
            {
                string entity = match.Groups[1].Value;
                switch (entity)
                {
                    case "amp": return "&";
                    case "lt": return "<";
                    case "gt": return ">";
                    case "quot": return "\"";
                    case "apos": return "'";
                }
                // Hex references use a lower-case x only, as the pattern allows. A code outside
                // Unicode or in the surrogate range makes ConvertFromUtf32 throw, and that
                // exception reaches the caller.
                int code = entity[1] == 'x'
                    ? int.Parse(entity.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                    : int.Parse(entity.Substring(1), CultureInfo.InvariantCulture);
                return char.ConvertFromUtf32(code);
            });
        }

        /// <summary>
        /// This build's identifier and the earlier build's preferences domain
        /// it maps onto.
        /// </summary>
        public const string Identifier = "com.briromex";
        public const string LegacyIdentifier = "com.fennevo.dollatelier";

        /// <summary>
        /// The bare identifier maps to the legacy one, and a dotted child keeps its suffix:
        /// "com.briromex.x" gives "com.fennevo.dollatelier.x". Null, other identifiers and
        /// "com.briromex." alone give null.
        /// </summary>
        public static string LegacyDomain(string identifier)
        {
            if (identifier == Identifier)
            {
                return LegacyIdentifier;
            }
            return identifier != null && identifier.Length > Identifier.Length + 1
                && identifier.StartsWith(Identifier + ".", StringComparison.Ordinal)
                ? LegacyIdentifier + identifier.Substring(Identifier.Length)
                : null;
        }

        /// <summary>Reads the legacy domain as a dictionary and copies what this build has not set.</summary>
        public static int FromMac(string identifier, Func<string, List<(string, object)>> read, Func<string, bool> has, Action<string, object> set)
        {
            var domain = LegacyDomain(identifier);
            // With no legacy domain, read is never called.
            return domain == null ? 0 : Copy(read(domain), has, set);
        }

        /// <summary>The earlier build's save folder, named after its domain, beside the current one.</summary>
        public static string LegacyFolder(string current, string identifier)
        {
            var domain = LegacyDomain(identifier);
            if (domain == null || string.IsNullOrEmpty(current))
            {
                return null;
            }
            var folder = Path.GetFullPath(current).TrimEnd('/', '\\');
            var parent = Path.GetDirectoryName(folder);
            // If the current folder is named after the identifier, the legacy folder is its
            // sibling; otherwise it sits beside the parent. Example: ".../Application
            // Support/com.briromex" gives ".../Application Support/com.fennevo.dollatelier".
            var holder = Path.GetFileName(folder) == identifier ? parent : Path.GetDirectoryName(parent);
            // A path too near the root to have a holder gives null.
            return holder == null ? null : Path.Combine(holder, domain);
        }

        /// <summary>The running build's preferences identifier; none is known in this build.</summary>
        public static string MacIdentifier => null;

        /// <summary>
        /// Unity on Windows appends a hash to registry value names
        /// ("&lt;key&gt;_h123456789"); names without one are skipped.
        /// Returned names are unhashed.
        /// </summary>
        public static bool DecodeRegistry(string valueName, int type, byte[] data, out string key, out object value)
        {
            // Cleared first so a false return from the name check leaves both null.
            key = null;
            value = null;
            // A null name is treated as empty, which never matches.
            var match = Hashed.Match(valueName ?? "");
            if (!match.Success || data == null)
            {
                return false;
            }
            key = match.Groups[1].Value;
            // A DWORD or QWORD of any other length gives no value.
            if (type == RegDword && data.Length == 4)
            {
                value = BitConverter.ToInt32(data, 0);
            }
            // Floats are stored as 8-byte doubles.
            else if ((type == RegDword || type == RegQword) && data.Length == 8)
            {
                // Narrowing to float can lose precision the double held.
                value = (float)BitConverter.ToDouble(data, 0);
            }
            else if (type == RegBinary)
            {
                // Trailing zero bytes are dropped before decoding: the bytes of "hi" followed by a
                // zero give "hi".
                var end = data.Length;
                while (end > 0 && data[end - 1] == 0) end--;
                value = Encoding.UTF8.GetString(data, 0, end);
            }
            else if (type == RegSz)
            {
                // UTF-16 text; an odd last byte is ignored and trailing zero characters are
                // dropped. Example: "h\0i\0\0\0" is 3 characters, trimmed to 2, giving "hi".
                var chars = data.Length / 2;
                while (chars > 0 && data[2 * chars - 2] == 0 && data[2 * chars - 1] == 0) chars--;
                value = Encoding.Unicode.GetString(data, 0, 2 * chars);
            }
            // False also for unhandled types, though key is still set then.
            return value != null;
        }

        /// <summary>
        /// Every value under the earlier product's registry key, decoded.
        /// A missing key yields nothing.
        /// </summary>
        static List<(string key, object value)> Registry(string name)
        {
            var results = new List<(string key, object value)>();
            // Any failure to open, a missing key included, yields an empty list.
            if (RegOpenKeyExW(CurrentUser, "Software\\" + name + "\\" + name, 0, KeyRead, out var opened) != 0)
            {
                return results;
            }
            try
            {
                var name16 = new char[16384];
                var data = new byte[4096];
                for (uint index = 0; ; index++)
                {
                    // Reset before every call because each call overwrites both lengths with the
                    // sizes used.
                    uint nameLength = (uint)name16.Length, dataLength = (uint)data.Length;
                    var status = RegEnumValueW(opened, index, name16, ref nameLength, IntPtr.Zero, out var type, data, ref dataLength);
                    // The data buffer grows to the reported size and the same index is retried;
                    // index-- cancels the loop's increment. MoreData without a larger data size
                    // ends the walk.
                    if (status == MoreData && dataLength > data.Length)
                    {
                        data = new byte[dataLength];
                        index--;
                        continue;
                    }
                    // Any other nonzero status, the end of the values included, stops the walk.
                    if (status != 0)
                    {
                        break;
                    }
                    // Copied out so a short value never carries bytes left over from a longer one.
                    var trimmed = new byte[dataLength];
                    Array.Copy(data, trimmed, (int)dataLength);
                    if (DecodeRegistry(new string(name16, 0, (int)nameLength), (int)type, trimmed, out var key, out var value))
                    {
                        results.Add((key, value));
                    }
                }
            }
            finally
            {
                // Closed even when decoding throws.
                RegCloseKey(opened);
            }
            return results;
        }
    }
}
