/*
 * Tests the colour shelf's recent list and saved palette, each test on a fresh file path so no
 * shelf sees another's data. Colours are compared as six-digit hex codes, and Use, Save and Remove
 * return whether the list changed.
 */
using System.IO;
using PuppetAtelier;
using UnityEngine;
using Xunit;

public class ColorShelfTests
{
    /// <summary>
    /// A random folder under the temp path, which is not created here; the damaged-file test
    /// creates it itself.
    /// </summary>
    static string NewFile() => Path.Combine(Path.GetTempPath(), "atelier-shelf-" + Path.GetRandomFileName(), "Palette.json");

    [Fact]
    public void RecentColoursPutTheNewestFirstWithoutRepeats()
    {
        var shelf = new ColorShelf(NewFile());
        Assert.True(shelf.Use(Color.red));
        Assert.False(shelf.Use(Color.red));
        shelf.Use(new Color(0f, 1f, 0f));
        // Reusing red moves it back to the front instead of adding a second entry.
        shelf.Use(Color.red);
        Assert.Equal(new[] { "FF0000", "00FF00" }, shelf.Recent);
        for (int i = 0; i < 10; i++) shelf.Use(new Color(i / 10f, 0.5f, 0.5f));
        // Ten new colours overflow the recent list, which then holds exactly its limit.
        Assert.Equal(ColorShelf.RecentLimit, shelf.Recent.Count);
    }

    [Fact]
    public void MyPaletteKeepsEachColourOnceUpToItsLimit()
    {
        var shelf = new ColorShelf(NewFile());
        Assert.True(shelf.Save(Color.blue));
        Assert.False(shelf.Save(Color.blue));
        for (int i = 0; i < 20; i++) shelf.Save(new Color(i / 20f, 0.2f, 0.9f));
        Assert.True(shelf.Full);
        Assert.Equal(ColorShelf.SavedLimit, shelf.Saved.Count);
        Assert.True(shelf.Remove(Color.blue));
        Assert.False(shelf.Remove(Color.blue));
    }

    [Fact]
    public void ADamagedPaletteFileIsKeptAsideAndTheShelfStartsEmpty()
    {
        string file = NewFile();
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, "{ not json");
        var shelf = new ColorShelf(file);
        Assert.NotNull(shelf.Warning);
        Assert.Empty(shelf.Saved);
        // The unreadable text is kept unchanged beside the file with a .damaged suffix, and a
        // later save writes a file that a new shelf can read.
        Assert.Equal("{ not json", File.ReadAllText(file + ".damaged"));
        shelf.Save(Color.white);
        Assert.Equal(new[] { "FFFFFF" }, new ColorShelf(file).Saved);
    }
}
