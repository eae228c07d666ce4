/*
 * Drives the running game through a rename, a manual save, autosave and a failing save. It checks
 * what the store holds and what the save chip says. Seconds runs game time, then waits out a save
 * still in flight, so later store reads see the finished write.
 */
using System.IO;
using PuppetAtelier;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[Collection("Engine")]
public class SavingTests
{
    // Game time passes in quarter-second frames (the waits are long); a save still being written on its
    // worker is waited for, frame by frame.
    static void Seconds(Game game, float seconds)
    {
        PlayerLoop.FixedStep = 0.25f;
        // Time moves in 0.25 s frames: 17 seconds is CeilToInt(68) = 68 frames. Afterwards the
        // step goes back to 1/30.
        game.Frames(Mathf.CeilToInt(seconds * 4f));
        PlayerLoop.FixedStep = 1f / 30f;
        // Waits at most 500 rounds of a 10 ms sleep and one frame each, about five seconds.
        for (int i = 0; i < 500 && game.App.SaveInFlight; i++) { System.Threading.Thread.Sleep(10); game.Frames(1); }
    }

    [Fact]
    public void TheNamedWorkIsKeptBySaveAndByAutosaveAndTheChipSaysWhichStateItIsIn()
    {
        var game = new Game().Start().Bench();
        var app = game.App;
        var field = game.Root.Q<TextField>("name-field");
        field.value = "  Blue fox  ";
        // Losing focus commits the field, and the stored name has its spaces trimmed.
        using (var e = FocusOutEvent.GetPooled()) { e.target = field; field.SendEvent(e); }
        Assert.Equal("Blue fox", app.Creation.name);

        // A rename alone is work to keep, kept across a restart.
        game.Frames(2);
        Assert.Equal("unsaved", app.UI.SaveChipState);
        game.Press(game.Root.Q(className: "save-btn"));
        Assert.Equal("saving", app.UI.SaveChipState);
        // The store already gives back the new name while the chip still says saving.
        Assert.Equal("Blue fox", app.Store.Load(app.Creation.id).metadata.name);
        Seconds(game, 1);
        Assert.Equal("saved", app.UI.SaveChipState);
        app = game.Restart().App;
        game.Press("continue");
        Assert.Equal("Blue fox", game.Root.Q<TextField>("name-field").value);

        game.Stroke();
        Seconds(game, 10);
        // Ten seconds after the stroke nothing is saved yet. After seventeen in all the stroke is
        // stored, so autosave lands in between.
        Assert.Equal(0, app.Store.Load(app.Creation.id).metadata.strokes);
        Seconds(game, 7);
        Assert.Equal(1, app.Store.Load(app.Creation.id).metadata.strokes);
        Assert.Equal("saved", app.UI.SaveChipState);
    }

    [Fact]
    public void AFailedAutosaveIsReportedAndRetriedLaterAndLeavingAsksBeforeTheWorkIsLost()
    {
        var game = new Game().Start().Bench();
        var app = game.App;
        game.Stroke();
        var folder = game.Block();
        // With the store blocked, the first autosave, at 17 seconds, fails.
        Seconds(game, 17);
        Assert.Equal(SaveState.Failed, app.Saving.State);
        Assert.Equal(1, app.Saving.Failures);
        Assert.Equal("failed", app.UI.SaveChipState);
        Assert.True(game.Root.Q("chip").ClassListContains("failed"));
        Assert.False(string.IsNullOrEmpty(game.Root.Q("chip").tooltip));
        // After 20 more seconds there is still one failure. Twelve more bring the second, so the
        // retry falls between 37 and 49 seconds.
        Seconds(game, 20);
        Assert.Equal(1, app.Saving.Failures);
        Seconds(game, 12);
        Assert.Equal(2, app.Saving.Failures);

        // Quitting asks the same way (QuitTests); here the player goes home.
        game.Press("home");
        // Going home with unsaved work leaves the app in the atelier until the player chooses.
        Assert.Equal(AppScreen.Atelier, app.State);
        game.Press("export-copy");
        // The export writes one folder holding paint.png.
        var copy = Assert.Single(Directory.GetDirectories(app.ExportDirectory));
        Assert.True(File.Exists(Path.Combine(copy, "paint.png")));
        var work = app.Creation.id;
        game.Press("leave-unsaved");
        Assert.Equal(AppScreen.Menu, app.State);
        Assert.NotEqual(work, app.Creation.id);
        File.Delete(folder);
        // The work that was let go is absent from the store even after the block is removed.
        Assert.False(app.Store.Has(work));
    }
}
