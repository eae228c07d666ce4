/*
 * Runs the gallery end to end on a game: one creation is saved through the bench, and twelve
 * copies are filed straight into the store. The tests then cover sorting, search, delete with
 * undo, duplicate, edit, archive export and renaming from a tile. Library returns the game on the
 * gallery screen along with the fox's id, and later steps find its controls by prefixes such as
 * display-, more- and delete- followed by that id.
 */
using System.IO;
using System.IO.Compression;
using PuppetAtelier;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[Collection("Engine")]
public class GalleryTests
{
    // One creation painted and saved in the game, at the smaller canvas the settings offer, then a dozen
    // more filed beside it as PlayerSmoke's gallery pass does, so the gallery sorts and searches.
    static (Game game, string fox) Library()
    {
        var game = new Game().Start().Bench();
        var app = game.App;
        app.Creation.name = "Blue fox";
        // The canvas is marked changed before save is pressed, so the save has a change to store.
        app.Canvas.MarkChanged();
        game.Press(game.Root.Q(className: "save-btn"));
        var fox = app.Creation.id;
        var saved = app.Store.Load(fox);
        for (int i = 1; i <= 12; i++)
        {
            // Each copy keeps the fox's paint and thumbnail but gets a new 32-hex-digit id and a
            // two-digit name, from Study 01 to Study 12.
            var metadata = saved.metadata.Copy();
            metadata.id = System.Guid.NewGuid().ToString("N");
            metadata.name = "Study " + i.ToString("D2");
            app.Store.Save(metadata, saved.Paint, saved.Thumbnail);
        }
        game.Press("home");
        game.Press("visit-gallery");
        return (game, fox);
    }

    [Fact]
    public void TheGalleryListsSortsSearchesOpensDuplicatesAndDeletesWithUndoAndExportsACopy()
    {
        var (game, fox) = Library();
        var app = game.App;
        Assert.Equal(AppScreen.Gallery, app.State);
        // Thirteen entries, the fox and twelve studies. The default order does not put the fox
        // first, but sorting by name does, because Blue fox sorts before Study.
        Assert.Equal(13, app.UI.GalleryOrder.Count);
        Assert.NotEqual(fox, app.UI.GalleryOrder[0]);
        game.Press("sort-name");
        Assert.Equal(fox, app.UI.GalleryOrder[0]);

        // Searching narrows the list to the fox alone after a frame, and clearing the field with
        // another frame brings back the full list for the next step.
        game.Root.Q<TextField>("gallery-search").value = "fox";
        game.Frames(1);
        Assert.Equal(new[] { fox }, app.UI.GalleryOrder);
        game.Root.Q<TextField>("gallery-search").value = "";
        game.Frames(1);

        // Display and then more open the fox's menu, and delete waits for the dialog's primary
        // button to confirm.
        game.Press("display-" + fox);
        game.Press("more-" + fox);
        game.Press("delete-" + fox);
        game.Press(game.Root.Q(className: "dialog-primary"));
        Assert.False(app.Store.Has(fox));
        Assert.DoesNotContain(fox, app.UI.GalleryOrder);
        // Undo returns the deleted creation to both the store and the gallery order.
        game.Press("undo-delete");
        Assert.True(app.Store.Has(fox));
        Assert.Contains(fox, app.UI.GalleryOrder);

        game.Press("display-" + fox);
        game.Press("more-" + fox);
        game.Press("duplicate-" + fox);
        Assert.Equal(AppScreen.Atelier, app.State);
        Assert.NotEqual(fox, app.Creation.id);
        // Duplicate opens the copy on the bench with a new id and " copy" added to the name,
        // making fourteen stored creations.
        Assert.Equal("Blue fox copy", app.Creation.name);
        Assert.Equal(14, app.Store.List().Count);

        game.Press("home");
        game.Press("visit-gallery");
        game.Press("display-" + fox);
        game.Press("edit-" + fox);
        Assert.Equal(AppScreen.Atelier, app.State);
        Assert.Equal(fox, app.Creation.id);

        // The copy offered where no folder can be written (the failed-save dialog writes the folder one).
        using var zip = new ZipArchive(new MemoryStream(app.ExportCopyArchive()));
        // The archive of the open creation carries the fox's id and name in its creation.json.
        var copy = JsonUtility.FromJson<CreationMetadata>(new StreamReader(zip.GetEntry("creation.json").Open()).ReadToEnd());
        Assert.Equal((fox, "Blue fox"), (copy.id, copy.name));

        // Renamed blank from its tile while open: the toast names what was stored, and Continue, a save and
        // a restart keep it.
        string untitled = Loc.T("creation.untitled");
        game.Press("home");
        game.Press("visit-gallery");
        game.Press("display-" + fox);
        game.Press("more-" + fox);
        game.Press("rename-" + fox);
        // A name made only of spaces is stored as the localised untitled name, which the toast
        // then shows.
        game.Root.Q<TextField>(className: "rename-field").value = "   ";
        game.Press(game.Root.Q(className: "dialog-primary"));
        Assert.Equal(Phrase.Of("status.renamed", "name", untitled).Text, game.Root.Q<Label>(className: "toast-copy").text);
        game.Press("home");
        game.Press("continue");
        Assert.Equal(untitled, game.Root.Q<TextField>("name-field").value);
        game.Stroke();
        game.Press(game.Root.Q(className: "save-btn"));
        // Restart quits and starts again on the same folders, so the stored name must survive it.
        Assert.Equal(untitled, game.Restart().App.Creation.name);
    }
}
