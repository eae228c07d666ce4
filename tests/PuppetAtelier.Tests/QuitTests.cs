using PuppetAtelier;
using UnityEngine;
using Xunit;

// Job 16: a save that fails at quitting asks before the work is lost (StartTests: quitting saves it).
[Collection("Engine")]
public class QuitTests
{
    [Fact]
    public void AFailingSaveAsksAndTheGameQuitsOnlyWhenThePlayerLetsTheWorkGo()
    {
        var game = new Game().Start().Bench();
        game.Stroke();
        var app = game.App;
        // From here every save fails.
        game.Block();
        Application.Quit();
        game.Frames(1);
        // The game does not exit while the failed save leaves work unkept; a dialog asks first.
        Assert.Null(PlayerLoop.ExitCode);
        Assert.True(app.UI.DialogOpen);
        game.Press("leave-unsaved");
        // It exits, with code 0, only once the player lets the work go.
        Assert.Equal(0, PlayerLoop.ExitCode);
    }
}
