/*
 * Indexes items in a grid of square cells, CellSize units on a side, for rectangle queries. Each
 * item's current Box lives in _boxes, and the item is listed in every cell that box touches, so
 * Set, Remove and Clear keep both dictionaries in step. Query gathers candidates from the cells
 * under the area, skips duplicates and tests each against its stored box exactly.
 */
using System;
using System.Collections.Generic;

namespace Corkboard.Media;

/// <summary>
/// Uniform-grid index keyed by arbitrary items.
/// </summary>
internal sealed class SpatialIndex<T>
{
    internal const double CellSize = 512;

    /// <summary>
    /// Only cells holding at least one item are kept, since RemoveFromCells drops lists that become
    /// empty.
    /// </summary>
    private readonly Dictionary<(int X, int Y), List<T>> _cells = [];
    private readonly Dictionary<T, Box> _boxes = [];

    /// <summary>
    /// Items currently indexed, zero-sized ones included.
    /// </summary>
    internal int Count => _boxes.Count;

    /// <summary>
    /// Adds or moves an item; a new box covering the same cells only replaces the stored box,
    /// because the cell lists are already right.
    /// </summary>
    internal void Set(T item, Box box)
    {
        if (_boxes.TryGetValue(item, out var old))
        {
            if (SameCells(old, box))
            {
                _boxes[item] = box;
                return;
            }

            RemoveFromCells(item, old);
        }

        _boxes[item] = box;
        foreach (var cell in CellsOf(box))
        {
            if (!_cells.TryGetValue(cell, out var list))
                _cells[cell] = list = [];
            list.Add(item);
        }
    }

    internal void Remove(T item)
    {
        if (!_boxes.Remove(item, out var box))
            return;
        RemoveFromCells(item, box);
    }

    internal void Clear()
    {
        _cells.Clear();
        _boxes.Clear();
    }

    /// <summary>
    /// Every item whose box intersects <paramref name="area"/>, each once.
    /// </summary>
    internal List<T> Query(Box area)
    {
        List<T> found = [];
        HashSet<T> seen = [];
        foreach (var cell in CellsOf(area))
        {
            if (!_cells.TryGetValue(cell, out var list))
                continue;
            foreach (var item in list)
            {
                // An item spanning several cells is checked once, and since a cell is only a
                // coarse filter, the stored box decides.
                if (!seen.Add(item) || !_boxes.TryGetValue(item, out var box))
                    continue;
                if (box.Intersects(area))
                    found.Add(item);
            }
        }
        return found;
    }

    private void RemoveFromCells(T item, Box box)
    {
        foreach (var cell in CellsOf(box))
        {
            if (!_cells.TryGetValue(cell, out var list))
                continue;
            list.Remove(item);
            if (list.Count == 0)
                _cells.Remove(cell);
        }
    }

    private static bool SameCells(Box a, Box b) =>
        Cell(a.X) == Cell(b.X) && Cell(a.Y) == Cell(b.Y)
            && Cell(a.Right) == Cell(b.Right)
            && Cell(a.Bottom) == Cell(b.Bottom);

    /// <summary>
    /// Floor keeps negative coordinates in negative cells: -1 gives cell -1, not 0.
    /// </summary>
    private static int Cell(double value) =>
        (int)Math.Floor(value / CellSize);

    private static IEnumerable<(int X, int Y)> CellsOf(Box box)
    {
        int x0 = Cell(box.X), y0 = Cell(box.Y);
        // Max keeps the range from running backwards for a negative width or height; a zero-size
        // box lies in one cell, while a box whose far edge falls on a boundary, such as X 0 with
        // width 512, also lists the next cell.
        int x1 = Cell(Math.Max(box.X, box.Right));
        int y1 = Cell(Math.Max(box.Y, box.Bottom));
        for (int x = x0; x <= x1; x++)
            for (int y = y0; y <= y1; y++)
                yield return (x, y);
    }
}

internal readonly record struct Box(
    double X, double Y, double Width, double Height)
{
    internal double Right => X + Width;
    internal double Bottom => Y + Height;

    /// <summary>
    /// Strict comparisons, so boxes that share only an edge do not intersect.
    /// </summary>
    internal bool Intersects(Box other) =>
        X < other.Right && Right > other.X
        && Y < other.Bottom && Bottom > other.Y;
}
