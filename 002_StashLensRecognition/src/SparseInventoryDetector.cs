/*
 * Finds grid cells whose borders are faint grey ridges and returns their interiors sorted by row,
 * then column. Detect first builds luma and a muted-colour mask. It then scans each row for long
 * horizontal ridge runs while filling per-pixel contrast maps and prefix counts, which the local
 * support and strength helpers read only after that scan. Pairs of runs 35 to 150 pixels apart are
 * searched for vertical borders between them, and candidate rectangles one or two pitches wide are
 * filtered by midpoint checks. Finish then merges near-duplicates. The dense rectangles only tune
 * thresholds; none of them is copied into the result.
 */
using System.Drawing;

namespace StashLens.Recognition;

/// <summary>
/// Detects inventory cells framed by faint, muted borders that the dense
/// detector misses. Midpoint border checks reject doubled and nested frames
/// from repeated panel and ornament edges.
/// </summary>
public sealed class SparseInventoryDetector
{
    /// <summary>
    /// Pitch is the Y distance between two paired border lines, which equals cell height plus one.
    /// </summary>
    private const int MinPitch = 35;
    private const int MaxPitch = 150;

    public IReadOnlyList<Rectangle> Detect(
        PixelImage image,
        IReadOnlyList<Rectangle> dense,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        int width = image.Width, height = image.Height;
        // An image narrower or shorter than one minimum pitch cannot hold a cell, so it yields an
        // empty list.
        if (width < MinPitch || height < MinPitch) return [];

        int n = checked(width * height);
        var gray = new byte[n];
        var muted = new byte[n];
        for (int y = 0; y < height; y++)
        {
            if ((y & 63) == 0) cancellation.ThrowIfCancellationRequested();
            for (int x = 0; x < width; x++)
            {
                int p = y * width + x, c = p * 3;
                int r = image.Rgb[c], g = image.Rgb[c + 1], b = image.Rgb[c + 2];
                // Integer luma with 0.299/0.587/0.114 weights, scaled by 1000.
                gray[p] = (byte)((r * 299 + g * 587 + b * 114) / 1000);
                // Muted means red between 28 and 180 and a max–min channel spread of at most 55,
                // i.e. a dim to mid, nearly grey pixel; only these can count as border pixels.
                if (r >= 28 && r <= 180 && Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) <= 55)
                    muted[p] = 1;
            }
        }

        // Prefix sums let each border candidate be scored in constant time
        // instead of examining every pixel again on each line.
        var horizontal = new int[checked((width + 1) * height)];
        // Horizontal counts run along each row at y*(width+1)+x+1, vertical counts down each
        // column at (y+1)*width+x, so the first entry of every row or column stays zero.
        var vertical = new int[checked(width * (height + 1))];
        var horizontalContrast = new byte[n];
        var verticalContrast = new byte[n];
        // Fraction of horizontal-edge pixels on row y from left+3 up to right-2, skipping corners;
        // e.g. left 10, right 50 averages columns 13..47, 35 pixels. A span too short returns 0.
        double HorizontalSupport(int y, int left, int right)
        {
            int start = Math.Clamp(left + 3, 0, width), end = Math.Clamp(right - 2, 0, width);
            return end > start ? (double)(horizontal[y * (width + 1) + end] - horizontal[y * (width + 1) + start]) / (end - start) : 0;
        }
        double VerticalSupport(int x, int top, int bottom)
        {
            int start = Math.Clamp(top + 3, 0, height), end = Math.Clamp(bottom - 2, 0, height);
            return end > start ? (double)(vertical[end * width + x] - vertical[start * width + x]) / (end - start) : 0;
        }
        // Mean ridge contrast over the same trimmed span, summed directly because contrast has no
        // prefix array.
        double HorizontalStrength(int y, int left, int right)
        {
            int start = Math.Clamp(left + 3, 0, width), end = Math.Clamp(right - 2, 0, width);
            double sum = 0;
            for (int x = start; x < end; x++) sum += horizontalContrast[y * width + x];
            return end > start ? sum / (end - start) : 0;
        }
        double VerticalStrength(int x, int top, int bottom)
        {
            int start = Math.Clamp(top + 3, 0, height), end = Math.Clamp(bottom - 2, 0, height);
            double sum = 0;
            for (int y = start; y < end; y++) sum += verticalContrast[y * width + x];
            return end > start ? sum / (end - start) : 0;
        }

        // Lines are appended row by row, so the list stays sorted by Y, which the pairing loop's
        // break depends on.
        var lines = new List<Line>();
        for (int y = 0; y < height; y++)
        {
            if ((y & 63) == 0) cancellation.ThrowIfCancellationRequested();
            int runStart = -1, lastEdge = -1, edgeCount = 0;
            // x runs one past the last column so a run reaching the right edge is still closed and
            // scored.
            for (int x = 0; x <= width; x++)
            {
                bool edge = false;
                if (x < width)
                {
                    int p = y * width + x;
                    // A ridge value is how much brighter a muted pixel is than the darker of its
                    // neighbours two pixels away (above/below for hg, left/right for vg);
                    // out-of-range neighbours give 0.
                    int hg = muted[p] != 0 && y >= 2 && y + 2 < height
                        ? Math.Max(0, gray[p] - Math.Min(gray[p - width * 2], gray[p + width * 2])) : 0;
                    int vg = muted[p] != 0 && x >= 2 && x + 2 < width
                        ? Math.Max(0, gray[p] - Math.Min(gray[p - 2], gray[p + 2])) : 0;
                    edge = hg >= 6;
                    bool verticalEdge = vg >= 6;
                    horizontalContrast[p] = edge ? (byte)hg : (byte)0;
                    verticalContrast[p] = verticalEdge ? (byte)vg : (byte)0;
                    // Both prefix arrays are filled inside this scan; vertical row y+1 builds on
                    // row y from the previous outer pass, so the helpers above are valid only
                    // after this loop ends.
                    horizontal[y * (width + 1) + x + 1] = horizontal[y * (width + 1) + x] + (edge ? 1 : 0);
                    vertical[(y + 1) * width + x] = vertical[y * width + x] + (verticalEdge ? 1 : 0);
                }

                if (edge)
                {
                    if (runStart < 0) runStart = x;
                    lastEdge = x;
                    edgeCount++;
                }

                // A break of more than two pixels ends the run, so text or
                // backgrounds cannot bridge gaps between separate borders.
                if (runStart >= 0 && (x == width || x - lastEdge > 2))
                {
                    int extent = lastEdge - runStart + 1;
                    // A run must span at least 30 columns and be at least 72% edge pixels; e.g. a
                    // 40-column run needs 29 edges.
                    if (extent >= 30 && edgeCount >= extent * 0.72)
                        lines.Add(new Line(y, runStart, lastEdge));
                    runStart = -1; lastEdge = -1; edgeCount = 0;
                }
            }
        }

        // Faint frames are noisier than the lines found by the dense detector.
        // Bound the pairwise search and give up on pathological UI screenshots
        // with tens of thousands of candidate lines.
        if (lines.Count > 12_000) return [];

        // A dense rectangle's Height + 1 is its pitch, matching how bounds are built below.
        var existingPitches = dense.Select(r => r.Height + 1).Distinct().ToArray();
        var proposals = new List<Proposal>();
        int pair = 0;
        for (int a = 0; a < lines.Count; a++)
        {
            cancellation.ThrowIfCancellationRequested();
            var top = lines[a];
            for (int b = a + 1; b < lines.Count; b++)
            {
                var bottom = lines[b];
                int pitch = bottom.Y - top.Y;
                // Later lines lie at equal or larger Y, so once the pitch exceeds MaxPitch no
                // later line can pair with this top line.
                if (pitch > MaxPitch) break;
                if (pitch < MinPitch) continue;
                int commonStart = Math.Max(top.Start, bottom.Start) - 3;
                int commonEnd = Math.Min(top.End, bottom.End) + 3;
                // The lines must overlap, with 3 pixels slack at each end, for at least 86% of the
                // pitch; pitch 50 needs 43 columns.
                if (commonEnd - commonStart < pitch * 0.86) continue;
                // After 200,000 qualifying pairs, the proposals gathered so far are merged and
                // returned.
                if (++pair > 200_000) return Finish(proposals);

                // Running a gap-tolerant 1-D trail inside the common parallel
                // borders recovers cell edges through inventory text without
                // scoring the same rectangle on every noisy vertical segment.
                double requiredSupport = existingPitches.Any(p => Math.Abs(p - pitch) <= Math.Max(3, pitch * .06))
                    ? .72 : .82;
                // requiredSupport drops to .72 when the pitch is within max(3, 6%) of a dense
                // pitch, e.g. pitch 60 against dense 62 (tolerance 3.6); otherwise columns need
                // .82 vertical support to become interior edges.
                var interiorEdges = new List<int>();
                var interiorStrengths = new List<double>();
                int lastEdge = -10;
                // Columns stay at least two pixels from each image side, where vg is always 0.
                for (int x = Math.Max(2, commonStart); x <= Math.Min(width - 3, commonEnd); x++)
                {
                    if (VerticalSupport(x, top.Y, bottom.Y) < requiredSupport) continue;
                    double strength = VerticalStrength(x, top.Y, bottom.Y);
                    // Columns within two pixels of the previous accepted column form one cluster
                    // that keeps the strongest column, with ties going to the later one.
                    if (interiorEdges.Count > 0 && x - lastEdge <= 2)
                    {
                        if (strength >= interiorStrengths[^1])
                        {
                            interiorEdges[^1] = x;
                            interiorStrengths[^1] = strength;
                        }
                    }
                    else
                    {
                        interiorEdges.Add(x);
                        interiorStrengths.Add(strength);
                    }
                    lastEdge = x;
                }

                // Interior edges are in ascending X, so each left–right pair gives a positive
                // extent that grows with right.
                for (int left = 0; left < interiorEdges.Count; left++)
                    for (int right = left + 1; right < interiorEdges.Count; right++)
                    {
                        int extent = interiorEdges[right] - interiorEdges[left];
                        // Past twice the pitch plus tolerance no later right edge can match either
                        // span.
                        if (extent > pitch * 2 + Math.Max(6, pitch * .12)) break;
                        // With pitch 50, a single span accepts widths 45–55 and a double span
                        // 94–106.
                        bool singleSpan = Math.Abs(extent - pitch) <= Math.Max(5, pitch * .10);
                        bool doubleSpan = Math.Abs(extent - pitch * 2) <= Math.Max(6, pitch * .12);
                        if (!singleSpan && !doubleSpan) continue;
                        double topH = HorizontalSupport(top.Y, interiorEdges[left], interiorEdges[right]);
                        double bottomH = HorizontalSupport(bottom.Y, interiorEdges[left], interiorEdges[right]);
                        if (topH < requiredSupport || bottomH < requiredSupport) continue;

                        // Frames repeated at 2x contain an internal cell border at
                        // the midpoint of the outer borders. Count independent
                        // frames only when that midpoint has no border support.
                        int inset = Math.Max(6, (int)Math.Round(pitch * .20));
                        // Any other interior edge deeper than the inset from both sides means a
                        // cell border sits inside the pair; e.g. pitch 50 gives inset 10.
                        if (interiorEdges.Skip(left + 1).Take(right - left - 1)
                            .Any(x => x > interiorEdges[left] + inset && x < interiorEdges[right] - inset)) continue;
                        if (doubleSpan | singleSpan)
                        {
                            int middle = (interiorEdges[left] + interiorEdges[right]) / 2;
                            // The midpoint window is max(3, 6% of pitch) pixels on each side of
                            // the centre line, with a lower .55 support bar.
                            int midWindow = Math.Max(3, (int)Math.Round(pitch * .06));
                            bool verticalInternalBorder = false;
                            for (int x = middle - midWindow; x <= middle + midWindow && !verticalInternalBorder; x++)
                                verticalInternalBorder = VerticalSupport(x, top.Y, bottom.Y) >= .55;
                            // A double-width span split by a middle vertical border is two cells,
                            // which the single-span pairs cover.
                            if (doubleSpan && verticalInternalBorder) continue;
                            if (singleSpan)
                            {
                                // A single span whose pitch is close to twice a dense pitch may be
                                // an outer frame around four dense cells.
                                bool supportsNestedFrame = existingPitches.Any(p => Math.Abs(pitch - 2 * p) <= Math.Max(10, p * .20));
                                bool horizontalInternalBorder = false;
                                int horizontalMid = (top.Y + bottom.Y) / 2;
                                for (int y = horizontalMid - midWindow; y <= horizontalMid + midWindow && !horizontalInternalBorder; y++)
                                    horizontalInternalBorder = HorizontalSupport(y, interiorEdges[left], interiorEdges[right]) >= .55;
                                // Such a possible outer frame is dropped if either midline shows a
                                // border; any single span is dropped when both midlines do.
                                if (supportsNestedFrame && (verticalInternalBorder || horizontalInternalBorder) || verticalInternalBorder && horizontalInternalBorder) continue;
                            }
                        }
                        // Bounds lie strictly inside the four border lines; left 100, right 150
                        // and top 20 give X 101, Y 21, width 49.
                        var bounds = new Rectangle(interiorEdges[left] + 1, top.Y + 1,
                            extent - 1, pitch - 1);
                        // Rectangles whose far edge reaches the image's last column or row are
                        // discarded.
                        if (bounds.Right >= width || bounds.Bottom >= height) continue;
                        // Support is the weakest of the four border fractions, so one faint side
                        // lowers the whole rectangle's ranking.
                        double support = Math.Min(Math.Min(topH, bottomH),
                            Math.Min(VerticalSupport(interiorEdges[left], top.Y, bottom.Y),
                                VerticalSupport(interiorEdges[right], top.Y, bottom.Y)));
                        // Contrast averages the two horizontal border strengths and the two
                        // cluster strengths kept for the vertical edges.
                        double contrast = (HorizontalStrength(top.Y, interiorEdges[left], interiorEdges[right])
                            + HorizontalStrength(bottom.Y, interiorEdges[left], interiorEdges[right])
                            + interiorStrengths[left] + interiorStrengths[right]) / 4;
                        proposals.Add(new Proposal(bounds, support, contrast));
                        // A cap of 24,000 proposals bounds Finish's work.
                        if (proposals.Count >= 24_000) return Finish(proposals);
                    }
            }
        }

        return Finish(proposals);
    }

    /// <summary>
    /// Greedily merges proposals into one rectangle per near-duplicate group, then returns the
    /// bounds ordered top to bottom and left to right.
    /// </summary>
    private static IReadOnlyList<Rectangle> Finish(List<Proposal> proposals)
    {
        var accepted = new List<Proposal>();
        var supports = new List<double>();
        var buckets = new Dictionary<(int X, int Y), List<int>>();
        // Strongest support is visited first, and among equal support the smaller area first.
        foreach (var proposal in proposals.OrderByDescending(p => p.Support)
            .ThenBy(p => p.Bounds.Width * p.Bounds.Height))
        {
            var r = proposal.Bounds;
            // A 5-pixel grid means any accepted X/Y within 4 pixels lies in the 3×3 neighbourhood
            // searched next.
            int gx = r.X / 5, gy = r.Y / 5;
            int duplicate = -1;
            for (int y = gy - 1; y <= gy + 1 && duplicate < 0; y++)
                for (int x = gx - 1; x <= gx + 1 && duplicate < 0; x++)
                {
                    if (!buckets.TryGetValue((x, y), out var ids)) continue;
                    foreach (int id in ids)
                    {
                        var other = accepted[id].Bounds;
                        // Near-duplicates differ by at most 4 pixels in position and 6 in size.
                        if (Math.Abs(other.X - r.X) <= 4
                            && Math.Abs(other.Y - r.Y) <= 4
                            && Math.Abs(other.Width - r.Width) <= 6
                            && Math.Abs(other.Height - r.Height) <= 6)
                        {
                            duplicate = id; break;
                        }
                    }
                }
            if (duplicate >= 0)
            {
                // A near-duplicate replaces the first accepted rectangle only
                // when its support is comparable and its contrast is higher.
                if (proposal.Support < supports[duplicate] - .08 || proposal.Contrast <= accepted[duplicate].Contrast)
                    continue;
                accepted[duplicate] = proposal;
            }
            else
            {
                accepted.Add(proposal); supports.Add(proposal.Support);
            }
            // The surviving index is registered under this proposal's grid cell, so a replacement
            // is also found from its own position.
            if (!buckets.TryGetValue((gx, gy), out var cell)) buckets[(gx, gy)] = cell = [];
            if (!cell.Contains(duplicate < 0 ? accepted.Count - 1 : duplicate)) cell.Add(duplicate < 0 ? accepted.Count - 1 : duplicate);
        }

        return accepted.Select(p => p.Bounds).OrderBy(r => r.Y).ThenBy(r => r.X).ToArray();
    }

    /// <summary>
    /// Start and End are inclusive columns of one horizontal border run on row Y.
    /// </summary>
    private readonly record struct Line(int Y, int Start, int End);
    private readonly record struct Proposal(Rectangle Bounds, double Support, double Contrast);
}
