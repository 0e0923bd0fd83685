using StashLens.Recognition;
using System.Drawing;

namespace StashLens.Services;

/// <summary>
/// One recognition step, with the stage name, outcome and bounds it worked on; the optional fields
/// hold only what that stage produced.
/// </summary>
internal sealed record ItemVisionAttempt(
    string Stage,
    string Outcome,
    Rectangle Bounds,
    string? CandidateId = null,
    double? Score = null,
    string? RawText = null,
    IReadOnlyList<MarketWord>? Readings = null,
    double? Margin = null,
    IReadOnlyList<ItemVision.Processing.ImageCandidate>? Candidates = null,
    string? CropPngBase64 = null,
    string? CropSha256 = null);

internal sealed record ItemVisionResult(
    ItemMatch Match,
    string Method,
    string RawTitle,
    double Confidence,
    float Scale,
    string? ImageCandidateId = null,
    double? ImageConfidence = null,
    IReadOnlyList<ItemVisionAttempt>? Attempts = null)
{
    /// <summary>
    /// True when the match has an item, or when any attempt has at least one reading or ran one of
    /// the listed title or image stages. Null Attempts gives false through the == true comparison.
    /// </summary>
    internal bool HasTarget => Match.Item is not null || Attempts?.Any(static a =>
        a.Readings?.Count > 0 || a.Stage is "located item title" or "item title" or "grid title"
            or "image match" or "inspection native title") == true;
}
