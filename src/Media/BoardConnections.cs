/*
 * Maintains directed links between board items. Each link sits on its source item's Connections
 * list and names a target id. PairAllowed and CanConnect decide whether a link may exist, using
 * GroupContains to refuse links between a group and anything nested in it. Every mutating method
 * except ForgetTargets pushes an undo snapshot first, and each edit assigns a newly built list
 * instead of changing the old one in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Corkboard.Models;
using Corkboard.ViewModels;

namespace Corkboard.Media;

internal static class BoardConnections
{
    /// <summary>
    /// Returns null for an unknown id, which every caller below treats as a reason to refuse or
    /// skip.
    /// </summary>
    private static BoardItemViewModel? Find(BoardViewModel board, string id) => board.ItemById(id);

    /// <summary>Is <paramref name="memberId"/> inside group
    /// <paramref name="groupId"/>, through any chain of subgroups?</summary>
    internal static bool GroupContains(BoardViewModel board, string groupId, string memberId)
    {
        var group = Find(board, groupId);
        if (group is not { Type: BoardItemType.Group })
        {
            return false;
        }
        // Depth-first walk over member ids, where seen keeps a membership cycle from looping
        // forever. For example, if group A holds B and B holds C, then asking for C pops B, pushes
        // C, pops C and returns true.
        var seen = new HashSet<string>();
        var todo = new Stack<string>(group.MemberIds);
        while (todo.TryPop(out var id))
        {
            if (id == memberId)
            {
                return true;
            }
            if (!seen.Add(id))
            {
                continue;
            }
            var member = Find(board, id);
            if (member is { Type: BoardItemType.Group })
            {
                foreach (var next in member.MemberIds)
                {
                    todo.Push(next);
                }
            }
        }
        return false;
    }

    /// <summary>An item never connects to itself, nor to a group that
    /// contains it or to a member it contains.</summary>
    internal static bool PairAllowed(BoardViewModel board, string sourceId, string targetId)
        => sourceId != targetId
           && Find(board, sourceId) is not null
           && Find(board, targetId) is not null
           && !GroupContains(board, sourceId, targetId)
           && !GroupContains(board, targetId, sourceId);

    /// <summary>
    /// Adds a duplicate check on top of PairAllowed, so a source holds at most one link per target.
    /// When replacing is given, that edge's own index is skipped, but only if its source is this
    /// source, so a link is never counted as a duplicate of itself.
    /// </summary>
    internal static bool CanConnect(
        BoardViewModel board, string sourceId, string targetId,
        (string Source, int Index)? replacing = null)
        => PairAllowed(board, sourceId, targetId)
           && Find(board, sourceId) is { } source
           && !source.Connections.Where((edge, index) => edge.TargetId == targetId
               && (replacing is null || (replacing.Value.Source, replacing.Value.Index) != (sourceId, index))).Any();

    internal static void Connect(BoardViewModel board, string sourceId, string targetId,
        ConnectionSide? sourceSide = null, ConnectionSide? targetSide = null)
    {
        if (!CanConnect(board, sourceId, targetId) || Find(board, sourceId) is not { } source)
        {
            return;
        }
        board.PushUndoSnapshot();
        // The new link starts with no label or style.
        source.Connections = source.Connections.Append(new BoardConnection(targetId, null, null, sourceSide, targetSide)).ToList();
    }

    internal static void Reconnect(BoardViewModel board, string sourceId, int index,
        string newSourceId, string targetId, ConnectionSide? sourceSide, ConnectionSide? targetSide)
    {
        // An out-of-range index makes the call do nothing instead of throwing.
        if (Find(board, sourceId) is not { } source || index < 0 || index >= source.Connections.Count)
        {
            return;
        }
        if (!CanConnect(board, newSourceId, targetId, (sourceId, index)) || Find(board, newSourceId) is not { } target)
        {
            return;
        }
        var edge = source.Connections[index] with { TargetId = targetId, SourceSide = sourceSide, TargetSide = targetSide };
        // Same owner and an equal record means nothing changed, so no undo snapshot is taken.
        if (target == source && edge == source.Connections[index])
        {
            return;
        }
        board.PushUndoSnapshot();
        // When newSourceId equals sourceId, target and source are one object, so the edge is
        // removed and then appended and ends up last.
        source.Connections = source.Connections.Where((_, i) => i != index).ToList();
        target.Connections = target.Connections.Append(edge).ToList();
    }

    internal static void Detach(BoardViewModel board, string sourceId, int index)
        => RemoveEdges(board, new Dictionary<string, HashSet<int>> { [sourceId] = new() { index } });

    /// <summary>
    /// Indices refer to each source's current list and are all dropped in one filter pass, so no
    /// removal shifts a later index. Unknown ids are skipped after the snapshot is already pushed.
    /// </summary>
    internal static void RemoveEdges(BoardViewModel board, IReadOnlyDictionary<string, HashSet<int>> edges)
    {
        if (edges.Count == 0)
        {
            return;
        }
        board.PushUndoSnapshot();
        foreach (var (id, indices) in edges)
        {
            if (Find(board, id) is { } source)
            {
                source.Connections = source.Connections.Where((_, i) => !indices.Contains(i)).ToList();
            }
        }
    }

    /// <summary>Drops connections by endpoint pair rather than index, for
    /// paths that disconnect item pairs across many sources at once.</summary>
    internal static void RemovePairs(BoardViewModel board, IReadOnlySet<(string Source, string Target)> pairs)
    {
        if (pairs.Count == 0)
        {
            return;
        }
        board.PushUndoSnapshot();
        // Scans every item, so a pair whose source no longer exists simply matches nothing.
        foreach (var source in board.Items)
        {
            if (source.Connections.Count > 0)
            {
                source.Connections = source.Connections
                    .Where(edge => !pairs.Contains((source.Id, edge.TargetId))).ToList();
            }
        }
    }

    /// <summary>Drops links that point into a deleted or cut set. A link's
    /// whole point is its target, so we can't keep one that's gone.</summary>
    internal static void ForgetTargets(BoardViewModel board, IReadOnlySet<string> ids)
    {
        foreach (var item in board.Items)
        {
            // Reassigns the list only for items that actually lose a link.
            if (item.Connections.Any(edge => ids.Contains(edge.TargetId)))
            {
                item.Connections = item.Connections.Where(edge => !ids.Contains(edge.TargetId)).ToList();
            }
        }
    }
}
