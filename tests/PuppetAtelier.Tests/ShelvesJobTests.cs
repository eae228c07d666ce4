using System.Linq;
using System.Threading;
using PuppetAtelier;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Job 14: saved creations stand as figures on the studio shelves, and one opens from there.
[Collection("Engine")]
public class ShelvesJobTests
{
    static readonly Color32 Red = new Color32(200, 40, 40, 255);

    static string Save(AtelierApp app, string name, byte[] paint)
    {
        var metadata = CreationStore.New(app.catalog.puppets[0], 1024);
        metadata.name = name;
        app.Store.Save(metadata, paint, new Texture2D(8, 8).EncodeToPNG());
        return metadata.id;
    }

    // A frame lists what the store holds; then the previews arrive.
    static void Settle(Game game)
    {
        game.Frames(1);
        for (int i = 0; i < 500 && !game.App.Shelves.Settled; i++) { game.Frames(1); Thread.Sleep(2); }// previews decode on workers
        Assert.True(game.App.Shelves.Settled);
    }

    [Fact]
    public void SavedCreationsStandNewestFirstAndAPressOnOneOpensIt()
    {
        var game = new Game().Start();
        var app = game.App;
        var red = new Texture2D(1024, 1024, TextureFormat.RGBA32, false, true);
        red.SetPixels32(Enumerable.Repeat(Red, 1024 * 1024).ToArray());
        var paint = red.EncodeToPNG();
        var ids = new[] { Save(app, "A", paint), Save(app, "B", paint), Save(app, "C", paint) };
        Settle(game);
        Assert.Equal(ids.Reverse(), app.Shelves.Shown);
        Assert.Equal(Red, app.Shelves.Figure(ids[1]).paint.GetPixels32()[0]);// the decoded preview

        // A press and release on a figure, as the player's pointer does, opens its creation.
        var mouse = InputSystem.AddDevice<Mouse>();
        var at = app.Shelves.ScreenRect(app.View, ids[1], out _).Value.center;
        mouse.position.QueueValue(at);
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
        Assert.Equal(new[] { ids[2], ids[0] }, app.Shelves.Shown);
    }
}
