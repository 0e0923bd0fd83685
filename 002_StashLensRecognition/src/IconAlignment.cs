/*
 * Refines an icon's crop rectangle by moving each edge up to one pixel, recomputing features for
 * each candidate and keeping the bounds whose best similarity to any item reference is highest.
 * The result also carries the nominal score for comparison.
 */
using System.Drawing;

namespace StashLens.Recognition;

public sealed record IconAlignmentMatch(Rectangle Bounds, float[] Features, double Score, double NominalScore);

public static class IconAlignment
{
    public const double MinimumScore = 0.97;
    public const double MinimumImprovement = 0.035;

    public static IconAlignmentMatch Find(PixelImage image, Rectangle nominalBounds, float[] nominalFeatures,
        IReadOnlyList<IconReference> itemReferences, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();

        var nominalScore = Score(nominalFeatures);
        var best = new IconAlignmentMatch(nominalBounds, nominalFeatures, nominalScore, nominalScore);

        // Each edge moves independently by -1, 0 or +1, giving 81 rectangles; for example
        // shiftLeft -1 with trimRight +1 widens the crop by two pixels.
        for (var shiftLeft = -1; shiftLeft <= 1; shiftLeft++)
            for (var shiftTop = -1; shiftTop <= 1; shiftTop++)
                for (var trimRight = -1; trimRight <= 1; trimRight++)
                    for (var trimBottom = -1; trimBottom <= 1; trimBottom++)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        // The unchanged rectangle was already scored as the starting best.
                        if (shiftLeft == 0 && trimRight == 0 && shiftTop == 0 && trimBottom == 0) continue;

                        var candidateBounds = Rectangle.FromLTRB(nominalBounds.Left + shiftLeft, nominalBounds.Top + shiftTop,
                            nominalBounds.Right + trimRight, nominalBounds.Bottom + trimBottom);
                        // Candidates narrower or shorter than 8 pixels, or reaching outside the
                        // image, are never cropped.
                        if (candidateBounds.Width < 8 || candidateBounds.Height < 8 || candidateBounds.Left < 0
                            || candidateBounds.Top < 0 || candidateBounds.Right > image.Width || candidateBounds.Bottom > image.Height) continue;

                        var features = HybridRecognizer.IconFeatures(image.Crop(candidateBounds));
                        var score = Score(features);
                        // Strict comparison means ties keep the earlier result, so the nominal
                        // bounds win any tie.
                        if (score > best.Score) best = new(candidateBounds, features, score, nominalScore);
                        // A practically perfect match cannot be beaten, so the search stops early.
                        if (best.Score >= .999999999999) return best;
                    }
        return best;

        // Takes the highest similarity across references; with no references DefaultIfEmpty makes
        // it 0.
        double Score(float[] features) => itemReferences.Select(reference => HybridRecognizer.IconSimilarity(features, reference.Features)).DefaultIfEmpty().Max();
    }
}
