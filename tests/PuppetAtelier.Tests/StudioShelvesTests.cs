using System;
using System.IO;
using System.Linq;
using System.Threading;
using PuppetAtelier;
using UnityEngine;
using Xunit;

// The shelves of an app that is not started, over a real store; its frames run on the engine's shared loop.
[Collection("Engine")]
public class StudioShelvesTests : IDisposable
{
    static readonly Color32 Red = new Color32(200, 40, 40, 255);
    readonly string root = Path.Combine(Path.GetTempPath(), "atelier-shelves-" + Path.GetRandomFileName());
    readonly CreationStore store;
    readonly AtelierApp app;
    readonly PuppetDefinition pebble;
    readonly byte[] paint, thumbnail;

    public StudioShelvesTests()
    {
        PlayerLoop.Reset();
        PlayerLoop.FixedStep = 0.1f;
        store = new CreationStore(root);
        var prefab = new GameObject("pebble", typeof(MeshFilter));
        prefab.GetComponent<MeshFilter>().sharedMesh = new Mesh
        {
            vertices = new[] { new Vector3(-0.3f, 0, -0.3f), new Vector3(0.3f, 0, -0.3f), new Vector3(0, 1.8f, 0.3f) },
            triangles = new[] { 0, 1, 2 },
        };
        pebble = new PuppetDefinition { id = "pebble", displayName = "Pebble", prefab = PlayerLoop.AsPrefab(prefab) };
        var catalog = ScriptableObject.CreateInstance<PuppetCatalog>();
        catalog.ceramic = Shader.Find("Atelier/Ceramic");
        catalog.puppets = new[] { pebble };
        // Left inactive: the app is never started, the shelves are driven by hand.
        var atelier = new GameObject("Atelier");
        atelier.SetActive(false);
        app = atelier.AddComponent<AtelierApp>();
        app.catalog = catalog;
        app.studio = new GameObject("Studio");
        typeof(AtelierApp).GetProperty(nameof(AtelierApp.Store)).SetValue(app, store);
        var texture = new Texture2D(1024, 1024, TextureFormat.RGBA32, false, true);
        texture.SetPixels32(Enumerable.Repeat(Red, 1024 * 1024).ToArray());
        paint = texture.EncodeToPNG();
        thumbnail = new Texture2D(8, 8, TextureFormat.RGBA32, false, true).EncodeToPNG();
    }

    public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

    CreationMetadata Save(string name)
    {
        var metadata = CreationStore.New(pebble, 1024);
        metadata.name = name;
        store.Save(metadata, paint, thumbnail);
        return metadata;
    }

    static void Frame(StudioShelves shelves)
    {
        PlayerLoop.Frame();
        shelves.Tick();
        Thread.Sleep(5);// previews decode on workers
    }

    static void Settle(StudioShelves shelves)
    {
        for (int i = 0; i < 1000 && !shelves.Settled; i++) Frame(shelves);
        Assert.True(shelves.Settled);
    }

    [Fact]
    public void ADeletedCreationLeavesAndANewOneHopsIn()
    {
        var a = Save("A");
        var b = Save("B");
        using var shelves = new StudioShelves(app, 256);
        Settle(shelves);
        store.Delete(a.id);
        Frame(shelves);
        Assert.Null(shelves.Figure(a.id));
        Assert.Equal(new[] { b.id }, shelves.Shown);
        var d = Save("D");
        ShelfFigure arrived = null;
        for (int i = 0; i < 1000 && (arrived = shelves.Figure(d.id)) == null; i++) Frame(shelves);
        Assert.True(arrived.Hopping);
        Settle(shelves);
        Assert.Equal(new[] { d.id, b.id }, shelves.Shown);
    }

    [Fact]
    public void ReleaseDropsTheFiguresAndShowRebuildsThem()
    {
        var a = Save("A");
        var b = Save("B");
        using var shelves = new StudioShelves(app, 256);
        Settle(shelves);
        var before = shelves.Figure(a.id);
        shelves.Show(false);
        shelves.Release();
        Frame(shelves);
        Assert.True(shelves.Released);
        Assert.Empty(shelves.Shown);
        Assert.True(before.root == null && before.paint == null);
        shelves.Show(true);
        Assert.False(shelves.Released);
        Settle(shelves);
        Assert.Equal(new[] { b.id, a.id }, shelves.Shown);
    }

    [Fact]
    public void AtFindsEachFigureUnderItsProjectedRect()
    {
        var ids = new[] { Save("A").id, Save("B").id, Save("C").id };
        var view = new GameObject("View").AddComponent<Camera>();
        view.transform.position = new Vector3(0f, 1f, -3.7f);
        using var shelves = new StudioShelves(app, 256);
        Settle(shelves);
        foreach (var id in ids)
        {
            var rect = shelves.ScreenRect(view, id, out _);
            Assert.NotNull(rect);
            Assert.Equal(id, shelves.At(view, rect.Value.center));
        }
        Assert.Null(shelves.At(view, new Vector2(2f, 2f)));
        var first = shelves.ScreenRect(view, ids[0], out _).Value.center;
        shelves.Show(false);// hidden figures answer no pointer
        Assert.Null(shelves.At(view, first));
    }
}
