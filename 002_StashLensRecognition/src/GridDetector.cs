/*
 * Finds inventory cell rectangles in an RGB image. DetectDense scans for near-grey dark horizontal
 * runs that pass an edge test, pairs runs whose gap and overlap fit a whole number of square
 * cells, and confirms vertical dividers. It then chains rows stacked directly on top of each other
 * and emits cells only from chains of three or more rows. Detect merges these cells with the
 * results of a SparseInventoryDetector pass that is given the dense cells, then sorts everything
 * by Y and then X. Cancellation is checked throughout, every 64 iterations in the long loops.
 */
using System.Drawing;

namespace StashLens.Recognition;

public sealed class GridDetector
{
    public IReadOnlyList<Rectangle> Detect(PixelImage source, CancellationToken cancellation)
    {
        // 疎なスロットを補う。横長の疎な候補に含まれる密なセルは先に取り除き、
        // 同じ位置の重複は加えない。
        IReadOnlyList<Rectangle> dense = DetectDense(source, cancellation);
        var sparse = new SparseInventoryDetector().Detect(source, dense, cancellation);
        // A sparse box wider than 1.65 times its height absorbs any dense cell with more than 85%
        // of its area inside it. For example, a 200×100 box drops a 50×50 cell lying within it.
        var detected = dense.Where(cell => !sparse.Any(item => item.Width > item.Height * 1.65
            && Containment(cell, item) > 0.85)).ToList();
        foreach (var item in sparse)
        {
            cancellation.ThrowIfCancellationRequested();
            if (detected.Any(cell => SameBounds(cell, item))) continue;
            detected.Add(item);
        }
        return detected.OrderBy(r => r.Y).ThenBy(r => r.X).ToArray();
    }
    /// <summary>
    /// Boxes count as the same if their corners are within 4 px and their sizes within 6 px, or if
    /// their intersection-over-union exceeds 0.8.
    /// </summary>
    private static bool SameBounds(Rectangle a, Rectangle b) =>
        (Math.Abs(a.X - b.X) <= 4 && Math.Abs(a.Y - b.Y) <= 4
            && Math.Abs(a.Width - b.Width) <= 6 && Math.Abs(a.Height - b.Height) <= 6)
        || IntersectionOverUnion(a, b) > 0.8;
    private static double IntersectionOverUnion(Rectangle a, Rectangle b)
    {
        var overlap = Rectangle.Intersect(a, b);
        double overlapArea = (double)Math.Max(0, overlap.Width) * Math.Max(0, overlap.Height);
        // Math.Max(1, ...) keeps the union from being zero for empty rectangles.
        return overlapArea / Math.Max(1,
            (double)a.Width * a.Height + (double)b.Width * b.Height - overlapArea);
    }
    private static double Containment(Rectangle inner, Rectangle outer)
    {
        var overlap = Rectangle.Intersect(inner, outer);
        // Containment is the share of the inner box's area that lies inside the outer box: 1.0
        // when fully inside, 0 when disjoint.
        return (double)Math.Max(0, overlap.Width) * Math.Max(0, overlap.Height) / Math.Max(1, inner.Width * inner.Height);
    }
    private IReadOnlyList<Rectangle> DetectDense(PixelImage source, CancellationToken cancellation)
    {
        const byte edgeThreshold = 12, minimumDarkIntensity = 39, maximumDarkIntensity = 128;
        const int maximumChannelSpread = 27, maximumChannelDelta = 5;
        const int minimumRunLength = 90, minimumCellSize = 35, maximumCellSize = 150;
        const int minimumColumns = 2, maximumColumns = 30, minimumLineLength = 70, maximumPitchError = 8;
        var (width, height) = (source.Width, source.Height);

        // Dark means red is in 39..128, green and blue are at most 5 below red, and the channel
        // spread is at most 27. For example, (60, 62, 70) passes.
        bool IsDark(int x, int y)
        {
            int offset = (y * width + x) * 3;
            int red = source.Rgb[offset], green = source.Rgb[offset + 1], blue = source.Rgb[offset + 2];
            return red >= minimumDarkIntensity && red <= maximumDarkIntensity
                && blue >= red - maximumChannelDelta && green >= red - maximumChannelDelta
                && Math.Max(red, Math.Max(green, blue)) - Math.Min(red, Math.Min(green, blue)) <= maximumChannelSpread;
        }

        var lines = new List<Line>();
        for (int y = 0; y < height; y++)
        {
            if ((y & 63) == 0) cancellation.ThrowIfCancellationRequested();
            int start = -1;
            // x runs up to width inclusive, so a run touching the right edge is still closed and
            // tested.
            for (int x = 0; x <= width; x++)
            {
                bool dark = x < width && IsDark(x, y);
                if (dark && start < 0) start = x;
                if (dark || start < 0) continue;
                // Runs shorter than 90 px are dropped. Rows within 2 px of the top or bottom are
                // dropped because the edge test reads y±2.
                if (x - start < minimumRunLength || y < 2 || y + 2 >= height) { start = -1; continue; }
                // 暗い横線の上下に輝度差があれば縁とみなし、直下も暗い線（セルの内側）は除く。
                int enclosedSamples = 0, enclosed = 0;
                for (int i = start + 2; i < x - 2; i += 3)
                {
                    enclosedSamples++;
                    // A sample passes when this row's luma is at least 12 above the darker of the
                    // rows two above and two below.
                    int enclosedEdge = source.Luma(i, y) - Math.Min(source.Luma(i, y - 2), source.Luma(i, y + 2));
                    if (enclosedEdge >= edgeThreshold) enclosed++;
                }
                int occupied = 0;
                for (int i = start + 2; i < x - 2; i += 3) if (IsDark(i, y + 1)) occupied++;
                // For a 100-px run there are 32 samples, so at least 21 must pass the edge test
                // and at most 25 pixels directly below may be dark.
                if (enclosed >= enclosedSamples * 0.65 && occupied < enclosedSamples * 0.8)
                    lines.Add(new Line(y, start, x - 1));
                start = -1;
            }
        }
        var rows = new List<GridRow>();
        // Lines were appended in scan order, so they are sorted by Y. That ordering is what makes
        // the break at a gap over 150 valid.
        for (int i = 0; i < lines.Count; i++)
        {
            if ((i & 63) == 0) cancellation.ThrowIfCancellationRequested();
            for (int j = i + 1; j < lines.Count; j++)
            {
                int candidateHeight = lines[j].Y - lines[i].Y;
                if (candidateHeight > maximumCellSize) break;
                if (candidateHeight < minimumCellSize) continue;
                int overlapStart = Math.Max(lines[i].Start, lines[j].Start);
                int overlapEnd = Math.Min(lines[i].End, lines[j].End);
                int overlapLength = overlapEnd - overlapStart + 1;
                if (overlapLength < minimumLineLength) continue;

                // For example, an overlap of 400 with a gap of 80 gives 5 columns. The tolerance
                // is max(8, 16) = 16, and the mismatch of 0 passes, so the pitch is 80.
                int columns = (int)Math.Round((double)overlapLength / candidateHeight, MidpointRounding.AwayFromZero);
                if (columns < minimumColumns || columns > maximumColumns) continue;
                if (Math.Abs(overlapLength - columns * candidateHeight) > Math.Max(maximumPitchError, candidateHeight * 0.2)) continue;

                int agreed = 0;
                double pitch = (double)overlapLength / columns;
                // Each interior divider is probed at 30%, 55% and 78% of the cell height, within
                // ±max(3, 8% of height) px. A height agrees when it finds a dark pixel at least 6
                // luma above the darker of the pixels 3 px to either side, and a divider counts
                // when at least 2 of the 3 heights agree.
                for (int column = 1; column < columns; column++)
                {
                    int x = (int)Math.Round(overlapStart + column * pitch);
                    int agreements = 0;
                    foreach (double fraction in new[] { .3, .55, .78 })
                    {
                        int y = lines[i].Y + (int)Math.Round(candidateHeight * fraction);
                        bool found = false;
                        int window = Math.Max(3, (int)Math.Round(candidateHeight * 0.08));
                        for (int offset = -window; offset <= window; offset++)
                        {
                            int edgeX = x + offset;
                            if (edgeX < 3 || edgeX + 3 >= width || y >= height) continue;
                            int edgeStrength = source.Luma(edgeX, y) - Math.Min(source.Luma(edgeX - 3, y), source.Luma(edgeX + 3, y));
                            if (IsDark(edgeX, y) && edgeStrength >= 6) { found = true; break; }
                        }
                        if (found) agreements++;
                    }
                    if (agreements >= 2) agreed++;
                }
                // With 5 columns there are 4 dividers, so max(2, ceil(2.4)) = 3 must agree.
                if (agreed >= Math.Max(2, (int)Math.Ceiling((columns - 1) * 0.6)))
                    rows.Add(new GridRow(overlapStart, lines[i].Y, candidateHeight, columns, overlapEnd));
            }
        }
        if (rows.Count == 0) return [];

        // Only rows with at least 3 columns are chained. This also guarantees the interior pitch
        // list used further down is not empty.
        var candidates = rows.Where(r => r.Columns >= 3).OrderBy(r => r.Y).ThenBy(r => r.X).ToList();

        // A lower row is adjacent if it starts at the upper row's bottom ±3 px and its left edge
        // is within 12 px. Its cell size must be within max(2, 5%), its column count within 1, and
        // its right end within max(15, size/4) px.
        bool Adjacent(GridRow upper, GridRow lower) =>
            Math.Abs(upper.X - lower.X) <= 12
            && Math.Abs(upper.Y + upper.CellSize - lower.Y) <= 3
            && Math.Abs(upper.CellSize - lower.CellSize) <= Math.Max(2, upper.CellSize * 0.05)
            && Math.Abs(upper.Columns - lower.Columns) <= 1
            && Math.Abs(upper.End - lower.End) <= Math.Max(15, upper.CellSize / 4);

        int candidateCount = candidates.Count;
        var lengths = new int[candidateCount];
        var next = new int[candidateCount];
        Array.Fill(lengths, 1);
        Array.Fill(next, -1);
        // 連続行成分の有効行数で代表行を決める。
        for (int i = candidateCount - 1; i >= 0; i--)
        {
            if ((i & 63) == 0) cancellation.ThrowIfCancellationRequested();
            var row = candidates[i];
            for (int j = i + 1; j < candidateCount; j++)
            {
                var candidate = candidates[j];
                // Candidates are sorted by Y, so nothing after this point can start at this row's
                // bottom.
                if (candidate.Y > row.Y + row.CellSize + 3) break;
                // Only a strict improvement replaces the current choice, so on ties the earliest
                // candidate is kept.
                if (!Adjacent(row, candidate) || lengths[j] + 1 <= lengths[i]) continue;
                lengths[i] = lengths[j] + 1;
                next[i] = j;
            }
        }
        var output = new List<Rectangle>();
        // Chain heads are visited longest first, then by more columns, then topmost first. A head
        // inside an already visited chain revisits its rows, and the check below drops their
        // cells.
        foreach (int bestIndex in Enumerable.Range(0, candidateCount)
                     .Where(i => lengths[i] >= 3)
                     .OrderByDescending(i => lengths[i])
                     .ThenByDescending(i => candidates[i].Columns)
                     .ThenBy(i => candidates[i].Y))
        {
            cancellation.ThrowIfCancellationRequested();
            for (int index = bestIndex; index >= 0; index = next[index])
            {
                var row = candidates[index];
                double pitch = (row.End - row.X + 1.0) / row.Columns;
                var edges = new int[row.Columns + 1];
                for (int c = 1; c < row.Columns; c++)
                {
                    int predicted = (int)Math.Round(row.X + c * pitch);
                    (double Strength, int Edge) best = (double.NegativeInfinity, predicted);
                    int window = Math.Max(3, (int)Math.Round(row.CellSize * 0.08));
                    for (int offset = -window; offset <= window; offset++)
                    {
                        int edgeX = predicted + offset;
                        if (edgeX < 3 || edgeX + 3 >= width) continue;
                        double strength = 0;
                        foreach (double fraction in new[] { .3, .55, .78 })
                        {
                            int y = row.Y + (int)Math.Round(row.CellSize * fraction);
                            if (!IsDark(edgeX, y)) continue;
                            strength += source.Luma(edgeX, y) - Math.Min(source.Luma(edgeX - 3, y), source.Luma(edgeX + 3, y));
                        }
                        if (strength > best.Strength) best = (strength, edgeX);
                    }
                    edges[c] = best.Edge;
                }
                // The median interior gap becomes the pitch used to extrapolate the outer edges,
                // which are not re-measured. With 3 columns there is exactly one gap.
                int[] pitches = Enumerable.Range(1, row.Columns - 2)
                    .Select(c => edges[c + 1] - edges[c]).Order().ToArray();
                int stablePitch = pitches[pitches.Length / 2];
                edges[0] = edges[1] - stablePitch;
                edges[^1] = edges[^2] + stablePitch;
                for (int c = 0; c < row.Columns; c++)
                {
                    int left = edges[c], right = edges[c + 1];
                    // The cell excludes the divider and line pixels: it starts 1 px past each edge
                    // and is 1 px shorter than the edge spacing in both directions.
                    var cell = new Rectangle(left + 1, row.Y + 1, Math.Max(1, right - left - 1), row.CellSize - 1);
                    // 画像からはみ出したセルだけを除き、行全体は捨てない。
                    if (cell.Left < 0 || cell.Top < 0 || cell.Right > width || cell.Bottom > height) continue;
                    // A cell starting within 8 px in X and 6 px in Y of an accepted cell is
                    // treated as a duplicate.
                    if (output.Any(existing => Math.Abs(existing.X - cell.X) < 8
                        && Math.Abs(existing.Y - cell.Y) < 6)) continue;
                    output.Add(cell);
                }
            }
        }
        return output.OrderBy(r => r.Y).ThenBy(r => r.X).ToList();
    }

    /// <summary>
    /// Y is the scan row, and Start..End is the inclusive dark run.
    /// </summary>
    private readonly record struct Line(int Y, int Start, int End);

    /// <summary>
    /// X and End bound the overlap of the two lines, inclusive. Y is the top line, and CellSize is
    /// the gap to the bottom line.
    /// </summary>
    private readonly record struct GridRow(int X, int Y, int CellSize, int Columns, int End);
}
