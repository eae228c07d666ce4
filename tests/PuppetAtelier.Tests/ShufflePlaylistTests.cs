/*
 * Checks a shuffled playlist: each run of four draws covers songs 0–3 once, and an empty playlist
 * returns -1.
 */
using System;
using System.Linq;
using PuppetAtelier;
using Xunit;

public class ShufflePlaylistTests
{
    [Fact]
    public void EverySongPlaysOncePerCycleAndNoSongRepeatsAcrossACycleBoundary()
    {
        var playlist = new ShufflePlaylist(4, new Random(7));
        int previous = -1;
        for (int cycle = 0; cycle < 50; cycle++)
        {
            var songs = Enumerable.Range(0, 4).Select(_ => playlist.Next()).ToArray();
            Assert.Equal(new[] { 0, 1, 2, 3 }, songs.OrderBy(s => s));
            // Compares each cycle's first song with the previous cycle's last; the starting -1
            // matches no song, so the first cycle always passes.
            Assert.NotEqual(previous, songs[0]);
            previous = songs[3];
        }
    }

    [Fact]
    public void AnEmptyPlaylistHasNoSong()
    {
        Assert.Equal(-1, new ShufflePlaylist(0).Next());
    }
}
