using System.IO;
using PuppetAtelier;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[Collection("Engine")]
public class PhotoTests
{
    [Fact]
    public void TheBoothPosesLightsAndExportsSquareAndPortraitPhotos()
    {
        var game = new Game().Start();
        game.Press("choose-blank");
        game.Press("blank-pizho");
        game.Press("start-painting");
        game.Press("round", Loc.T("atelier.photo.tip"));
        Assert.Equal(AppScreen.Photo, game.App.State);

        game.Press("pose-wave");
        game.Press("light-lamp");
        Assert.Equal("wave", game.App.Creation.pose);
        Assert.Equal(PhotoLight.Lamp, game.App.PhotoLighting);

        foreach (var (button, portrait) in new[] { ("export-square", false), ("export-portrait", true) })
        {
            // Every export writes a new file, so the last photo's path must change.
            string before = game.App.LastPhoto;
            game.Press(button);
            string photo = game.App.LastPhoto;
            Assert.NotEqual(before, photo);
            Assert.Equal(game.App.PhotoDirectory, Path.GetDirectoryName(photo));
            // The camera draws nothing here, so the file's header is what there is to read: its size.
            byte[] png = File.ReadAllBytes(photo);
            // A PNG starts with an 8-byte signature and the IHDR chunk's length and type, so its
            // width sits at byte 16 and its height at byte 20.
            Assert.Equal(AtelierApp.PhotoSize(portrait), new Vector2Int(BigEndian(png, 16), BigEndian(png, 20)));
        }
        Assert.Equal("status.photo_exported", game.App.StatusPhrase.Key);

        // Linux has no image clipboard: the booth offers no copy, and shows the photo in its folder instead.
        Assert.Null(game.Root.Q("copy-photo"));
        Assert.NotNull(game.Root.Q("show-in-folder"));
        // The web build hands photos to the browser's downloads: it has no folder to show.
        PlayerLoop.SetPlatform(RuntimePlatform.WebGLPlayer);
        game.App.UI.Build();
        // Switched back so later tests in the collection run as Linux; the web booth built above
        // stays on screen.
        PlayerLoop.SetPlatform(RuntimePlatform.LinuxPlayer);
        Assert.Null(game.Root.Q("show-in-folder"));
    }

    /// <summary>
    /// Four bytes, most significant first.
    /// </summary>
    static int BigEndian(byte[] bytes, int at) => bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];
}
