/*
 * Drives AppUpdates against a fake website built per test. Package zips named entries in memory,
 * Release describes them with their lowercase SHA-256 hex and length, and Website serves that
 * record at the feed URL and the bytes at its package URL. Every download goes into a fresh temp
 * data folder. The first test follows check, download, preflight and activation; the rest show the
 * feed, the package and an installed copy being refused, with nothing left under updates after a
 * failed download.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using StashLens.Recognition;

namespace StashLens.Tests;

public sealed class AppUpdateTests
{
    const string Current = "1.0.0", Next = "1.1.0";
    /// <summary>
    /// Starts with the bytes MZ; the not-mz case swaps in bytes that do not.
    /// </summary>
    static readonly byte[] Exe = [.. "MZ"u8, 1, 2, 3];

    /// <summary>
    /// The attributes are applied only to an entry named link.
    /// </summary>
    static byte[] Package(IEnumerable<(string Name, byte[] Data)> entries, int attributes = 0)
    {
        using var memory = new MemoryStream();
        // The inner using closes the archive, which writes its central directory, before the
        // stream is copied out.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            foreach (var (name, data) in entries)
            {
                var entry = zip.CreateEntry(name);
                if (name == "link") entry.ExternalAttributes = attributes;
                using var stream = entry.Open();
                stream.Write(data);
            }
        return memory.ToArray();
    }

    /// <summary>
    /// The smallest accepted package: the executable, an Assets library zip and the English trained
    /// data.
    /// </summary>
    static (string Name, byte[] Data)[] Contents(string exeName = AppUpdates.ExecutableFileName, byte[]? exe = null) =>
        [(exeName, exe ?? Exe), ("Assets/library.zip", [1]), ("tessdata/eng.traineddata", [2])];

    static AppRelease Release(byte[] package, string version = Next) =>
        new(version, AppUpdates.WebsitePackageUrl(version), Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(), package.Length);

    /// <summary>Answers the website feed with <paramref name="feed"/> and the package URL with <paramref name="package"/>.</summary>
    static HttpClient Website(AppRelease feed, byte[] package) => new(new ServeHandler(request =>
        request.RequestUri!.AbsoluteUri == AppUpdates.WebsiteFeedUrl ? ServeHandler.Ok(JsonSerializer.Serialize(feed))
        : request.RequestUri.AbsoluteUri == feed.Url ? new(HttpStatusCode.OK) { Content = new ByteArrayContent(package) }
        : new(HttpStatusCode.NotFound)));

    /// <summary>
    /// A new folder on each call, so no test sees another test's files.
    /// </summary>
    static string DataFolder() => Path.Combine(Path.GetTempPath(), "stashlens-update-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task UpdateIsCheckedDownloadedVerifiedAndActivated()
    {
        var package = Package(Contents());
        using var client = Website(Release(package), package);
        var data = DataFolder();

        var release = await AppUpdates.CheckWebsiteAsync(client, Current, CancellationToken.None);
        Assert.Equal(Next, release!.Version);
        var installed = await AppUpdates.DownloadAsync(client, release, data, Current, CancellationToken.None);
        var exe = AppUpdates.Executable(data, installed);
        // The package is extracted under updates, in the directory named by the installed record.
        Assert.Equal(Path.Combine(data, "updates", installed.Directory, AppUpdates.ExecutableFileName), exe);
        Assert.Equal(Exe, File.ReadAllBytes(exe));
        Assert.True(File.Exists(Path.Combine(data, "updates", installed.Directory, "tessdata", "eng.traineddata")));
        // No loose files are left directly in updates, only the extracted directory.
        Assert.Empty(Directory.GetFiles(Path.Combine(data, "updates")));

        // The test executable carries no 1.1.0 product version, so preflight refuses it before running it.
        var preflight = await Assert.ThrowsAsync<InvalidDataException>(() => AppUpdates.PreflightAsync(data, installed, CancellationToken.None));
        Assert.Contains("version does not match", preflight.Message);

        // Activation records the installed release in updates/active.json.
        AppUpdates.Activate(data, installed);
        var active = JsonSerializer.Deserialize<InstalledRelease>(File.ReadAllText(Path.Combine(data, "updates", "active.json")));
        Assert.Equal(installed, active);
        Assert.False(AppUpdates.TryRunActive(data, Next));
        Assert.False(AppUpdates.TryRunActive(data, Current));
    }

    [Fact]
    public async Task CheckOffersOnlyANewerReleaseOfTheWebsitePackage()
    {
        var package = Package(Contents());
        // A feed for the running version offers nothing.
        using (var same = Website(Release(package, Current), package))
            Assert.Null(await AppUpdates.CheckWebsiteAsync(same, Current, CancellationToken.None));
        // Each feed must fail the check: one has a URL other than the website package URL for the
        // version, one has a different form of that URL with a query, and one has a
        // three-character hash.
        foreach (var feed in new[] { Release(package) with { Url = "https://elsewhere.example/app.zip" },
            Release(package) with { Url = "http://updates.example/downloads/StashScanner-Windows-x64.zip?v=" + Next },
            Release(package) with { Sha256 = "abc" } })
        {
            using var client = Website(feed, package);
            await Assert.ThrowsAsync<InvalidDataException>(() => AppUpdates.CheckWebsiteAsync(client, Current, CancellationToken.None));
        }
    }

    [Fact]
    public async Task DownloadRefusesAPackageThatDoesNotMatchTheFeed()
    {
        var package = Package(Contents());
        var other = Package(Contents(exe: [.. "MZ"u8, 9, 9, 9]));
        // The two packages have the same length but different bytes, so only the hash check can
        // catch the first feed; the second feed has the right hash but a length one byte off.
        Assert.Equal(package.Length, other.Length);
        foreach (var feed in new[] { Release(other), Release(package) with { Bytes = package.Length + 1 } })
        {
            using var client = Website(feed, package);
            var data = DataFolder();
            await Assert.ThrowsAsync<InvalidDataException>(() => AppUpdates.DownloadAsync(client, feed, data, Current, CancellationToken.None));
            // A refused download leaves the updates folder empty.
            Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(data, "updates")));
        }
    }

    [Theory]
    [InlineData("../escape.txt")]
    [InlineData("tessdata/eng.traineddata")]
    [InlineData("StashLens.exe")]
    [InlineData("not-mz")]
    [InlineData("link")]
    public async Task DownloadRefusesUnsafeOrIncompletePackages(string fault)
    {
        // The missing trained data and the non-MZ executable cases change the standard entries;
        // every other fault adds one entry of that name holding a single byte.
        var contents = fault switch
        {
            "tessdata/eng.traineddata" => Contents().Where(e => e.Name != fault),
            "not-mz" => Contents(exe: [0x7F, (byte)'E', (byte)'L', (byte)'F']),
            _ => Contents().Append((fault, [0])),
        };
        // 0xA1FF in the Unix mode bits is a symbolic link.
        var package = Package(contents, unchecked((int)0xA1FF0000));
        using var client = Website(Release(package), package);
        var data = DataFolder();
        await Assert.ThrowsAsync<InvalidDataException>(() => AppUpdates.DownloadAsync(client, Release(package), data, Current, CancellationToken.None));
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(data, "updates")));
    }

    [Fact]
    public async Task AChangedOrMisplacedInstallationIsNeverActivatedOrRun()
    {
        var package = Package(Contents());
        using var client = Website(Release(package), package);
        var data = DataFolder();
        var installed = await AppUpdates.DownloadAsync(client, Release(package), data, Current, CancellationToken.None);
        AppUpdates.Activate(data, installed);
        // Changing the executable after activation must make later activation and preflight fail.
        File.WriteAllBytes(AppUpdates.Executable(data, installed), [.. "MZ"u8, 6, 6, 6]);

        Assert.Contains("changed", Assert.Throws<InvalidDataException>(() => AppUpdates.Activate(data, installed)).Message);
        Assert.Contains("changed", (await Assert.ThrowsAsync<InvalidDataException>(() => AppUpdates.PreflightAsync(data, installed, CancellationToken.None))).Message);
        Assert.False(AppUpdates.TryRunActive(data, Current));
        // A directory that climbs out with ../ is refused before any path is returned.
        Assert.Throws<InvalidDataException>(() => AppUpdates.Executable(data, installed with { Directory = "../" + installed.Directory }));
    }
}
