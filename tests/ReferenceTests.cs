/*
 * Tests the two reference bootstraps against a fake HTTP handler that serves synthetic images
 * chosen by URL suffix. One bootstrap builds grid-image references and the other builds
 * alpha-masked body references. Each test gets fresh cache paths in a new temporary folder and
 * builds through BuildAsync. It then reads the cache back with the static LoadCache, so what one
 * call writes is what the next call or check sees. The handler's request count shows whether a
 * build downloaded images or reused cached entries.
 */
using System.Net;
using SkiaSharp;
using StashLens.Recognition;

namespace StashLens.Tests;

public sealed class ReferenceTests
{
    const string Id = "56dff026d2720bb8668b4567";
    static readonly VerifiedAmmoItem Round = Ammo(Id);
    /// <summary>
    /// Builds a round whose three asset URLs all come from the id: a grid PNG, an icon WebP and a
    /// base-image WebP on the same asset host. Tests change single fields with a with-expression to
    /// make foreign URLs or changed identities.
    /// </summary>
    static VerifiedAmmoItem Ammo(string id) => new(id, "BS", "5.45x39", 40, "5.45x39mm BS gs",
        $"https://assets.tarkov.dev/{id}-grid-image.png", 1, 1,
        $"https://assets.tarkov.dev/{id}-icon.webp", $"https://assets.tarkov.dev/{id}-base-image.webp");
    /// <summary>
    /// Grid is an opaque 64-pixel PNG that the grid decoder accepts. Body is a 64-pixel WebP with a
    /// transparent ground around the bullet. Serving Grid in place of a body image, or a 32-pixel
    /// PNG in place of Grid, gives the refused inputs used below.
    /// </summary>
    static readonly byte[] Grid = Encode(SKEncodedImageFormat.Png, 64, false), Body = Encode(SKEncodedImageFormat.Webp, 64, true);

    // A coloured bullet body on a dark ground; the ground is transparent for the alpha images.
    static byte[] Encode(SKEncodedImageFormat format, int size, bool transparent)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(size, size, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        // Pixels with x in 10..53 and y in 20..47 form a 44 by 28 rectangle whose colour varies
        // with position; for example, (10, 20) becomes red 40, green 100, blue 90. The byte casts
        // stay in range, since 53*4 is 212 and 47*5 is 235.
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
                bitmap.SetPixel(x, y, x is >= 10 and < 54 && y is >= 20 and < 48
                    ? new SKColor((byte)(x * 4), (byte)(y * 5), 90) : new SKColor(20, 20, 20, transparent ? (byte)0 : (byte)255));
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(format, 100).ToArray();
    }

    /// <summary>
    /// A null image becomes a 404 response, which lets a test leave one asset missing while the
    /// others are served.
    /// </summary>
    static HttpResponseMessage Image(byte[]? bytes) => bytes is null ? new(HttpStatusCode.NotFound)
        : new(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };

    /// <summary>
    /// Routes on the URL path suffix: grid-image.png gets grid, base-image.webp gets baseImage, and
    /// every other path, including the icon, gets icon. Icon defaults to null, which answers 404.
    /// </summary>
    static ServeHandler Serve(byte[]? grid, byte[]? baseImage, byte[]? icon = null) => new(request =>
        Image(request.RequestUri!.AbsolutePath switch { var p when p.EndsWith("-grid-image.png") => grid, var p when p.EndsWith("-base-image.webp") => baseImage, _ => icon }));

    static (ReferenceBootstrap Grid, MaskedReferenceBootstrap Body) Bootstraps(HttpMessageHandler handler)
    {
        // Both bootstraps share one client over the same handler, so handler.Requests counts
        // downloads from either. They differ only in the decoder: Decode for grid references,
        // DecodeAlpha for body references.
        var client = new HttpClient(handler);
        return (new(client, ReferenceImageDecoder.Decode), new(client, ReferenceImageDecoder.DecodeAlpha));
    }

    static (string Grid, string Body) Caches()
    {
        // A new GUID folder per call keeps tests from sharing caches. The folder is not created
        // here, so BuildAsync writes into a path that does not yet exist.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        return (Path.Combine(folder, "grid.json"), Path.Combine(folder, "masked.json"));
    }

    [Fact]
    public async Task BuildDownloadsAndCachesReferencesThatLoadCacheReadsBack()
    {
        var handler = Serve(Grid, Body);
        var (grid, body) = Bootstraps(handler);
        var cache = Caches();
        var built = await grid.BuildAsync([Round], cache.Grid, CancellationToken.None);
        var reference = Assert.Single(built.References);
        // One download, no failures, and the reference carries the item id and the loose-round
        // presentation.
        Assert.Equal((1, 0, Id, "loose-round"), (built.Downloaded, built.Failed, reference.ItemId, reference.Presentation));
        // The features LoadCache reads back equal the ones just built.
        Assert.Equal(reference.Features, Assert.Single(ReferenceBootstrap.LoadCache(cache.Grid, [Round])).Features);

        var masked = await body.BuildAsync([Round], cache.Body, CancellationToken.None);
        var bodyReference = Assert.Single(masked.References);
        // With the base image served, the masked reference records it as its source rather than
        // the icon.
        Assert.Contains("-base-image.webp", bodyReference.Source);
        Assert.Equal(bodyReference.OpaqueMask, Assert.Single(MaskedReferenceBootstrap.LoadCache(cache.Body, [Round])).OpaqueMask);

        // Within the week a second build reuses both caches without downloading.
        var requests = handler.Requests;
        var again = (await grid.BuildAsync([Round], cache.Grid, CancellationToken.None), await body.BuildAsync([Round], cache.Body, CancellationToken.None));
        // Each build reports one reused reference, and the request count taken before the rebuild
        // is unchanged, so nothing was fetched.
        Assert.Equal((1, 1, requests), (again.Item1.Reused, again.Item2.Reused, handler.Requests));
    }

    [Fact]
    public async Task FailedRefreshKeepsCachedReferencesAndChangedIdentitiesDropThem()
    {
        var cache = Caches();
        var (grid, body) = Bootstraps(Serve(Grid, Body));
        await grid.BuildAsync([Round], cache.Grid, CancellationToken.None);
        await body.BuildAsync([Round], cache.Body, CancellationToken.None);

        // A wrong-sized grid image and an opaque body image are refused; the cached ones stay.
        var (badGrid, badBody) = Bootstraps(Serve(Encode(SKEncodedImageFormat.Png, 32, false), Grid));
        // refresh: true forces a new download even though the cache is fresh. The 32-pixel image
        // counts as one failure, with a single diagnostic mentioning dimensions.
        var refreshed = await badGrid.BuildAsync([Round], cache.Grid, CancellationToken.None, refresh: true);
        Assert.Equal(1, refreshed.Failed);
        Assert.Contains("dimensions", Assert.Single(refreshed.Diagnostics));
        Assert.Single(refreshed.References);
        var refreshedBodies = await badBody.BuildAsync([Round], cache.Body, CancellationToken.None, refresh: true);
        Assert.Equal((1, 1), (refreshedBodies.Failed, refreshedBodies.References.Count));
        // The refused body image left the cache file intact as well as the in-memory result.
        Assert.Single(MaskedReferenceBootstrap.LoadCache(cache.Body, [Round]));
        // A download that times out is one failure; the build still completes.
        var timedOut = await Bootstraps(new ServeHandler(_ => throw new TaskCanceledException())).Grid.BuildAsync([Round], cache.Grid, CancellationToken.None, refresh: true);
        // The exception thrown by the handler is reported as one failure, with the cached
        // reference still present, instead of escaping BuildAsync.
        Assert.Equal((1, 1), (timedOut.Failed, timedOut.References.Count));

        // Cached entries are tied to item identity: changing only the code, or only the calibre
        // for the masked cache, makes LoadCache return nothing for that item.
        Assert.Empty(ReferenceBootstrap.LoadCache(cache.Grid, [Round with { Code = "BT" }]));
        Assert.Empty(MaskedReferenceBootstrap.LoadCache(cache.Body, [Round with { Calibre = "7.62x39" }]));
    }

    [Fact]
    public async Task OnlyTheItemsOwnAssetUrlsAreFetchedAndTheIconBacksUpTheBaseImage()
    {
        var handler = Serve(Grid, null, Body);
        var (grid, body) = Bootstraps(handler);
        var cache = Caches();
        // The same file name on another host is refused before any request is made, so Requests
        // stays zero and no reference is built.
        var foreign = await grid.BuildAsync([Round with { GridImageUrl = "https://example.com/" + Id + "-grid-image.png" }], cache.Grid, CancellationToken.None);
        Assert.Equal((1, 0, 0), (foreign.Failed, foreign.References.Count, handler.Requests));

        // The base image answers 404 here, so the masked build falls back to the icon, which
        // serves the transparent Body bytes.
        var masked = await body.BuildAsync([Round], cache.Body, CancellationToken.None);
        Assert.Contains("-icon.webp", Assert.Single(masked.References).Source);
    }

    [Fact]
    public async Task ACacheFullOfNoLongerTrustedItemsMakesRoomForNewOnes()
    {
        var body = Bootstraps(Serve(Grid, Body)).Body;
        var cache = Caches();
        // Fills the masked cache with 1024 rounds whose ids are the numbers 1 to 1024 written as
        // 24 hex digits. None of them is in the next build's item list.
        await body.BuildAsync(Enumerable.Range(1, 1024).Select(i => Ammo(i.ToString("x24"))), cache.Body, CancellationToken.None);
        var built = await body.BuildAsync([Round], cache.Body, CancellationToken.None);
        // Round is still downloaded and stored, and LoadCache finds it afterwards.
        Assert.Equal(1, built.Downloaded);
        Assert.Single(MaskedReferenceBootstrap.LoadCache(cache.Body, [Round]));
    }
}
