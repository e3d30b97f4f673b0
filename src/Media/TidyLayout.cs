using System.Windows;

namespace Corkboard.Media;

/// <summary>
/// Lays a selection of items out into a tidy rectangle: the one a hand laying
/// paper on a table would get without trying.
///
/// Reading order is left to right and top to bottom. When every card is the
/// same width they're dropped into columns, which is what twenty storefronts
/// deserve; otherwise the sequence is broken into rows so the widest row is as
/// narrow as it can be. Nothing is rotated or resized: every card keeps its own.
/// </summary>
public static class TidyLayout
{
    /// <summary>Between two cards, whether they share a row or not.</summary>
    public const double Gap = 24;

    /// <summary>The rectangle's aspect, width to height.</summary>
    private const double Shape = 1.5;
    /// <summary>The width difference, in points, inside which cards count as one width.</summary>
    private const double SameWithin = 0.75;

    /// <summary>
    /// The items in reading order: the topmost item leads a row, every item
    /// whose vertical middle falls within that lead's top and bottom joins it,
    /// left to right, and the next row starts from what's left.
    /// </summary>
    public static List<T> ReadingOrder<T>(IEnumerable<T> items, Func<T, Rect> bounds)
    {
        // Items are sorted top first, then left, so the first remaining item is always the topmost
        // and starts the next row.
        var remaining = items.Select(item => (item, bounds: bounds(item))).OrderBy(entry => entry.bounds.Top).ThenBy(entry => entry.bounds.Left).ToList();
        List<T> ordered = new(remaining.Count);
        while (remaining.Count > 0)
        {
            var lead = remaining[0].bounds;
            // Rows are grouped by where each item's middle falls within the lead's top and bottom.
            // The lead's own middle is always inside that range, so every pass removes at least
            // one item and the loop ends.
            var row = remaining.Where(entry => { double middle = entry.bounds.Top + entry.bounds.Height / 2; return middle >= lead.Top && middle <= lead.Bottom; }).OrderBy(entry => entry.bounds.Left).ToList();
            ordered.AddRange(row.Select(entry => entry.item));
            remaining.RemoveAll(row.Contains);
        }
        return ordered;
    }

    /// <summary>
    /// Where each of an ordered run of sizes goes, as top-left positions with
    /// <paramref name="anchor"/> as their common corner.
    /// </summary>
    public static IReadOnlyList<Point> Pack(IReadOnlyList<Size> sizes, Point anchor)
    {
        if (sizes.Count == 0) return [];
        if (sizes.Count == 1) return [anchor];

        double budget = WidthFor(sizes);
        // Columns need at least three cards, all within 0.75 points of the first card's width.
        return sizes.Count >= 3 && sizes.All(size => Math.Abs(size.Width - sizes[0].Width) <= SameWithin)
            ? Columns(sizes, anchor, budget) : Rows(sizes, anchor, budget);
    }

    /// <summary>
    /// The width the rectangle gets: the widest card, or wide enough to hold every
    /// card's area at the target shape, whichever is bigger.
    /// </summary>
    private static double WidthFor(IReadOnlyList<Size> sizes)
    {
        double area = sizes.Sum(size => (size.Width + Gap) * (size.Height + Gap));
        // Each card's area includes one gap on two of its sides. The square root of that area
        // times 1.5, less one gap, gives a width at a 3:2 shape.
        return Math.Max(sizes.Max(size => size.Width), Math.Sqrt(area * Shape) - Gap);
    }

    /// <summary>
    /// Equal-width cards are laid out in columns, each card dropped into the
    /// shortest one. As many columns as fit the rectangle are used, and then
    /// everything shares them; the unequal cases don't have a column width to share.
    /// </summary>
    private static IReadOnlyList<Point> Columns(IReadOnlyList<Size> sizes, Point anchor, double budget)
    {
        double pitch = sizes[0].Width + Gap;
        // The column count is rounded to the nearest whole number that fits the budget, then kept
        // between 1 and the number of cards.
        int count = Math.Clamp((int)Math.Round((budget + Gap) / pitch), 1, sizes.Count);
        var bottoms = new double[count];
        Point[] origins = new Point[sizes.Count];
        for (int index = 0; index < sizes.Count; index++)
        {
            int column = 0;
            for (int candidate = 1; candidate < count; candidate++)
                if (bottoms[candidate] < bottoms[column] - 0.01) column = candidate;
            origins[index] = new(anchor.X + column * pitch, anchor.Y + bottoms[column]);
            bottoms[column] += sizes[index].Height + Gap;
        }
        return origins;
    }

    private static IReadOnlyList<Point> Rows(IReadOnlyList<Size> sizes, Point anchor, double budget)
    {
        // The row count is the total width with gaps divided by the row budget, rounded. For
        // example, 10 cards each 100 wide with a budget of 476 gives 1240 / 500, so 2 rows.
        int rows = Math.Clamp((int)Math.Round(sizes.Sum(size => size.Width + Gap) / (budget + Gap)), 1, sizes.Count);
        List<int> breaks = Partition(sizes, rows);
        Point[] origins = new Point[sizes.Count];
        double top = anchor.Y;
        int first = 0;
        foreach (int end in breaks)
        {
            double height = 0;
            for (int index = first; index < end; index++) height = Math.Max(height, sizes[index].Height);
            double x = anchor.X;
            for (int index = first; index < end; index++)
            {
                // Centred rather than hung off one edge: a stamp beside a banner is
                // beside its middle.
                origins[index] = new(x, top + (height - sizes[index].Height) / 2);
                x += sizes[index].Width + Gap;
            }
            top += height + Gap;
            first = end;
        }
        return origins;
    }

    /// <summary>
    /// Breaks the reading order into <paramref name="rows"/> runs, minimising the
    /// width of the widest row. The order is kept whatever the breaks are; the
    /// breaks are found by tracking back from the end.
    /// </summary>
    private static List<int> Partition(IReadOnlyList<Size> sizes, int rows)
    {
        int count = sizes.Count;
        var prefix = new double[count + 1];
        // Each card's width is counted with a trailing gap, so every row span includes one gap
        // more than its visible width.
        for (int index = 0; index < count; index++) prefix[index + 1] = prefix[index] + sizes[index].Width + Gap;
        double Span(int from, int to) => prefix[to] - prefix[from];

        // A row always has something in it, and one row is a break at the end.
        if (rows <= 1) return [count];
        // Past this many cards the DP's triple loop is too slow; a greedy fill does instead.
        if (count > 600) return Fill(sizes, prefix[count] / rows);

        var best = new double[rows + 1, count + 1];
        var cut = new int[rows + 1, count + 1];
        for (int end = 1; end <= count; end++) best[1, end] = Span(0, end);
        for (int row = 2; row <= rows; row++)
            for (int end = row; end <= count; end++)
            {
                best[row, end] = double.MaxValue;
                for (int split = row - 1; split < end; split++)
                {
                    var score = Math.Max(best[row - 1, split], Span(split, end));
                    // A later split only replaces the best so far if it is better by more than
                    // 0.01. Among near-equal scores the earliest split is kept.
                    if (score < best[row, end] - 0.01) { best[row, end] = score; cut[row, end] = split; }
                }
            }

        var breaks = new List<int>();
        for (int row = rows, end = count; row >= 1; row--)
        {
            breaks.Add(end);
            // Going back through the cuts from the last row rebuilds the row ends from last to
            // first, which is why the list is reversed afterwards.
            end = cut[row, end];
        }
        breaks.Reverse();
        return breaks;
    }

    /// <summary>The greedy line-up, for selections big enough that the DP's triple loop isn't.</summary>
    private static List<int> Fill(IReadOnlyList<Size> sizes, double budget)
    {
        var breaks = new List<int>();
        double width = 0;
        for (int index = 0; index < sizes.Count; index++)
        {
            // A row always takes at least one card, even a card wider than the budget.
            if (width > 0 && width + sizes[index].Width > budget) { breaks.Add(index); width = 0; }
            width += sizes[index].Width + Gap;
        }
        breaks.Add(sizes.Count);
        return breaks;
    }
}
