using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Corkboard.Models;

namespace Corkboard.Media;

/// <summary>
/// Geometry of a connection. Cards carry no connection points, so a link's ends are <i>derived</i>
/// from the two cards, one point on each face. The same code lays a link out, hit-tests it and
/// draws it, so all three agree.
///
/// Every route leaves each card along its face's outward normal.
/// </summary>
internal static class ConnectionRoute
{
    /// <summary>
    /// MinBy keeps the first of equal distances, so this order breaks ties: Left, then Right, Top,
    /// Bottom.
    /// </summary>
    private static readonly ConnectionSide[] Sides =
    [
        ConnectionSide.Left, ConnectionSide.Right, ConnectionSide.Top, ConnectionSide.Bottom,
    ];

    /// <summary>The unit vector pointing out of a face, into the gap between cards.</summary>
    internal static Vector Normal(ConnectionSide side) => side switch
    {
        ConnectionSide.Left => new Vector(-1, 0),
        ConnectionSide.Right => new Vector(1, 0),
        ConnectionSide.Top => new Vector(0, -1),
        _ => new Vector(0, 1),
    };

    /// <summary>The point on a face's midline.</summary>
    internal static Point Anchor(ConnectionSide side, Rect rect)
    {
        // Half the size along the normal moves the centre onto the face; for a rect at (0,0) sized
        // 100×40, Top gives (50,0).
        var normal = Normal(side);
        return new Point(
            rect.X + rect.Width / 2 + normal.X * rect.Width / 2,
            rect.Y + rect.Height / 2 + normal.Y * rect.Height / 2);
    }

    /// <summary>The face whose midline is nearest a point.</summary>
    internal static ConnectionSide Nearest(Point point, Rect rect) =>
        Sides.MinBy(side => (Anchor(side, rect) - point).Length);

    /// <summary>
    /// The four points of a connection: where it leaves the first card, the two control points
    /// of the curve, and where it meets the second. A preset supplies either or both faces; a
    /// face that is not given is chosen here from where the cards lie relative to each other.
    /// </summary>
    internal static (Point Start, Point C1, Point C2, Point End) Points(
        Rect a, Rect b, ConnectionSide? sourceSide = null, ConnectionSide? targetSide = null)
    {
        var dx = b.X + b.Width / 2 - (a.X + a.Width / 2);
        var dy = b.Y + b.Height / 2 - (a.Y + a.Height / 2);

        // A preset's faces stand. Otherwise each card uses the face turned toward the other card
        // along the axis on which they are further apart.
        var horizontal = Math.Abs(dx) >= Math.Abs(dy);
        // Equal |dx| and |dy| count as horizontal, and a zero offset counts as positive. With b
        // 200 right and 50 below a, the source is Right and the target is Left.
        var source = sourceSide ?? (horizontal ? (dx >= 0 ? ConnectionSide.Right : ConnectionSide.Left) : (dy >= 0 ? ConnectionSide.Bottom : ConnectionSide.Top));
        var target = targetSide ?? (horizontal ? (dx >= 0 ? ConnectionSide.Left : ConnectionSide.Right) : (dy >= 0 ? ConnectionSide.Top : ConnectionSide.Bottom));

        Point start = Anchor(source, a), end = Anchor(target, b);
        // Reach examples: a chord of 100 gives 45, a chord of 40 gives 20 (the 32 floor is cut to
        // half the chord), and a chord of 500 gives 180.
        var length = (end - start).Length;

        // Control reach: 45% of the chord, at least the smaller of 32 and half the chord, at most 180.
        var reach = Math.Min(180.0, Math.Max(length * 0.45, Math.Min(32.0, length * 0.5)));

        // Faces pointing opposite ways would overshoot each other; the reach is held to the gap
        // between them.
        if (!(a.Width == 0 && a.Height == 0 || b.Width == 0 && b.Height == 0)
            && Vector.Multiply(Normal(source), Normal(target)) < -0.5)
        {
            // The gap is how far the end lies along the source normal. With start (100,0), end
            // (130,50) and source Right, the gap is 30, so reach is at most 30.
            var gap = Math.Abs(Vector.Multiply(end - start, Normal(source)));
            reach = Math.Min(reach, gap);
        }

        // A zero-size rect has no face, so its control point sits on the end point and the curve
        // arrives there with no set direction.
        var c1 = a.Width == 0 && a.Height == 0 ? start : start + Normal(source) * reach;
        var c2 = b.Width == 0 && b.Height == 0 ? end : end + Normal(target) * reach;

        return (start, c1, c2, end);
    }

    internal static Geometry Path(
        (Point Start, Point C1, Point C2, Point End) points, ConnectionStyle style)
    {
        var (start, c1, c2, end) = points;
        var geometry = new StreamGeometry();
        using (StreamGeometryContext context = geometry.Open())
        {
            context.BeginFigure(start, isFilled: true, isClosed: false);
            Draw(context, start, c1, c2, end, style);
        }
        // A frozen geometry is immutable, so one instance can be shared by layout, hit testing and
        // drawing.
        geometry.Freeze();
        return geometry;
    }

    private static void Draw(StreamGeometryContext figure, Point p, Point c1, Point c2, Point q, ConnectionStyle style)
    {
        if (style == ConnectionStyle.Straight)
        {
            figure.LineTo(q, isStroked: true, isSmoothJoin: true);
            return;
        }

        var chord = (q - p).Length;
        // c2 - q is the target's outward normal scaled by reach. For a zero-size target it is
        // zero, and so is the stub offset: tip equals q.
        var direction = c2 - q;
        var normal = direction / Math.Max(0.0001, direction.Length);

        // The route ends on a short straight stub into the target face. When the start and end
        // point at each other, the stub is held to half the distance along the start direction.
        var stub = Math.Min(12, chord * 0.25);
        var tangent = c1 - p;
        if (tangent.LengthSquared > 0)
        {
            tangent.Normalize();
            var overshoot = Vector.Multiply(q - p, tangent);
            if (Vector.Multiply(tangent, normal) < -0.5)
            {
                // Example: a chord of 20 gives a stub of 5. Facing ends 6 apart along the start
                // direction cut it to 3.
                stub = Math.Min(stub, Math.Abs(overshoot) / 2);
            }
        }
        var tip = q + normal * stub;

        // c2 moves by the same stub, so the curve still arrives at tip along the target normal and
        // the straight stub continues it into q.
        AddRoute(figure, p, c1, c2 + normal * stub, tip, style);
        figure.LineTo(q, isStroked: true, isSmoothJoin: true);
    }

    private static void AddRoute(StreamGeometryContext figure, Point p, Point c1, Point c2, Point q, ConnectionStyle style)
    {
        // Unit vector from a toward b. Coincident points give a zero vector rather than NaN.
        Vector Direction(Point a, Point b)
        {
            var by = b - a;
            return by / Math.Max(0.0001, by.Length);
        }

        if (style == ConnectionStyle.Smooth)
        {
            figure.BezierTo(c1, c2, q, isStroked: true, isSmoothJoin: true);
            return;
        }

        var sourceNormal = Direction(p, c1);
        var targetNormal = Direction(q, c2);
        // Along, Across, Main and Other read this, so it must be set before their first call. The
        // Stub calls come first because they do not use it.
        bool horizontal;

        // At most 24, or a third of the chord; a chord of 45 gives 15.
        var longest = Math.Min(24.0, (q - p).Length / 3);
        // Face normals are axis-aligned unit vectors, so the dot product is -1, 0 or 1. A
        // zero-size end gives a zero vector and counts as perpendicular.
        var facing = Vector.Multiply(sourceNormal, targetNormal) < -0.5;
        var parallel = Vector.Multiply(sourceNormal, targetNormal) > 0.5;

        double Stub(Vector direction, Vector toOtherEnd)
        {
            // How far the other end lies ahead along this direction; negative means behind.
            var outward = Vector.Multiply(toOtherEnd, direction);

            // Facing faces: the ends approach each other, so the bend falls midway.
            if (facing)
            {
                return Math.Min(longest, Math.Abs(outward) / 2);
            }

            // Same direction, or the other end lies behind this face: the full stub.
            if (parallel || !(outward > 0))
            {
                return longest;
            }

            // A perpendicular face with the other end ahead stops there, so the corner does not
            // pass the other end.
            return Math.Min(longest, outward);
        }

        Point Along(Point start, double position) => horizontal
            ? new Point(position, start.Y)
            : new Point(start.X, position);

        Point Across(Point start, double position) => horizontal
            ? new Point(start.X, position)
            : new Point(position, start.Y);

        double Main(Point point) => horizontal ? point.X : point.Y;
        double Other(Point point) => horizontal ? point.Y : point.X;

        var sourceStub = p + sourceNormal * Stub(sourceNormal, q - p);
        var targetStub = q + targetNormal * Stub(targetNormal, p - q);
        // This is the axis of the first stub. A zero sourceNormal falls to vertical.
        horizontal = Math.Abs(sourceNormal.X) > 0.5;

        var points = new List<Point> { p, sourceStub };

        // The target lies ahead of the source along sourceNormal, so an S-bend fits between the stubs.
        if (facing && Vector.Multiply(q - p, sourceNormal) >= 0)
        {
            // Facing faces with room between them: an S-bend midway between the stubs.
            var mid = (Main(sourceStub) + Main(targetStub)) / 2;
            points.Add(Along(sourceStub, mid));
            points.Add(Along(targetStub, mid));
        }
        else if (facing)
        {
            // Facing faces that have passed each other: a jog across, midway between the stubs.
            var mid = (Other(sourceStub) + Other(targetStub)) / 2;
            points.Add(Across(sourceStub, mid));
            points.Add(Across(targetStub, mid));
        }
        else if (parallel)
        {
            // Same direction: out to whichever stub lies further along it.
            var mid = Vector.Multiply(sourceStub - targetStub, sourceNormal) >= 0 ? Main(sourceStub) : Main(targetStub);
            points.Add(Along(sourceStub, mid));
            points.Add(Along(targetStub, mid));
        }
        else
        {
            // Perpendicular faces: a single corner.
            var acrossFirst = Vector.Multiply(targetStub - sourceStub, sourceNormal) < 0;
            points.Add(acrossFirst ? Across(sourceStub, Other(targetStub)) : Along(sourceStub, Main(targetStub)));
        }

        points.Add(targetStub);
        points.Add(q);

        // Adjacent duplicates are dropped, so every corner below has two legs of nonzero length.
        var unique = new List<Point>();
        foreach (var point in points)
        {
            if (unique.Count == 0 || unique[^1] != point)
            {
                unique.Add(point);
            }
        }

        for (var i = 1; i < unique.Count - 1; i++)
        {
            var before = unique[i - 1];
            var corner = unique[i];
            var after = unique[i + 1];
            // Corners are rounded by up to 10, but never more than half of either leg, so
            // neighbouring roundings cannot overlap. Legs of 12 and 40 give 6.
            var inset = Math.Min(10.0, Math.Min((corner - before).Length / 2, (after - corner).Length / 2));
            // The figure already stands at the first point, so only the corners and q are emitted.
            figure.LineTo(corner + Direction(corner, before) * inset, isStroked: true, isSmoothJoin: true);
            figure.QuadraticBezierTo(corner, corner + Direction(corner, after) * inset, isStroked: true, isSmoothJoin: true);
        }

        figure.LineTo(q, isStroked: true, isSmoothJoin: true);
    }

    /// <summary>
    /// The route's vertices, for hit testing. Flattening at 0.6/zoom keeps screen-space pick
    /// tolerance roughly constant across zoom levels.
    /// </summary>
    internal static List<Point> Polyline(Geometry path, double zoom)
    {
        var points = new List<Point>();
        // At zoom 2 the tolerance is 0.3 board units, still 0.6 on screen. The Max guards against
        // zoom 0.
        PathGeometry flattened = path.GetFlattenedPathGeometry(0.6 / Math.Max(zoom, 0.0001), ToleranceType.Absolute);
        foreach (PathFigure figure in flattened.Figures)
        {
            points.Add(figure.StartPoint);
            foreach (PathSegment segment in figure.Segments)
            {
                switch (segment)
                {
                    case LineSegment line: points.Add(line.Point); break;
                    case PolyLineSegment poly: points.AddRange(poly.Points); break;

                        // Flattening already linearised curves and arcs, so these do not occur.
                }
            }
        }
        return points;
    }

    internal static double DistanceToSegment(Point point, Point a, Point b)
    {
        var ab = b - a;
        var lengthSquared = ab.LengthSquared;
        // t is clamped to [0,1], so the nearest point stays on the segment. A zero-length segment
        // measures to a.
        var t = lengthSquared > 0
            ? Math.Clamp(Vector.Multiply(point - a, ab) / lengthSquared, 0, 1)
            : 0;
        return (point - (a + ab * t)).Length;
    }

    /// <summary>Whether two segments meet, or pass within <paramref name="tolerance"/> of each other.</summary>
    internal static bool Crosses(Point a, Point b, Point c, Point d, double tolerance)
    {
        // A proper crossing puts each segment's ends on opposite sides of the other's line;
        // touching and near misses are caught by the distance check below.
        static double Cross(Point o, Point p, Point q) =>
            (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        var da = Cross(a, b, c);
        var db = Cross(a, b, d);
        var dc = Cross(c, d, a);
        var dd = Cross(c, d, b);
        // Both products must be strictly negative. An end lying on the other line gives zero and
        // falls to the distance check.
        if (da * db < 0 && dc * dd < 0)
        {
            return true;
        }

        // Segments that do not cross are nearest at one of the four endpoints, so these four
        // distances cover every case.
        return Math.Min(
            Math.Min(DistanceToSegment(a, c, d), DistanceToSegment(b, c, d)),
            Math.Min(DistanceToSegment(c, a, b), DistanceToSegment(d, a, b))) <= tolerance;
    }
}
