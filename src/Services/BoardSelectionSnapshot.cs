/*
 * Captures the selected board items as detached clones, widening the selection to every member of
 * selected groups, nested groups included, and can later turn that capture into offset copies.
 * TryCut captures first and hands the snapshot to a publish callback. Only if the callback accepts
 * it does TryCut record an undo snapshot and remove the captured items from the board.
 * CreateCopies stacks the copies above a given top z-index and rewires group membership and
 * connections to point at the copies, dropping references to anything outside the snapshot.
 */
using Corkboard.Models;
using Corkboard.ViewModels;

namespace Corkboard.Services;

internal sealed class BoardSelectionSnapshot
{
    internal IReadOnlyList<BoardItemViewModel> Items { get; }

    private BoardSelectionSnapshot(IReadOnlyList<BoardItemViewModel> items) => Items = items;

    internal static bool TryCut(BoardViewModel board, Func<BoardSelectionSnapshot, bool> publish)
    {
        var snapshot = Capture(board);
        // An empty capture or a rejected publish returns before the undo snapshot, so the board
        // and its undo history stay unchanged.
        if (snapshot.Items.Count == 0 || !publish(snapshot)) return false;
        board.PushUndoSnapshot();
        var ids = snapshot.Items.Select(item => item.Id).ToHashSet();
        // ToArray materializes the matches first so that removing from board.Items does not change
        // the collection while it is being enumerated.
        foreach (var item in board.Items.Where(item => ids.Contains(item.Id)).ToArray())
            board.Items.Remove(item);
        return true;
    }

    internal static BoardSelectionSnapshot Capture(BoardViewModel board)
    {
        var byId = board.Items.ToDictionary(item => item.Id);
        var wanted = board.SelectedItems.Select(item => item.Id).ToHashSet();
        // Breadth-first walk through group membership. wanted.Add returns false for ids already
        // seen, so nested or cyclic groups are expanded once and the loop ends.
        var queue = new Queue<string>(wanted);
        while (queue.TryDequeue(out var id))
            if (byId.TryGetValue(id, out var item) && item.Type == BoardItemType.Group)
                foreach (var member in item.MemberIds)
                    if (wanted.Add(member)) queue.Enqueue(member);
        var members = board.Items.Where(item => wanted.Contains(item.Id) &&
            item.Type == BoardItemType.Group).SelectMany(item => item.MemberIds).ToHashSet();
        var items = board.Items.Where(item => wanted.Contains(item.Id)).Select(item =>
        {
            var clone = item.CloneWithSameId();
            // A selected item that belongs to a captured group loses its selected flag in the
            // clone. For example, if group G and its member A are both selected, the clone of G
            // stays selected and the clone of A does not.
            clone.IsSelected = item.IsSelected &&
                (item.Type == BoardItemType.Group || !members.Contains(item.Id));
            return clone;
        }).ToArray();
        return new BoardSelectionSnapshot(items);
    }

    internal IReadOnlyList<BoardItemViewModel> CreateCopies(int currentTopZIndex, double offset)
    {
        var copies = new Dictionary<string, BoardItemViewModel>();
        var created = new List<BoardItemViewModel>();
        // Copies are created in ascending z order so they keep their relative stacking. With
        // currentTopZIndex 10 and three items, the copies get 11, 12 and 13.
        foreach (var item in Items.OrderBy(item => item.ZIndex))
        {
            var clone = item.Clone(++currentTopZIndex);
            clone.X += offset;
            clone.Y += offset;
            copies.Add(item.Id, clone);
            created.Add(clone);
        }
        // Member ids are remapped to the copies' ids, and a member with no copy in the snapshot is
        // dropped.
        foreach (var item in Items.Where(item => item.Type == BoardItemType.Group))
            copies[item.Id].MemberIds = item.MemberIds.Where(
                copies.ContainsKey).Select(id => copies[id].Id).ToList();
        // Connections are remapped the same way, so a connection whose target was not captured is
        // dropped from the copy.
        foreach (var item in Items)
            copies[item.Id].Connections = [.. item.Connections.Where(
                edge => copies.ContainsKey(edge.TargetId)).Select(
                edge => edge with { TargetId = copies[edge.TargetId].Id })];
        return created;
    }
}
