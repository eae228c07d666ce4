using System.Linq;
using PuppetAtelier;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[Collection("Engine")]
public class BrushJobTests
{
    static Game Bench()
    {
        var game = new Game().Start();
        game.App.NewResolution = 1024;
        game.Press("choose-blank");
        game.Press("start-painting");
        return game;
    }

    static void Tap(Game game, VisualElement control)
    {
        using (var e = NavigationSubmitEvent.GetPooled()) { e.target = control; control.SendEvent(e); }
        game.Frames(1);
    }

    // A press on a slider given a width (there is no layout here): at three quarters of its track.
    static void Slide(Game game, ToySlider slider)
    {
        slider.style.width = 200f;
        var at = slider.worldBound.position + new Vector2(150f, 5f);
        using (var down = PointerDownEvent.GetPooled()) { down.position = at; down.target = slider; slider.SendEvent(down); }
        using (var up = PointerUpEvent.GetPooled()) { up.position = at; up.target = slider; slider.SendEvent(up); }
        game.Frames(1);
    }

    static VisualElement ViewCell(Game game, string tip) =>
        game.Root.Query<Button>(className: "view-cell").ToList().First(b => b.tooltip == Loc.T(tip));

    [Fact]
    public void TheBrushSlidersSetTheBrushAndTheStampTurns()
    {
        var game = Bench();
        var brush = game.App.Brush;
        var sliders = game.Root.Q(className: "brush-card").Query<ToySlider>().ToList();
        Slide(game, sliders[0]);
        Slide(game, sliders[1]);
        Slide(game, sliders[2]);
        Assert.Equal(0.008f * Mathf.Pow(0.24f / 0.008f, 0.75f), brush.radius, 4);
        Assert.Equal(0.05f + 0.75f * 0.95f, brush.opacity, 4);
        Assert.Equal(0.05f + 0.75f * 0.93f, brush.hardness, 4);

        Tap(game, game.Root.Q("key-Stamp").parent);
        game.Frames(2);
        Slide(game, game.Root.Q("stamp-flyout").Q<ToySlider>());
        Assert.Equal(90f, brush.rotation, 3);
    }

    [Fact]
    public void TheViewDialTurnsAndZoomsTheCameraTheNeutralLightSwitchesAndTheFinishIsKept()
    {
        var game = Bench();
        var app = game.App;
        Tap(game, ViewCell(game, "view.back.tip"));
        Assert.Equal("Back", app.Orbit.ViewName);
        var far = app.Orbit.distance;
        Tap(game, ViewCell(game, "view.zoom_in.tip"));
        Assert.True(app.Orbit.distance < far);
        Tap(game, ViewCell(game, "view.zoom_out.tip"));
        Assert.Equal(far, app.Orbit.distance, 3);
        Tap(game, ViewCell(game, "view.reset.tip"));
        Assert.Equal("Front", app.Orbit.ViewName);

        var neutral = game.Root.Query<ToySwitch>().ToList().First(s => s.Q<Label>(className: "switch-label").text == Loc.T("brush.neutral"));
        Tap(game, neutral);
        Assert.True(app.Neutral);

        app.Show(AppScreen.Photo);
        game.Frames(1);
        game.Press("finish-gloss");
        Assert.Equal(CreationFinish.Gloss, app.Creation.finish);
        Assert.True(app.Saving.Dirty);
        Assert.True(app.TrySave());
        Assert.Equal(CreationFinish.Gloss, app.Store.Load(app.Creation.id).metadata.finish);
    }
}
