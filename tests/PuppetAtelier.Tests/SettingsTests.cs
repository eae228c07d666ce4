/*
 * Changes every setting on the settings page of a fresh game, restarts it, and checks the new
 * values in the app, Prefs, Motion and Loc. Loc.Choice starts null, so reading "en" after the
 * restart shows the language pick itself was kept.
 */
using System.Linq;
using PuppetAtelier;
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

        // Resolution segments carry their pixel size in userData, and the one with 1024 is
        // pressed.
        game.Press(Page(game).Query<Button>(className: "segment").ToList().First(s => s.userData is int pixels && pixels == 1024));
        game.Press(game.Switch(Loc.T("settings.reduce_motion")));
        var sliders = Page(game).Query<ToySlider>().ToList();
        game.Slide(sliders[0], 0f);   // sound, all the way down
        game.Slide(sliders[1], 1f);   // music, all the way up
        game.Press("text-size-125");
        // Each of these is pressed once, so each flips. The checks below expect three of them off
        // and left-handed on.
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
        // A text size of 125 is read back as a 1.25 scale.
        Assert.Equal(1.25f, game.App.UI.TextScale);
        Assert.False(Prefs.CursorRing);
        Assert.False(Prefs.KeyCaps);
        Assert.True(Prefs.LeftHanded);
        Assert.False(Prefs.HintsAndTour);
        Assert.Equal("en", Loc.Choice);
    }

    static VisualElement Page(Game game) => game.Root.Q(className: "settings-pop");
}
