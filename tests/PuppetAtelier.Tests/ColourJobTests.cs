/*
 * Follows one picked colour through a stroke, the recent list, saving to the palette and removal.
 * The game restarts between steps, so each check reads what the shelf wrote to disk.
 */
using PuppetAtelier;
using UnityEngine.UIElements;
using Xunit;

[Collection("Engine")]
public class ColourJobTests
{
    /// <summary>
    /// The save button's label reads save or remove, depending on whether the current colour is
    /// already in the palette.
    /// </summary>
    static string SaveLabel(Game game) => game.Root.Q<Label>(className: "save-color-label").text;

    [Fact]
    public void APickedColourIsPaintedIntoRecentSavedToMyPaletteAndRemovedAcrossRestarts()
    {
        var game = new Game().Start().Bench();
        game.Press("Color 4D96FF");
        Assert.Equal("4D96FF", ColorShelf.Code(game.App.Brush.color));
        game.Stroke();
        Assert.Equal(1, game.App.Creation.strokes);
        // Two frames run before the recent swatch is looked for.
        game.Frames(2);
        Assert.NotNull(game.Root.Q("Recent 4D96FF"));

        game.Press(game.Root.Q(className: "current-color"));
        game.Press(game.Root.Q(className: "save-color"));
        Assert.Equal(Loc.T("colors.remove"), SaveLabel(game));

        game.Restart();
        Assert.Equal(new[] { "4D96FF" }, game.App.Shelf.Saved);
        Assert.Equal("4D96FF", game.App.Shelf.Recent[0]);
        game.Press("continue");
        game.Press("Color 4D96FF");
        game.Press(game.Root.Q(className: "current-color"));
        game.Press(game.Root.Q(className: "save-color"));
        Assert.Equal(Loc.T("colors.save"), SaveLabel(game));

        game.Restart();
        Assert.Empty(game.App.Shelf.Saved);
    }
}
