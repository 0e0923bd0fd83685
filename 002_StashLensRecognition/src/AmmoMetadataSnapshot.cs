/*
 * Bundles one fetch of verified ammo items with provenance, cache and staleness flags, and
 * diagnostics.
 */
namespace StashLens.Recognition;

public sealed record AmmoMetadataSnapshot(
    IReadOnlyList<VerifiedAmmoItem> Items,
    DateTimeOffset RetrievedAt,
    string Source,
    bool FromCache,
    bool IsStale,
    IReadOnlyList<string> Diagnostics,
    IReadOnlyList<VerifiedAmmoItem>? Packs = null)
{
    /// <summary>
    /// Lists Items first, then Packs; a null Packs adds nothing.
    /// </summary>
    public IEnumerable<VerifiedAmmoItem> VisualItems => Items.Concat(Packs ?? []);
}
