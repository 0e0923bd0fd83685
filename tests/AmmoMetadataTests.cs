using System.Net;
using StashLens.Recognition;

namespace StashLens.Tests;

public sealed class AmmoMetadataTests
{
    const string RoundId = "56dff3afd2720bba668b4567";
    const string PackId = "5737292724597765e5728562";

    static string Items => """
        {"data":{"items":{
          "ROUND":{"id":"ROUND","name":"ROUND Name","shortName":"ROUND ShortName","width":1,"height":1,
            "types":["ammo"],"gridImageLink":"https://assets.tarkov.dev/ROUND-grid-image.webp",
            "properties":{"propertiesType":"ItemPropertiesAmmo","caliber":"Caliber545x39","penetrationPower":40,"ammoType":"bullet"}},
          "PACK":{"id":"PACK","name":"PACK Name","shortName":"PACK ShortName","width":1,"height":1,
            "types":["ammoBox"],"containsItems":[{"item":"ROUND","count":30}]}}}}
        """.Replace("ROUND", RoundId).Replace("PACK", PackId);

    static string Names => """
        {"data":{"ROUND Name":"5.45x39mm BS gs","ROUND ShortName":"BS",
          "PACK Name":"5.45x39mm BS gs ammo pack (30 pcs)","PACK ShortName":"BS"}}
        """.Replace("ROUND", RoundId).Replace("PACK", PackId);

    [Fact]
    public async Task RefreshParsesRoundsAndPacksCachesThemAndFallsBackToTheCache()
    {
        var cache = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "ammo.json");
        using var online = new HttpClient(new StubHandler(request => request.RequestUri!.AbsoluteUri == ItemCatalog.ItemsUrl ? Items : Names));
        var fresh = await new AmmoMetadataService(online).GetCurrentAsync(cache, CancellationToken.None);
        var round = Assert.Single(fresh.Items);
        Assert.Equal(("BS", "5.45x39", 40, false), (round.Code, round.Calibre, round.Penetration, fresh.FromCache));
        Assert.Equal(RoundId, Assert.Single(fresh.Packs!).ContentsAmmoItemId);

        var saved = AmmoMetadataService.LoadCache(cache);
        Assert.True(saved.FromCache);
        Assert.Equal(fresh.VisualItems, saved.VisualItems);

        using var offline = new HttpClient(new StubHandler(_ => throw new HttpRequestException("offline")));
        var fallback = await new AmmoMetadataService(offline).GetCurrentAsync(cache, CancellationToken.None, refresh: true);
        Assert.Equal(saved.Items, fallback.Items);
        Assert.Contains(fallback.Diagnostics, d => d.Contains("refresh unavailable"));
    }

    sealed class StubHandler(Func<HttpRequestMessage, string> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer(request)) });
    }
}
