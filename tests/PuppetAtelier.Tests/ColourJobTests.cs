using PuppetAtelier;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[Collection("Engine")]
public class ColourJobTests
{
    static void Tap(Game game, VisualElement control)
    {
        using (var e = NavigationSubmitEvent.GetPooled()) { e.target = control; control.SendEvent(e); }
        game.Frames(1);
    }

    static void Stroke(AtelierApp app)
    {
        var at = (Vector2)app.View.WorldToScreenPoint(app.Canvas.Transform.GetComponent<MeshRenderer>().bounds.center);
        app.Input.ProcessPaint(at, true, true, false);
        app.Input.ProcessPaint(at + new Vector2(6, 0), false, true, false);
        app.Input.ProcessPaint(at, false, false, false);
    }

    static string SaveLabel(Game game) => game.Root.Q<Label>(className: "save-color-label").text;

    [Fact]
    public void APickedColourIsPaintedIntoRecentSavedToMyPaletteAndRemovedAcrossRestarts()
    {
        var game = new Game().Start();
        game.App.NewResolution = 1024;   // the smaller canvas the settings offer: each save stays quick
        game.Press("choose-blank");
        game.Press("start-painting");
        game.Press("Color 4D96FF");
        Assert.Equal("4D96FF", ColorShelf.Code(game.App.Brush.color));
        Stroke(game.App);
        Assert.Equal(1, game.App.Creation.strokes);
        game.Frames(2);
        Assert.NotNull(game.Root.Q("Recent 4D96FF"));

        Tap(game, game.Root.Q(className: "current-color"));
        Tap(game, game.Root.Q(className: "save-color"));
        Assert.Equal(Loc.T("colors.remove"), SaveLabel(game));

        game.Restart();
        Assert.Equal(new[] { "4D96FF" }, game.App.Shelf.Saved);
        Assert.Equal("4D96FF", game.App.Shelf.Recent[0]);
        game.Press("continue");
        game.Press("Color 4D96FF");
        Tap(game, game.Root.Q(className: "current-color"));
        Tap(game, game.Root.Q(className: "save-color"));
        Assert.Equal(Loc.T("colors.save"), SaveLabel(game));

        game.Restart();
        Assert.Empty(game.App.Shelf.Saved);
    }
}
