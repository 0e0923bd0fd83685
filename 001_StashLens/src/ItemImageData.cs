using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace StashLens;

/// <summary>
/// The local full-resolution item images: one PNG per catalogue item, named by its 24-character
/// item id, kept under the app's data folder.
/// </summary>
internal static class ItemImageData
{
    static readonly Regex ItemPng = new("^[0-9a-f]{24}\\.png$", RegexOptions.IgnoreCase);

    internal static string Root => Path.Combine(App.DataFolder, "item-image-data");
    internal static string Icons => Path.Combine(Root, "icons");
    internal static bool Ready => Directory.Exists(Icons) && Directory.EnumerateFiles(Icons, "*.png").Any();

    /// <summary>
    /// Extracts every item-id PNG of the ZIP archive, from any folder in it, and returns the icons
    /// folder. Other files, such as non-item images, are skipped. The images are unpacked beside
    /// Root and moved into place only when complete, so an interrupted install is never Ready.
    /// </summary>
    internal static string Install(string archive, CancellationToken token)
    {
        string staging = Root + ".installing";
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        string icons = Directory.CreateDirectory(Path.Combine(staging, "icons")).FullName;
        using (var zip = ZipFile.OpenRead(archive))
            foreach (var entry in zip.Entries.Where(e => ItemPng.IsMatch(e.Name)))
            {
                token.ThrowIfCancellationRequested();
                entry.ExtractToFile(Path.Combine(icons, entry.Name.ToLowerInvariant()), true);
            }
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Directory.Move(staging, Root);
        return Icons;
    }

    /// <summary>
    /// Moves an image cache left by older versions (data-folder names starting "rat-eye-data-")
    /// to Root, so no fresh install is needed. The newest such folder wins; nothing moves when
    /// Root already exists.
    /// </summary>
    internal static void MigratePreviousCache()
    {
        if (Directory.Exists(Root) || !Directory.Exists(App.DataFolder)) return;
        var previous = Directory.EnumerateDirectories(App.DataFolder, "rat-eye-data-*")
            .Where(folder => Directory.Exists(Path.Combine(folder, "icons")))
            .OrderByDescending(folder => folder, StringComparer.Ordinal).FirstOrDefault();
        if (previous is not null) Directory.Move(previous, Root);
    }

    /// <summary>
    /// Returns the icons folder once the images are present, migrating an older cache first.
    /// There is no download source, so missing images throw and the caller asks the user to
    /// import them.
    /// </summary>
    internal static Task<string> EnsureAsync(CancellationToken token, IProgress<string> progress) => Task.Run(() =>
    {
        progress.Report("Checking local item images…");
        MigratePreviousCache();
        token.ThrowIfCancellationRequested();
        return Ready ? Icons : throw new FileNotFoundException("No item images are installed in " + Icons + ".");
    }, token);
}
