namespace Corkboard.Media;

using System.Windows;

/// <summary>
/// Where a new card goes, so that adding one never settles on something
/// already on the board.
///
/// Placement is a question about geometry and nothing else, kept off the
/// surface so it can be asserted on its own.
/// </summary>
internal static class ImportPlacement
{
    /// <summary>
    /// The breathing room a card keeps from the card it is placed beside.
    /// Cards are authored in board units, so board distance is the only size
    /// they have in board space.
    /// </summary>
    internal const double Gap = 24;

    /// <summary>
    /// What a candidate must clear rather than merely miss.
    /// </summary>
    private const double Clearance = 8;

    /// <summary>
    /// The top-left where a card of <paramref name="size"/> should rest,
    /// wanting to be centred on <paramref name="desiredCenter"/> and kept
    /// inside <paramref name="view"/> when at all possible.
    ///
    /// <para>
    /// The order is the point: the first thing asked is whether the wanted
    /// spot is free, and only a spot that is taken is searched for.
    /// </para>
    /// </summary>
    /// <param name="occupied">
    /// The cards already on the board, including any made a moment ago but
    /// not yet drawn, so two imports made in the same instant still end up
    /// apart.
    /// </param>
    internal static Point TopLeftFor(
        IReadOnlyList<Rect> occupied, Size size, Point desiredCenter, Rect view)
    {
        var wanted = new Point(
            desiredCenter.X - size.Width / 2,
            desiredCenter.Y - size.Height / 2);
        // With nothing to avoid, or a size that cannot collide, the wanted spot stands as it is.
        if (size.Width <= 0 || size.Height <= 0 || occupied.Count == 0) return wanted;

        // No clearance for the wanted spot itself: exactly where it was asked for only has to
        // miss, while a searched spot must clear.
        if (IsFree(occupied, new Rect(wanted, size), margin: 0)) return wanted;

        // Around where it was wanted, close cards first, and only as deep
        // into the board as the taken ones require.
        var around = view.IsEmpty
            ? new Rect(desiredCenter.X - 1500, desiredCenter.Y - 1000, 3000, 2000)
            : new Rect(view.X - view.Width / 2, view.Y - view.Height / 2,
                       view.Width * 2, view.Height * 2);

        var blockers = occupied
            .Where(r => r.IntersectsWith(around))
            .OrderBy(r => Distance(Middle(r), desiredCenter))
            .Take(250).ToList();

        // Try each spot beside each nearby card and keep the best free one.
        Point? besideBest = null; double besideScore = double.MaxValue;
        foreach (var blocker in blockers)
        {
            foreach (var point in Beside(blocker, size))
            {
                var rect = new Rect(point, size);
                if (!IsFree(occupied, rect, Clearance)) continue;
                // Never place outside the view if a free spot exists inside.
                var score = Distance(Middle(rect), desiredCenter)
                    + (view.IsEmpty || view.Contains(rect) ? 0 : 1000000);
                // A tiny bias so ties resolve the same way every time,
                // toward the upper and then the left spot.
                score += point.Y * 0.000001 + point.X * 0.000000001;
                if (score < besideScore) { besideScore = score; besideBest = point; }
            }
        }
        if (besideBest is { } placed) return placed;

        // Genuinely nothing near enough: walk outward in rings, at least a
        // gap apart, and take the first free spot in the nearest ring that
        // has one. The cap keeps the walk from going unbounded.
        var step = Math.Max(size.Width, size.Height) / 2 + Gap;
        for (var distance = step; distance < 12000; distance += step)
        {
            // The farther ring gets more ticks, eight per step of distance, so spacing along the
            // ring stays about the same.
            var ticks = Math.Max(8, (int)(distance / step) * 8);
            Point? best = null;
            var bestScore = double.MaxValue;
            for (var i = 0; i < ticks; i++)
            {
                var angle = 2 * Math.PI * i / ticks;
                var centre = new Point(
                    desiredCenter.X + distance * Math.Cos(angle),
                    desiredCenter.Y + distance * Math.Sin(angle));
                var point = new Point(
                    centre.X - size.Width / 2, centre.Y - size.Height / 2);
                var rect = new Rect(point, size);
                if (!IsFree(occupied, rect, Clearance)) continue;
                // Within a ring the lowest tick wins, starting to the right and going round with
                // increasing angle.
                var score = (view.IsEmpty || view.Contains(rect) ? 0 : 1000000) + i;
                if (score < bestScore) { bestScore = score; best = point; }
            }
            // The nearest ring with any free spot ends the walk; farther rings are never looked
            // at.
            if (best is { } found) return found;
        }

        // Every ring was full: say nothing has a place, and drop where wanted
        // rather than somewhere arbitrary the caller did not ask for.
        return wanted;
    }

    /// <summary>
    /// The eight spots a card of this size can take beside a card, a
    /// <see cref="Gap"/> out: to the right, left, below and above, each
    /// lined up with the card's edge and with its middle.
    /// </summary>
    private static IEnumerable<Point> Beside(Rect r, Size size)
    {
        var midY = r.Top + (r.Height - size.Height) / 2;
        var midX = r.Left + (r.Width - size.Width) / 2;
        yield return new Point(r.Right + Gap, r.Top);
        yield return new Point(r.Right + Gap, midY);
        yield return new Point(r.Left - Gap - size.Width, r.Top);
        yield return new Point(r.Left - Gap - size.Width, midY);
        yield return new Point(r.Left, r.Bottom + Gap);
        yield return new Point(midX, r.Bottom + Gap);
        yield return new Point(r.Left, r.Top - Gap - size.Height);
        yield return new Point(midX, r.Top - Gap - size.Height);
    }

    /// <summary>
    /// Free means the rectangle, grown by <paramref name="margin"/>, overlaps
    /// no card on the board. Each card is shrunk by a unit on every side
    /// first, so a card lying flush against another does not count as
    /// overlapping it; a card too thin to shrink is ignored.
    /// </summary>
    private static bool IsFree(IReadOnlyList<Rect> occupied, Rect rect, double margin)
    {
        var padded = margin > 0
            ? new Rect(rect.X - margin, rect.Y - margin,
                       rect.Width + margin * 2, rect.Height + margin * 2)
            : rect;

        foreach (var other in occupied)
        {
            // A card two units or thinner would shrink to nothing, so it never blocks.
            if (other.Width <= 2 || other.Height <= 2) continue;
            var flushedFree = new Rect(other.X + 1, other.Y + 1,
                other.Width - 2, other.Height - 2);
            if (padded.IntersectsWith(flushedFree)) return false;
        }
        return true;
    }

    private static Point Middle(Rect r) =>
        new(r.X + r.Width / 2, r.Y + r.Height / 2);

    private static double Distance(Point a, Point b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
}
