using System.Windows;

namespace Corkboard.Controls;

/// <summary>
/// The corner-drag rules shared by a card's own handles and the group box. A corner is named by its
/// compass code (nw, ne, sw, se); the corner opposite the one dragged stays put.
/// </summary>
internal static class ResizeMath
{
    /// <summary>
    /// The frame after the corner has travelled dx, dy from where it started. With the aspect
    /// locked, the axis that changed more leads and the other follows it; neither side goes below
    /// its minimum.
    /// </summary>
    internal static Rect CornerResize(string corner, Rect start, double dx, double dy,
        bool lockAspect, double aspect, double minW, double minH)
    {
        bool west = corner.Contains('w'), north = corner.Contains('n');
        double width = start.Width + (west ? -dx : dx);
        double height = start.Height + (north ? -dy : dy);
        if (lockAspect && aspect > 0)
        {
            // The larger share of change leads: a corner dragged mostly sideways sets the width.
            if (Math.Abs(width / start.Width - 1) >= Math.Abs(height / start.Height - 1))
                height = width / aspect;
            else
                width = height * aspect;
            // The minimums hold together, so the shape survives reaching either of them.
            width = Math.Max(width, Math.Max(minW, minH * aspect));
            height = width / aspect;
        }
        else
        {
            width = Math.Max(minW, width);
            height = Math.Max(minH, height);
        }
        return new Rect(west ? start.Right - width : start.X, north ? start.Bottom - height : start.Y,
            width, height);
    }

    /// <summary>
    /// The proposed frame with its dragged corner moved onto the grid, resized again by the same
    /// rules, so the opposite corner still stays put.
    /// </summary>
    internal static Rect SnapCorner(string corner, Rect start, Rect proposed, bool lockAspect,
        double aspect, Func<double, double> snap, double minW, double minH)
    {
        bool west = corner.Contains('w'), north = corner.Contains('n');
        double dx = snap(west ? proposed.Left : proposed.Right) - (west ? start.Left : start.Right);
        double dy = snap(north ? proposed.Top : proposed.Bottom) - (north ? start.Top : start.Bottom);
        return CornerResize(corner, start, dx, dy, lockAspect, aspect, minW, minH);
    }
}
