using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Corkboard.Controls;

// A rounded corner shaped as a superellipse quarter rather than a circular arc, with the curve's
// exponent set by the roundness (power = 2/roundness).
public static class SquircleGeometry
{
    // The default roundness for the corner curve.
    public const double Roundness = 3;

    // Number of straight segments each corner's curve is built from.
    private const int Steps = 16;

    /// <summary>
    /// Yields Steps + 1 points from (0, radius) to (radius, 0). With roundness 3, power = 2/3; at
    /// 45° and radius 10 a point sits at 7.94 on each axis, where a circle gives 7.07, so the
    /// corner bulges outward.
    /// </summary>
    internal static IEnumerable<Vector> Quarter(double radius, double roundness)
    {
        var power = 2 / roundness;

        for (var i = 0; i <= Steps; i++)
        {
            var angle = Math.PI / 2 * i / Steps;
            yield return new Vector(radius * Math.Pow(Math.Sin(angle), power),
                                    radius * Math.Pow(Math.Cos(angle), power));
        }
    }

    /// <param name="box">The rounded rectangle to fill - inset a stroke's width first so the outline's centre path lands on it.</param>
    /// <param name="corners">WPF's rectangle order: top-left, top-right, bottom-right, bottom-left.</param>
    public static Geometry Build(Rect box, CornerRadius corners, double roundness = Roundness)
    {
        // A zero or negative size has nothing to fill.
        if (box.Width <= 0 || box.Height <= 0)
            return Geometry.Empty;

        // Beyond half the short side neighbouring corners would cross each other, so each radius
        // is clamped to it.
        var most = Math.Min(box.Width, box.Height) / 2;

        // Negative radii become 0, and every point of that corner then collapses onto its centre,
        // giving a sharp corner.
        double Fit(double radius) => Math.Clamp(radius, 0, most);

        var topLeft = Fit(corners.TopLeft);
        var topRight = Fit(corners.TopRight);
        var bottomRight = Fit(corners.BottomRight);
        var bottomLeft = Fit(corners.BottomLeft);

        // Starts on the top edge and walks round clockwise, one corner at a time.
        var figure = new StreamGeometry();
        using (var path = figure.Open())
        {
            void Corner(double radius, Point centre, Func<Vector, Vector> turned)
            {
                foreach (var v in Quarter(radius, roundness))
                    path.LineTo(centre + turned(v), isStroked: true, isSmoothJoin: true);
            }

            // The first corner point, top-right at (Right - r, Top), joins this start with a line
            // that forms the straight top edge.
            path.BeginFigure(new Point(box.Left + topLeft, box.Top), isFilled: true, isClosed: true);

            Corner(topRight, new Point(box.Right - topRight, box.Top + topRight), v => new Vector(v.X, -v.Y));
            Corner(bottomRight, new Point(box.Right - bottomRight, box.Bottom - bottomRight), v => new Vector(v.Y, v.X));
            Corner(bottomLeft, new Point(box.Left + bottomLeft, box.Bottom - bottomLeft), v => new Vector(-v.X, v.Y));
            // Mirrored so the last segment ends exactly back at the figure's first point.
            Corner(topLeft, new Point(box.Left + topLeft, box.Top + topLeft), v => new Vector(-v.Y, -v.X));
        }

        // Frozen so the geometry can be shared and is not tracked for changes.
        figure.Freeze();
        return figure;
    }
}

/// <summary>
/// A Border drawn as a squircle, built from <see cref="SquircleGeometry"/>.
/// </summary>
public class Squircle : Border
{
    public static readonly DependencyProperty RoundnessProperty = DependencyProperty.Register(
        nameof(Roundness), typeof(double), typeof(Squircle), new FrameworkPropertyMetadata
        {
            DefaultValue = SquircleGeometry.Roundness,
            AffectsRender = true,
        });

    public double Roundness
    {
        get => (double)GetValue(RoundnessProperty);
        set => SetValue(RoundnessProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (RenderSize.Width <= 0 || RenderSize.Height <= 0)
            return;

        // Only the left thickness is used, for all four sides.
        var thickness = BorderBrush is null ? 0 : BorderThickness.Left;
        // With no pen the shape is only filled.
        var pen = thickness > 0 ? new Pen(BorderBrush, thickness) : null;

        // A centered stroke straddles its path, so the box is inset by half the stroke width to
        // keep the outline inside the element.
        var box = new Rect(thickness / 2, thickness / 2,
            Math.Max(0, RenderSize.Width - thickness), Math.Max(0, RenderSize.Height - thickness));

        // Example: 100×60 with a 2px stroke fills a 98×58 box at (1, 1).
        drawingContext.DrawGeometry(Background, pen, SquircleGeometry.Build(box, CornerRadius, Roundness));
    }
}
