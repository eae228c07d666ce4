using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    /// <summary>
    /// Which font faces the panel falls back to: the chain of the locale's script from the font
    /// table (Resources/Fonts), Latin and emoji always, and the chains of other scripts while text
    /// in them is on screen (user names, search words).
    /// </summary>
    public static class Fonts
    {
        private static FontTable table;
        private static PanelSettings panel;
        private static string shown = "Latn";
        private static readonly HashSet<string> covered = new HashSet<string>();
        private static string[] faces = Array.Empty<string>();
        private static readonly List<string> lookups = new List<string>();

        /// <summary>The script ranges a face is chosen for; anything else below them is Latin or common.</summary>
        private static readonly (int lo, int hi, string script)[] Ranges =
        {
            (0x0370, 0x03FF, "Grek"), (0x0400, 0x052F, "Cyrl"), (0x0530, 0x058F, "Armn"), (0x0590, 0x05FF, "Hebr"),
            (0x0600, 0x08FF, "Arab"), (0x0900, 0x097F, "Deva"), (0x0980, 0x09FF, "Beng"), (0x0A00, 0x0A7F, "Guru"),
            (0x0A80, 0x0AFF, "Gujr"), (0x0B00, 0x0B7F, "Orya"), (0x0B80, 0x0BFF, "Taml"), (0x0C00, 0x0C7F, "Telu"),
            (0x0C80, 0x0CFF, "Knda"), (0x0D00, 0x0D7F, "Mlym"), (0x0D80, 0x0DFF, "Sinh"), (0x0E00, 0x0E7F, "Thai"),
            (0x0E80, 0x0EFF, "Laoo"), (0x0F00, 0x0FFF, "Tibt"), (0x1000, 0x109F, "Mymr"), (0x10A0, 0x10FF, "Geor"),
            (0x1100, 0x11FF, "Hang"), (0x1200, 0x139F, "Ethi"), (0x1780, 0x17FF, "Khmr"), (0x1F00, 0x1FFF, "Grek"),
            (0x2E80, 0x2FDF, "Hani"), (0x3040, 0x30FF, "Jpan"), (0x3130, 0x318F, "Hang"), (0x3400, 0x4DBF, "Hani"),
            (0x4E00, 0x9FFF, "Hani"), (0xAC00, 0xD7AF, "Hang"), (0xF900, 0xFAFF, "Hani"), (0xFB1D, 0xFB4F, "Hebr"),
            (0xFB50, 0xFDFF, "Arab"), (0xFE70, 0xFEFF, "Arab"), (0x20000, 0x3FFFF, "Hani"),
        };

        /// <summary>The code point at index: a surrogate pair is one (length 2), a lone surrogate itself.</summary>
        public static int CodePoint(string text, int index, out int length)
        {
            if (char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
            {
                length = 2;
                return char.ConvertToUtf32(text[index], text[index + 1]);
            }

            length = 1;
            return text[index];
        }

        /// <summary>The font table's name for the running platform.</summary>
        public static string Platform => Application.platform switch
        {
            RuntimePlatform.OSXPlayer or RuntimePlatform.OSXEditor => "macos",
            RuntimePlatform.IPhonePlayer => "ios",
            RuntimePlatform.Android => "android",
            RuntimePlatform.WindowsPlayer or RuntimePlatform.WindowsEditor => "windows",
            RuntimePlatform.WebGLPlayer => "webgl",
            _ => "linux",
        };

        /// <summary>Follows a panel's faces from now on; the font table is read at the first attach.</summary>
        public static void Attach(PanelSettings settings, StyleSheet style)
        {
            panel = settings;
            if (table == null)
            {
                var asset = Resources.Load<TextAsset>("Fonts");
                table = asset != null ? JsonUtility.FromJson<FontTable>(asset.text) : new FontTable();
            }
            Apply();
        }

        /// <summary>The panel is gone: nothing more to follow.</summary>
        public static void Detach()
        {
            panel = null;
            covered.Clear();
            faces = Array.Empty<string>();
        }

        /// <summary>Puts the locale's script first in the panel's faces.</summary>
        public static void Show(LocaleInfo locale)
        {
            shown = string.IsNullOrEmpty(locale?.script) ? "Latn" : locale.script;
            Apply();
        }

        /// <summary>Adds the faces for the scripts of text from outside the locale. With apply
        /// false they join at the next Show or Cover; a given element is laid out again.</summary>
        public static void Cover(string text, bool apply = true, TextElement element = null)
        {
            if (string.IsNullOrEmpty(text)) return;
            for (int i = 0, n; i < text.Length; i += n)
            {
                string script = Script(CodePoint(text, i, out n));
                if (script != null && script != shown && script != "Latn") covered.Add(script);
            }
            if (apply) Apply();
            element?.MarkDirtyRepaint();
        }

        /// <summary>Drops the faces Cover added, when the screen that showed that text closes.</summary>
        public static void EndCover()
        {
            covered.Clear();
            Apply();
        }

        /// <summary>The families of a script's chain on a platform, the chain for the language first.</summary>
        public static string[] Families(string script, string language, string platform)
        {
            string[] found = Chain(script, language, platform);
            lock (lookups) lookups.Add(script + "/" + language + "/" + platform + "=" + string.Join(",", found));
            return found;
        }

        private static string[] Chain(string script, string language, string platform)
        {
            var chains = (table?.chains ?? Array.Empty<FontChain>()).Where(chain => chain.script == script).ToArray();
            var chain = script == "Zsye" ? table?.emoji
                : chains.FirstOrDefault(one => one.locales != null && language != null && one.locales.Any(tag => language == tag || language.StartsWith(tag + "-")))
                  ?? chains.FirstOrDefault(one => one.locales == null || one.locales.Length == 0);
            string[] found = chain == null ? null : platform switch
            {
                "macos" => chain.macos, "ios" => chain.ios, "android" => chain.android,
                "windows" => chain.windows, "webgl" => chain.webgl, _ => chain.linux,
            };
            return found ?? Array.Empty<string>();
        }

        /// <summary>The characters of text no face on the platform is listed for, or that its table blocks.</summary>
        public static string Missing(string text, string language, string script, string platform = null) =>
            Lacking(text, own => table?.blocked != null && table.blocked.Any(one => one.script == own)
                || Chain(own, language, platform ?? Platform).Length == 0);

        /// <summary>The characters of text whose script has no face in the panel now.</summary>
        public static string Uncovered(string text)
        {
            var scripts = new HashSet<string>(Scripts);
            return Lacking(text, own => !scripts.Contains(own));
        }

        /// <summary>Each character of text once, where its script lacks a face.</summary>
        private static string Lacking(string text, Func<string, bool> lacks)
        {
            var missing = new StringBuilder();
            for (int i = 0, n; i < (text?.Length ?? 0); i += n)
            {
                string own = Script(CodePoint(text, i, out n));
                if (own != null && lacks(own) && missing.ToString().IndexOf(text.Substring(i, n), StringComparison.Ordinal) < 0)
                    missing.Append(text, i, n);
            }
            return missing.ToString();
        }

        /// <summary>The scripts whose faces the panel holds.</summary>
        public static IEnumerable<string> Scripts =>
            panel == null ? Enumerable.Empty<string>() : new[] { shown, "Latn", "Zsye" }.Concat(covered).Distinct();

        /// <summary>The faces past the locale's own chain, and of all faces the system ones.</summary>
        public static (int, int) Usage => (faces.Length - Chain(shown, Loc.Locale.language, Platform).Length, faces.Count(Installed));

        public static int BundledLoaded => faces.Count(face => face.StartsWith("bundled:", StringComparison.Ordinal));

        public static string Diagnostics => Platform + " " + (panel == null ? "detached" : string.Join("; ", faces));

        /// <summary>Every chain lookup so far, for the verification report.</summary>
        public static string Lookup
        {
            get { lock (lookups) return string.Join("\n", lookups); }
        }

        private static bool Installed(string face) =>
            !face.StartsWith("bundled:", StringComparison.Ordinal) && !face.StartsWith("game:", StringComparison.Ordinal);

        private static void Apply()
        {
            if (panel == null) return;
            string language = Loc.Locale.language;
            faces = Scripts.SelectMany(script => Chain(script, language, Platform)).Distinct().ToArray();
        }

        /// <summary>The script a face is chosen for, or null for common characters any face has.</summary>
        private static string Script(int c)
        {
            if (Graphemes.NeedsEmojiFont(c) && c > 0xFF) return "Zsye";
            foreach (var (lo, hi, script) in Ranges)
            {
                if (c < lo) break;
                if (c <= hi) return script;
            }
            return c < 0x0250 || c >= 0x1E00 && c <= 0x1EFF ? (char.IsLetter((char)c) ? "Latn" : null) : null;
        }
    }
}
