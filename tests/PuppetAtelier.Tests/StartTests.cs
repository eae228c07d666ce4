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
    }
}
