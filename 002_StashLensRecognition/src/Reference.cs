/*
 * Records for recognition data: reference icons with feature vectors, scored match candidates, and
 * per-slot results whose display code can fall back to listing candidates.
 */
using StashLens.Models;
using System.Drawing;
using System.Text.Json.Serialization;
namespace StashLens.Recognition;

public sealed record IconReference(string Code, string Calibre, float[] Features, string Source, bool CalibreVerified = false,
    float[]? LabelFeatures = null, string Presentation = "loose-round", string? ItemId = null, string[]? CalibreAlternativeIds = null);

public sealed record Candidate(string Code, string Calibre, double TextScore, double IconScore, double Score, bool CalibreVerified);

public sealed record SlotResult(Rectangle Bounds, AmmoDecision Decision, string? Code, string? Calibre, int? Penetration,
    double Confidence, bool Empty, string? Reason, IReadOnlyList<OcrReading> Readings, IReadOnlyList<Candidate> Candidates,
    bool PlausibleAmmo = true, MaskedIconMatch? BodyEvidence = null)
{
    /// <summary>
    /// Code wins when set; otherwise, only for an Unknown decision with a calibre, candidate codes
    /// are joined, so codes A and B show "A / B", else null. JsonIgnore keeps this derived value
    /// out of serialized JSON.
    /// </summary>
    [JsonIgnore]
    public string? DisplayCode =>
        Code ??
        (Decision == AmmoDecision.Unknown && Calibre is not null
            ? string.Join(" / ", Candidates.Select(static candidate => candidate.Code))
            : null);
}
