using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UIElements;

namespace PuppetAtelier
{
    /// <summary>
    /// Where UI text may break: after a space, a hyphen, a dash or a break mark, between
    /// two ideographs, and between the clusters of scripts written without spaces.
    /// </summary>
    public static class LineBreaks
    {
        /// <summary>Puts a zero-width space at every cluster boundary inside a run of an
        /// unspaced script, so the layout can break there.</summary>
        public static string Clustered(string text)
        {
            // Text with no unspaced character comes back as the same instance.
            if (string.IsNullOrEmpty(text) || !UnspacedRun(text)) return text;

            var marked = new StringBuilder(text.Length + 8);
            int piece = 0;

            // Starting at the first boundary and stopping before the end means no mark goes at
            // either end of the text.
            for (int i = Graphemes.Next(text, 0); i < text.Length; i = Graphemes.Next(text, i))
            {
                int left = Previous(text, i - 1);
                int right = Fonts.CodePoint(text, i, out _);

                // This is the rule Allowed applies to unspaced scripts: no mark after a virama or
                // before a spacing mark.
                if (Unspaced(left) && Unspaced(right) && !Virama(left) && !SpacingMark(text, i))
                {
                    // U+200B is one of the characters After accepts, so Allowed and Pieces both
                    // see a break right after each mark.
                    marked.Append(text, piece, i - piece).Append('\u200B');
                    piece = i;
                }
            }

            return marked.Append(text, piece, text.Length - piece).ToString();
        }

        /// <summary>
        /// Greedy wrapping at the offsets Allowed permits: a line is cut at the last candidate
        /// once the text up to the next one measures wider than width.
        /// </summary>
        public static string Wrapped(string text, float width, System.Func<string, float> measure)
        {
            if (string.IsNullOrEmpty(text)) return text;

            var output = new StringBuilder(text.Length + 8);
            int line = 0, cut = 0, at = 0;

            while (at < text.Length)
            {
                int next = Graphemes.Next(text, at);
                at = next;
                bool newline = text[next - 1] == '\n';

                // An offset is a candidate only if it is allowed and not followed by whitespace. A
                // cut therefore falls after a run of spaces, and the next line never starts with
                // one. A hard newline is always handled.
                if (!newline && next < text.Length &&
                    (!Allowed(text, next) || char.IsWhiteSpace(text[next]))) continue;

                // cut > line needs a candidate since the line began, so a piece with none stays
                // whole even when it is too wide. Trailing spaces are trimmed so they don't count
                // toward the width.
                if (cut > line && measure(text.Substring(line, next - line).TrimEnd()) > width)
                {
                    output.Append(text, line, cut - line).Append('\n');
                    line = cut;
                }

                // A newline ends the line where it stands. cut then equals line, so no cut is made
                // before the next candidate.
                if (newline)
                {
                    output.Append(text, line, next - line);
                    line = next;
                }

                cut = next;
            }

            return output.Append(text, line, text.Length - line).ToString();
        }

        /// <summary>Whether any character of the text belongs to an unspaced script.</summary>
        public static bool UnspacedRun(string piece)
        {
            // A scan of single chars is enough because every Unspaced range lies below U+10000.
            foreach (char c in piece)
            {
                if (Unspaced(c)) return true;
            }

            return false;
        }

        /// <summary>The text cut wherever Breaks allows, each piece trimmed and empty ones left out.</summary>
        public static List<string> Pieces(string text)
        {
            var pieces = new List<string>();
            if (string.IsNullOrEmpty(text)) return pieces;

            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                // No offset inside a surrogate pair is cut.
                if (!char.IsLowSurrogate(text[i]) && i > start && Breaks(text, i))
                {
                    Add(pieces, text.Substring(start, i - start));
                    start = i;
                }
            }

            Add(pieces, text.Substring(start));
            return pieces;
        }

        private static bool Breaks(string text, int at)
        {
            // Characters Invisible accepts are skipped on both sides so they never decide a break.
            // Unlike Allowed, this ignores unspaced clusters and Hangul, and refuses a break at
            // either end.
            int before = at - 1;
            while (before >= 0 && Invisible(text[before])) before--;

            int after = at;
            while (after < text.Length && Invisible(text[after])) after++;

            if (before < 0 || after >= text.Length) return false;

            int left = Previous(text, before);
            int right = Fonts.CodePoint(text, after, out _);

            return Space(left) || Space(right) || After(left) || Ideographic(left) || Ideographic(right);
        }

        private static void Add(List<string> pieces, string piece)
        {
            piece = piece.Trim();
            if (piece.Length > 0) pieces.Add(piece);
        }

        private static int Previous(string text, int i)
        {
            return char.IsLowSurrogate(text[i]) && i > 0 && char.IsHighSurrogate(text[i - 1])
                ? char.ConvertToUtf32(text[i - 1], text[i])
                : text[i];
        }

        private static bool Invisible(char c) =>
            c is (char)0x200E or (char)0x200F or (char)0x061C or (char)0xFEFF ||
            c is >= (char)0x202A and <= (char)0x202E || c is >= (char)0x2066 and <= (char)0x2069;

        /// <summary>
        /// The three excluded code points are whitespace to char.IsWhiteSpace but never count as a
        /// break. (char)c would truncate anything above U+FFFF, so those are never spaces.
        /// </summary>
        private static bool Space(int c) => c switch
        {
            0x00A0 or 0x202F or 0x2007 => false,
            < 0x10000 => char.IsWhiteSpace((char)c),
            _ => false,
        };

        private static bool After(int c) => c is 0x002D or 0x002F or 0x2010 or 0x2013 or 0x2014 or 0x00AD or 0x200B or 0x1361 or 0x0F0B;

        private static bool Ideographic(int c)
        {
            return c switch
            {
                >= 0x2E80 and <= 0x2FDF => true,
                >= 0x3000 and <= 0x30FF => true,
                >= 0x31C0 and <= 0x31FF => true,
                >= 0x3400 and <= 0x4DBF => true,
                >= 0x4E00 and <= 0x9FFF => true,
                >= 0xF900 and <= 0xFAFF => true,
                >= 0xFF00 and <= 0xFF60 => true,
                >= 0x20000 and <= 0x3FFFF => true,
                _ => false,
            };
        }

        /// <summary>A script whose words are joined without spaces, for which every boundary
        /// of a cluster may start a visual line: Thai, Lao, Myanmar and Khmer.</summary>
        public static bool Unspaced(int c)
        {
            return c switch
            {
                >= 0x0E00 and <= 0x0E7F => true,
                >= 0x0E80 and <= 0x0EFF => true,
                >= 0x1000 and <= 0x109F => true,
                >= 0x1780 and <= 0x17FF => true,
                >= 0x19E0 and <= 0x19FF => true,
                >= 0xA9E0 and <= 0xA9FF => true,
                >= 0xAA60 and <= 0xAA7F => true,
                _ => false,
            };
        }

        /// <summary>Whether the offset falls on a grapheme boundary of the text.</summary>
        private static bool Cluster(string text, int at)
        {
            // This walks from the start on every call, so the cost grows with the offset.
            for (int i = 0; i < text.Length; i = Graphemes.Next(text, i))
            {
                if (i == at) return true;
                if (i > at) return false;
            }

            return at == text.Length;
        }

        /// <summary>Hangul jamo, compatibility jamo and the syllables they compose.</summary>
        private static bool Hangul(int c)
        {
            return c is (>= 0xAC00 and <= 0xD7A3) or (>= 0x1100 and <= 0x11FF) or (>= 0x3130 and <= 0x318F);
        }

        /// <summary>The signs that join a consonant to the next one, after which no break is made.</summary>
        private static bool Virama(int c) => c is 0x0E3A or 0x0EBA or 0x1039 or 0x17D2 or 0x1A60;

        /// <summary>A spacing mark belongs to the consonant before it, so no break is made before it.</summary>
        private static bool SpacingMark(string text, int at) =>
            CharUnicodeInfo.GetUnicodeCategory(text, at) == UnicodeCategory.SpacingCombiningMark;

        /// <summary>
        /// The line starts a watched label's layout settled on, kept against the element itself.
        /// </summary>
        private sealed class Record
        {
            public string text;
            public int[] starts;
            public int version;
        }

        /// <summary>
        /// Weak keys let a label be collected along with its record.
        /// </summary>
        private static readonly ConditionalWeakTable<TextElement, Record> records = new ConditionalWeakTable<TextElement, Record>();

        public static void Watch(TextElement label)
        {
            lock (records)
            {
                // Watching a label twice keeps the first record and callback.
                if (records.TryGetValue(label, out _)) return;
                records.Add(label, new Record());
            }

            // This replaces any PostProcessTextVertices callback already on the label.
            label.PostProcessTextVertices = glyphs =>
            {
                // Keyed and sorted by line, so Values come out in line order. Each value is the
                // smallest start on its line.
                var starts = new SortedDictionary<int, int>();

                try
                {
                    foreach (TextElement.Glyph glyph in glyphs)
                    {
                        if (glyph.kind != TextElement.GlyphKind.RegularCharacter) continue;
                        int at = glyph.textRange.start;
                        if (at < 0) continue;
                        if (!starts.TryGetValue(glyph.line, out int first) || at < first) starts[glyph.line] = at;
                    }
                }
                catch (System.NotImplementedException)
                {
                    // These glyphs cannot be enumerated, so there is nothing to record.
                    return;
                }

                var found = new int[starts.Count];
                starts.Values.CopyTo(found, 0);
                // The text is kept with the starts so Starts can refuse offsets recorded for older
                // text.
                var text = label.text;

                lock (records)
                {
                    if (records.TryGetValue(label, out Record record))
                    {
                        record.text = text;
                        record.starts = found;
                        record.version++;
                    }
                }
            };

            // Requests a repaint so the callback records a layout without waiting for another
            // change.
            label.MarkDirtyRepaint();
        }

        public static int[] Starts(TextElement label)
        {
            lock (records)
            {
                // Returns null until a layout of the label's current text is recorded. The stored
                // array itself is returned.
                return records.TryGetValue(label, out Record record) && record.starts != null && record.text == label.text
                    ? record.starts
                    : null;
            }
        }

        /// <summary>How many times the label has been laid down since it was watched.</summary>
        public static int Version(TextElement label)
        {
            lock (records)
            {
                return records.TryGetValue(label, out Record record) ? record.version : 0;
            }
        }

        /// <summary>The offset of the first line start the layout settled on that Allowed forbids,
        /// or -1.</summary>
        public static int BadBreak(TextElement label, string text, bool words)
        {
            int[] starts = Starts(label);
            if (starts == null) return -1;

            // Starts at 1 because the first line's start is not a break.
            for (int i = 1; i < starts.Length; i++)
            {
                if (!Allowed(text, starts[i], words)) return starts[i];
            }

            return -1;
        }

        /// <summary>The text with a bar marking the given offset.</summary>
        public static string Show(string text, int at)
        {
            // at must lie within 0..text.Length. For "ab  cd" and 4 the result is "ab|cd".
            return text.Substring(0, at).TrimEnd() + "|" + text.Substring(at).TrimStart();
        }

        /// <summary>
        /// Whether a visual line may start at the offset. With words false, Hangul may also
        /// break between syllables.
        /// </summary>
        public static bool Allowed(string text, int at, bool words = true)
        {
            // Both ends of the text, and offsets with nothing visible on one side, are always
            // allowed.
            if (string.IsNullOrEmpty(text) || at <= 0 || at >= text.Length) return true;

            int before = at - 1;
            while (before >= 0 && Invisible(text[before])) before--;

            int after = at;
            while (after < text.Length && Invisible(text[after])) after++;

            if (before < 0 || after >= text.Length) return true;

            int left = Previous(text, before);
            int right = Fonts.CodePoint(text, after, out _);

            if (Space(left) || Space(right) || After(left)) return true;
            if (Ideographic(left) || Ideographic(right)) return true;

            // Within an unspaced script, only a grapheme boundary not after a virama or before a
            // spacing mark qualifies, which is where Clustered puts marks.
            if (Unspaced(left) && Unspaced(right)) return Cluster(text, at) && !Virama(left) && !SpacingMark(text, after);

            // Hangul breaks between syllables only when words is false.
            return !words && Hangul(left) && Hangul(right) && Cluster(text, at);
        }
    }
}
