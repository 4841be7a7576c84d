/*
 * Holds the options for sketch cleanup and the record of one cleaned curve. CleanSettings carries
 * tolerances and switches, with Nice to round a value onto a 1-2-5 scale. CleanEntity is built by
 * its factories as a line, arc, circle or spline. Arcs keep only their endpoints and bulge, and
 * the length and point queries derive center, radius and sweep from these.
 */
using System;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public sealed class CleanSettings
    {
        public double Tolerance;
        public double FitTolerance;
        public double GapTolerance;
        public double MinDetail;
        public bool CurvesToArcs;

        public static double Nice(double value, double min, double max)
        {
            value = Math.Max(min, Math.Min(max, value));
            // Clamps, then rounds to 1, 2, 5 or 10 times the power of ten below: 0.0037 gives f =
            // 3.7 and returns 0.005, and 8 gives 10. Expects a positive range, as the logarithm
            // needs value > 0.
            double pow = Math.Pow(10, Math.Floor(Math.Log10(value)));
            double f = value / pow;
            return (f < 1.5 ? 1 : f < 3.5 ? 2 : f < 7.5 ? 5 : 10) * pow;
        }
        public double RelativeTolerance = 1e-4;
        public double RelativeFit = 1e-3;
        public double MaxFacetAngleDeg = 25.0;
        public bool RecognizeArcs = true;
        public int MaxSplinePoints = 150;
        public bool SnapAxes = true;
        public bool RoundRadii = true;
    }

    /// <summary>
    /// One cleaned contour element in sketch coordinates, independent of the CAD API.
    /// An arc is described by its chord and bulge (tangent of a quarter of the swept angle);
    /// positive bulge sweeps counter-clockwise from A to B. A circle carries its center;
    /// a periodic spline repeats its last point at the first.
    /// </summary>
    public sealed class CleanEntity
    {
        public CleanKind Kind;
        public Vec2 A, B;
        public double Bulge;
        public Vec2 Center;
        public double Radius;
        public Vec2[] Points;
        public string Layer;
        public double Slack;
        internal Vec2[] Src;
        internal bool Sure = true;

        public static CleanEntity Line(Vec2 a, Vec2 b, string layer = null)
            => new CleanEntity { Kind = CleanKind.Line, A = a, B = b, Layer = layer };
        public static CleanEntity Arc(Vec2 a, Vec2 b, double bulge, string layer = null)
            => new CleanEntity { Kind = CleanKind.Arc, A = a, B = b, Bulge = bulge, Layer = layer };
        public static CleanEntity Circle(Vec2 center, double radius, string layer = null)
            => new CleanEntity { Kind = CleanKind.Circle, Center = center, Radius = radius, Layer = layer };
        public static CleanEntity Spline(Vec2[] points, string layer = null)
            => new CleanEntity { Kind = CleanKind.Spline, Points = points, A = points[0], B = points[points.Length - 1], Layer = layer };
        public static CleanEntity ArcByAngles(Vec2 center, double radius, double a0, double a1, string layer = null)
        {
            // Normalises the sweep into (0, 2π], so arcs always run counter-clockwise from a0, and
            // equal angles make a full turn.
            double sweep = a1 - a0;
            while (sweep <= 0) sweep += Math.PI * 2;
            while (sweep > Math.PI * 2) sweep -= Math.PI * 2;
            // A sweep within 1e-9 of a full turn becomes a circle, since a chord with coinciding
            // ends cannot describe it.
            if (sweep > Math.PI * 2 - 1e-9) return Circle(center, radius, layer);
            Vec2 p0 = center + new Vec2(Math.Cos(a0), Math.Sin(a0)) * radius;
            Vec2 p1 = center + new Vec2(Math.Cos(a0 + sweep), Math.Sin(a0 + sweep)) * radius;
            // Bulge is tan(sweep / 4): a half circle, with sweep π, gives bulge 1.
            return Arc(p0, p1, Math.Tan(sweep / 4), layer);
        }

        public bool Closed
        {
            // A spline counts as closed when its end points lie within 1e-9; a circle always is,
            // and lines and arcs never are.
            get { return Kind == CleanKind.Circle || (Kind == CleanKind.Spline && (Points[0] - Points[Points.Length - 1]).Length < 1e-9); }
        }
        public double SweepRad { get { return 4 * Math.Atan(Bulge); } }
        public Vec2 ArcCenter { get { return SketchClean.ArcCenter(A, B, Bulge); } }
        public double ArcRadius { get { return SketchClean.ArcRadius(A, B, Bulge); } }

        /// <summary>Point at the given fraction of the curve's length.</summary>
        public Vec2 PointAt(double t)
        {
            switch (Kind)
            {
                case CleanKind.Line:
                    return Vec2.Lerp(A, B, t);
                case CleanKind.Arc:
                {
                    var c = ArcCenter;
                    // Angles advance from A's angle by the signed sweep, so a negative bulge walks
                    // clockwise.
                    double r = ArcRadius, a = Math.Atan2(A.Y - c.Y, A.X - c.X) + SweepRad * t;
                    return c + new Vec2(Math.Cos(a), Math.Sin(a)) * r;
                }
                case CleanKind.Circle:
                    // A circle's parameter starts at angle 0, on the +X side of its center.
                    return Center + new Vec2(Math.Cos(Math.PI * 2 * t), Math.Sin(Math.PI * 2 * t)) * Radius;
                default:
                {
                    // Walks cumulative segment length: with segments 3 and 1 and t = 0.5, want is
                    // 2, reached two thirds along the first segment. Zero-length segments are
                    // skipped, and a t past the end returns the last point.
                    double want = Length * t, acc = 0;
                    for (int i = 1; i < Points.Length; i++)
                    {
                        double seg = (Points[i] - Points[i - 1]).Length;
                        if (acc + seg >= want && seg > 0)
                            return Vec2.Lerp(Points[i - 1], Points[i], (want - acc) / seg);
                        acc += seg;
                    }
                    return Points[Points.Length - 1];
                }
            }
        }

        public double Length
        {
            get
            {
                switch (Kind)
                {
                    case CleanKind.Line: return (B - A).Length;
                    // Sweep from the bulge times the radius: bulge 1 gives π r.
                    case CleanKind.Arc: return Math.Abs(SweepRad) * ArcRadius;
                    case CleanKind.Circle: return Math.PI * 2 * Radius;
                    default:
                        double l = 0;
                        for (int i = 1; i < Points.Length; i++) l += (Points[i] - Points[i - 1]).Length;
                        return l;
                }
            }
        }
    }
}
