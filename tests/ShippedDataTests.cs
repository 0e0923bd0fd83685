using System.IO.Compression;
using StashLens.Models;
using StashLens.Recognition;

namespace StashLens.Tests;

public sealed class ShippedDataTests
{
    static readonly string Assets = Path.Combine(AppContext.BaseDirectory, "Assets");

    static string TempFolder() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    [Fact]
    public void EveryShippedDataFileLoadsThroughItsLoader()
    {
        var catalog = new AmmoCatalog(Path.Combine(Assets, "ammo-data.json"), Path.Combine(Assets, "canonical-identities.json"));
        Assert.Equal(["BS", "BP", "M995"], catalog.Entries.Select(e => e.Code));
        // Two-letter codes are never verified from the ledger alone.
        Assert.Equal("59e690b686f7746c9f75e848", Assert.Single(catalog.Entries, e => e.CanonicalCalibreVerified).ItemId);

        var visual = AmmoPackRegistry.LoadDatedVisualItems(Path.Combine(Assets, "ammo-pack-data.json"));
        Assert.Equal((3, 3), (visual.Count(i => !i.IsPack), visual.Count(i => i.IsPack)));
        Assert.Equal(5, ItemSnapshot.Load(Path.Combine(Assets, "item-catalog.json")).Items.Count);

        // With no packaged library.zip the shipped folder itself is the asset root.
        var root = AssetBundle.Resolve(Assets, TempFolder());
        Assert.Equal(Assets, root);
        var library = AmmoLibrary.Load(Path.Combine(root, "AmmoLibrary"));
        Assert.Equal(visual.Where(i => !i.IsPack).Select(i => i.ItemId), library.Rounds.Select(r => r.ItemId));
        Assert.Equal(3, library.Snapshot.Items.Count);
        Assert.Equal(3, ArtworkManifest.Validate(Path.Combine(root, "AmmoArtwork")).Items.Length);
    }

    [Fact]
    public void PackagedLibraryIsExtractedLoadedAndReextractedWhenTheCacheDrifts()
    {
        var shipped = TempFolder();
        var cache = Path.Combine(TempFolder(), "asset-cache");
        Directory.CreateDirectory(shipped);
        using (var zip = ZipFile.Open(Path.Combine(shipped, AssetBundle.FileName), ZipArchiveMode.Create))
            foreach (var file in new[] { "AmmoLibrary", "AmmoArtwork" }.SelectMany(f => Directory.GetFiles(Path.Combine(Assets, f), "*", SearchOption.AllDirectories)))
                zip.CreateEntryFromFile(file, Path.GetRelativePath(Assets, file).Replace('\\', '/'));

        Assert.Equal(cache, AssetBundle.Resolve(shipped, cache));
        Assert.Equal(3, AmmoLibrary.Load(Path.Combine(cache, "AmmoLibrary")).Rounds.Count);
        File.WriteAllText(Path.Combine(cache, "AmmoLibrary", "manifest.json"), "{}");
        File.Delete(Path.Combine(cache, "AmmoLibrary", "catalog.json"));
        Assert.Equal(cache, AssetBundle.Resolve(shipped, cache));
        Assert.Equal(3, AmmoLibrary.Load(Path.Combine(cache, "AmmoLibrary")).Rounds.Count);
    }

    [Fact]
    public void PreferNewerKeepsTheNewestReferenceAndTheBundledOneOnATie()
    {
        static IconReference Reference(string? id, string retrieved, string origin) =>
            new(origin, "5.45x39", [], $"tarkov.dev grid image; item_id={id}; retrieved_utc={retrieved}", ItemId: id);
        var chosen = AmmoLibrary.PreferNewer(
            [Reference("a", "2026-07-31T22:04:51Z", "bundled"), Reference("b", "2026-07-31T22:04:51Z", "bundled"), Reference("c", "2026-08-01T00:00:00Z", "bundled"), Reference(null, "2026-08-01T00:00:00Z", "bundled")],
            [Reference("a", "2026-08-02T00:00:00Z", "current"), Reference("b", "2026-07-31T22:04:51Z", "current"), Reference("c", "undated", "current")],
            r => r.ItemId!, r => r.Source);
        Assert.Equal(["a:current", "b:bundled", "c:bundled"], chosen.Select(r => r.ItemId + ":" + r.Code).Order());
    }
}
