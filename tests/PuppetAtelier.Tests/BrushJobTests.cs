/*
 * Exercises the bench's brush, view, light and finish controls through simulated presses and
 * slider drags, then reads the values back from the app's brush, orbit camera, saving state and
 * store. Each slide presses at a fraction of the slider's track, so every expected value is that
 * slider's mapping at 0.75.
 */
using PuppetAtelier;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[Collection("Engine")]
public class BrushJobTests
{
    [Fact]
    public void TheBrushSlidersSetTheBrushAndTheStampTurns()
    {
        var game = new Game().Start().Bench();
        var brush = game.App.Brush;
        var sliders = game.Root.Q(className: "brush-card").Query<ToySlider>().ToList();
        foreach (var slider in sliders) game.Slide(slider, 0.75f);
        // Radius maps exponentially from 0.008 to 0.24: at 0.75 that is 0.008 × 30^0.75, about
        // 0.103.
        Assert.Equal(0.008f * Mathf.Pow(0.24f / 0.008f, 0.75f), brush.radius, 4);
        // Opacity and hardness map linearly from 0.05, giving 0.05 + 0.75 × 0.95 = 0.7625 and 0.05
        // + 0.75 × 0.93 = 0.7475.
        Assert.Equal(0.05f + 0.75f * 0.95f, brush.opacity, 4);
        Assert.Equal(0.05f + 0.75f * 0.93f, brush.hardness, 4);

        // The stamp key's parent is the pressable tile, and two frames run before the flyout's
        // slider is looked up.
        game.Press(game.Root.Q("key-Stamp").parent);
        game.Frames(2);
        game.Slide(game.Root.Q("stamp-flyout").Q<ToySlider>(), 0.75f);
        Assert.Equal(90f, brush.rotation, 3);
    }

    [Fact]
    public void TheViewDialTurnsAndZoomsTheCameraTheNeutralLightSwitchesAndTheFinishIsKept()
    {
        var game = new Game().Start().Bench();
        var app = game.App;
        game.Press("view-cell", Loc.T("view.back.tip"));
        Assert.Equal("Back", app.Orbit.ViewName);
        var far = app.Orbit.distance;
        game.Press("view-cell", Loc.T("view.zoom_in.tip"));
        Assert.True(app.Orbit.distance < far);
        game.Press("view-cell", Loc.T("view.zoom_out.tip"));
        // Zooming in and then out returns the camera to the starting distance, to three decimals.
        Assert.Equal(far, app.Orbit.distance, 3);
        game.Press("view-cell", Loc.T("view.reset.tip"));
        Assert.Equal("Front", app.Orbit.ViewName);

        game.Press(game.Switch(Loc.T("brush.neutral")));
        Assert.True(app.Neutral);

        app.Show(AppScreen.Photo);
        game.Frames(1);
        game.Press("finish-gloss");
        Assert.Equal(CreationFinish.Gloss, app.Creation.finish);
        Assert.True(app.Saving.Dirty);
        // The finish counts as an unsaved change, and it comes back after a save and a load from
        // the store.
        Assert.True(app.TrySave());
        Assert.Equal(CreationFinish.Gloss, app.Store.Load(app.Creation.id).metadata.finish);
    }
}
