/*
 * Builds and caches verified icon references for ammunition items by downloading each item's grid
 * image from one approved host, checking it, and turning it into recognizer features. BuildAsync
 * filters the caller's metadata through SelectTrusted, reuses fresh cache entries on disk,
 * downloads the rest up to four at a time, and writes the merged set back through SaveAsync.
 * LoadCache offers a read-only path that returns cached references for trusted items without any
 * network traffic. ReadCache and ValidCached reject any cache entry whose provenance string,
 * descriptor checksum or metadata no longer agree, so an edited entry drops out rather than
 * loading.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace StashLens.Recognition
{
    public sealed class ReferenceBootstrap
    {
        /// <summary>
        /// Public cap on one downloaded image. It is checked against the Content-Length header and
        /// again while streaming, because that header can be missing.
        /// </summary>
        public const int MaximumImageBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Applies to each single download through a linked token, not to the whole build.
        /// </summary>
        private static readonly TimeSpan DownloadTimeout = TimeSpan.FromSeconds(20);
        private const long MaximumCacheBytes = 32L * 1024 * 1024;
        private const int MaximumItems = 1024;
        private const int DescriptorLength = HybridRecognizer.FeatureLength;
        private static readonly TimeSpan CacheLifetime = TimeSpan.FromDays(7);
        /// <summary>
        /// Copies the recognizer's serializer options and turns indentation off, so the cache keeps
        /// the same naming rules but is written compact.
        /// </summary>
        private static readonly JsonSerializerOptions CacheJsonOptions = new(HybridRecognizer.JsonOptions)
        { WriteIndented = false };
        private readonly HttpClient _client;
        private readonly Func<byte[], PixelImage> _decode;

        /// <summary>
        /// The decode delegate turns raw image bytes into pixels. A null result is treated like a
        /// dimension mismatch and fails that item.
        /// </summary>
        public ReferenceBootstrap(HttpClient client, Func<byte[], PixelImage> decode)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _decode = decode ?? throw new ArgumentNullException(nameof(decode));
        }

        /// <summary>
        /// Returns cached references for trusted items whose stored identity still matches, without
        /// checking age, so entries older than the seven-day lifetime still load here. The
        /// reference is stamped with the cache entry's item id.
        /// </summary>
        public static IReadOnlyList<IconReference> LoadCache(string cachePath, IEnumerable<VerifiedAmmoItem> trustedItems)
        {
            var trusted = SelectTrusted(trustedItems, null);
            return [.. ReadCache(cachePath)
                .Where(record => trusted.TryGetValue(record.Item.ItemId, out var item) && SameIdentity(record.Item, item))
                .Select(record => record.Reference with
                {
                    ItemId = record.Item.ItemId,
                })];
        }

        public async Task<ReferenceBootstrapResult> BuildAsync(IEnumerable<VerifiedAmmoItem> trustedItems, string cachePath, CancellationToken cancellation, bool refresh = false)
        {
            cancellation.ThrowIfCancellationRequested();
            var diagnostics = new ConcurrentQueue<string>();
            // Metadata rejected here has already queued a diagnostic, so failed starts at that
            // count.
            var trusted = SelectTrusted(trustedItems, diagnostics);
            var records = new ConcurrentDictionary<string, CacheEntry>(
                ReadCache(cachePath).Select(record => new KeyValuePair<string, CacheEntry>(record.Item.ItemId, record)));
            int downloaded = 0, reused = 0, failed = diagnostics.Count;
            await Parallel.ForEachAsync(trusted.Values,
                new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cancellation },
                async (item, token) =>
                {
                    // A cache entry is only reused when its stored metadata matches the current
                    // item field by field, including the approved URL. Otherwise the item is
                    // treated as uncached.
                    var cached = records.TryGetValue(item.ItemId, out var existing) && SameIdentity(existing.Item, item)
                        ? existing
                        : null;
                    // Example: an entry fetched six days ago is reused without a request, and one
                    // fetched eight days ago is downloaded again. Passing refresh forces a
                    // download for every item.
                    if (!refresh && cached is not null && DateTimeOffset.UtcNow - cached.RetrievedAt <= CacheLifetime)
                    { Interlocked.Increment(ref reused); return; }
                    try
                    {
                        var fresh = await DownloadAsync(item, token);
                        // A successful download counts as reused when the image bytes, descriptor
                        // checksum and source string all match the cached copy. Because the source
                        // embeds the retrieval time, a re-fetched entry normally counts as
                        // downloaded.
                        var changed = cached is null
                            || !string.Equals(cached.EncodedSha256, fresh.EncodedSha256, StringComparison.Ordinal)
                            || !string.Equals(cached.DescriptorSha256, fresh.DescriptorSha256, StringComparison.Ordinal)
                            || !string.Equals(cached.Reference.Source, fresh.Reference.Source, StringComparison.Ordinal);
                        records[item.ItemId] = fresh;
                        if (changed) Interlocked.Increment(ref downloaded); else Interlocked.Increment(ref reused);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException || !token.IsCancellationRequested)
                    {
                        Interlocked.Increment(ref failed);
                        diagnostics.Enqueue(item.Code + ": " + exception.Message);
                        // On failure the previous entry stays in place, even a stale one. An item
                        // with no cached entry simply has no reference in the result.
                        if (cached is not null)
                        {
                            records[item.ItemId] = cached;
                            Interlocked.Increment(ref reused);
                        }
                    }
                });
            // Checked before saving, so a cancelled build never rewrites the cache file.
            cancellation.ThrowIfCancellationRequested();
            var saved = records.Values.OrderBy(record => record.Item.ItemId, StringComparer.Ordinal).ToArray();
            // Records still holds entries read from disk whose items are no longer trusted. When
            // together with the trusted items they pass the limit, those stale entries are dropped.
            if (saved.Length > MaximumItems) saved = [.. saved.Where(record => trusted.ContainsKey(record.Item.ItemId))];
            // This can only trigger if the trusted items alone exceed the limit, which
            // SelectTrusted already refuses.
            if (saved.Length > MaximumItems) throw new InvalidDataException("Verified reference cache exceeds the item limit");
            await SaveAsync(cachePath, saved, cancellation);
            // The result repeats the identity filter, so cached entries for items that are no
            // longer trusted are saved to disk but not returned. The counts and sorted diagnostics
            // describe this run only.
            return new ReferenceBootstrapResult(
                [.. saved
                    .Where(record => trusted.TryGetValue(record.Item.ItemId, out var item) && SameIdentity(record.Item, item))
                    .Select(record => record.Reference with
                {
                    ItemId = record.Item.ItemId,
                })],
                downloaded,
                reused,
                failed,
                [.. diagnostics.Order(StringComparer.Ordinal)]);
        }

        /// <summary>
        /// Downloads one grid image, validates it and turns it into a cache entry. Every rejection
        /// throws, and BuildAsync records it as a failure for that item.
        /// </summary>
        private async Task<CacheEntry> DownloadAsync(VerifiedAmmoItem item, CancellationToken cancellation)
        {
            if (!ApprovedUrl(item, out var url)) throw new InvalidDataException("Invalid grid-image identity URL");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(DownloadTimeout);
            using var response = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            // The request must end at exactly the approved URL. Any redirect changes RequestUri
            // and is refused.
            if (response.RequestMessage?.RequestUri is { } final && final != url) throw new InvalidDataException("Grid-image redirects are not accepted");
            var mediaType = response.Content.Headers.ContentType?.MediaType;
            // A missing content type is allowed, and only the listed image types or a generic
            // binary type pass.
            if (mediaType is not null and not "image/png" and not "image/webp" and not "image/jpeg"
                and not "application/octet-stream") throw new InvalidDataException("Grid-image response is not an image");
            if (response.Content.Headers.ContentLength is > MaximumImageBytes) throw new InvalidDataException("Grid-image response exceeds the size limit");
            byte[] bytes;
            await using (var stream = await response.Content.ReadAsStreamAsync(timeout.Token))
            using (var collected = new MemoryStream())
            {
                var buffer = new byte[81920];
                while (true)
                {
                    int read = await stream.ReadAsync(buffer, timeout.Token);
                    if (read == 0) break;
                    if (collected.Length + read > MaximumImageBytes) throw new InvalidDataException("Grid-image response exceeds the size limit");
                    collected.Write(buffer, 0, read);
                }
                // timeout.Token is rechecked after reading so a timeout that fires at the last
                // moment still fails the item.
                if (collected.Length == 0) throw new InvalidDataException("Empty grid image");
                timeout.Token.ThrowIfCancellationRequested();
                bytes = collected.ToArray();
            }
            var image = _decode(bytes);
            // Example: a pack of Width 2 must decode to 127 by 64 pixels. The crop then takes 125
            // by 62 pixels starting at (1,1). Height is fixed at 62 rows because ValidItem only
            // accepts Height 1.
            if (image is null || image.Width != item.Width*63 + 1 || image.Height != item.Height*63 + 1)
                throw new InvalidDataException("Grid-image dimensions do not match the metadata item");
            var icon = image.Crop(new System.Drawing.Rectangle(1, 1, item.Width*63 - 1, 62));
            float[] features = HybridRecognizer.IconFeatures(icon);
            // A mean absolute feature value below 0.02 is rejected as a blank or placeholder
            // image. ValidCached applies the same threshold when loading.
            if (!ValidFeatures(features) || features.Select(Math.Abs).Average() < 0.02)
                throw new InvalidDataException("Empty or placeholder grid-image content");
            float[] labelFeatures = HybridRecognizer.GlyphFeatures(icon);
            // Label features are kept only if at least one value is positive. Otherwise the
            // reference has no embedded label.
            float[]? embeddedLabel = labelFeatures.Any(value => value > 0f)
                ? labelFeatures
                : null;
            string hash = Convert.ToHexString(SHA256.HashData(bytes));
            var retrieved = DateTimeOffset.UtcNow;
            var reference = new IconReference(item.Code, item.Calibre, features,
                Source(item, hash, retrieved), true, embeddedLabel,
                item.IsPack ? "sealed-pack" : "loose-round", item.ItemId, null);
            return new CacheEntry(item, reference, hash, DescriptorHash(reference), retrieved);
        }

        /// <summary>
        /// Reads at most one more item than the limit, so an oversized sequence is refused without
        /// being fully enumerated. Null items are skipped.
        /// </summary>
        private static Dictionary<string, VerifiedAmmoItem> SelectTrusted(
            IEnumerable<VerifiedAmmoItem> items, ConcurrentQueue<string>? diagnostics)
        {
            ArgumentNullException.ThrowIfNull(items);
            var bounded = items.Take(MaximumItems + 1).ToArray();
            if (bounded.Length > MaximumItems) throw new InvalidDataException("Too many ammunition metadata items");
            var selected = new Dictionary<string, VerifiedAmmoItem>(StringComparer.Ordinal);
            // Duplicates of one id that are equal under the item type's default equality collapse
            // into one item. Conflicting duplicates reject the whole id with a single diagnostic.
            // The key is echoed only if it looks like a 24-character lowercase hex id.
            foreach (var group in bounded.Where(item => item is not null).GroupBy(item => item.ItemId))
            {
                var distinct = group.Distinct().ToArray();
                if (distinct.Length != 1 || !ValidItem(distinct[0]))
                    diagnostics?.Enqueue((Regex.IsMatch(group.Key ?? "", "^[a-f0-9]{24}$") ? group.Key : "invalid item")
                        + ": unsupported or conflicting grid-image metadata");
                else selected.Add(distinct[0].ItemId, distinct[0]);
            }
            return selected;
        }

        /// <summary>
        /// Accepts a loose round only with Width 1 and PackCount 0. A pack needs Width 1 or 2, a
        /// hex contents id and a count from 1 to 1000. Both need Height 1, bounded text fields,
        /// penetration from 0 to 1000, and an approved URL.
        /// </summary>
        private static bool ValidItem(VerifiedAmmoItem? item)
        {
            bool validCore = item is not null && Regex.IsMatch(item.ItemId ?? "", "^[a-f0-9]{24}$")
                && item.ContentsAmmoItemId is not null && !string.IsNullOrWhiteSpace(item.Code)
                && item.Code.Length <= 64 && !string.IsNullOrWhiteSpace(item.Calibre)
                && item.Calibre.Length <= 64 && !string.IsNullOrWhiteSpace(item.FullName)
                && item.FullName.Length <= 256 && item.Penetration is >= 0 and <= 1000 && item.Height == 1;
            bool validShape = validCore && (item!.IsPack
                ? item.Width is 1 or 2 && Regex.IsMatch(item.ContentsAmmoItemId!, "^[a-f0-9]{24}$")
                    && item.PackCount is >= 1 and <= 1000
                : item.Width == 1 && item.PackCount == 0);
            return validShape && ApprovedUrl(item!, out _);
        }

        /// <summary>
        /// Accepts only an https URL on port 443 for the fixed asset host, with no user info, query
        /// or fragment. The path must be exactly the item id followed by -grid-image and a png,
        /// webp or jpg extension. On false, url is null.
        /// </summary>
        private static bool ApprovedUrl(VerifiedAmmoItem item, out Uri url)
        {
            url = null!;
            if (!Uri.TryCreate(item.GridImageUrl, UriKind.Absolute, out var parsed)
                || parsed.Scheme != Uri.UriSchemeHttps || parsed.Port != 443
                || !parsed.Host.Equals("assets.tarkov.dev", StringComparison.OrdinalIgnoreCase)
                || parsed.UserInfo.Length != 0 || parsed.Query.Length != 0 || parsed.Fragment.Length != 0) return false;
            bool officialShape = new[] { ".png", ".webp", ".jpg" }
                .Any(extension => parsed.AbsolutePath.Equals(
                    "/" + item.ItemId + "-grid-image" + extension, StringComparison.Ordinal));
            if (!officialShape) return false;
            url = parsed;
            return true;
        }

        /// <summary>
        /// FullName and Penetration are not compared, so changes to those alone keep a cached
        /// entry.
        /// </summary>
        private static bool SameIdentity(VerifiedAmmoItem cached, VerifiedAmmoItem current) =>
            cached.ItemId == current.ItemId
            && cached.Code == current.Code
            && cached.Calibre == current.Calibre
            && cached.Width == current.Width
            && cached.Height == current.Height
            && cached.ContentsAmmoItemId == current.ContentsAmmoItemId
            && cached.PackCount == current.PackCount
            && ApprovedUrl(cached, out var cachedUrl)
            && ApprovedUrl(current, out var currentUrl)
            && cachedUrl == currentUrl;

        /// <summary>
        /// Provenance string stored on each reference. ValidCached rebuilds it from the entry's
        /// item, hash and time, so editing any of these invalidates the entry.
        /// </summary>
        private static string Source(VerifiedAmmoItem item, string hash, DateTimeOffset retrieved) =>
            $"tarkov.dev grid image; item_id={item.ItemId}; url={item.GridImageUrl}; encoded_sha256={hash}; retrieved_utc={retrieved:O}";

        /// <summary>
        /// Checksums only the descriptor fields the recognizer uses. The windowsNewlines flag gives
        /// a second form that ValidCached also accepts.
        /// </summary>
        private static string DescriptorHash(IconReference reference, bool windowsNewlines = false) =>
            DescriptorChecksums.Compute(new { reference.Code, reference.Calibre, reference.Features,
                reference.LabelFeatures, reference.Presentation },
                windowsNewlines);

        private static bool ValidFeatures(float[]? features) =>
            features is { Length: DescriptorLength }
            && features.All(float.IsFinite);

        /// <summary>
        /// Any missing, oversized, wrong-version, unreadable or malformed cache yields an empty
        /// list instead of an error, so the build simply downloads everything.
        /// </summary>
        private static IReadOnlyList<CacheEntry> ReadCache(string path)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists || info.Length > MaximumCacheBytes) return Array.Empty<CacheEntry>();
                using var stream = info.OpenRead();
                var document = JsonSerializer.Deserialize<CacheDocument>(stream, HybridRecognizer.JsonOptions);
                if (document?.Version != 1 || document.Items is null
                    || document.Items.Length > MaximumItems) return Array.Empty<CacheEntry>();
                // An item id that appears more than once among valid records drops all of its
                // copies, not just the extras.
                return document.Items
                    .Where(ValidCached)
                    .GroupBy(record => record.Item.ItemId)
                    .Where(group => group.Count() == 1)
                    .Select(group => group.Single())
                    .ToArray();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or JsonException or ArgumentException or NotSupportedException)
            { return Array.Empty<CacheEntry>(); }
        }

        /// <summary>
        /// Checks an entry read from disk against the same rules a fresh download meets. A
        /// retrieval time may lie at most five minutes in the future, and alternative calibre ids
        /// must be absent.
        /// </summary>
        private static bool ValidCached(CacheEntry record) =>
            record is not null && record.Item is not null
            && record.Reference is not null
            && ValidItem(record.Item)
            && Regex.IsMatch(record.EncodedSha256 ?? "", "^[A-F0-9]{64}$")
            && record.Reference.CalibreVerified
            && record.Reference.Presentation == (record.Item.IsPack ? "sealed-pack" : "loose-round")
            && record.Reference.Code == record.Item.Code
            && record.Reference.Calibre == record.Item.Calibre
            && (record.Reference.ItemId is null || record.Reference.ItemId == record.Item.ItemId)
            && record.Reference.CalibreAlternativeIds is null
            && ValidFeatures(record.Reference.Features)
            && record.Reference.Features.Select(Math.Abs).Average() >= 0.02
            && (record.Reference.LabelFeatures is null
                || record.Reference.LabelFeatures.Length == DescriptorLength
                    && record.Reference.LabelFeatures.All(float.IsFinite))
            && record.RetrievedAt <= DateTimeOffset.UtcNow.AddMinutes(5)
            && record.Reference.Source == Source(record.Item, record.EncodedSha256, record.RetrievedAt)
            && (record.DescriptorSha256 == DescriptorHash(record.Reference)
                || record.DescriptorSha256 == DescriptorHash(record.Reference, windowsNewlines: true));

        /// <summary>
        /// Writes to a uniquely named temporary file beside the target and checks its size before
        /// moving it over the old cache. An oversized or cancelled write therefore leaves the
        /// previous cache untouched.
        /// </summary>
        private static async Task SaveAsync(string path, CacheEntry[] records, CancellationToken cancellation)
        {
            string full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            string temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
                    await JsonSerializer.SerializeAsync(stream, new CacheDocument(1, records), CacheJsonOptions, cancellation);
                if (new FileInfo(temporary).Length > MaximumCacheBytes)
                    throw new InvalidDataException("Verified reference cache exceeds the size limit");
                cancellation.ThrowIfCancellationRequested();
                File.Move(temporary, full, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file no longer exists. This only removes
                // leftovers from a failed write.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Version 1 is the only document version ReadCache accepts.
        /// </summary>
        private sealed record CacheDocument(int Version, CacheEntry[] Items);
        /// <summary>
        /// EncodedSha256 hashes the raw downloaded bytes, and DescriptorSha256 hashes the derived
        /// descriptor fields. Both are checked on every load.
        /// </summary>
        private sealed record CacheEntry(VerifiedAmmoItem Item, IconReference Reference, string EncodedSha256,
            string DescriptorSha256, DateTimeOffset RetrievedAt);
    }
}
