using System.Drawing;
using StashLens.Models;
using StashLens.Recognition;

namespace StashLens.Services;

/// <summary>
/// Muted overrides Decision, and previews draw muted hits gray.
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
