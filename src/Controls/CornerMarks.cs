/*
 * Builds a frozen geometry of four open corner marks on a rectangle, either as straight L-shapes
 * or, for a rounded outline, following each corner's arc. Radius clamps the corner radius to half
 * the shorter side, and MiddleInset gives how far the arc's 45° point sits inside the corner on
 * each axis.
 */
using System.Windows;
using System.Windows.Media;

namespace Corkboard.Controls;

public static class CornerMarks
{
    public const double Arm = 6;

    public const double Thickness = 2;

    private const double MostOfASide = 0.3;

    private const double RoundGrowth = 1.3333333333333333;

    /// <summary>
    /// 1 − √0.5 ≈ 0.293 is the fraction of the radius between a corner and its arc's 45° point on
    /// each axis.
    /// </summary>
    private static readonly double Diagonal = 1 - Math.Sqrt(0.5);

    public static double MiddleInset(Rect outline, double radius) => Radius(outline, radius) * Diagonal;

    public static double Radius(Rect outline, double radius) =>
        Math.Max(0, Math.Min(radius, Math.Min(outline.Width, outline.Height) / 2));

    public static Geometry Build(Rect outline, double radius, double arm)
    {
        var geometry = new StreamGeometry();
        if (outline.Width <= 0 || outline.Height <= 0 || arm <= 0)
            return geometry;

        var r = Radius(outline, radius);
        if (r > 0)
            arm *= RoundGrowth;

        // half is the per-corner arm, capped at 30% of the shorter side. For example, a 10×100
        // square-cornered rectangle with arm 6 gets min(6, 3) = 3.
        var half = Math.Min(arm, Math.Min(outline.Width, outline.Height) * MostOfASide);
        using (var context = geometry.Open())
        {
            Corner(context, outline.TopLeft, 1, 1, r, half);
            Corner(context, outline.TopRight, -1, 1, r, half);
            Corner(context, outline.BottomRight, -1, -1, r, half);
            Corner(context, outline.BottomLeft, 1, -1, r, half);
        }

        geometry.Freeze();
        return geometry;
    }

    private static void Corner(StreamGeometryContext context, Point corner, int sx, int sy, double r, double half)
    {
        if (r <= 0)
        {
            context.BeginFigure(new Point(corner.X, corner.Y + sy * half), false, false);
            context.LineTo(corner, true, false);
            context.LineTo(new Point(corner.X + sx * half, corner.Y), true, false);
            return;
        }

        var centre = new Point(corner.X + sx * r, corner.Y + sy * r);
        Point On(double angle) => new(
            centre.X - sx * r * Math.Cos(angle),
            centre.Y - sy * r * Math.Sin(angle));
        var quarter = Math.PI / 2 * r;
        var direction = sx * sy > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise;
        double center;
        // A quarter arc at least 2·half long gets only a 2·half arc centred on 45°. Otherwise the
        // whole arc is drawn with straight legs of length center on each side, so the mark still
        // totals 2·half.
        if (quarter >= half * 2)
        {
            var span = half * 2 / r;
            context.BeginFigure(On(Math.PI / 4 - span / 2), false, false);
            context.ArcTo(On(Math.PI / 4 + span / 2), new Size(r, r), 0, false, direction, true, false);
            return;
        }

        center = half - quarter / 2;
        context.BeginFigure(new Point(corner.X, corner.Y + sy * (r + center)), false, false);
        context.LineTo(On(0), true, true);
        context.ArcTo(On(Math.PI / 2), new Size(r, r), 0, false, direction, true, true);
        context.LineTo(new Point(corner.X + sx * (r + center), corner.Y), true, true);
    }
}
