using System.Linq;
using PuppetAtelier;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[Collection("Engine")]
public class SettingsTests
{
    [Fact]
    public void EverySettingChangedOnThePageIsKeptAcrossARestart()
    {
        var game = new Game().Start();
        Assert.Null(Loc.Choice);
        game.Press("settings");
        Assert.True(game.App.UI.SettingsOpen);

        Press(game, Page(game).Query<Button>(className: "segment").ToList().First(s => s.userData is int pixels && pixels == 1024));
        Press(game, Page(game).Query<ToySwitch>().ToList().First(s => s.Q<Label>(className: "switch-label").text == Loc.T("settings.reduce_motion")));
        var sliders = Page(game).Query<ToySlider>().ToList();
        Drag(game, sliders[0], 0f);      // sound, all the way down
        Drag(game, sliders[1], 1000f);   // music, all the way up
        game.Press("text-size-125");
        foreach (string name in new[] { "cursor-ring", "key-caps", "left-handed", "hints-and-tour" }) game.Press(name);
        game.Press("settings-language");
        game.Press("language-en");

        game.Restart();
        Assert.Equal(1024, game.App.NewResolution);
        Assert.True(game.App.ReducedMotion);
        Assert.False(Motion.Enabled);
        Assert.Equal(0f, game.App.Sound);
        Assert.Equal(1f, game.App.Music);
        Assert.Equal(125, Prefs.TextSize);
        Assert.Equal(1.25f, game.App.UI.TextScale);
        Assert.False(Prefs.CursorRing);
        Assert.False(Prefs.KeyCaps);
        Assert.True(Prefs.LeftHanded);
        Assert.False(Prefs.HintsAndTour);
        Assert.Equal("en", Loc.Choice);
    }

    static VisualElement Page(Game game) => game.Root.Q(className: "settings-pop");

    static void Press(Game game, VisualElement control)
    {
        using (var e = NavigationSubmitEvent.GetPooled())
        {
            e.target = control;
            control.SendEvent(e);
        }
        game.Frames(1);
    }

    // A press and release at x on the slider, whose track has no width here: any x past its start is its end.
    static void Drag(Game game, ToySlider slider, float x)
    {
        using (var down = PointerDownEvent.GetPooled())
        {
            down.position = new Vector2(x, 0f);
            down.target = slider;
            slider.SendEvent(down);
        }
        using (var up = PointerUpEvent.GetPooled())
        {
            up.target = slider;
            slider.SendEvent(up);
        }
        game.Frames(1);
    }
}
