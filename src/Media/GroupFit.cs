using System.Windows;
using Corkboard.ViewModels;

namespace Corkboard.Media;

/// <summary>
/// How a group's frame relates to its members: the frame is padded around them, with extra room
/// at the top for a reference set's header, and it grows, never shrinks, to keep them inside.
/// </summary>
public static class GroupFit
{
    public const double Padding = 24;
    public const double HeaderReserve = 38;

    /// <summary>
    /// Negative sizes are clamped, because the Rect constructor throws on a negative width or
    /// height.
    /// </summary>
    public static Rect Bounds(BoardItemViewModel item) => new(item.X, item.Y, Math.Max(0, item.Width), Math.Max(0, item.Height));

    public static Point Centre(Rect bounds) => new(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);

    private static double TopInset(bool isReferenceSet) => Padding + (isReferenceSet ? HeaderReserve : 0);

    /// <summary>The frame wrapping a set's members, or none when there are none.</summary>
    public static Rect? Around(bool isReferenceSet, IEnumerable<Rect> members)
    {
        Rect? union = null;
        foreach (var member in members)
        {
            // The first member seeds the union. An empty sequence leaves it null.
            union = union is { } soFar ? Rect.Union(soFar, member) : member;
        }
        if (union is not Rect hull)
        {
            return null;
        }
        var top = TopInset(isReferenceSet);
        // Hull (100,100,200,50) in a reference set gives (76,38,248,136): the top inset is 24 + 38
        // = 62.
        return new Rect(hull.X - Padding, hull.Y - top, hull.Width + Padding * 2, hull.Height + top + Padding);
    }

    /// <summary>
    /// The frame expanded, never shrunk, to hold its members; unchanged when there are none.
    /// </summary>
    public static Rect GrownToHold(Rect group, bool isReferenceSet, IEnumerable<Rect> members) => Around(isReferenceSet, members) is { } wanted
        ? Rect.Union(group, wanted)
        : group;

    /// <summary>Writes a frame back to the group, leaving it untouched when nothing changed.</summary>
    public static void Apply(BoardItemViewModel group, Rect frame)
    {
        // When the frame already matches, none of the four properties is written.
        if (Bounds(group) == frame)
        {
            return;
        }
        group.X = frame.X;
        group.Y = frame.Y;
        group.Width = frame.Width;
        group.Height = frame.Height;
    }

    /// <summary>
    /// A moved selection's membership change: the moved cards among the board's free cards
    /// reconsider which group they belong to, and the groups that hold them grow to fit.
    /// </summary>
    public static void Drop(BoardViewModel board, IEnumerable<BoardItemViewModel> moving, IEnumerable<BoardItemViewModel> moved)
    {
        var cards = moved.ToHashSet();
        // Only cards that are both in the moved set and returned by FreeCards are reconsidered.
        var released = board.FreeCards(moving).Where(cards.Contains).ToList();
        foreach (var card in released)
        {
            board.ResolveMembership(card);
        }
        // Growth runs after membership is resolved, so groups that just gained a card grow too.
        Grow(board, released);
    }

    /// <summary>
    /// Grows each group that holds any of these cards (groups themselves excluded) so that it
    /// contains every member whose centre lies inside its frame.
    /// </summary>
    public static void Grow(BoardViewModel board, IEnumerable<BoardItemViewModel> cards)
    {
        // Groups are excluded, so moving a group does not grow groups that list it.
        var touched = cards.Where(card => card.Type != Models.BoardItemType.Group).Select(card => card.Id).ToHashSet();
        if (touched.Count == 0)
        {
            return;
        }
        foreach (var group in board.Items.Where(item => item.Type == Models.BoardItemType.Group && item.MemberIds.Any(touched.Contains)).ToList())
        {
            var frame = Bounds(group);
            var memberFrames = board.MembersOf(group)
                .Select(Bounds)
                .Where(member => frame.Contains(Centre(member)));
            Apply(group, GrownToHold(frame, group.IsReferenceSet, memberFrames));
        }
    }
}
