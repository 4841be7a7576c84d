/*
 * Defines three keep-out zone shapes: an axis-aligned rectangle, a circle and a polygon, all in
 * millimetres. Each one answers whether a point lies within a margin of it, gives a signed
 * distance that is negative inside, builds an outline polygon for drawing, and exposes drag
 * handles. When a handle is set, its coordinates pass through PointAttractor.Round. The polygon's
 * static Signed and SegmentDistance do the distance work that its overrides use.
 */
namespace AdvancedSurfaceTools;
/// <summary>An axis-aligned keep-out rectangle given by two opposite corners.</summary>
public class KeepOutRectangle : KeepOutZone
{
    [System.ComponentModel.Category("2 Geometry")]
    [System.ComponentModel.DisplayName("Corner 1 X (mm)")]
    public double X1 { get; set; }

    [System.ComponentModel.Category("2 Geometry")]
    [System.ComponentModel.DisplayName("Corner 1 Y (mm)")]
    public double Y1 { get; set; }

    [System.ComponentModel.Category("2 Geometry")]
    [System.ComponentModel.DisplayName("Corner 2 X (mm)")]
    public double X2 { get; set; }

    [System.ComponentModel.Category("2 Geometry")]
    [System.ComponentModel.DisplayName("Corner 2 Y (mm)")]
    public double Y2 { get; set; }

    public override bool Contains(Vec2 p, double margin)
    {
        // dx and dy are how far the point lies outside the box along each axis, zero when inside
        // it. The corners may be given in any order. For a box from (0, 0) to (10, 4), the point
        // (13, 2) gives dx = 3 and dy = 0, so it is contained when the margin is at least 3.
        double dx = System.Math.Max(System.Math.Max(System.Math.Min(X1, X2) - p.X, 0), p.X - System.Math.Max(X1, X2));
        double dy = System.Math.Max(System.Math.Max(System.Math.Min(Y1, Y2) - p.Y, 0), p.Y - System.Math.Max(Y1, Y2));
        return System.Math.Sqrt(dx * dx + dy * dy) <= margin;
    }

    public override double SignedDistance(Vec2 p)
    {
        double cx = (X1 + X2) / 2.0, cy = (Y1 + Y2) / 2.0;
        double hx = System.Math.Abs(X2 - X1) / 2.0, hy = System.Math.Abs(Y2 - Y1) / 2.0;
        double qx = System.Math.Abs(p.X - cx) - hx, qy = System.Math.Abs(p.Y - cy) - hy;
        double ox = System.Math.Max(qx, 0), oy = System.Math.Max(qy, 0);
        // This is the exact box distance. For the same box, (5, 2) gives qx = -5 and qy = -2, so
        // the result is -2, the distance to the nearest side. The point (13, 6) gives √(9 + 4) ≈
        // 3.61.
        return System.Math.Sqrt(ox * ox + oy * oy) + System.Math.Min(System.Math.Max(qx, qy), 0);
    }

    public override Vec2[] Polygon(int segments)
    {
        double minX = System.Math.Min(X1, X2), maxX = System.Math.Max(X1, X2);
        double minY = System.Math.Min(Y1, Y2), maxY = System.Math.Max(Y1, Y2);
        // The corners are normalised and listed counter-clockwise from the minimum corner,
        // whichever way the two corners were entered.
        return new[] { new Vec2(minX, minY), new Vec2(maxX, minY), new Vec2(maxX, maxY), new Vec2(minX, maxY) };
    }

    public override int HandleCount => 2;

    /// <summary>
    /// The handles are the stored corners as entered, not the normalised ones, so dragging one past
    /// the other simply swaps which side it bounds.
    /// </summary>
    public override Vec2 GetHandle(int i) => i == 0 ? new Vec2(X1, Y1) : new Vec2(X2, Y2);

    public override void SetHandle(int i, Vec2 p)
    {
        if (i == 0)
        {
            X1 = PointAttractor.Round(p.X);
            Y1 = PointAttractor.Round(p.Y);
            return;
        }
        X2 = PointAttractor.Round(p.X);
        Y2 = PointAttractor.Round(p.Y);
    }
}

/// <summary>A keep-out circle given by its centre and radius.</summary>
public class KeepOutCircle : KeepOutZone
{
    [System.ComponentModel.Category("2 Geometry")]
    [System.ComponentModel.DisplayName("Centre X (mm)")]
    public double X { get; set; }

    [System.ComponentModel.Category("2 Geometry")]
    [System.ComponentModel.DisplayName("Centre Y (mm)")]
    public double Y { get; set; }

    [System.ComponentModel.Category("2 Geometry")]
    [System.ComponentModel.DisplayName("Radius (mm)")]
    public double Radius { get; set; } = 10.0;

    public override bool Contains(Vec2 p, double margin) => (p - new Vec2(X, Y)).Length <= Radius + margin;

    public override double SignedDistance(Vec2 p) => (p - new Vec2(X, Y)).Length - Radius;

    public override Vec2[] Polygon(int segments)
    {
        int n = System.Math.Max(8, segments);
        // At least 8 vertices are used. They start at angle 0, the point (X + Radius, Y), and go
        // counter-clockwise.
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, n),
            k => new Vec2(X, Y) + new Vec2(System.Math.Cos(2 * System.Math.PI * k / n), System.Math.Sin(2 * System.Math.PI * k / n)) * Radius));
    }

    public override int HandleCount => 2;

    /// <summary>
    /// The radius handle always sits on the +X side of the centre.
    /// </summary>
    public override Vec2 GetHandle(int i) => i == 0 ? new Vec2(X, Y) : new Vec2(X + Radius, Y);

    public override void SetHandle(int i, Vec2 p)
    {
        if (i == 0)
        {
            X = PointAttractor.Round(p.X);
            Y = PointAttractor.Round(p.Y);
            return;
        }
        // Any drag position sets the radius to its distance from the centre, never below 0.1. The
        // handle then returns to the +X side.
        Radius = PointAttractor.Round(System.Math.Max(0.1, (p - new Vec2(X, Y)).Length));
    }
}

/// <summary>A keep-out polygon given by its corners.</summary>
public class KeepOutPolygon : KeepOutZone
{
    [System.ComponentModel.Browsable(false)]
    [System.Xml.Serialization.XmlIgnore]
    public System.Collections.Generic.List<Vec2> Points { get; set; } = new System.Collections.Generic.List<Vec2>();

    public KeepOutPolygon() { }

    public KeepOutPolygon(System.Collections.Generic.IEnumerable<Vec2> corners) => Points = System.Linq.Enumerable.ToList(corners);

    public override bool Contains(Vec2 p, double margin) => Signed(Points.ToArray(), p) <= margin;

    public override double SignedDistance(Vec2 p) => Signed(Points.ToArray(), p);

    /// <summary>The corners, turned counter-clockwise.</summary>
    public override Vec2[] Polygon(int segments)
    {
        var corners = Points.ToArray();
        double area = 0;
        for (int i = 0; i < corners.Length; i++)
        {
            var next = corners[(i + 1) % corners.Length];
            area += corners[i].X * next.Y - next.X * corners[i].Y;
        }
        // The shoelace sum is twice the signed area and is positive for counter-clockwise corners.
        // A negative or NaN sum reverses the list, while a zero sum keeps it as it is.
        if (!(area >= 0)) return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Reverse(corners));
        return corners;
    }

    /// <summary>The distance from <paramref name="p"/> to the polygon's edges, negative inside.</summary>
    public static double Signed(Vec2[] corners, Vec2 p)
    {
        double best = double.PositiveInfinity;
        bool inside = false;
        // This is an even-odd ray cast combined with the nearest-edge distance. The half-open Y
        // test counts a crossing at a vertex only once. The division runs only when the two Y
        // values differ. With no corners the loop does not run and the result is +∞.
        for (int i = 0, j = corners.Length - 1; i < corners.Length; j = i++)
        {
            best = System.Math.Min(best, SegmentDistance(p, corners[j], corners[i]));
            if (corners[i].Y > p.Y != corners[j].Y > p.Y &&
                p.X < (corners[j].X - corners[i].X) * (p.Y - corners[i].Y) / (corners[j].Y - corners[i].Y) + corners[i].X)
                inside = !inside;
        }
        return inside ? -best : best;
    }

    public static double SegmentDistance(Vec2 p, Vec2 a, Vec2 b)
    {
        Vec2 d = b - a;
        double lengthSquared = d.X * d.X + d.Y * d.Y;
        // The projection is clamped to the segment's ends, and a zero-length segment measures to
        // a. For a = (0, 0), b = (10, 0) and p = (15, 3), t clamps to 1 and the distance is √34 ≈
        // 5.83.
        double t = lengthSquared > 0
            ? System.Math.Max(0, System.Math.Min(1, ((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / lengthSquared))
            : 0;
        return (p - (a + d * t)).Length;
    }

    public override int HandleCount => Points.Count;

    public override Vec2 GetHandle(int i) => Points[i];

    public override void SetHandle(int i, Vec2 p) => Points[i] = new Vec2(PointAttractor.Round(p.X), PointAttractor.Round(p.Y));
}
