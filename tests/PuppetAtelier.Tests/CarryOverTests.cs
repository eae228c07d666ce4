using System;
using System.IO;
using PuppetAtelier;
using PuppetAtelier.Player;
using UnityEngine;
using Xunit;

// Job 15: an earlier build's saves and settings are carried over, and a creation made for an older
// model opens through PaintMigration.
[Collection("Engine")]
public class CarryOverTests
{
    /// <summary>An earlier build's creation of a puppet, painted red all over on model version 0.</summary>
    static string SaveForModelZero(CreationStore store, string puppet)
    {
        // Model version 0 is the older model this build must migrate from; 1024 matches the size
        // of Game.RedPaint.
        var metadata = CreationStore.New(new PuppetDefinition { id = puppet, modelVersion = 0 }, 1024);
        // The thumbnail is a blank 8x8 image, since only the paint is checked after migration.
        store.Save(metadata, Game.RedPaint, new Texture2D(8, 8).EncodeToPNG());
        return metadata.id;
    }

    [Fact]
    public void AnEarlierBuildsSavesAndSettingsComeAlongAndItsCreationOpensOnTheNewModel()
    {
        // Not Game.Start: the carry-over runs only for the player's own folders, never under IsolatedRoot.
        var config = Path.Combine(Path.GetTempPath(), "atelier-carry-" + Path.GetRandomFileName());
        // Both are kept so the finally block can put them back for the other tests in the "Engine"
        // collection.
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        var isolated = AtelierApp.IsolatedRoot;
        try
        {
            PlayerLoop.Reset();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            // With no isolated root the store lives in the player's own folders, the only place
            // the carry-over looks.
            AtelierApp.IsolatedRoot = null;
            PlayerLoop.FixedStep = 1f / 30f;
            // Where the build called Calterix kept its prefs and saves.
            var earlier = Path.Combine(config, "unity3d", "Calterix", "Calterix");
            var old = new CreationStore(Path.Combine(earlier, "Creations"));
            string id = SaveForModelZero(old, "pebble");
            // Remember marks this creation as the last one, which is what the app reopens at
            // start.
            old.Remember(id);
            new ColorShelf(Path.Combine(earlier, "Palette.json")).Save(Color.red);
            File.WriteAllText(Path.Combine(earlier, "prefs"),
                "<unity_prefs version_major=\"1\" version_minor=\"1\">\n<pref name=\"music\" type=\"float\">0.25</pref>\n</unity_prefs>\n");

            PlayerLoop.RunInitializers(typeof(AtelierApp).Assembly);
            var app = Scene.Build();
            // Three frames, as Game.Start runs, so the carry-over and startup finish before
            // anything is asserted.
            for (int i = 0; i < 3; i++) PlayerLoop.Frame();

            Assert.Equal(0.25f, app.Music);
            Assert.Equal(new[] { "FF0000" }, app.Shelf.Saved);
            // The earlier Creations folder is moved rather than copied, so it must be gone.
            Assert.False(Directory.Exists(Path.Combine(earlier, "Creations")));
            // The last creation reopens, laid over the current model, saved as its own and backed up as it was.
            Assert.Equal(id, app.Creation.id);
            Assert.Equal("status.moved", app.StatusPhrase.Key);
            var stored = app.Store.Load(id);
            Assert.Equal(1, stored.metadata.modelVersion);
            // Migrated texel by texel: paint where the model's first face lies, none in the gutter around it.
            var paint = new Texture2D(2, 2);
            paint.LoadImage(stored.Paint);
            // Index 128 * 1024 + 85 = 131157 is row 128, column 85 of the 1024-wide paint.
            Assert.Equal(Game.Red, paint.GetPixels32()[128 * 1024 + 85]);
            // Pixel 0 lies in the gutter, so it must be fully transparent after migration.
            Assert.Equal(0, paint.GetPixels32()[0].a);
            Assert.True(Directory.Exists(Path.Combine(app.Store.Root, id, ".backup-model0-uv1")));
        }
        finally
        {
            PlayerLoop.Reset();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            AtelierApp.IsolatedRoot = isolated;
            try { Directory.Delete(config, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void ACreationForAModelThisBuildCannotMapStaysOnDiskAndTheBenchKeepsAFreshPuppet()
    {
        // Game.Start sets IsolatedRoot, so no carry-over runs and the model-0 creation is found as
        // it was saved.
        var game = new Game().Start();
        var app = game.App;
        string id = SaveForModelZero(app.Store, "sprout");
        Assert.False(app.Open(id));
        Assert.Equal(AppScreen.Menu, app.State);
        Assert.NotEqual(id, app.Creation.id);
        Assert.Equal("error.needs_version", app.StatusPhrase.Key);
        // A failed open must not rewrite the stored metadata: it still says model version 0.
        Assert.Equal(0, app.Store.Load(id).metadata.modelVersion);
    }
}
