using System.Drawing;
using StashLens.Models;
using StashLens.Recognition;

namespace StashLens.Services;

/// <summary>
/// A priced item found in a scan. Muted overrides Decision, and previews draw muted hits gray.
/// </summary>
public sealed record AmmoHit(
    Rectangle Bounds,
    string Name,
    string PenInfo,
    AmmoDecision Decision,
    float Confidence,
    string? PriceLabel = null,
    ArmorRatingBadge? ArmorRating = null,
    string? OverlayLabel = null,
    bool Muted = false);

/// <summary>
/// Scanned counts only tiles that produced a result, so tiles under 8 px or outside the image count
/// in neither Scanned nor Empty.
/// </summary>
public sealed record ScanSummary(
    List<AmmoHit> Hits,
    int Scanned,
    int Uncertain,
    IReadOnlyList<Rectangle>? Tiles = null,
    int Empty = 0,
    IReadOnlyList<string>? OcrSamples = null,
    IReadOnlyList<StashLens.Recognition.SlotResult>? Results = null,
    int Keep = 0,
    int Sell = 0,
    int NonAmmo = 0);
