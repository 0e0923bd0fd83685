/*
 * Checks an artwork folder's manifest.json against fixed limits and against the image files beside
 * it, and returns the parsed document only when every check passes. The file size is capped before
 * deserializing. The whole document must then match schema 1, a fixed source, a 64-character
 * metadata hash and 1 to 1000 distinct item IDs. After that, each item is checked in turn, and any
 * failure throws InvalidDataException.
 */
using System.Text.Json.Serialization;

namespace StashLens.Recognition;

public sealed record ArtworkDocument(int Schema, DateTimeOffset CapturedAt, string Source, string MetadataSha256, string Purpose, ArtworkItem[] Items);
public static class ArtworkManifest
{
    public static ArtworkDocument Validate(string directory)
    {
        string file=Path.Combine(directory,"manifest.json"); const long maximumManifestBytes=1048576L; if(new FileInfo(file).Length>maximumManifestBytes) throw new InvalidDataException("Artwork manifest too large"); var document=System.Text.Json.JsonSerializer.Deserialize<ArtworkDocument>(File.ReadAllBytes(file),HybridRecognizer.JsonOptions)??throw new InvalidDataException("Invalid artwork manifest");
        // Comparing the distinct count with Length rejects duplicates: three items where two share
        // an ID give 2, not 3.
        if(document.Schema!=1||document.Source!="https://json.tarkov.dev/regular/items"||document.MetadataSha256?.Length!=64||document.Items is null||document.Items.Length<1||document.Items.Length>1000||document.Items.Select(i=>i.ItemId).Distinct().Count()!=document.Items.Length) throw new InvalidDataException("Unsupported artwork scope");
        foreach(var item in document.Items)
        {
            // IDs must be exactly 24 lowercase hex characters, so uppercase letters fail.
            if(item is null||item.ItemId?.Length!=24||!item.ItemId.All(c=>c is>='0'and<='9'or>='a'and<='f')) throw new InvalidDataException("Invalid artwork item ID");
            // Unavailable items skip the file checks, so they need no image on disk.
            if(item.Status=="unavailable") continue;
            // Path and URL must both be built from the item's own ID, so no entry can point at
            // another item's file.
            if(item.Status!="downloaded"||item.Path!=item.ItemId+".webp"||item.Url!="https://assets.tarkov.dev/"+item.ItemId+"-512.webp"||item.Width!=512||item.Height!=512||item.Bytes is< 1L or>2097152L||item.Sha256?.Length!=64) throw new InvalidDataException("Unbound artwork source");
            // The cheap length check runs before hashing.
            string path=Path.Combine(directory,item.Path!); if(new FileInfo(path).Length!=item.Bytes) throw new InvalidDataException("Artwork length mismatch");
            // Lowercase hex is compared exactly, so a stored hash in uppercase fails.
            using var stream=File.OpenRead(path); if(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream))!=item.Sha256) throw new InvalidDataException("Artwork checksum mismatch");
        }
        return document;
    }
}
