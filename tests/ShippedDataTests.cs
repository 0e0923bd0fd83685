/*
 * Loads the data files shipped in the Assets folder beside the test binaries through their real
 * loaders. It also checks how AssetBundle.Resolve picks an asset root: the shipped folder when no
 * bundle archive is present, or an extraction cache when one is. The last test checks
 * AmmoLibrary.PreferNewer, which merges bundled and current references by item id using the
 * retrieval time written into each source string.
 */
using System.IO.Compression;
using StashLens.Models;
using StashLens.Recognition;

namespace StashLens.Tests;

public sealed class ShippedDataTests
{
    static readonly string Assets = Path.Combine(AppContext.BaseDirectory, "Assets");

    /// <summary>
    /// Returns a fresh path under the temp directory without creating it.
    /// </summary>
    static string TempFolder() => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    [Fact]
    public void EveryShippedDataFileLoadsThroughItsLoader()
    {
        // The catalog combines the ammo ledger with the canonical identity file. The assertion
        // below requires verification to match, in both directions, whether the normalized code is
        // longer than two characters.
        var catalog = new AmmoCatalog(Path.Combine(Assets, "ammo-data.json"), Path.Combine(Assets, "canonical-identities.json"));
        // Two-letter codes are never verified from the ledger alone.
        Assert.All(catalog.Entries, e => Assert.Equal(AmmoCatalog.Normalize(e.Code).Length > 2, e.CanonicalCalibreVerified));

        Assert.NotEmpty(AmmoPackRegistry.LoadDatedVisualItems(Path.Combine(Assets, "ammo-pack-data.json")));
        Assert.NotEmpty(ItemSnapshot.Load(Path.Combine(Assets, "item-catalog.json")).Items);

        // With no packaged library.zip the shipped folder itself is the asset root.
        var root = AssetBundle.Resolve(Assets, TempFolder());
        // The cache argument points at a folder that does not exist, and Resolve still returns the
        // shipped folder itself.
        Assert.Equal(Assets, root);
        Assert.NotEmpty(AmmoLibrary.Load(Path.Combine(root, "AmmoLibrary")).Snapshot.Items);
        Assert.NotEmpty(ArtworkManifest.Validate(Path.Combine(root, "AmmoArtwork")).Items);
    }

    [Fact]
    public void PackagedLibraryIsExtractedLoadedAndReextractedWhenTheCacheDrifts()
    {
        var shipped = TempFolder();
        var cache = Path.Combine(TempFolder(), "asset-cache");
        Directory.CreateDirectory(shipped);
        // Builds a bundle archive from the shipped AmmoLibrary and AmmoArtwork trees. Entry names
        // are relative to Assets with forward slashes, so they extract under the same folder names
        // on any platform.
        using (var zip = ZipFile.Open(Path.Combine(shipped, AssetBundle.FileName), ZipArchiveMode.Create))
            foreach (var file in new[] { "AmmoLibrary", "AmmoArtwork" }.SelectMany(f => Directory.GetFiles(Path.Combine(Assets, f), "*", SearchOption.AllDirectories)))
                zip.CreateEntryFromFile(file, Path.GetRelativePath(Assets, file).Replace('\\', '/'));

        // With the archive present, Resolve returns the cache folder, and the library loads from
        // the extracted copy.
        Assert.Equal(cache, AssetBundle.Resolve(shipped, cache));
        Assert.NotEmpty(AmmoLibrary.Load(Path.Combine(cache, "AmmoLibrary")).Rounds);
        // Emptying the manifest and deleting the catalog makes the extracted copy differ from the
        // archive. The second Resolve has to restore it, as the following Load shows.
        File.WriteAllText(Path.Combine(cache, "AmmoLibrary", "manifest.json"), "{}");
        File.Delete(Path.Combine(cache, "AmmoLibrary", "catalog.json"));
        Assert.Equal(cache, AssetBundle.Resolve(shipped, cache));
        Assert.NotEmpty(AmmoLibrary.Load(Path.Combine(cache, "AmmoLibrary")).Rounds);
    }

    [Fact]
    public void PreferNewerKeepsTheNewestReferenceAndTheBundledOneOnATie()
    {
        // The origin label is the first constructor argument, read back below as Code, so each
        // result shows which list it came from. The retrieval time sits inside the source string
        // that PreferNewer receives through its second selector.
        static IconReference Reference(string? id, string retrieved, string origin) =>
            new(origin, "5.45x39", [], $"tarkov.dev grid image; item_id={id}; retrieved_utc={retrieved}", ItemId: id);
        var chosen = AmmoLibrary.PreferNewer(
            [Reference("a", "2026-07-31T22:04:51Z", "bundled"), Reference("b", "2026-07-31T22:04:51Z", "bundled"), Reference("c", "2026-08-01T00:00:00Z", "bundled"), Reference(null, "2026-08-01T00:00:00Z", "bundled")],
            [Reference("a", "2026-08-02T00:00:00Z", "current"), Reference("b", "2026-07-31T22:04:51Z", "current"), Reference("c", "undated", "current")],
            r => r.ItemId!, r => r.Source);
        // For a, the current timestamp is later, so current wins. For b, the timestamps tie, so
        // bundled stays. For c, the current entry is undated, so bundled stays. The bundled entry
        // without an id does not appear in the result.
        Assert.Equal(["a:current", "b:bundled", "c:bundled"], chosen.Select(r => r.ItemId + ":" + r.Code).Order());
    }
}
