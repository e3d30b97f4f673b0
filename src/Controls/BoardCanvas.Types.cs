using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Corkboard.Models;

namespace Corkboard.Controls;

public partial class BoardCanvas : UserControl
{
    /// <summary>One end of a wire: the item it hangs on, which port, and whether it is the source side.</summary>
    private readonly record struct WireEnd(string SourceId, int Index, bool IsSource);

    /// <summary>A wire that a cut stroke may sever, with the geometry and points used to hit-test it.</summary>
    private sealed record CutWire(WireEnd End, Geometry Path, List<Point> Points);

    /// <summary>A cut stroke in progress: the wires it can hit, the trail drawn so far and which wires it hit.</summary>
    private sealed class CutStroke
    {
        internal required List<CutWire> Wires { get; init; }
        internal required List<Point> Trail { get; init; }
        /// <summary>
        /// Hits holds indexes into Wires, and the set keeps a wire crossed twice by the trail from
        /// counting twice.
        /// </summary>
        internal HashSet<int> Hits { get; } = [];
    }

    /// <summary>Everything a wire's drawing depends on; a wire is only redrawn when this changes.</summary>
    private readonly record struct WireLook(
        (Point, Point, Point, Point) Points,
        ConnectionStyle Style,
        double Zoom,
        Color Ink,
        bool Chosen,
        Vector? Arrow);

    /// <summary>A wire's visual together with the look it was last drawn with.</summary>
    private sealed class WireVisual
    {
        /// <summary>
        /// Null means the visual has never been drawn, so the first comparison with a real look
        /// always forces a draw.
        /// </summary>
        internal WireLook? Look { get; set; }
        internal DrawingVisual Visual { get; } = new();
    }

    private enum KeyboardTransform
    {
        None,
        Move,
        Scale,
        Rotate
    }

    /// <summary>
    /// None leaves the transform free on both axes; X or Y holds it to that one axis.
    /// </summary>
    private enum KeyboardTransformConstraint
    {
        None,
        X,
        Y
    }
}
