using System.IO;
using PuppetAtelier;
using UnityEngine;
using Xunit;

// Job 16: quitting saves the work; a save that fails asks before the work is lost.
[Collection("Engine")]
public class QuitTests
{
    // To the bench with a fresh puppet, and one stroke across its head.
    static Game Painted()
    {
        var game = new Game().Start();
        game.App.NewResolution = 1024;
        game.Press("choose-blank");
        game.Press("start-painting");
        var app = game.App;
        Assert.Equal(AppScreen.Atelier, app.State);
        app.Input.ProcessPaint(app.View.WorldToScreenPoint(new Vector3(-0.2f, 1.5f, -0.4f)), true, true, false);
        app.Input.ProcessPaint(app.View.WorldToScreenPoint(new Vector3(0.2f, 1.5f, -0.4f)), false, true, false);
        app.Input.ProcessPaint(Vector2.zero, false, false, false);
        Assert.Equal(1, app.Creation.strokes);
        return game;
    }

    [Fact]
    public void QuittingSavesTheWorkAndTheNextStartReopensIt()
    {
        var game = Painted();
        string id = game.App.Creation.id;
        game.Restart();
        Assert.Equal(id, game.App.Creation.id);
        Assert.Equal(1, game.App.Creation.strokes);
    }

    [Fact]
    public void AFailingSaveAsksAndTheGameQuitsOnlyWhenThePlayerLetsTheWorkGo()
    {
        var game = Painted();
        var app = game.App;
        // A file where the creation's folder must go makes every save fail.
        File.WriteAllText(Path.Combine(app.Store.Root, app.Creation.id), "");
        Application.Quit();
        game.Frames(1);
        Assert.Null(PlayerLoop.ExitCode);
        Assert.True(app.UI.DialogOpen);
        game.Press("leave-unsaved");
        Assert.Equal(0, PlayerLoop.ExitCode);
    }
}
