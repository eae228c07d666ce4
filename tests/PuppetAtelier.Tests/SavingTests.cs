using System.IO;
using PuppetAtelier;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[Collection("Engine")]
public class SavingTests
{
    // A fresh puppet on the bench, at the smaller canvas the settings offer so each save stays quick.
    static Game Bench()
    {
        var game = new Game().Start();
        game.App.NewResolution = 1024;
        game.Press("choose-blank");
        game.Press("start-painting");
        return game;
    }

    static void Stroke(AtelierApp app)
    {
        var at = (Vector2)app.View.WorldToScreenPoint(app.Canvas.Transform.GetComponent<MeshRenderer>().bounds.center);
        app.Input.ProcessPaint(at, true, true, false);
        app.Input.ProcessPaint(at + new Vector2(6, 0), false, true, false);
        app.Input.ProcessPaint(at, false, false, false);
    }

    static void Tap(Game game, VisualElement control)
    {
        using (var e = NavigationSubmitEvent.GetPooled()) { e.target = control; control.SendEvent(e); }
        game.Frames(1);
    }

    // Game time passes in quarter-second frames (the waits are long); a save still being written on its
    // worker is waited for, frame by frame.
    static void Seconds(Game game, float seconds)
    {
        PlayerLoop.FixedStep = 0.25f;
        game.Frames(Mathf.CeilToInt(seconds * 4f));
        PlayerLoop.FixedStep = 1f / 30f;
        for (int i = 0; i < 500 && game.App.SaveInFlight; i++) { System.Threading.Thread.Sleep(10); game.Frames(1); }
    }

    // A file where the creation's folder belongs makes every write of it throw (as PlayerSmoke's Backoff does).
    static string Block(AtelierApp app)
    {
        var folder = Path.Combine(app.Store.Root, app.Creation.id);
        File.WriteAllText(folder, "in the way");
        return folder;
    }

    [Fact]
    public void TheNamedWorkIsKeptBySaveAndByAutosaveAndTheChipSaysWhichStateItIsIn()
    {
        var game = Bench();
        var app = game.App;
        var field = game.Root.Q<TextField>("name-field");
        field.value = "  Blue fox  ";
        using (var e = FocusOutEvent.GetPooled()) { e.target = field; field.SendEvent(e); }
        Assert.Equal("Blue fox", app.Creation.name);

        Stroke(app);
        game.Frames(2);
        Assert.Equal("unsaved", app.UI.SaveChipState);
        Tap(game, game.Root.Q(className: "save-btn"));
        Assert.Equal("saving", app.UI.SaveChipState);
        Assert.Equal("Blue fox", app.Store.Load(app.Creation.id).metadata.name);
        Seconds(game, 1);
        Assert.Equal("saved", app.UI.SaveChipState);

        Stroke(app);
        Seconds(game, 10);
        Assert.Equal(1, app.Store.Load(app.Creation.id).metadata.strokes);
        Seconds(game, 7);
        Assert.Equal(2, app.Store.Load(app.Creation.id).metadata.strokes);
        Assert.Equal("saved", app.UI.SaveChipState);
    }

    [Fact]
    public void AFailedAutosaveIsReportedAndRetriedLaterAndLeavingAsksBeforeTheWorkIsLost()
    {
        var game = Bench();
        var app = game.App;
        Stroke(app);
        var folder = Block(app);
        Seconds(game, 17);
        Assert.Equal(SaveState.Failed, app.Saving.State);
        Assert.Equal(1, app.Saving.Failures);
        Assert.Equal("failed", app.UI.SaveChipState);
        Assert.True(game.Root.Q("chip").ClassListContains("failed"));
        Assert.False(string.IsNullOrEmpty(game.Root.Q("chip").tooltip));
        Seconds(game, 20);
        Assert.Equal(1, app.Saving.Failures);
        Seconds(game, 12);
        Assert.Equal(2, app.Saving.Failures);

        // Quitting asks the same way (QuitTests); here the player goes home.
        game.Press("home");
        Assert.Equal(AppScreen.Atelier, app.State);
        game.Press("export-copy");
        var copy = Assert.Single(Directory.GetDirectories(app.ExportDirectory));
        Assert.True(File.Exists(Path.Combine(copy, "paint.png")));
        var work = app.Creation.id;
        game.Press("leave-unsaved");
        Assert.Equal(AppScreen.Menu, app.State);
        Assert.NotEqual(work, app.Creation.id);
        File.Delete(folder);
        Assert.False(app.Store.Has(work));
    }
}
