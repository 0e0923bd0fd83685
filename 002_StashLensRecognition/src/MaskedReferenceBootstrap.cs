/*
 * Builds and keeps an on-disk JSON cache of masked icon references for single-slot ammunition
 * items, taken either from an extracted local image library with a checksummed manifest or
 * downloaded from a fixed HTTPS asset host. Both paths filter the caller's items through
 * SelectTrusted, then merge new CacheEntry records into those returned by ReadCache, keyed by item
 * id. SaveAsync writes the result back through a temporary file that is then moved into place. On
 * every load, ReadCache and ValidCached recheck each stored record's metadata, URL, hashes,
 * provenance string and timestamp, and drop any record that no longer agrees. Per-item failures
 * become counts and diagnostics rather than exceptions, and only references whose cached identity
 * still matches a trusted item are returned.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace StashLens.Recognition;

/// <summary>Conservatively resolves, downloads, and immutably caches transparent alpha references.
/// Previously downloaded records are reused until their seven-day expiry or until they no longer
/// match the trusted item metadata.</summary>
public sealed class MaskedReferenceBootstrap
{
    /// <summary>
    /// 2 MiB (2,097,152 bytes), enforced on local image files, on the declared Content-Length and
    /// again on the bytes actually streamed.
    /// </summary>
    public const int MaximumImageBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Used on both sides: a larger cache file is read as empty, and a larger serialized cache
    /// aborts the save.
    /// </summary>
    private const long MaximumCacheBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Bounds the trusted input list, the items read from the cache file and the records saved.
    /// </summary>
    private const int MaximumItems = 1024;
    private const long MaximumManifestBytes = 8 * 1024 * 1024;
    /// <summary>
    /// The manifest's sources.catalog value must equal this string exactly.
    /// </summary>
    private const string ApprovedCatalogUrl = "https://json.tarkov.dev/regular/items";
    /// <summary>
    /// Applied per URL attempt, so an item with two approved images may take up to twice this long.
    /// </summary>
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromDays(7);

    /// <summary>
    /// Used only for writing; reading uses HybridRecognizer.JsonOptions directly.
    /// </summary>
    private static readonly JsonSerializerOptions CacheJsonOptions = new(HybridRecognizer.JsonOptions) { WriteIndented = false };
    /// <summary>
    /// Lower bound for RetrievedAt in ValidCached, which also rejects timestamps more than five
    /// minutes in the future.
    /// </summary>
    private static readonly DateTimeOffset EarliestRetrieval = new(2020, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private readonly HttpClient _client;
    /// <summary>
    /// Turns encoded image bytes into an AlphaImage for both the local-import path and the download
    /// path.
    /// </summary>
    private readonly Func<byte[], AlphaImage> _decode;

    public MaskedReferenceBootstrap(HttpClient client, Func<byte[], AlphaImage> decode)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _decode = decode ?? throw new ArgumentNullException(nameof(decode));
    }

    /// <summary>
    /// Offline read: no network and no write. Records are filtered only by identity against the
    /// trusted items, so CacheLifetime is not applied here and records older than seven days are
    /// still returned.
    /// </summary>
    public static IReadOnlyList<MaskedIconReference> LoadCache(string cachePath, IEnumerable<VerifiedAmmoItem> trustedItems)
    {
        var trusted = SelectTrusted(trustedItems);
        return [.. ReadCache(cachePath).Where(record => trusted.TryGetValue(record.Item.ItemId, out var item) && SameIdentity(record, item)).Select(record => record.Reference)];
    }

    /// <summary>
    /// Imports images from a folder holding manifest.json and an icons subfolder, then saves the
    /// merged cache. It throws when nothing could be imported, which leaves the existing cache file
    /// unchanged.
    /// </summary>
    public async Task<MaskedReferenceBootstrapResult> ImportLocalAsync(
        string directory, IEnumerable<VerifiedAmmoItem> trustedItems, string cachePath, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var manifestPath = Path.Combine(directory, "manifest.json");
        if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > MaximumManifestBytes)
        {
            throw new InvalidDataException("Choose the extracted image library folder containing manifest.json and icons.");
        }

        // The hash covers the exact bytes that are parsed and is stored uppercase in every record
        // imported in this run.
        var manifestBytes = await File.ReadAllBytesAsync(manifestPath, cancellation);
        var manifestHash = Convert.ToHexString(SHA256.HashData(manifestBytes));
        using var document = JsonDocument.Parse(manifestBytes);
        var root = document.RootElement;
        // The manifest must have schemaVersion 1, a sources object whose catalog equals
        // ApprovedCatalogUrl, and a files array of at most 20,000 entries.
        if (!root.TryGetProperty("schemaVersion", out var schema) || !schema.TryGetInt32(out var version) || version != 1
            || !root.TryGetProperty("sources", out var sources) || sources.ValueKind != JsonValueKind.Object
            || !sources.TryGetProperty("catalog", out var catalog) || catalog.GetString() != ApprovedCatalogUrl
            || !root.TryGetProperty("files", out var files) || files.ValueKind != JsonValueKind.Array || files.GetArrayLength() > 20_000)
        {
            throw new InvalidDataException("Unsupported image library identity/provenance format.");
        }

        var diagnostics = new ConcurrentQueue<string>();
        // Packs are excluded from local import, and conflicting or invalid metadata is reported
        // through diagnostics.
        var trusted = SelectTrusted(trustedItems.Where(item => !item.IsPack), diagnostics);
        // Existing records are kept; an import overwrites only the ids it succeeds for.
        var records = ReadCache(cachePath).ToDictionary(r => r.Item.ItemId, StringComparer.Ordinal);
        // Entries are grouped by path instead of taking the first match, so a path listed twice
        // becomes an array longer than one and is rejected below. Entries without a string path
        // are ignored.
        var entries = files.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.Object && e.TryGetProperty("path", out var p) && p.ValueKind == JsonValueKind.String)
            .GroupBy(e => e.GetProperty("path").GetString()!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);

        var imported = 0;
        var failed = 0;
        foreach (var item in trusted.Values)
        {
            cancellation.ThrowIfCancellationRequested();
            // Only the exact icons/<id>.png entry is considered; an item with no entry is skipped
            // without counting as a failure.
            var path = "icons/" + item.ItemId + ".png";
            if (!entries.TryGetValue(path, out var matches)) continue;
            try
            {
                if (matches.Length != 1) throw new InvalidDataException("Duplicate image identity");
                var entry = matches[0];
                // The entry's source must be this item's own base-image URL (ApprovedUrl with kind
                // base-image, and present among its approved images), and sha256 must be 64 hex
                // digits in either case.
                if (!entry.TryGetProperty("source", out var src) || src.ValueKind != JsonValueKind.String
                    || !ApprovedUrl(item.ItemId, src.GetString() ?? "", "base-image", out var approved)
                    || !ApprovedImages(item).Any(a => a == approved)
                    || !entry.TryGetProperty("sha256", out var hashElement) || hashElement.ValueKind != JsonValueKind.String
                    || !Regex.IsMatch(hashElement.GetString() ?? "", "^[a-fA-F0-9]{64}$"))
                {
                    throw new InvalidDataException("Image identity does not match trusted metadata");
                }
                // ItemId already matched the 24-lowercase-hex pattern in ValidItem, so this path
                // cannot leave the icons folder.
                var file = Path.Combine(directory, "icons", item.ItemId + ".png");
                if (!File.Exists(file) || new FileInfo(file).Length > MaximumImageBytes) throw new InvalidDataException("Image file missing or oversized");
                var bytes = await File.ReadAllBytesAsync(file, cancellation);
                var encoded = Convert.ToHexString(SHA256.HashData(bytes));
                // Compared case-insensitively because the manifest may use lowercase; the stored
                // value stays uppercase, which ValidCached requires.
                if (!encoded.Equals(hashElement.GetString(), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Image checksum mismatch");
                var retrieved = DateTimeOffset.UtcNow;
                // Passing manifestHash adds the local suffix to the source string, and the
                // CacheEntry below stores the same hash so ValidCached can rebuild that exact
                // string.
                var reference = MaskedIconMatcher.Create(item, _decode(bytes), Source(item.ItemId, approved!.AbsoluteUri, encoded, retrieved, manifestHash));
                records[item.ItemId] = new CacheEntry(item, approved.AbsoluteUri, reference, encoded, DescriptorHash(reference), retrieved, manifestHash);
                imported++;
            }
            catch (Exception exception) when (!cancellation.IsCancellationRequested && ExpectedFailure(exception)) { failed++; diagnostics.Enqueue($"{item.ItemId}: local image rejected ({exception.GetType().Name})"); }
        }
        // This throw comes before SaveAsync, so a folder with no usable images never rewrites the
        // cache.
        if (imported == 0) throw new InvalidDataException("No valid exact-ID bullet images were imported; existing references were preserved.");
        // Pruning happens only when over the limit and removes ids outside the trusted set, which
        // here also drops pack records.
        if (records.Count > MaximumItems) foreach (var id in records.Keys.Where(id => !trusted.ContainsKey(id)).ToArray()) records.Remove(id);
        if (records.Count > MaximumItems) throw new InvalidDataException("Masked reference cache exceeds the item limit.");
        cancellation.ThrowIfCancellationRequested();
        // Ordinal ordering by id keeps the file contents stable across runs.
        await SaveAsync(cachePath, records.Values.OrderBy(r => r.Item.ItemId, StringComparer.Ordinal).ToArray(), cancellation);
        var results = records.Values.Where(r => trusted.TryGetValue(r.Item.ItemId, out var item) && SameIdentity(r, item)).Select(r => r.Reference).ToArray();
        // Every returned reference that was not imported in this run counts as reused; for
        // example, 10 returned with 3 imported reports 7 reused.
        return new MaskedReferenceBootstrapResult(results, imported, results.Length - imported, failed, diagnostics.ToArray());
    }

    /// <summary>
    /// Refreshes the cache from the asset host. Records matching current metadata and under seven
    /// days old are reused unless refresh is set. Records for items no longer trusted stay in the
    /// file but are not returned, unless keeping them would pass the cache's item limit.
    /// </summary>
    public async Task<MaskedReferenceBootstrapResult> BuildAsync(IEnumerable<VerifiedAmmoItem> trustedItems, string cachePath, CancellationToken cancellation, bool refresh = false)
    {
        cancellation.ThrowIfCancellationRequested();
        var diagnostics = new ConcurrentQueue<string>();
        var trusted = SelectTrusted(trustedItems, diagnostics);
        // ReadCache has already removed duplicate ids, so building the dictionary cannot hit a
        // duplicate key; a concurrent dictionary is needed because parallel workers write to it.
        var records = new ConcurrentDictionary<string, CacheEntry>(ReadCache(cachePath).Select(record => new KeyValuePair<string, CacheEntry>(record.Item.ItemId, record)));
        var downloaded = 0;
        var reused = 0;
        // Starts at the number of metadata rejections from SelectTrusted, so those count as
        // failures too.
        var failed = diagnostics.Count;
        // Up to four items are processed at once; cancelling the caller's token stops the loop.
        await Parallel.ForEachAsync(trusted.Values, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = cancellation }, async (item, token) =>
        {
            records.TryGetValue(item.ItemId, out var cached);
            var matchingPrevious = cached is not null && SameIdentity(cached, item);
            // Example: a matching record fetched six days ago is reused, while one fetched eight
            // days ago, or any record when refresh is set, is downloaded again.
            if (!refresh && matchingPrevious && DateTimeOffset.UtcNow - cached!.RetrievedAt <= CacheLifetime)
            {
                // Replacing Item takes in metadata that SameIdentity does not compare, such as
                // FullName and Penetration, without downloading again.
                records[item.ItemId] = cached with { Item = item };
                Interlocked.Increment(ref reused);
                return;
            }
            try
            {
                // On failure nothing is written, so any previous record for this id stays in
                // records and in the saved file.
                records[item.ItemId] = await DownloadAsync(item, token);
                Interlocked.Increment(ref downloaded);
            }
            catch (Exception exception) when (!token.IsCancellationRequested && ExpectedFailure(exception))
            {
                Interlocked.Increment(ref failed);
                diagnostics.Enqueue($"{item.ItemId}: alpha reference unavailable ({exception.GetType().Name})");
                // A failed refresh of a still-matching record counts as both failed and reused,
                // because the old reference is still returned.
                if (matchingPrevious) Interlocked.Increment(ref reused);
            }
        });
        cancellation.ThrowIfCancellationRequested();
        var saved = records.Values.OrderBy(record => record.Item.ItemId, StringComparer.Ordinal).ToArray();
        // Untrusted ids are dropped only when keeping them would exceed MaximumItems.
        if (saved.Length > MaximumItems) saved = [.. saved.Where(record => trusted.ContainsKey(record.Item.ItemId))];
        if (saved.Length > MaximumItems) throw new InvalidDataException("Masked reference cache exceeds the item limit");
        await SaveAsync(cachePath, saved, cancellation);
        // Diagnostics are sorted because parallel workers enqueue them in no fixed order.
        return new MaskedReferenceBootstrapResult(saved.Where(record => trusted.TryGetValue(record.Item.ItemId, out var item) && SameIdentity(record, item)).Select(record => record.Reference).ToArray(),
            downloaded, reused, failed, diagnostics.Order(StringComparer.Ordinal).ToArray());
    }


    /// <summary>
    /// Tries the base image first, then the icon, in ApprovedImages order, and returns the first
    /// one that passes every check. Otherwise it throws, with the last expected failure as the
    /// inner exception.
    /// </summary>
    private async Task<CacheEntry> DownloadAsync(VerifiedAmmoItem item, CancellationToken cancellation)
    {
        Exception? lastFailure = null;
        foreach (var url in ApprovedImages(item))
        {
            cancellation.ThrowIfCancellationRequested();
            try { return await DownloadImageAsync(item, url, cancellation); }
            catch (Exception exception) when (!cancellation.IsCancellationRequested && ExpectedFailure(exception)) { lastFailure = exception; }
        }
        throw new InvalidDataException("No valid transparent image is available for this item", lastFailure);
    }

    private async Task<CacheEntry> DownloadImageAsync(VerifiedAmmoItem item, Uri url, CancellationToken cancellation)
    {
        // Linking the tokens lets either the caller's cancellation or the 20-second timeout end
        // the request and the body reads.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(DownloadTimeout);
        // Reading only the headers first lets the status, redirect, content-type and length checks
        // run before any body is buffered.
        using var response = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        var final = response.RequestMessage?.RequestUri;
        // A final request URI that differs from the one requested, as after a followed redirect,
        // is rejected.
        if (final is not null && final != url) throw new InvalidDataException("Alpha-image redirects are not accepted");
        var contentType = response.Content.Headers.ContentType?.MediaType;
        // A missing content type is allowed, and so is one of the four listed media types.
        if (contentType is not null and not ("image/png" or "image/webp" or "image/jpeg" or "application/octet-stream"))
        {
            throw new InvalidDataException("Alpha-image response is not an image");
        }
        // A missing Content-Length passes this check; the read loop below still enforces the
        // limit.
        if (response.Content.Headers.ContentLength > MaximumImageBytes)
        {
            throw new InvalidDataException("Alpha-image response exceeds the size limit");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var bytes = new MemoryStream();
        var buffer = new byte[81920];
        while (true)
        {
            var count = await stream.ReadAsync(buffer, timeout.Token);
            if (count == 0) break;
            // Example: after 2,015,232 bytes, another 81,920-byte chunk would total 2,097,152 and
            // is accepted, but any further byte throws.
            if (bytes.Length + count > MaximumImageBytes) throw new InvalidDataException("Alpha-image response exceeds the size limit");
            bytes.Write(buffer, 0, count);
        }
        if (bytes.Length == 0) throw new InvalidDataException("Empty alpha image");
        // Catches a timeout that fired after the final read returned.
        timeout.Token.ThrowIfCancellationRequested();

        var payload = bytes.ToArray();
        var image = _decode(payload);
        // The decoded image must be exactly SourceDimension square, matching a one-slot canvas.
        if (image is null || image.Width != MaskedIconMatcher.SourceDimension || image.Height != MaskedIconMatcher.SourceDimension) throw new InvalidDataException("Alpha-image dimensions do not match the one-slot item canvas");
        var hash = Convert.ToHexString(SHA256.HashData(payload));
        var retrieved = DateTimeOffset.UtcNow;
        var source = Source(item.ItemId, url.AbsoluteUri, hash, retrieved);
        var reference = MaskedIconMatcher.Create(item, image, source);
        // Only descriptors that ValidCached would later accept are stored.
        if (!MaskedIconMatcher.IsValid(reference)) throw new InvalidDataException("Invalid alpha descriptor");
        // No manifest hash is passed, so the source string and the record both lack the local
        // suffix.
        return new CacheEntry(item, url.AbsoluteUri, reference, hash, DescriptorHash(reference), retrieved);
    }

    /// <summary>
    /// Returns valid items keyed by id and reports every id whose entries disagree or fail
    /// ValidItem.
    /// </summary>
    private static Dictionary<string, VerifiedAmmoItem> SelectTrusted(IEnumerable<VerifiedAmmoItem> items, ConcurrentQueue<string>? diagnostics = null)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Taking one extra item detects an oversized input without enumerating the rest of it.
        var bounded = items.Take(MaximumItems + 1).ToArray();
        if (bounded.Length > MaximumItems) throw new InvalidDataException("Too many ammunition metadata items");
        var result = new Dictionary<string, VerifiedAmmoItem>(StringComparer.Ordinal);
        // Identical (id,url,slots) replicas are duplicate data, not alternative identities.
        foreach (var group in bounded.Where(item => item is not null).GroupBy(item => item!.ItemId))
        {
            var replicas = group.Distinct().ToArray();
            // The id is shown only when it has the valid 24-hex form; otherwise the diagnostic
            // says invalid item.
            if (replicas.Length != 1 || !ValidItem(replicas[0])) diagnostics?.Enqueue((Regex.IsMatch(group.Key ?? "", "^[a-f0-9]{24}$") ? group.Key : "invalid item") + ": unsupported or conflicting alpha-image metadata");
            else result.Add(replicas[0].ItemId, replicas[0]);
        }

        return result;
    }

    /// <summary>
    /// Requires a 24-character lowercase hex id, non-blank Code and Calibre of at most 64
    /// characters, a FullName of at most 256, Penetration from 0 to 300, and a 1×1 size. Each image
    /// URL must be non-null and either empty or approved for its own kind, with at least one
    /// approved URL in total.
    /// </summary>
    private static bool ValidItem(VerifiedAmmoItem? item) =>
        item is not null && !string.IsNullOrEmpty(item.ItemId) && Regex.IsMatch(item.ItemId, "^[a-f0-9]{24}$") && !string.IsNullOrWhiteSpace(item.Code) && item.Code.Length <= 64 && !string.IsNullOrWhiteSpace(item.Calibre) && item.Calibre.Length <= 64
        && !string.IsNullOrWhiteSpace(item.FullName) && item.FullName.Length <= 256 && item.Penetration is >= 0 and <= 300
        && item.Width == 1 && item.Height == 1 && item.BaseImageUrl is not null && item.IconImageUrl is not null
        && (item.BaseImageUrl is { Length: 0 } || ApprovedUrl(item.ItemId, item.BaseImageUrl, "base-image", out _))
        && (item.IconImageUrl is { Length: 0 } || ApprovedUrl(item.ItemId, item.IconImageUrl, "icon", out _))
        && ApprovedImages(item).Any();

    /// <summary>
    /// The order here, base image before icon, sets the download priority.
    /// </summary>
    private static IEnumerable<Uri> ApprovedImages(VerifiedAmmoItem item)
    {
        if (ApprovedUrl(item.ItemId, item.BaseImageUrl, "base-image", out var baseImage)) yield return baseImage!;
        if (ApprovedUrl(item.ItemId, item.IconImageUrl, "icon", out var icon)) yield return icon!;
    }

    /// <summary>
    /// Accepts only HTTPS on port 443 to the fixed asset host, with no user info, query or
    /// fragment, and a path that is exactly /&lt;id&gt;-&lt;kind&gt; followed by .png, .webp or
    /// .jpg. A URL for another item or kind fails.
    /// </summary>
    private static bool ApprovedUrl(string id, string? value, string kind, out Uri? url)
    {
        url = null;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var parsed) || parsed.Scheme != Uri.UriSchemeHttps || parsed.Port != 443
            || !parsed.Host.Equals("assets.tarkov.dev", StringComparison.OrdinalIgnoreCase)
            || parsed.UserInfo.Length != 0 || parsed.Query.Length != 0 || parsed.Fragment.Length != 0) return false;
        if (!new[] { ".png", ".webp", ".jpg" }.Any(extension => parsed.AbsolutePath.Equals($"/{id}-{kind}{extension}", StringComparison.Ordinal))) return false;
        url = parsed;
        return true;
    }

    /// <summary>
    /// A change to the item's approved URLs invalidates a record even when id, code, calibre and
    /// size are unchanged.
    /// </summary>
    private static bool SameIdentity(CacheEntry cached, VerifiedAmmoItem current) => cached.Item.ItemId == current.ItemId
        && cached.Item.Code == current.Code && cached.Item.Calibre == current.Calibre && cached.Item.Width == current.Width && cached.Item.Height == current.Height
        && Uri.TryCreate(cached.AssetUrl, UriKind.Absolute, out var asset) && ApprovedImages(current).Any(url => url == asset);

    /// <summary>
    /// ValidCached rebuilds this string and requires exact equality, so any change to this format
    /// makes existing cache records invalid. The O format round-trips the timestamp.
    /// </summary>
    private static string Source(string itemId, string url, string hash, DateTimeOffset retrieved, string? localManifestSha256 = null) =>
        $"tarkov.dev alpha image; item_id={itemId}; url={url}; encoded_sha256={hash}; retrieved_utc={retrieved:O}" +
        (localManifestSha256 is null ? "" : $"; local_manifest_sha256={localManifestSha256}; input=checksum-verified-normalized-PNG");
    /// <summary>
    /// Hashes the descriptor fields; a hash computed with Windows newlines is also accepted when
    /// reading.
    /// </summary>
    private static string DescriptorHash(MaskedIconReference reference, bool windowsNewlines = false) => DescriptorChecksums.Compute(
        (reference.ItemId, reference.Code, reference.Calibre, reference.BodyRgb, reference.OpaqueMask, reference.Version), windowsNewlines);

    /// <summary>
    /// Any read or parse failure yields an empty list, which callers treat as having no cache.
    /// </summary>
    private static IReadOnlyList<CacheEntry> ReadCache(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // A missing or oversized cache file is treated as empty.
            if (!info.Exists || info.Length > MaximumCacheBytes) return Array.Empty<CacheEntry>();
            using var stream = info.OpenRead();
            var cache = JsonSerializer.Deserialize<CacheDocument>(stream, HybridRecognizer.JsonOptions);
            // Only version 1 with at most MaximumItems entries is read.
            if (cache?.Version != 1 || cache.Items is null || cache.Items.Length > MaximumItems) return Array.Empty<CacheEntry>();
            // Duplicate identities are ambiguous for an immutable exact-match cache,
            // so none of them is usable.
            return cache.Items.Where(ValidCached).GroupBy(record => record.Item.ItemId)
                .Where(group => group.Count() == 1).Select(group => group.Single()).ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException)
        {
            return Array.Empty<CacheEntry>();
        }
    }

    /// <summary>
    /// Checks that a stored record is consistent with itself: a valid item matching its own asset
    /// URL, an uppercase 64-hex encoded hash, reference fields equal to the item's, a plausible
    /// retrieval time, a rebuilt source string that matches exactly, and a descriptor hash in
    /// either newline form.
    /// </summary>
    private static bool ValidCached(CacheEntry record) => record is
    { Item: not null, Reference: not null, EncodedSha256: { } hash } && ValidItem(record.Item) && SameIdentity(record, record.Item)
        && Regex.IsMatch(hash, "^[A-F0-9]{64}$") && record.Reference.ItemId == record.Item.ItemId
        && record.Reference.Code == record.Item.Code && record.Reference.Calibre == record.Item.Calibre && MaskedIconMatcher.IsValid(record.Reference)
        && record.RetrievedAt >= EarliestRetrieval && record.RetrievedAt <= DateTimeOffset.UtcNow.AddMinutes(5)
        && (record.LocalManifestSha256 is null || Regex.IsMatch(record.LocalManifestSha256, "^[A-F0-9]{64}$"))
        && record.Reference.Source == Source(record.Item.ItemId, record.AssetUrl, record.EncodedSha256, record.RetrievedAt, record.LocalManifestSha256)
        && record.DescriptorSha256 is { } descriptorHash && (descriptorHash == DescriptorHash(record.Reference) || descriptorHash == DescriptorHash(record.Reference, true));

    /// <summary>
    /// Only these exception types become per-item failures; any other type propagates out of
    /// ImportLocalAsync and BuildAsync.
    /// </summary>
    private static bool ExpectedFailure(Exception exception) => exception is HttpRequestException or IOException or InvalidDataException
        or OperationCanceledException or ArgumentException or NotSupportedException or FormatException or InvalidOperationException;

    /// <summary>
    /// Writes to a unique temporary file beside the target and moves it over the target only after
    /// the size and cancellation checks pass. The finally block deletes the temporary file if it is
    /// still there.
    /// </summary>
    private static async Task SaveAsync(string path, CacheEntry[] records, CancellationToken cancellation)
    {
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // The random suffix combined with FileMode.CreateNew means concurrent saves never write to
        // the same temporary file.
        var temporary = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, new CacheDocument(1, records), CacheJsonOptions, cancellation);
            }
            if (new FileInfo(temporary).Length > MaximumCacheBytes) throw new InvalidDataException("Masked reference cache exceeds the size limit");
            cancellation.ThrowIfCancellationRequested();
            File.Move(temporary, full, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private sealed record CacheDocument(int Version, CacheEntry[] Items);
    /// <summary>
    /// LocalManifestSha256 is set only for locally imported records and stays null for downloaded
    /// ones.
    /// </summary>
    private sealed record CacheEntry(VerifiedAmmoItem Item, string AssetUrl, MaskedIconReference Reference,
        string EncodedSha256, string DescriptorSha256, DateTimeOffset RetrievedAt, string? LocalManifestSha256 = null);
}
