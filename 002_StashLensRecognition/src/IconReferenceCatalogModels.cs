/*
 * Records describing verified ammo catalogue entries, where a pack points at its contained ammo by
 * item id, and the outcome of building icon references, with download, reuse and failure counts.
 */
using System.Text.Json.Serialization;

namespace StashLens.Recognition;

public sealed record VerifiedAmmoItem(
    string ItemId,
    string Code,
    string Calibre,
    int Penetration,
    string FullName,
    string GridImageUrl,
    int Width,
    int Height,
    string IconImageUrl = "",
    string BaseImageUrl = "",
    string ContentsAmmoItemId = "",
    int PackCount = 0,
    bool PenetrationApplicable = true)
{
    /// <summary>
    /// Derived from ContentsAmmoItemId and kept out of JSON; the empty default marks a single ammo
    /// item rather than a pack.
    /// </summary>
    [JsonIgnore]
    public bool IsPack => !string.IsNullOrEmpty(ContentsAmmoItemId);
}

public sealed record ReferenceBootstrapResult(
    IReadOnlyList<IconReference> References,
    int Downloaded,
    int Reused,
    int Failed,
    IReadOnlyList<string> Diagnostics);
