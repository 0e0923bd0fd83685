/*
 * Checks item quote and ammo price refreshes against canned HTTP answers, and checks that the
 * saved copies load back. ServeHandler answers each request from a function, so no network is
 * used. Serve decides which endpoints succeed and returns 503 for every other URL. The tests cover
 * the GraphQL price endpoint falling back to the JSON item and name dictionaries, an error only
 * when both sources fail, and cached quotes that are stale, conflicting or unreadable being
 * hidden.
 */
using System.Net;
using System.Text.Json;
using StashLens.Recognition;

namespace StashLens.Tests;

public sealed class PriceRefreshTests
{
    /// <summary>
    /// These ids replace the ROUND and LEDX placeholders in the JSON below.
    /// </summary>
    const string Round = "56dff026d2720bb8668b4567", Ledx = "5c0530ee86f774697952d952";

    /// <summary>
    /// Items are keyed by id. The third entry's key differs from its id, and the fetch yields only
    /// two items. The round has two trader prices, 100 and 130. The LEDX is typed noFlea despite
    /// its 24h average.
    /// </summary>
    static readonly string Items = """
        {"data":{"items":{
          "ROUND":{"id":"ROUND","name":"ROUND Name","shortName":"ROUND ShortName","width":1,"height":1,"types":["ammo"],
            "avg24hPrice":450,"properties":{"propertiesType":"ItemPropertiesAmmo","caliber":"Caliber545x39"},
            "sellToTrader":[{"trader":"54cb50c76803fa8b248b4571","priceRUB":100},{"trader":"54cb57776803fa99248b456e","priceRUB":130}]},
          "LEDX":{"id":"LEDX","name":"LEDX Name","shortName":"LEDX ShortName","width":1,"height":1,"types":["noFlea"],"avg24hPrice":900000},
          "not-an-id":{"id":"other","name":"LEDX Name","shortName":"LEDX ShortName","width":1,"height":1}}}}
        """.Replace("ROUND", Round).Replace("LEDX", Ledx);

    /// <summary>
    /// Keys become "&lt;id&gt; Name" and "&lt;id&gt; ShortName" after the replacement, and they map
    /// to display text.
    /// </summary>
    static readonly string Names = """
        {"data":{"ROUND Name":"5.45x39mm BS gs","ROUND ShortName":"BS","LEDX Name":"LEDX Skin Transilluminator","LEDX ShortName":"LEDX"}}
        """.Replace("ROUND", Round).Replace("LEDX", Ledx);

    const string GraphQl = """{"data":{"items":[{"shortName":"BS","avg24hPrice":450,"properties":{"caliber":"Caliber545x39"}}]}}""";

    /// <summary>
    /// The switch matches the exact request URL. The when guards let one handler serve any mix of
    /// working and failing endpoints.
    /// </summary>
    static HttpClient Serve(string? graphQl, bool json = true) => new(new ServeHandler(request =>
        request.RequestUri!.AbsoluteUri switch
        {
            AmmoPrices.Endpoint when graphQl is not null => ServeHandler.Ok(graphQl),
            ItemCatalog.ItemsUrl when json => ServeHandler.Ok(Items),
            ItemCatalog.NamesUrl when json => ServeHandler.Ok(Names),
            _ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable),
        }));

    static string TempFile(string name) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name);

    [Fact]
    public async Task RefreshFetchesItemsAndAmmoPricesAndSavedCopiesLoadBack()
    {
        using var client = Serve(GraphQl);
        var snapshot = await ItemCatalog.FetchAsync(client, CancellationToken.None);
        Assert.Equal(2, snapshot.Items.Count);
        var round = snapshot.Items.Single(i => i.Id == Round);
        // The trader price is 130, the higher of the two sell prices.
        Assert.Equal(("BS", 450, 130, "Therapist"), (round.ShortName, round.Market24h, round.TraderRubles, round.Trader));
        var ledx = snapshot.Items.Single(i => i.Id == Ledx);
        // A noFlea item gets no market price even though the feed carries a 24h average.
        Assert.Equal((null, true), (ledx.Market24h, ledx.NoFlea));
        var itemCache = TempFile("items.json");
        snapshot.Save(itemCache);
        Assert.Equal(snapshot.Items, ItemSnapshot.Load(itemCache).Items);

        var prices = await AmmoPrices.FetchAsync(client, CancellationToken.None);
        // The label is the rounded 24h price per round.
        Assert.Equal("~₽450/rd", prices.Label("BS", "5.45x39", DateTimeOffset.UtcNow));
        var priceCache = TempFile("prices.json");
        prices.Save(priceCache);
        // The reloaded copy answers for "bs" in lower case.
        Assert.Equal("~₽450/rd", AmmoPrices.Load(priceCache).Label("bs", "5.45x39", DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task AmmoPricesFallBackToTheJsonDictionariesAndFailOnlyWhenBothFail()
    {
        // GraphQL answers 200 with an errors array and null data. The price still comes through
        // via the JSON dictionaries.
        using var rejected = Serve("""{"errors":[{"message":"down"}],"data":null}""");
        var fallback = await AmmoPrices.FetchAsync(rejected, CancellationToken.None);
        Assert.Equal("~₽450/rd", fallback.Label("BS", "5.45x39", DateTimeOffset.UtcNow));

        // With no GraphQL answer and json false, every request gets 503.
        using var offline = Serve(null, json: false);
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => AmmoPrices.FetchAsync(offline, CancellationToken.None));
        // One inner exception per failed source: the GraphQL endpoint and the dictionaries.
        Assert.Equal(2, Assert.IsType<AggregateException>(error.InnerException).InnerExceptions.Count);
        await Assert.ThrowsAsync<HttpRequestException>(() => ItemCatalog.FetchAsync(offline, CancellationToken.None));
    }

    [Fact]
    public void CachedQuotesHideStaleAndConflictingPrices()
    {
        var now = DateTimeOffset.UtcNow;
        AmmoPrice Quote(string code, int rubles, DateTimeOffset at) => new(code, "5.45x39", rubles, at, AmmoPrices.Endpoint, "24h market average");
        var cache = TempFile("prices.json");
        Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
        // BS has a day-old 400 and a current 450. PS has two different prices at the same moment.
        // BT is eight days old.
        File.WriteAllText(cache, JsonSerializer.Serialize(new[]
        {
            Quote("BS", 400, now.AddDays(-1)), Quote("BS", 450, now),
            Quote("PS", 120, now), Quote("PS", 130, now),
            Quote("BT", 300, now.AddDays(-8)),
        }));
        var prices = AmmoPrices.Load(cache);
        // 450 is shown, the quote at now, not the day-old 400.
        Assert.Equal("~₽450/rd", prices.Label("BS", "5.45x39", now));
        // Two prices at the same moment conflict, so no label is shown.
        Assert.Null(prices.Label("PS", "5.45x39", now));
        Assert.Null(prices.Label("BT", "5.45x39", now));
        // The same code under another calibre has no label.
        Assert.Null(prices.Label("BS", "7.62x39", now));
        File.WriteAllText(cache, "{ not json");
        // A corrupt cache loads as empty for both loaders instead of throwing.
        Assert.Equal(0, AmmoPrices.Load(cache).Count);
        Assert.Empty(ItemSnapshot.Load(cache).Items);
    }
}

sealed class ServeHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Interlocked keeps the count exact if requests are sent concurrently.
    /// </summary>
    public int Requests;

    public static HttpResponseMessage Ok(string text) => new(HttpStatusCode.OK) { Content = new StringContent(text) };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Interlocked.Increment(ref Requests);
        // The answer is computed synchronously and returned as an already-completed task.
        return Task.FromResult(answer(request));
    }
}
