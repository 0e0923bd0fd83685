/*
 * Chooses the folder that asset loaders read from. When library.zip ships, that folder is an
 * extracted cache, which is reused only while it still matches the package. Validate compares
 * SHA-256 hashes of both manifests in the archive and the cache, then loads the ammo library and
 * checks the artwork. Any expected failure makes Resolve delete the cache, extract it again and
 * validate once more.
 */
using System.IO.Compression;

namespace StashLens.Recognition;

public static class AssetBundle
{
    public const string FileName="library.zip";
    /// <summary>
    /// The folder holding AmmoLibrary and AmmoArtwork: the cache extracted from the shipped
    /// library.zip when there is one, else the shipped folder. A cache that no longer matches the
    /// package is extracted again.
    /// </summary>
    public static string Resolve(string shipped,string cache)
    {
        var package=Path.Combine(shipped,FileName);
        if(!File.Exists(package))return shipped;
        using var zip=ZipFile.OpenRead(package);
        // On a first run there is no cache, so opening the cached manifest throws an IOException
        // and leads to extraction.
        try{Validate(cache,zip);}
        catch(Exception error)when(error is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // The old cache is removed first because ExtractToDirectory, called without overwrite,
            // fails on files that already exist.
            if(Directory.Exists(cache))Directory.Delete(cache,true);
            zip.ExtractToDirectory(cache);
            // A failure here is not caught, so a package that fails its own checks propagates to
            // the caller.
            Validate(cache,zip);
        }
        return cache;
    }
    private static void Validate(string directory,ZipArchive zip)
    {
        foreach(var path in new[]{"AmmoLibrary/manifest.json","AmmoArtwork/manifest.json"})
        {
            var entry=zip.GetEntry(path)??throw new InvalidDataException("Asset manifest missing from archive");
            // Length is the uncompressed size, which bounds how much gets hashed.
            if(entry.Length>2097152)throw new InvalidDataException("Asset manifest oversized");
            using(var embedded=entry.Open())using(var cached=File.OpenRead(Path.Combine(directory,path)))if(!System.Security.Cryptography.SHA256.HashData(embedded).SequenceEqual(System.Security.Cryptography.SHA256.HashData(cached)))throw new InvalidDataException("Cached asset manifest differs from the package");
        }
        AmmoLibrary.Load(Path.Combine(directory,"AmmoLibrary"));
        var artwork=Path.Combine(directory,"AmmoArtwork","manifest.json");
        if(!File.Exists(artwork))throw new InvalidDataException("Artwork manifest missing from archive");
        // This passes the folder, not the file, because ArtworkManifest.Validate appends
        // manifest.json itself.
        ArtworkManifest.Validate(Path.GetDirectoryName(artwork)!);
    }
}
