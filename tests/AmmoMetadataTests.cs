/*
 * Runs AmmoMetadataService against a fake HTTP handler serving one round and one pack. A fresh
 * download is parsed and saved to a new temp cache, a failing network falls back to that cache,
 * and a download the catalogue refuses leaves the cache as it was.
 */
using StashLens.Recognition;

namespace StashLens.Tests;

public sealed class AmmoMetadataTests
{
    /// <summary>
    /// Both ids are 24 lowercase hex characters, as Parse requires; they replace the ROUND and PACK
    /// placeholders in the JSON.
    /// </summary>
    const string RoundId = "56dff3afd2720bba668b4567";
    const string PackId = "5737292724597765e5728562";

    /// <summary>
    /// The pack binds to the round through containsItems with a count of 30.
    /// </summary>
    static string Items => """
        {"data":{"items":{
          "ROUND":{"id":"ROUND","name":"ROUND Name","shortName":"ROUND ShortName","width":1,"height":1,
            "types":["ammo"],"gridImageLink":"https://assets.tarkov.dev/ROUND-grid-image.webp",
            "properties":{"propertiesType":"ItemPropertiesAmmo","caliber":"Caliber545x39","penetrationPower":40,"ammoType":"bullet"}},
          "PACK":{"id":"PACK","name":"PACK Name","shortName":"PACK ShortName","width":1,"height":1,
            "types":["ammoBox"],"containsItems":[{"item":"ROUND","count":30}]}}}}
        """.Replace("ROUND", RoundId).Replace("PACK", PackId);

    /// <summary>The pack turned into a second round under the same code and calibre with another penetration.</summary>
    static string ConflictingItems => Items.Replace($$"""
        "types":["ammoBox"],"containsItems":[{"item":"{{RoundId}}","count":30}]
        """, """
        "types":["ammo"],"properties":{"propertiesType":"ItemPropertiesAmmo","caliber":"Caliber545x39","penetrationPower":45}
        """);

    static string Names => """
        {"data":{"ROUND Name":"5.45x39mm BS gs","ROUND ShortName":"BS",
          "PACK Name":"5.45x39mm BS gs ammo pack (30 pcs)","PACK ShortName":"BS"}}
        """.Replace("ROUND", RoundId).Replace("PACK", PackId);

    /// <summary>
    /// The items URL gets the given JSON; every other request gets the name dictionary.
    /// </summary>
    static HttpClient Serve(string items) => new(new ServeHandler(request =>
        ServeHandler.Ok(request.RequestUri!.AbsoluteUri == ItemCatalog.ItemsUrl ? items : Names)));

    [Fact]
    public async Task RefreshParsesRoundsAndPacksCachesThemAndFallsBackToTheCache()
    {
        // A new random folder means no cache exists yet, so the first call downloads.
        var cache = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "ammo.json");
        using var online = Serve(Items);
        var fresh = await new AmmoMetadataService(online).GetCurrentAsync(cache, CancellationToken.None);
        var round = Assert.Single(fresh.Items);
        // The raw calibre Caliber545x39 comes back as 5.45x39.
        Assert.Equal(("BS", "5.45x39", 40, false), (round.Code, round.Calibre, round.Penetration, fresh.FromCache));
        Assert.Equal(RoundId, Assert.Single(fresh.Packs!).ContentsAmmoItemId);

        var saved = AmmoMetadataService.LoadCache(cache);
        Assert.True(saved.FromCache);
        Assert.Equal(fresh.VisualItems, saved.VisualItems);

        using var offline = new HttpClient(new ServeHandler(_ => throw new HttpRequestException("offline")));
        // refresh: true forces a download even though the cache is fresh, so the throwing handler
        // reaches the fallback.
        var fallback = await new AmmoMetadataService(offline).GetCurrentAsync(cache, CancellationToken.None, refresh: true);
        Assert.Equal(saved.Items, fallback.Items);
        Assert.Contains(fallback.Diagnostics, d => d.Contains("refresh unavailable"));

        // A download the catalogue would refuse is reported and leaves the saved snapshot in place.
        using var conflicting = Serve(ConflictingItems);
        var refused = await new AmmoMetadataService(conflicting).GetCurrentAsync(cache, CancellationToken.None, refresh: true);
        Assert.Contains(refused.Diagnostics, d => d.Contains("Conflicting"));
        // Save runs only after validation, so the file still holds the first snapshot.
        Assert.Equal(saved.Items, AmmoMetadataService.LoadCache(cache).Items);
    }
}
