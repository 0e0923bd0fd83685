/*
 * Checks for, downloads, verifies, installs and launches newer app builds kept under a data
 * folder's updates directory. A feed check fetches a small JSON manifest, validates it with Parse,
 * and keeps it only if its version is newer. DownloadAsync then streams the zip, checks its length
 * and SHA256, and extracts it into a fresh folder named from the version plus a GUID after vetting
 * every entry. Activate records the installed release in active.json, which TryRunActive later
 * reads to launch the newer executable, re-hashing it first through Executable. AppUpdateState
 * keeps a saved offer and up to three skip markers as files for each version.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.ComponentModel;

namespace StashLens.Recognition;

public static class AppUpdates
{
    public const string ExecutableFileName = "StashScanner.exe";
    public const string WebsiteFeedUrl = "https://updates.example/updates/windows-x64.json";
    private const string LegacyExecutableFileName = "StashLens.exe";
    public const long MaximumBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Orders two versions of the form major.minor.patch with an optional -preview.N suffix,
    /// returning negative, zero or positive like CompareTo. Any other form throws
    /// InvalidDataException, so callers also use it purely as a format check.
    /// </summary>
    public static int CompareVersions(string first, string second)
    {
        static int[] Parts(string value)
        {
            // Each part allows at most nine digits and no leading zeros, so int.Parse cannot
            // overflow. A missing preview number becomes int.MaxValue so a release sorts after its
            // previews: 1.2.0-preview.3 gives [1,2,0,3] and 1.2.0 gives [1,2,0,MaxValue], so the
            // preview compares as older.
            var match = Regex.Match(value ?? "",
                @"^(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})\.(0|[1-9][0-9]{0,8})(?:-preview\.(0|[1-9][0-9]{0,8}))?$");
            if (!match.Success) throw new InvalidDataException("Unsupported update version");
            return [int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value),
                int.Parse(match.Groups[3].Value), match.Groups[4].Success ? int.Parse(match.Groups[4].Value) : int.MaxValue];
        }

        var a = Parts(first);
        var b = Parts(second);
        // Both arrays always have four elements, so the loop compares part by part and the first
        // difference decides.
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return a[i].CompareTo(b[i]);
        return 0;
    }

    /// <summary>
    /// Accepts only absolute https URIs with no user info and no fragment; it is used both before
    /// requests and on the final response URI.
    /// </summary>
    private static Uri Https(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != "https"
            || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0)
            throw new InvalidDataException("Updates require an absolute HTTPS URL without embedded credentials");
        return uri;
    }

    /// <summary>
    /// Deserializes a manifest and checks the version format, the HTTPS URL, a 64-character hex
    /// SHA256, and a byte count from 1 to MaximumBytes. It does not require the version to be
    /// newer; callers check that.
    /// </summary>
    public static AppRelease Parse(string json, string current)
    {
        var release = JsonSerializer.Deserialize<AppRelease>(json)
            ?? throw new InvalidDataException("Empty update manifest");
        // The result is discarded; the call only throws if either version is malformed.
        _ = CompareVersions(release.Version, current);
        _ = Https(release.Url);
        if (release.Sha256 is null || !Regex.IsMatch(release.Sha256, "^[a-fA-F0-9]{64}$")
            || release.Bytes is < 1 or > MaximumBytes)
            throw new InvalidDataException("Invalid update size or SHA256");
        return release;
    }

    /// <summary>
    /// Builds the only package URL accepted for website releases; the version is format-checked
    /// before it is appended.
    /// </summary>
    public static string WebsitePackageUrl(string version)
    {
        _ = CompareVersions(version, "0.0.0");
        return "https://updates.example/downloads/StashScanner-Windows-x64.zip?v=" + version;
    }

    /// <summary>
    /// Round-trips the release through JSON so the same Parse checks apply to an object already in
    /// memory. It then also requires the release to be newer than current and to use exactly
    /// WebsitePackageUrl for its version.
    /// </summary>
    public static AppRelease ValidateWebsiteRelease(AppRelease release, string current)
    {
        Parse(JsonSerializer.Serialize(release), current);
        if (CompareVersions(release.Version, current) <= 0 || release.Url != WebsitePackageUrl(release.Version))
            throw new InvalidDataException("The release must be newer and use the StashScanner download.");
        return release;
    }

    /// <summary>
    /// Returns null when the feed has nothing newer; otherwise the release must also pass the
    /// website checks or this throws.
    /// </summary>
    public static async Task<AppRelease?> CheckWebsiteAsync(HttpClient client, string current, CancellationToken token)
    {
        var release = await CheckAsync(client, WebsiteFeedUrl, current, token).ConfigureAwait(false);
        return release is null ? null : ValidateWebsiteRelease(release, current);
    }

    /// <summary>
    /// The no-cache header asks caches to revalidate rather than serve a stored copy, and returning
    /// after headers lets callers stream and cap the body themselves.
    /// </summary>
    private static async Task<HttpResponseMessage> GetAsync(HttpClient client, string url, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Https(url));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        return await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
    }

    public static async Task<AppRelease?> CheckAsync(HttpClient client, string feed,
        string current, CancellationToken token)
    {
        using var response = await GetAsync(client, feed, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // Re-checks the URI of the request that produced the response, which HttpClient updates
        // when it follows redirects, so a final non-HTTPS address fails here.
        _ = Https(response.RequestMessage?.RequestUri?.AbsoluteUri ?? feed);
        using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var memory = new MemoryStream();
        var buffer = new byte[8192]; int read;
        while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
        {
            // Caps the manifest at 64 KiB while reading. For example, after 57344 bytes a further
            // 8192-byte read reaches exactly 65536 and is allowed, while any more throws.
            if (memory.Length + read > 64 * 1024) throw new InvalidDataException("Update manifest is too large");
            memory.Write(buffer, 0, read);
        }
        var release = Parse(System.Text.Encoding.UTF8.GetString(memory.ToArray()), current);
        // Same or older versions return null rather than throwing.
        return CompareVersions(release.Version, current) > 0 ? release : null;
    }

    /// <summary>
    /// Revalidates the release, streams the package to a uniquely named zip under
    /// dataFolder/updates, enforces the declared size and hash, and extracts it into a sibling
    /// folder of the same name. Returns the folder name and the extracted executable's hash. On
    /// failure the folder is removed, and the zip is deleted in every case.
    /// </summary>
    public static async Task<InstalledRelease> DownloadAsync(HttpClient client, AppRelease release, string dataFolder,
        string current, CancellationToken token, IProgress<double>? progress = null)
    {
        _ = Parse(JsonSerializer.Serialize(release), current);
        if (CompareVersions(release.Version, current) <= 0)
            throw new InvalidDataException("Update is not newer");
        var root = Path.Combine(dataFolder, "updates"); Directory.CreateDirectory(root);
        // The GUID suffix keeps repeated downloads of one version from colliding, and Executable
        // later requires exactly this version-plus-32-hex-digit shape.
        var name = release.Version + "-" + Guid.NewGuid().ToString("N");
        var target = Path.Combine(root, name);
        var download = target + ".zip";
        try
        {
            using (var response = await GetAsync(client, release.Url, token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                _ = Https(response.RequestMessage?.RequestUri?.AbsoluteUri ?? release.Url);
                // A missing Content-Length is accepted; the running byte count below still
                // enforces the size.
                if (response.Content.Headers.ContentLength is long announced && announced != release.Bytes)
                    throw new InvalidDataException("Update length differs from manifest");
                using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                // CreateNew throws rather than overwriting an existing file.
                using (var file = new FileStream(download, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                {
                    var buffer = new byte[81920]; long total = 0; int read;
                    while ((read = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                    {
                        total += read;
                        // Checked per chunk, so an oversized body stops as soon as it passes the
                        // declared size instead of being written in full.
                        if (total > release.Bytes) throw new InvalidDataException("Update exceeds declared size");
                        await file.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                        // Reports percent complete; for example, 5242880 of 10485760 bytes reports
                        // 50.
                        progress?.Report(total * 100.0 / release.Bytes);
                    }
                    // A body that ends early is rejected here, before hashing.
                    if (total != release.Bytes) throw new InvalidDataException("Update download is incomplete");
                }
            }
            // The hash is read back from the closed file on disk and compared case-insensitively
            // with the manifest's hex digest.
            using (var verify = File.OpenRead(download))
                if (!Convert.ToHexString(await SHA256.HashDataAsync(verify, token).ConfigureAwait(false))
                    .Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Update SHA256 verification failed");
            Extract(download, target, token);
            var exe = FindExecutable(target);
            // The executable's own hash is stored so Executable can detect later changes to the
            // installed file; the package hash is kept alongside it.
            return new InstalledRelease(release.Version, name,
                Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(exe))), release.Sha256);
        }
        catch
        {
            // Only the extraction folder is removed here; the zip is handled by finally.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            throw;
        }
        finally { if (File.Exists(download)) File.Delete(download); }
    }

    /// <summary>
    /// Makes two passes over the archive. The first vets every entry name, attribute and size and
    /// checks that required files are present, without writing anything. The second extracts, and
    /// the target folder is deleted if anything fails.
    /// </summary>
    public static void Extract(string archive, string target, CancellationToken token = default)
    {
        // The destination must be new, so files from a previous attempt are never mixed in.
        if (Directory.Exists(target)) throw new IOException("Update destination already exists");
        using (var zip = ZipFile.OpenRead(archive))
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            if (zip.Entries.Count > 5000) throw new InvalidDataException("Too many update entries");
            foreach (var entry in zip.Entries)
            {
                token.ThrowIfCancellationRequested();
                var normalized = entry.FullName.Replace('\\', '/');
                var parts = normalized.TrimEnd('/').Split('/');
                // Rejects absolute paths, empty, dot and dot-dot segments, colons, trailing dots
                // or spaces, and reserved device names such as NUL or COM1.txt. Paths that differ
                // only in case or a trailing slash count as duplicates.
                if (normalized.StartsWith('/') || parts.Any(s => s.Length == 0 || s is "." or ".."
                    || s.Contains(':') || s.EndsWith('.') || s.EndsWith(' ')
                    || Regex.IsMatch(s, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(?:\.|$)", RegexOptions.IgnoreCase))
                    || !paths.Add(normalized.TrimEnd('/')))
                    throw new InvalidDataException("Unsafe or duplicate update path");
                // Entries are also rejected when the high 16 bits of ExternalAttributes hold a
                // file-type field of 0xA000, or when the 0x400 bit is set.
                if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000
                    || (entry.ExternalAttributes & 0x400) != 0)
                    throw new InvalidDataException("Unsafe or duplicate update path");
                // checked makes an overflowing sum throw OverflowException. Uncompressed sizes are
                // limited to 128 MiB per entry and 512 MiB in total.
                total = checked(total + entry.Length);
                if (total > 512L * 1024 * 1024 || entry.Length > 128L * 1024 * 1024)
                    throw new InvalidDataException("Expanded update is too large");
            }
            // Exactly one of the two executable names must appear at the archive root; having both
            // or neither fails.
            if (paths.Contains(ExecutableFileName) == paths.Contains(LegacyExecutableFileName))
                throw new InvalidDataException("Update must contain one app executable");
            foreach (var required in new[] { "Assets/library.zip", "tessdata/eng.traineddata" })
                if (!paths.Contains(required))
                    throw new InvalidDataException("Update is missing " + required);
            Directory.CreateDirectory(target);
            try
            {
                foreach (var entry in zip.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    var relative = entry.FullName.Replace('\\', '/');
                    // Even after the name checks, each resolved path must lie strictly inside the
                    // target folder.
                    var output = Path.GetFullPath(Path.Combine(target, relative));
                    if (!output.StartsWith(Path.GetFullPath(target) + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Unsafe update destination");
                    // Names ending in a slash are directory entries; the parent folders of files
                    // are created as needed.
                    if (relative.EndsWith('/')) Directory.CreateDirectory(output);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                        entry.ExtractToFile(output);
                    }
                }
                using var exe = File.OpenRead(FindExecutable(target));
                // Checks only the two-byte MZ header of the chosen executable.
                if (exe.ReadByte() != 'M' || exe.ReadByte() != 'Z')
                    throw new InvalidDataException("Update does not contain a Windows executable");
            }
            catch { Directory.Delete(target, true); throw; }
        }
    }

    /// <summary>
    /// Returns the executable path only if the recorded folder name matches the version-plus-GUID
    /// pattern and the file's current SHA256 equals the recorded one.
    /// </summary>
    public static string Executable(string dataFolder, InstalledRelease release)
    {
        _ = CompareVersions(release.Version, "0.0.0");
        // The pattern allows only the escaped version text and 32 hex digits, so the stored
        // directory cannot carry separators or other path parts.
        if (release.Directory is null || !Regex.IsMatch(release.Directory,
            "^" + Regex.Escape(release.Version) + "-[a-f0-9]{32}$"))
            throw new InvalidDataException("Invalid installed update path");
        var exe = FindExecutable(Path.Combine(dataFolder, "updates", release.Directory));
        if (!Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(exe)))
            .Equals(release.ExeSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Installed executable changed or is missing");
        return exe;
    }

    /// <summary>
    /// Prefers ExecutableFileName when both names exist.
    /// </summary>
    private static string FindExecutable(string directory)
    {
        var preferred = Path.Combine(directory, ExecutableFileName);
        if (File.Exists(preferred)) return preferred;
        var legacy = Path.Combine(directory, LegacyExecutableFileName);
        if (File.Exists(legacy)) return legacy;
        throw new InvalidDataException("Installed executable is missing");
    }

    /// <summary>
    /// Writes a temp file and moves it over active.json, so a partially written file is never left
    /// as the active manifest.
    /// </summary>
    public static void Activate(string dataFolder, InstalledRelease release)
    {
        _ = Executable(dataFolder, release);
        var manifest = Path.Combine(dataFolder, "updates", "active.json");
        File.WriteAllText(manifest + ".tmp", JsonSerializer.Serialize(release));
        File.Move(manifest + ".tmp", manifest, true);
    }

    /// <summary>
    /// Returns an open handle with FileShare.None, so other opens of install.lock fail for as long
    /// as the caller keeps the stream. Disposing the stream releases it.
    /// </summary>
    public static FileStream LockInstallation(string dataFolder)
    {
        var directory = Path.Combine(dataFolder, "updates");
        Directory.CreateDirectory(directory);
        return new(Path.Combine(directory, "install.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Runs the candidate with --startup-check in its own folder and requires exit code 0 within 45
    /// seconds. A timeout or cancellation kills the process tree and rethrows.
    /// </summary>
    public static async Task PreflightAsync(string dataFolder, InstalledRelease release, CancellationToken token)
    {
        var exe = Executable(dataFolder, release);
        VerifyBinaryVersion(exe, release.Version);
        using var check = Process.Start(new ProcessStartInfo(exe, "--startup-check")
        { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) })
            ?? throw new IOException("Could not start the update check");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(45));
        try { await check.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
        catch { if (!check.HasExited) check.Kill(true); throw; }
        if (check.ExitCode != 0)
            throw new IOException("Downloaded app failed its startup check. Current version retained.");
    }

    private static void VerifyBinaryVersion(string exe, string expected)
    {
        // Build metadata after '+' is dropped, so 1.4.0+abc matches the manifest version 1.4.0.
        var actual = FileVersionInfo.GetVersionInfo(exe).ProductVersion?.Split('+')[0];
        if (actual != expected)
            throw new InvalidDataException("Downloaded executable version does not match its update manifest");
    }

    /// <summary>
    /// Launches the activated newer build and returns true when it is still running after 1.5
    /// seconds. A missing, older or invalid manifest, or a hash or version mismatch, returns false.
    /// </summary>
    public static bool TryRunActive(string dataFolder, string current)
    {
        var manifestPath = Path.Combine(dataFolder, "updates", "active.json");
        try
        {
            if (!File.Exists(manifestPath)) return false;
            var release = JsonSerializer.Deserialize<InstalledRelease>(File.ReadAllText(manifestPath));
            if (release is null || CompareVersions(release.Version, current) <= 0) return false;
            var exe = Executable(dataFolder, release);
            VerifyBinaryVersion(exe, release.Version);
            using var process = Process.Start(new ProcessStartInfo(exe)
            { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
            // A process that exits within 1.5 seconds counts as a failed start: active.json is
            // deleted, so later launches stay on the current version.
            if (process is null || process.WaitForExit(1500)) { File.Delete(manifestPath); return false; }
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException
            or UnauthorizedAccessException or Win32Exception or OverflowException)
        { return false; }
    }
}

/// <summary>
/// Per-version prompt state under updates/offers/version, made of a saved offer file and up to
/// MaximumSkips skip marker files.
/// </summary>
public sealed class AppUpdateState
{
    public const int MaximumSkips = 3;
    private readonly string _directory;
    private readonly string _version;
    private string OfferFile => Path.Combine(_directory, "offer.json");

    public AppUpdateState(string dataFolder, string version)
    {
        _ = AppUpdates.CompareVersions(version, "0.0.0");
        _version = version;
        _directory = Path.Combine(dataFolder, "updates", "offers", version);
    }

    /// <summary>
    /// Counts marker files not yet created; for example, with skip-1 present and skip-2 and skip-3
    /// absent, 2 remain.
    /// </summary>
    public int SkipsRemaining => Enumerable.Range(1, MaximumSkips)
        .Count(i => !File.Exists(SkipFile(i)));

    /// <summary>
    /// Claims the first free marker with CreateNew, so two concurrent callers cannot claim the same
    /// slot. An existing file moves on to the next index, and false means every slot is used.
    /// </summary>
    public bool TrySkip()
    {
        Directory.CreateDirectory(_directory);
        for (int index = 1; index <= MaximumSkips; index++)
        {
            var file = SkipFile(index);
            try
            {
                using var _ = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                return true;
            }
            catch (IOException) when (File.Exists(file))
            { }
        }
        return false;
    }

    public AppRelease? LoadOffer()
    {
        try
        {
            // Files over 64 KiB are ignored rather than read.
            if (!File.Exists(OfferFile) || new FileInfo(OfferFile).Length > 64 * 1024) return null;
            var release = AppUpdates.Parse(File.ReadAllText(OfferFile), _version);
            // A saved offer is returned only if it is still newer than this version and passes the
            // website URL check; read or validation failures yield null.
            return AppUpdates.ValidateWebsiteRelease(release, _version);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException
            or UnauthorizedAccessException)
        { return null; }
    }

    /// <summary>
    /// Null clears the saved offer. Otherwise the release is validated first and a uniquely named
    /// temp file is moved over offer.json; the finally block removes the temp file if the write or
    /// move fails.
    /// </summary>
    public void RememberOffer(AppRelease? release)
    {
        if (release is null)
        {
            if (File.Exists(OfferFile)) File.Delete(OfferFile);
            return;
        }
        AppUpdates.ValidateWebsiteRelease(release, _version);
        Directory.CreateDirectory(_directory);
        var temp = OfferFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(release));
            File.Move(temp, OfferFile, true);
        }
        finally { File.Delete(temp); }
    }

    private string SkipFile(int index) => Path.Combine(_directory, $"skip-{index}");
}
