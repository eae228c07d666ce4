/*
 * Tests the text helpers that count and cut text by user-perceived characters and decide where
 * lines may break. The inputs cover emoji sequences, conjuncts, flags, Hangul, Thai and line ends.
 * Cut takes a length limit and keeps only whole clusters that fit, while LineBreaks.Allowed asks
 * whether a break may fall before an index. Wrapped and Pieces build lines on those breaks.
 */
using PuppetAtelier;
using Xunit;

namespace PuppetAtelier.Tests
{
    public class GraphemeTests
    {
        [Fact]
        public void CutKeepsAnEmojiSequenceWhole()
        {
            string family = "\U0001F469\u200D\U0001F469\u200D\U0001F467"; // woman, ZWJ, woman, ZWJ, girl
            // The family is eight UTF-16 units, so with "ab" the text is ten units long. A limit
            // of 5 keeps only "ab", and 10 keeps the whole sequence.
            Assert.Equal("ab", Graphemes.Cut("ab" + family, 5));
            Assert.Equal("ab" + family, Graphemes.Cut("ab" + family + "c", 10));
            Assert.Equal(3, Graphemes.Count("ab" + family));
        }

        [Fact]
        public void CutKeepsADevanagariConjunctWhole()
        {
            string namaste = "\u0928\u092E\u0938\u094D\u0924\u0947"; // na, ma, sa + virama + ta + e
            Assert.Equal(3, Graphemes.Count(namaste));
            // The last cluster is four units long, so a limit of 5 stops after the first two
            // clusters.
            Assert.Equal("\u0928\u092E", Graphemes.Cut(namaste, 5));
        }

        [Fact]
        public void CountFollowsFlagsHangulAndLineEnds()
        {
            Assert.Equal(2, Graphemes.Count("\U0001F1EB\U0001F1F7\U0001F1E9\U0001F1EA")); // two flags
            Assert.Equal(3, Graphemes.Count("\uD55C\uAD6D\uC5B4"));
            Assert.Equal(2, Graphemes.Count("\u1100\u1161\u11A8x")); // jamo L V T make one syllable
            // CR LF counts as one cluster, so a, CR LF and b make three.
            Assert.Equal(3, Graphemes.Count("a\r\nb"));
        }
    }

    /// <summary>LineBreaks' own rules, which run on Graphemes without a renderer.</summary>
    public class LineBreaksTests
    {
        [Fact]
        public void AllowedBreaksAfterSpacesHyphensAndIdeographs()
        {
            Assert.True(LineBreaks.Allowed("hello world", 6));
            // No break is allowed inside a word.
            Assert.False(LineBreaks.Allowed("hello", 2));
            Assert.True(LineBreaks.Allowed("big-world", 4));
            Assert.True(LineBreaks.Allowed("\u65E5\u672C\u8A9E", 1));
            Assert.True(LineBreaks.Allowed("a \u2068b\u2069", 3)); // the isolate around an argument is not a letter
        }

        [Fact]
        public void HangulBreaksBetweenSyllablesOnlyWhenNotByWords()
        {
            // Hangul allows a break between syllables only when the third argument, by words, is
            // false.
            Assert.False(LineBreaks.Allowed("\uD55C\uAD6D", 1));
            Assert.True(LineBreaks.Allowed("\uD55C\uAD6D", 1, false));
        }

        [Fact]
        public void ThaiGetsBreakMarksBetweenClustersOnly()
        {
            string hello = "\u0E2A\u0E27\u0E31\u0E2A\u0E14\u0E35"; // sa, wa + mai han-akat, sa, do + sara ii
            // Clustered puts a zero-width space between clusters and never after a combining mark.
            // Allowed then accepts only those points: index 2 falls inside "wa" plus its mark,
            // while index 3 follows it.
            Assert.Equal("\u0E2A\u200B\u0E27\u0E31\u200B\u0E2A\u200B\u0E14\u0E35", LineBreaks.Clustered(hello));
            Assert.False(LineBreaks.Allowed(hello, 2));
            Assert.True(LineBreaks.Allowed(hello, 3));
        }

        [Fact]
        public void WrappedCutsAtTheLastFittingBreak()
        {
            // With width measured as character count and a limit of 7, the space stays at the end
            // of the first line and the break comes after it.
            Assert.Equal("aaa bbb \nccc", LineBreaks.Wrapped("aaa bbb ccc", 7, text => text.Length));
            // Pieces splits at spaces, dropping them, and after hyphens, keeping them.
            Assert.Equal(new[] { "Hello", "big-", "world" }, LineBreaks.Pieces("Hello big-world"));
        }
    }
}
