using System.Drawing;
using StashLens.Models;

namespace StashLens.Services;

/// <summary>A priced item found in a scan, expressed in screen coordinates.</summary>
public sealed record AmmoHit(
    Rectangle ScreenBounds,
    string Label,
    string Reason,
    AmmoDecision Decision,
    float Confidence,
    string? Grid = null,
    StashLens.Recognition.ArmorRatingBadge? ArmorRating = null,
    string? ItemName = null,
    bool Favorite = false);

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
