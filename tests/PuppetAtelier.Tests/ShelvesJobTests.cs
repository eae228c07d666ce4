using System.Linq;
using System.Threading;
using PuppetAtelier;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Job 14: saved creations stand as figures on the studio shelves, and one opens from there; then the shelves'
// own rules, on shelves of the running game's app ticked by hand.
[Collection("Engine")]
public class ShelvesJobTests
{
    static string Save(AtelierApp app, string name)
    {
        // Made with the catalogue's first puppet at 1024.
        var metadata = CreationStore.New(app.catalog.puppets[0], 1024);
        metadata.name = name;
        // Red paint, so the decoded preview can be checked by its first pixel.
        app.Store.Save(metadata, Game.RedPaint, new Texture2D(8, 8).EncodeToPNG());
        return metadata.id;
    }

    // A frame lists what the store holds; a shelf of the test's own is ticked by hand.
    static void Frame(Game game, StudioShelves shelves)
    {
        game.Frames(1);
        // The app's own shelves are already ticked by the frame; ticking them here as well would
        // tick them twice.
        if (shelves != game.App.Shelves) shelves.Tick();
        Thread.Sleep(2);// previews decode on workers
    }

    // Then the previews arrive.
    static void Settle(Game game, StudioShelves shelves = null)
    {
        shelves ??= game.App.Shelves;
        Frame(game, shelves);
        // Up to 1000 frames; a shelf still unsettled after that fails the test.
        for (int i = 0; i < 1000 && !shelves.Settled; i++) Frame(game, shelves);
        Assert.True(shelves.Settled);
    }

    [Fact]
    public void SavedCreationsStandNewestFirstAndAPressOnOneOpensIt()
    {
        var game = new Game().Start();
        var app = game.App;
        var ids = new[] { Save(app, "A"), Save(app, "B"), Save(app, "C") };
        Settle(game);
        // Newest first, the reverse of the saving order.
        Assert.Equal(ids.Reverse(), app.Shelves.Shown);
        Assert.Equal(Game.Red, app.Shelves.Figure(ids[1]).paint.GetPixels32()[0]);// the decoded preview

        // A press and release on a figure, as the player's pointer does, opens its creation.
        var mouse = InputSystem.AddDevice<Mouse>();
        // ScreenRect has no value for a figure that is not placed.
        var at = app.Shelves.ScreenRect(app.View, ids[1], out _).Value.center;
        mouse.position.QueueValue(at);
        // Press in one frame and release in the next, as a click does.
        mouse.leftButton.QueueValue(1f);
        game.Frames(1);
        mouse.leftButton.QueueValue(0f);
        game.Frames(1);
        Assert.Equal(AppScreen.Atelier, app.State);
        Assert.Equal(ids[1], app.Creation.id);
        Assert.Equal("B", app.Creation.name);

        // Back home, the one on the bench has left its plinth.
        game.Press("home");
        Settle(game);
        // The open creation leaves the shelves; the rest keep their newest-first order.
        Assert.Equal(new[] { ids[2], ids[0] }, app.Shelves.Shown);
    }

    [Fact]
    public void ADeletedCreationLeavesAndANewOneHopsIn()
    {
        var game = new Game().Start();
        var app = game.App;
        var a = Save(app, "A");
        var b = Save(app, "B");
        // A shelf of the test's own, ticked by Frame and disposed at the end.
        using var shelves = new StudioShelves(app, 256);
        Settle(game, shelves);
        app.Store.Delete(a);
        Frame(game, shelves);
        Assert.Null(shelves.Figure(a));
        Assert.Equal(new[] { b }, shelves.Shown);
        var d = Save(app, "D");
        ShelfFigure arrived = null;
        // The new save reaches the shelf on a later tick, and it arrives hopping.
        for (int i = 0; i < 1000 && (arrived = shelves.Figure(d)) == null; i++) Frame(game, shelves);
        Assert.True(arrived.Hopping);
        Settle(game, shelves);
        Assert.Equal(new[] { d, b }, shelves.Shown);
    }

    [Fact]
    public void ReleaseDropsTheFiguresAndShowRebuildsThem()
    {
        var game = new Game().Start();
        var a = Save(game.App, "A");
        var b = Save(game.App, "B");
        using var shelves = new StudioShelves(game.App, 256);
        Settle(game, shelves);
        var before = shelves.Figure(a);
        shelves.Show(false);
        shelves.Release();
        Frame(game, shelves);
        Assert.True(shelves.Released);
        Assert.Empty(shelves.Shown);
        // Release destroys the figure's engine objects, so they compare equal to null.
        Assert.True(before.root == null && before.paint == null);
        shelves.Show(true);
        // Showing them again rebuilds them from the store.
        Assert.False(shelves.Released);
        Settle(game, shelves);
        Assert.Equal(new[] { b, a }, shelves.Shown);
    }

    // Finding the figure under the pointer: the job's press above; here, a miss and a hidden figure.
    [Fact]
    public void AtAnswersNoFigureOffTheirRectsOrWhenHidden()
    {
        var game = new Game().Start();
        var app = game.App;
        var id = Save(app, "A");
        Settle(game);
        var on = app.Shelves.ScreenRect(app.View, id, out _).Value.center;
        Assert.Equal(id, app.Shelves.At(app.View, on));
        // A point near the screen corner, off every figure's rect.
        Assert.Null(app.Shelves.At(app.View, new Vector2(2f, 2f)));
        app.Shelves.Show(false);// hidden figures answer no pointer
        Assert.Null(app.Shelves.At(app.View, on));
    }
}
