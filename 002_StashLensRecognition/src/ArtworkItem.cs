/*
 * Immutable record of one artwork item's source, status and stored file details.
 */
namespace StashLens.Recognition;

public sealed record ArtworkItem(string ItemId,string Code,string Calibre,string Url,string Status,string? Path=null,
    int Width=0,int Height=0,long Bytes=0,string? Sha256=null,string? Reason=null);
