using System;

namespace PuppetAtelier {
	public static class Graphemes {
		// Binary search in a flat [lo, hi, value, ...] table, see GraphemeData.
		static int Lookup (int[] ranges, int c) {
			int lo = 0, hi = ranges.Length / 3 - 1;
			while (lo <= hi) {
				int mid = (lo + hi) / 2, i = mid * 3;
				if (c < ranges[i]) hi = mid - 1;
				else if (c > ranges[i + 1]) lo = mid + 1;
				else return ranges[i + 2];
			}
			// No match gives 0, which means Break.Other and not an emoji.
			return 0;
		}

		static Break Property (int c) {
			// Hangul syllables aren’t listed in the generated table, they follow an
			// arithmetic layout instead.
			if (c < 0xAC00 || c > 0xD7A3) return (Break)Lookup(GraphemeData.Breaks, c);
			// Each leading consonant starts a block of 28 syllables, and only the first has no
			// trailing consonant: 0xAC00 is LV, 0xAC01 to 0xAC1B are LVT.
			if ((c - 0xAC00) % 28 != 0) return Break.LVT;
			return Break.LV;
		}

		static bool Control (Break p) => p == Break.CR || p == Graphemes.Break.LF || p == Break.Control;

		internal static bool NeedsEmojiFont (int c) =>
			Graphemes.Lookup(GraphemeData.Emoji, c) != 0 ||
			c >= 0x1F1E6 && c <= 0x1F1FF || // Regional indicators.
			c >= 0x1F3FB && c <= 0x1F3FF || // Skin tone modifiers.
			c == 0x20E3 || // Combining enclosing keycap.
			c == 0xFE0F; // Emoji variation selector.

		public static string Cut (string text, int limit) {
			if (string.IsNullOrEmpty(text)) return text;
			if (limit <= 0) return "";
			if (text.Length <= limit) return text;
			int n = 0;
			while (n < text.Length) {
				int m = Next(text, n);
				// Stops before a cluster would cross the limit, so the result may be shorter than
				// limit, or empty if the first cluster is longer.
				if (m > limit) break;
				n = m;
			}
			return text.Substring(0, n);
		}

		public static int Count (string text) {
			int n = 0;
			// Null and empty give 0. Each Next call advances at least one code point.
			for (int i = 0; i < (text?.Length ?? 0); n++) i = Next(text, i);
			return n;
		}

		// The rules are UAX #29 default grapheme cluster boundaries.
		public static int Next (string text, int i) {
			if (text == null) throw new ArgumentNullException(nameof(text));
			if (i < 0 || i > text.Length) throw new ArgumentOutOfRangeException(nameof(i));
			if (i == text.Length) return i;
			int c = Fonts.CodePoint(text, i, out int n);
			var a = Property(c);
			i += n;
			// GB12, GB13: pairs of regional indicator symbols, one flag at most
			int regional = a == Break.Regional ? 1 : 0;
			// GB11: the previous character may have been a pictographic, after
			// joiners and extenders like it may be a ZWJ and another pictographic.
			bool emoji = Lookup(GraphemeData.Emoji, c) != 0;
			bool pictographic = false;
			// Devanagari character categories.
			bool indic = Lookup(GraphemeData.Indic, c) == 1;
			bool indicClusterContinued = false;
			while (i < text.Length) {
				int d = Fonts.CodePoint(text, i, out int m);
				var b = Property(d);
				int indicProperty = Lookup(GraphemeData.Indic, d);
				bool pictographicNext = Lookup(GraphemeData.Emoji, d) != 0;
				// GB3..5, GB9, GB9a
				bool join = a == Break.CR && b == Break.LF ||
					!Control(a) && !Control(b) && (
						// GB6..8, composed Hangul syllables make a character by themselves
						a == Break.L && (b == Break.L || b == Break.V || b == Break.LV || b == Break.LVT) ||
						(a == Break.LV || a == Break.V) && (b == Break.V || b == Break.T) ||
						(a == Break.LVT || a == Break.T) && b == Break.T ||
						// GB9, combining marks, zero width joiners, spacing vowel signs
						b == Break.Extend || b == Break.ZWJ || b == Break.SpacingMark ||
						// GB9b
						a == Break.Prepend ||
						// GB9c, Devanagari consonant in a conjunct
						indic && indicClusterContinued && indicProperty == 1 ||
						// GB11
						pictographic && pictographicNext ||
						// GB12, GB13, the joined part of a flag is two code points
						a == Break.Regional && b == Break.Regional && (regional & 1) == 1);
				if (!join) break;
				// Set only when a ZWJ follows an emoji, possibly through Extend marks, so only the
				// pictographic right after that ZWJ joins.
				pictographic = b == Break.ZWJ && emoji;
				emoji = pictographicNext || b == Break.Extend && emoji;
				// GB9c
				if (indicProperty == 1) { indic = true; indicClusterContinued = false; }
				else if (indicProperty == 3) indicClusterContinued |= indic;
				else if (indicProperty != 2) { indic = false; indicClusterContinued = false; }
				// Counts consecutive regional indicators. An odd count before the next one means
				// it completes a pair, so four in a row split as two flags.
				regional = b == Break.Regional ? regional + 1 : 0;
				a = b;
				i += m;
			}
			return i;
		}

		enum Break {
			Other = 0,
			CR = 1,
			LF = 2,
			Control = 3,
			Extend = 4,
			ZWJ = 5,
			Regional = 6,
			Prepend = 7,
			SpacingMark = 8,
			L = 9,
			V = 10,
			T = 11,
			LV = 12,
			LVT = 13,
		}
	}
}
