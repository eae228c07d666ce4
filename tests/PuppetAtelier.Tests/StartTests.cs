/*
 * Drives a whole game through its start. The first test checks the menu with a fresh "pebble"
 * puppet and that a restart reopens the last creation. The second checks that a blank picked on
 * the selection screen replaces the fresh creation.
 */
using PuppetAtelier;
using UnityEngine.UIElements;
using Xunit;

[Collection("Engine")]
public class StartTests
{
    [Fact]
    public void TheGameOpensOnTheMenuWithAFreshPuppetAndReopensTheLastCreationOnTheNextStart()
    {
        var game = new Game().Start();
        Assert.Equal(AppScreen.Menu, game.App.State);
        Assert.Equal("pebble", game.App.Creation.dollId);
        Assert.NotNull(game.Root.Q("chip"));
        Assert.Null(game.Root.Q("creation-card"));

        // A stroke on a blank; quitting saves it (QuitTests: when the save fails).
        game.Bench().Stroke();
        string id = game.App.Creation.id;

        // After the restart, the same id and a stroke count of 1 show that the creation was kept
        // across it.
        game.Restart();
        Assert.Equal(AppScreen.Menu, game.App.State);
        Assert.Equal(id, game.App.Creation.id);
        Assert.Equal(1, game.App.Creation.strokes);
        game.Press("continue");
        Assert.Equal(AppScreen.Atelier, game.App.State);
    }

    [Fact]
    public void ABlankChosenOnTheSelectionScreenIsTheOneThatOpensForPainting()
    {
        var game = new Game().Start();
        string fresh = game.App.Creation.id;
        game.Press("choose-blank");
        Assert.Equal(AppScreen.Selection, game.App.State);
        Assert.Equal("Everyday objects", game.Root.Q<Label>("shelf-everyday-objects").text);
        game.Press("blank-sprout");
        game.Press("start-painting");
        Assert.Equal(AppScreen.Atelier, game.App.State);
        Assert.Equal("sprout", game.App.Creation.dollId);
        // A new id and an empty undo history show that the chosen blank starts a new creation
        // rather than reusing the fresh one.
        Assert.NotEqual(fresh, game.App.Creation.id);
        Assert.Equal(0, game.App.Canvas.History.UndoCount);
    }
}
