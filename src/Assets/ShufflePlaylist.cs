using System;

namespace PuppetAtelier
{
    /// <summary>
    /// Random play without repetition. The owner supplies the list of songs; this
    /// class only owns the order in which to play them, prevents a song from repeating
    /// until every song has played, and avoids repeating that song across a full
    /// cycle boundary.
    /// </summary>
    public sealed class ShufflePlaylist
    {
        readonly int[] order;
        readonly Random random;
        int cursor;
        int last = -1;

        /// <summary>
        /// A playlist of zero songs has no song to select.
        /// </summary>
        /// <param name="count">Number of songs; zero yields no-op selection.</param>
        /// <param name="random">Optional deterministic source for tests.</param>
        public ShufflePlaylist(int count, Random random = null)
        {
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
            order = new int[count];
            // Starting the cursor at the end makes the first Next shuffle.
            cursor = count;
            this.random = random ?? new Random();
        }

        /// <summary>Returns the next song, or -1 when the playlist is empty.</summary>
        public int Next()
        {
            if (order.Length == 0) return -1;

            if (cursor == order.Length)
            {
                for (var i = 0; i < order.Length; i++) order[i] = i;
                // Fisher–Yates shuffle. random.Next(i + 1) may return i itself, so an element can
                // stay where it is.
                for (var i = order.Length - 1; i > 0; i--)
                {
                    var j = random.Next(i + 1);
                    (order[i], order[j]) = (order[j], order[i]);
                }

                // If the new cycle would open with the song just played, that song is swapped into
                // a random later slot (1..Length-1). A single song can only repeat.
                if (order.Length > 1 && order[0] == last)
                {
                    var swap = random.Next(1, order.Length);
                    (order[0], order[swap]) = (order[swap], order[0]);
                }
                cursor = 0;
            }

            // Records the song so the next cycle can avoid opening with it.
            return last = order[cursor++];
        }
    }
}
