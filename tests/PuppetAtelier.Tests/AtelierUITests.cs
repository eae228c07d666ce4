/*
 * Drives the UI core on a full running game through the Game helper, pressing controls by name and
 * checking which elements each screen's build leaves in the tree. Screens change both through
 * presses and through app.Show, and every check queries the current root. An element found on one
 * screen and gone after a switch therefore shows that the switch removed it.
 */
using PuppetAtelier;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

// AtelierUI, the UI core, on a running game.
[Collection("Engine")]
public class AtelierUITests
{
    [Fact]
    public void EachScreenBuildsForItsStateWithTheElementsItsCallersQuery()
    {
        var game = new Game().Start();
        var app = game.App;
        Assert.All(new[] { "chip", "settings", "choose-blank", "visit-gallery", "tip-jar-entry" }, name => Assert.NotNull(game.Root.Q(name)));
        game.Press("choose-blank");
        Assert.NotNull(game.Root.Q<ScrollView>(className: "puppet-scroll").Q("blank-pebble"));
        game.Press("start-painting");
        Assert.Equal(app.Creation.name, game.Root.Q<TextField>("name-field").value);
        Assert.NotNull(game.Root.Q("home"));
        // The bench shows six tool tiles and palette buttons named by their hex code.
        Assert.Equal(6, game.Root.Query<Button>(className: "tool-tile").ToList().Count);
        Assert.NotNull(game.Root.Q<Button>("Color E63946"));
        app.Show(AppScreen.Photo);
        Assert.NotNull(game.Root.Q("export-square"));
        Assert.Null(game.Root.Q("name-field"));
        game.Press("home");
        Assert.Equal(AppScreen.Menu, app.State);
        Assert.Null(game.Root.Q("home"));
    }

    [Fact]
    public void ThePopoverAndDialogsBlockThePointerTheNameFieldTakesTheKeysAndABuildKeepsAnOpenDialog()
    {
        var game = new Game().Start().Bench();
        var app = game.App;
        // The screen centre is used as a pointer position that nothing blocks until a popover or
        // dialog opens.
        var middle = new Vector2(Screen.width / 2f, Screen.height / 2f);
        Assert.False(app.UI.Blocks(middle));
        game.Press(game.Root.Q<Button>(className: "current-color"));
        Assert.True(app.UI.ColorsOpen);
        Assert.True(app.UI.Blocks(middle));
        game.Press(game.Root.Q<Button>(className: "close-btn"));
        Assert.False(app.UI.ColorsOpen);
        Assert.False(app.UI.Blocks(middle));

        var name = game.Root.Q<TextField>("name-field");
        Assert.False(app.UI.Typing);
        // Focusing the name field alone makes Typing true, and blurring it clears it.
        name.Focus();
        Assert.True(app.UI.Typing);
        name.Blur();
        Assert.False(app.UI.Typing);

        game.Press("settings");
        game.Press("settings-language");
        game.Root.Q<TextField>("language-search").value = "Fr";
        Assert.True(app.UI.Blocks(middle));
        // A rebuild while the language dialog is open must keep the dialog and the search text
        // typed into it.
        app.UI.Build();
        Assert.True(app.UI.DialogOpen);
        Assert.Equal("Fr", game.Root.Q<TextField>("language-search").value);
    }
}
