namespace Corkboard.Media;

using System.Windows;
using Corkboard.Models;
using Corkboard.ViewModels;

/// <summary>
/// Moving a card grows any group it crosses the edge of, so the group holds
/// it - without ever trespassing on what nothing had room for in the first
/// place, and without taking a change back once made.
/// Grouping stays loose: this only answers to a group already trying to hold
/// a card and failing because the card is free. A card further in gives the
/// group nothing to answer to, so overlapping is still allowed where it has
/// no business feeling forced.
/// </summary>
public sealed class GroupFollow
{
    // Where each group that is watching should settle, and what it held then.
    // Read once the drag is picked up, so no group is measured mid drag twice.
    private readonly List<(BoardItemViewModel Group, Rect Start, List<BoardItemViewModel> Members)> _groups = [];

    /// <summary>
    /// Built only through Begin, so the watched groups are always fixed before the first Update
    /// runs.
    /// </summary>
    private GroupFollow() { }

    public static GroupFollow Begin(BoardViewModel board, IEnumerable<BoardItemViewModel> moving)
    {
        var follow = new GroupFollow();
        var all = moving.ToHashSet();
        // Only a card that is entirely outside every group invites this; one
        // brought in deliberately, even halfway, is grouping.
        var freeFloat = board.FreeCards(all).ToHashSet();
        // With no free card in the drag there is nothing any group could be asked to hold, so an
        // empty follow is returned and Update and Cancel do nothing.
        if (freeFloat.Count == 0) return follow;

        // A group that is itself moving is skipped; growing it would fight the drag that carries
        // it.
        foreach (var group in board.Items.Where(item =>
            item.Type == BoardItemType.Group && !all.Contains(item)))
        {
            var members = board.MembersOf(group);
            if (!members.Any(freeFloat.Contains)) continue;
            // The bounds are taken here, before anything moves, so every later Update grows from
            // the same start rather than from its own last result.
            follow._groups.Add((group, GroupFit.Bounds(group), members));
        }
        return follow;
    }

    /// <summary>Grows each watching group to hold what has come back out of it.</summary>
    public void Update()
    {
        foreach (var (group, start, members) in _groups)
        {
            // A member counts only while its centre is still inside the starting bounds; one
            // dragged clean out is let go instead of stretching the group after it.
            var held = members.Select(GroupFit.Bounds).Where(
                member => start.Contains(GroupFit.Centre(member)));
            // Growth is always measured from the start, so dragging back in shrinks the group
            // again toward where it began, never below it.
            GroupFit.Apply(group, GroupFit.GrownToHold(start, group.IsReferenceSet, held));
        }
    }

    /// <summary>
    /// The drag was abandoned: put each group back where it began.
    /// </summary>
    public void Cancel()
    {
        foreach (var (group, start, _) in _groups)
            GroupFit.Apply(group, start);
    }
}
