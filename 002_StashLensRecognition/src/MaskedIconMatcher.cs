/*
 * Builds masked reference images of single-cell ammo items and matches them against observed
 * inventory tiles, picking the item whose opaque body pixels best correlate with the tile. Create
 * turns a decoded 64 by 64 RGBA image into a 62 by 62 RGB grid plus a binary opaque mask, and
 * IsValid checks that result. The constructor accepts only valid references and keeps its own
 * copies of them. Match narrows the references to the trusted items that share the observed code,
 * then scores each reference over several tile candidates and small shifts through the private
 * Correlation. It reports the best item, its lead over the best rival calibre and a separate
 * colour similarity, and MaskedIconMatch derives stricter acceptance flags from those numbers.
 */
using StashLens.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace StashLens.Recognition;

/// <summary>
/// Result of one Match call. Margin is Score minus RunnerUpCalibreScore, which is the best score of
/// any reference with a different calibre, so Margin equals Score when no other calibre was scored.
/// </summary>
public sealed record MaskedIconMatch(
    string Code,
    string Calibre,
    string ItemId,
    double Score,
    double RunnerUpCalibreScore,
    double Margin,
    bool CompleteCalibreCoverage,
    bool Identified,
    double ColourScore = 0,
    double ColourMargin = 0,
    string? ColourItemId = null)
{
    /// <summary>
    /// Stricter than Identified: a score of 0.997 against a rival calibre at 0.94 passes, while
    /// 0.997 against 0.96 fails the 0.05 margin.
    /// </summary>
    public bool NearExactBody =>
        CompleteCalibreCoverage &&
        Score >= MaskedIconMatcher.NearExactMinimumScore &&
        Margin >= MaskedIconMatcher.NearExactMinimumMargin;

    /// <summary>
    /// The body ranking and the colour ranking must pick the same item, and each must lead other
    /// calibres by 0.05.
    /// </summary>
    public bool ColourCorroborated =>
        CompleteCalibreCoverage && Score >= 0.98 &&
        Margin >= 0.05 &&
        ColourScore >= 0.95 && ColourMargin >= 0.05 && ColourItemId == ItemId;
}

public sealed class MaskedIconMatcher
{
    public const int SourceDimension = 64;
    /// <summary>
    /// References drop the one-pixel border of the 64-pixel source, leaving 62 by 62.
    /// </summary>
    public const int TileDimension = 62;
    public const int ReferenceVersion = 1;
    public const double MinimumScore = 0.95;
    public const double MinimumCalibreMargin = 0.1;
    public const double NearExactMinimumScore = 0.995;
    public const double NearExactMinimumMargin = 0.05;
    /// <summary>
    /// Shifts from -3 to 3 on each axis give 49 offsets for every candidate.
    /// </summary>
    public const int MaximumTranslation = 3;
    /// <summary>
    /// MinimumOpaquePixels is the smallest masked overlap Correlation will score; MaximumReferences
    /// also caps the length of source strings.
    /// </summary>
    private const int MinimumOpaquePixels = 64, MaximumReferences = 4096;
    /// <summary>
    /// The least centred sum of squares per counted pixel, summed over the three channels.
    /// </summary>
    private const double MinimumVariance = 4;
    /// <summary>
    /// Half-open body window in tile coordinates, rows 18 to 50 and columns 2 to 59, so at most 33
    /// × 58 = 1914 pixels.
    /// </summary>
    private const int BodyTop = 18, BodyBottom = 51, BodyLeft = 2, BodyRight = 60;
    private readonly IReadOnlyList<MaskedIconReference> _references;

    public MaskedIconMatcher(IReadOnlyList<MaskedIconReference> references)
    {
        ArgumentNullException.ThrowIfNull(references);
        // A single invalid entry rejects the whole list.
        if (references.Count > MaximumReferences || references.Any(reference => !IsValid(reference)))
            throw new InvalidDataException("Invalid masked image references.");
        // Cloning the pixel arrays means later changes to the caller's arrays cannot alter stored
        // references.
        _references = references.Select(reference => reference with
        {
            BodyRgb = (byte[])reference.BodyRgb.Clone(), OpaqueMask = (byte[])reference.OpaqueMask.Clone()
        }).ToArray();
    }

    internal PricedAmmoMatcher CreatePricedMatcher(IEnumerable<VerifiedAmmoItem> trustedItems) =>
        new(_references, trustedItems);

    public static MaskedIconReference Create(VerifiedAmmoItem item, AlphaImage image, string source)
    {
        ArgumentNullException.ThrowIfNull(item); ArgumentNullException.ThrowIfNull(image);
        // Only 1 by 1 grid items with a valid id, code and calibre, and a source that names that
        // same id.
        if (!ValidIdentity(item.ItemId, item.Code, item.Calibre) ||
            item.Width != 1 || item.Height != 1 || !ValidSource(source, item.ItemId))
            throw new InvalidDataException("Masked reference requires an exact item-bound image identity.");
        if (image.Width != SourceDimension || image.Height != SourceDimension ||
            image.Rgba == null || image.Rgba.Length != SourceDimension * SourceDimension * 4)
            throw new InvalidDataException(
                $"Masked reference image must be a decoded {SourceDimension} by {SourceDimension} RGBA grid item.");
        int transparentPixels = 0;
        // Alpha is every fourth byte, starting at index 3.
        for (int index = 3; index < image.Rgba.Length; index += 4)
            if (image.Rgba[index] <= 20) transparentPixels++;
        // At least a fifth of the pixels (4096 / 5 = 819) must have alpha of 20 or less; otherwise
        // the alpha cannot separate foreground from background.
        if (transparentPixels < SourceDimension * SourceDimension / 5)
            throw new InvalidDataException("Opaque images cannot supply an independent foreground alpha mask.");
        var rgb = new byte[TileDimension * TileDimension * 3];
        var mask = new byte[TileDimension * TileDimension];
        for (int y = 0; y < TileDimension; y++) for (int x = 0; x < TileDimension; x++)
        {
            // Reads source pixel (x + 1, y + 1), which skips the outer one-pixel ring.
            int sourceIndex = ((y + 1) * SourceDimension + x + 1) * 4;
            int target = y * TileDimension + x;
            for (int channel = 0; channel < 3; channel++) rgb[target * 3 + channel] = image.Rgba[sourceIndex + channel];
            // Only near-fully opaque pixels, with alpha of 250 or more, count as body, so soft
            // edges are left out.
            mask[target] = image.Rgba[sourceIndex + 3] >= 250 ? (byte)1 : (byte)0;
        }
        var reference = new MaskedIconReference(item.ItemId, item.Code, item.Calibre, source, rgb, mask, ReferenceVersion);
        if (!IsValid(reference)) throw new InvalidDataException("Masked source has insufficient body evidence.");
        return reference;
    }

    public static bool IsValid(MaskedIconReference reference)
    {
        if (reference is null || reference.Version != ReferenceVersion ||
            !ValidIdentity(reference.ItemId, reference.Code, reference.Calibre) ||
            !ValidSource(reference.Source, reference.ItemId) ||
            reference.BodyRgb == null || reference.BodyRgb.Length != TileDimension * TileDimension * 3 ||
            reference.OpaqueMask == null || reference.OpaqueMask.Length != TileDimension * TileDimension ||
            reference.OpaqueMask.Any(value => value > 1)) return false;
        // More than 80 percent opaque, meaning above 3075 of 3844 pixels, is rejected.
        if (reference.OpaqueMask.Sum(value => (int)value) > TileDimension * TileDimension * 0.80) return false;
        // Self-correlation at zero shift is 1 when the body window holds enough opaque, varied
        // pixels and 0 otherwise, so this acts as the body evidence test.
        return Correlation(reference, new PixelImage(TileDimension, TileDimension, reference.BodyRgb), 0, 0) >= 0.999999;
    }

    public MaskedIconMatch? Match(PixelImage tile, string observedCode,
        IEnumerable<VerifiedAmmoItem> trustedItems, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(tile); ArgumentNullException.ThrowIfNull(trustedItems);
        cancellation.ThrowIfCancellationRequested();
        string code = AmmoCatalog.Normalize(observedCode ?? "");
        // Rejects blank codes, sides outside 24 to 512 and width-to-height ratios outside 0.8 to
        // 1.25.
        if (code.Length == 0 || tile.Width is < 24 or > 512 || tile.Height is < 24 or > 512 ||
            tile.Width / (double)Math.Max(1, tile.Height) is < 0.80 or > 1.25) return null;
        var items = trustedItems.Where(item => item is not null && AmmoCatalog.Normalize(item.Code) == code).ToArray();
        // The base code may be shared only by exactly one calibre. Item identities must also be unique.
        if (items.Length == 0 || items.Length > MaximumReferences ||
            items.Any(item => !ValidIdentity(item.ItemId, item.Code, item.Calibre) || item.Width != 1 || item.Height != 1))
            return null;
        // One ItemId listed with differing normalized code or calibre rejects the call; identical
        // duplicates are collapsed on the next line.
        if (items.GroupBy(item => item.ItemId).Any(group => group.Select(item => (AmmoCatalog.Normalize(item.Code), item.Calibre)).Distinct().Count() != 1)) return null;
        items = items.DistinctBy(item => item.ItemId).ToArray();
        // A reference is kept only if its item id and calibre both agree with a trusted item.
        var relevant = _references.Where(reference => AmmoCatalog.Normalize(reference.Code) == code &&
            items.Any(item => item.ItemId == reference.ItemId && item.Calibre == reference.Calibre)).ToArray();
        if (relevant.Length == 0) return null;
        // When some trusted item has no reference, complete is false, so the result can never be
        // Identified, NearExactBody or ColourCorroborated.
        bool complete = items.All(item => relevant.Any(reference => reference.ItemId == item.ItemId && reference.Calibre == item.Calibre));
        // Candidate zero is the tile itself when it is already 62 by 62, and a resize otherwise.
        var candidates = new List<PixelImage> { tile.Width == TileDimension && tile.Height == TileDimension ? tile : tile.Resize(TileDimension, TileDimension) };
        // Tiles of 62 to 68 pixels per side also get corner crops. A 64 by 64 tile gives offsets 0
        // and 2 on each axis, which makes four crops plus the resize.
        if (tile.Width >= TileDimension && tile.Width <= 68 && tile.Height >= TileDimension && tile.Height <= 68 &&
            (tile.Width != TileDimension || tile.Height != TileDimension))
            foreach (int y in new[] { 0, tile.Height - TileDimension }.Distinct())
                foreach (int x in new[] { 0, tile.Width - TileDimension }.Distinct())
                    candidates.Add(tile.Crop(new Rectangle(x, y, TileDimension, TileDimension)));
        var matches = new List<(MaskedIconReference Reference, double Score, double Colour)>();
        foreach (var reference in relevant)
        {
            cancellation.ThrowIfCancellationRequested();
            double best = 0, bestColour = 0;
            // The body maximum and the colour maximum are taken separately and may come from
            // different candidates or shifts.
            foreach (var candidate in candidates) for (int dy = -MaximumTranslation; dy <= MaximumTranslation; dy++)
            for (int dx = -MaximumTranslation; dx <= MaximumTranslation; dx++)
            {
                cancellation.ThrowIfCancellationRequested();
                double s = Correlation(reference, candidate, dx, dy, out double c);
                best = Math.Max(best, s);
                bestColour = Math.Max(bestColour, c);
            }
            matches.Add((reference, best, bestColour));
        }
        // Ties break by ordinal ItemId, so the winner does not depend on input order.
        var ordered = matches.OrderByDescending(match => match.Score).ThenBy(match => match.Reference.ItemId, StringComparer.Ordinal).ToArray();
        var first = ordered[0];
        // Only other calibres count as runner-up, so similar references of the winning calibre do
        // not shrink the margin.
        double second = ordered.Where(match => match.Reference.Calibre != first.Reference.Calibre).Select(match => match.Score).DefaultIfEmpty(0).Max();
        double margin = first.Score - second;
        // Colour is ranked on its own, and its winner can differ from the body winner.
        var colourFirst = matches.OrderByDescending(s => s.Colour).ThenBy(s => s.Reference.ItemId, StringComparer.Ordinal).First();
        double colourSecond = matches.Where(s => s.Reference.Calibre != colourFirst.Reference.Calibre)
            .Select(s => s.Colour).DefaultIfEmpty(0).Max();
        return new MaskedIconMatch(first.Reference.Code, first.Reference.Calibre, first.Reference.ItemId, first.Score,
            second, margin, complete, complete && first.Score >= MinimumScore && margin >= MinimumCalibreMargin,
            colourFirst.Colour, colourFirst.Colour - colourSecond, colourFirst.Reference.ItemId);
    }

    private static double Correlation(MaskedIconReference reference, PixelImage tile, int dx, int dy)
        => Correlation(reference, tile, dx, dy, out _);

    // Centered normalized correlation over the body; near constant overlaps fail.
    private static double Correlation(MaskedIconReference reference, PixelImage tile, int dx, int dy, out double colour)
    {
        colour = 0;
        // Per-channel sums let each channel be centred on its own mean.
        Span<double> sa = stackalloc double[3], sb = stackalloc double[3];
        double aa = 0, bb = 0, ab = 0;
        int count = 0;
        for (int y = BodyTop; y < BodyBottom; y++) for (int x = BodyLeft; x < BodyRight; x++)
        {
            // Tile pixel (x, y) is compared with reference pixel (x - dx, y - dy); reference
            // pixels that fall outside the grid are skipped. The tile index p assumes a 62-wide
            // tile.
            int sx = x - dx, sy = y - dy;
            if (sx < 0 || sy < 0 || sx >= TileDimension || sy >= TileDimension) continue;
            int targetIndex = sy * TileDimension + sx;
            if (reference.OpaqueMask[targetIndex] == 0) continue;
            int p = (y * TileDimension + x) * 3;
            count++;
            for (int channel = 0; channel < 3; channel++)
            {
                double expected = reference.BodyRgb[targetIndex * 3 + channel];
                double actual = tile.Rgb[p + channel];
                sa[channel] += expected; sb[channel] += actual;
                aa += expected * expected; bb += actual * actual; ab += expected * actual;
            }
        }
        if (count < MinimumOpaquePixels) return 0;
        // Both values use raw, uncentred sums. inner is the total squared difference between
        // reference and tile.
        double denominator = Math.Sqrt(aa * bb), inner = aa + bb - 2 * ab;
        for (int channel = 0; channel < 3; channel++)
        { aa -= sa[channel] * sa[channel] / count; bb -= sb[channel] * sb[channel] / count; ab -= sa[channel] * sb[channel] / count; }
        // For example, with 100 counted pixels a centred sum below 400 returns 0 and leaves colour
        // at 0.
        if (aa < count * MinimumVariance || bb < count * MinimumVariance) return 0;
        // Colour is 1 for identical pixels and drops as the squared difference grows against the
        // raw energy of both sides.
        if (denominator > 0) colour = Math.Clamp(1 - inner / denominator, 0, 1);
        // A negative correlation is clamped to 0.
        return Math.Clamp(ab / Math.Sqrt(aa * bb), 0, 1);
    }

    /// <summary>
    /// The id must be exactly 24 lowercase hex characters; code and calibre must be non-blank and
    /// at most 64 characters.
    /// </summary>
    private static bool ValidIdentity(string itemId, string code, string calibre) =>
        itemId is not null &&
        ItemIdPattern.IsMatch(itemId) && !string.IsNullOrWhiteSpace(code) && code.Length <= 64 &&
        !string.IsNullOrWhiteSpace(calibre) && calibre.Length <= 64;

    private static bool ValidSource(string source, string itemId)
    {
        if (string.IsNullOrWhiteSpace(source) || source.Length > MaximumReferences) return false;
        // Accepts either a bare https URL or the value after a url= entry, found at the start or
        // after a semicolon.
        string value = source.StartsWith("https://", StringComparison.Ordinal) ? source : SourceUrlPattern.Match(source).Groups[1].Value;
        // The URL must be https on one fixed host with the default port and no user info, query or
        // fragment.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != "https" || uri.Host != "assets.tarkov.dev" || !uri.IsDefaultPort ||
            uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0) return false;
        // The path must be exactly /{itemId}-base-image or /{itemId}-icon, with a webp, png, jpg
        // or jpeg extension.
        return new[] { "base-image", "icon" }.Any(kind => new[] { "webp", "png", "jpg", "jpeg" }.Any(extension =>
            uri.AbsolutePath == $"/{itemId}-{kind}.{extension}"));
    }

    private static readonly Regex ItemIdPattern = new("^[0-9a-f]{24}$", RegexOptions.CultureInvariant);
    private static readonly Regex SourceUrlPattern = new(@"(?:^|;\s*)url=([^;\s]+)", RegexOptions.CultureInvariant);
}
