/*
 * Tests the creation store directly on its own random root: saving with generations, duplicating,
 * the trash with restore and purge, falling back from a damaged generation, and export to a folder
 * and a zip. Paint and thumbnail are tiny fake PNGs that differ only by a marker byte. Byte
 * equality therefore shows which save a load returned.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using PuppetAtelier;
using Xunit;

// The duplicate's name comes from the shared language.
[Collection("Engine")]
public class CreationStoreTests
{
    static string NewRoot() => Path.Combine(Path.GetTempPath(), "atelier-store-" + Path.GetRandomFileName());

    // The store checks only a PNG's signature and header size, so a header with a marker byte will do.
    static byte[] Png(int size, byte marker)
    {
        // Forty bytes, all zero except the fixed header, the size and the marker at the last
        // index.
        var b = new byte[40];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 }.CopyTo(b, 0);
        // The size goes big-endian into the low two bytes of two four-byte fields, so 1024 writes
        // 0x04 and then 0x00 into both. Sizes above 65535 lose their high bits.
        b[18] = b[22] = (byte)(size >> 8);
        b[19] = b[23] = (byte)size;
        b[39] = marker;
        return b;
    }

    static CreationMetadata New(string name = "Blue fox")
    {
        // 1024 is the resolution passed to New, and the definition carries only an id.
        var metadata = CreationStore.New(new PuppetDefinition { id = "fox" }, 1024);
        metadata.name = name;
        return metadata;
    }

    [Fact]
    public void SaveListsTheCreationAndKeepsThreeGenerations()
    {
        var store = new CreationStore(NewRoot());
        var metadata = New("  Blue fox  ");
        // Four saves of one id with markers 1 to 4: the padded name comes back trimmed, and the
        // paint from the fourth save loads.
        for (byte i = 1; i <= 4; i++) store.Save(metadata, Png(1024, i), Png(256, i));
        var listed = Assert.Single(store.List());
        Assert.Equal(metadata.id, listed.metadata.id);
        Assert.Equal("Blue fox", listed.metadata.name);
        Assert.Equal(Png(1024, 4), store.Load(metadata.id).Paint);
        // After four saves, only three generation folders remain under the creation's folder.
        Assert.Equal(3, Directory.GetDirectories(Path.Combine(store.Root, metadata.id)).Length);
    }

    // The duplicate's new id and name: GalleryTests.
    [Fact]
    public void DuplicateCarriesThePaint()
    {
        var store = new CreationStore(NewRoot());
        var metadata = New();
        store.Save(metadata, Png(1024, 7), Png(256, 7));
        Assert.Equal(Png(1024, 7), store.Load(store.Duplicate(metadata.id)).Paint);
    }

    [Fact]
    public void DeleteGoesToTheTrashForThirtyDays()
    {
        var store = new CreationStore(NewRoot());
        var metadata = New();
        store.Save(metadata, Png(1024, 1), Png(256, 1));
        var entry = store.Delete(metadata.id);
        // Restoring uses up the entry, so a second restore of it throws FileNotFoundException.
        Assert.Equal(metadata.id, store.Restore(entry));
        Assert.Equal(Png(1024, 1), store.Load(metadata.id).Paint);
        Assert.Throws<FileNotFoundException>(() => store.Restore(entry));

        store.Delete(metadata.id);
        // Nothing is purged one day short of thirty days, and the one item is purged a day past
        // it.
        Assert.Equal(0, store.PurgeTrash(DateTime.UtcNow.AddDays(29)));
        Assert.Equal(1, store.PurgeTrash(DateTime.UtcNow.AddDays(31)));
    }

    [Fact]
    public void DamagedGenerationFallsBackToThePreviousOne()
    {
        var store = new CreationStore(NewRoot());
        var metadata = New();
        store.Save(metadata, Png(1024, 1), Png(256, 1));
        store.Save(metadata, Png(1024, 2), Png(256, 2));
        // Overwrites the newest generation's paint.png with text. The next load must then fall
        // back to the first save and report that it recovered.
        File.WriteAllText(Path.Combine(store.Load(metadata.id).directory, "paint.png"), "interrupted");
        var loaded = store.Load(metadata.id);
        Assert.True(loaded.recovered);
        Assert.Equal(Png(1024, 1), loaded.Paint);
    }

    [Fact]
    public void ExportWritesAFolderOnceAndAnArchive()
    {
        var folder = Path.Combine(NewRoot(), "Blue fox");
        var metadata = New();
        CreationStore.Export(metadata, Png(1024, 3), Png(256, 3), folder);
        Assert.Equal(new[] { "creation.json", "paint.png", "thumbnail.png" },
            Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal(Png(1024, 3), File.ReadAllBytes(Path.Combine(folder, "paint.png")));
        Assert.Contains(CreationStore.Hash(Png(1024, 3)), File.ReadAllText(Path.Combine(folder, "creation.json")));
        // A second export into the same existing folder throws instead of overwriting it.
        Assert.Throws<IOException>(() => CreationStore.Export(metadata, Png(1024, 3), Png(256, 3), folder));

        using var zip = new ZipArchive(new MemoryStream(CreationStore.ExportArchive(metadata, Png(1024, 3), Png(256, 3))));
        // The archive keeps its entries in this order, unlike the folder listing, which is sorted
        // before it is compared.
        Assert.Equal(new[] { "paint.png", "thumbnail.png", "creation.json" }, zip.Entries.Select(e => e.FullName));
        using var paint = new MemoryStream();
        zip.GetEntry("paint.png").Open().CopyTo(paint);
        Assert.Equal(Png(1024, 3), paint.ToArray());
    }
}
