using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using StashLens.Recognition;

namespace StashLens;

/// <summary>
/// Offline item photos for the ammo library: the checksum-verified artwork bundled beside the
/// library (AmmoArtwork), falling back to the library's own preview image.
/// </summary>
internal sealed class ArtworkGallery
{
    readonly AmmoLibrary _library;
    readonly Dictionary<string, string> _artwork = new(StringComparer.Ordinal);

    internal ArtworkGallery(AmmoLibrary library)
    {
        _library = library;
        var directory = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(library.DirectoryPath))!, "AmmoArtwork");
        try
        {
            foreach (var item in ArtworkManifest.Validate(directory).Items.Where(i => i.Status == "downloaded"))
                _artwork[item.ItemId] = Path.Combine(directory, item.Path!);
        }
        // A missing or invalid artwork set leaves only the library previews.
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
    }

    /// <summary>The item's photo, or null when neither source has a readable image.</summary>
    internal ImageSource? Load(string itemId)
    {
        var round = _library.Rounds.FirstOrDefault(r => r.ItemId == itemId);
        var preview = round is null ? null : _library.PreviewPath(round);
        foreach (var path in new[] { _artwork.GetValueOrDefault(itemId), preview })
        {
            if (path is null) continue;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the file now, so it is not held open; 256 px is the largest display.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = 256;
                image.UriSource = new Uri(path);
                image.EndInit();
                image.Freeze();
                return image;
            }
            // WebP needs the Windows codec; without it the preview is tried next.
            catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException) { }
        }
        return null;
    }
}
