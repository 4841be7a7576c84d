using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Use any ordinary 2D sketch as the curve of a "Shape" wrap lattice: its lines, arcs and ellipses
    /// are flattened to polylines (millimetres, in the sketch plane), so an awkward shape -- an airfoil,
    /// a camera lens, a logo -- can be drawn once and applied anywhere. Construction geometry is ignored.
    /// </summary>
    public static class SketchShape
    {
        private const double SampleMm = 0.25;          // flatten arcs/ellipses to roughly this deviation

        // ---- selection -----------------------------------------------------

        /// <summary>The sketch to use: the first selected item that is a 2D sketch, a sketch segment, or a sketch point.</summary>
        public static Sketch? Selected(ModelDoc2 doc)
        {
            var sm = (SelectionMgr)doc.SelectionManager;
            // Selection indices start at 1, and the mark -1 counts every selection regardless of
            // its mark.
            for (int i = 1; i <= sm.GetSelectedObjectCount2(-1); i++)
            {
                object o = sm.GetSelectedObject6(i, -1);
                // A selected sketch feature, or any segment or point in a sketch, all resolve to
                // that sketch; the first match wins.
                var sk = (o as Feature)?.GetSpecificFeature2() as Sketch
                      ?? (o as SketchSegment)?.GetSketch()
                      ?? (o as SketchPoint)?.GetSketch();
                if (sk != null) return sk;
            }
            return null;
        }

        // ---- reading ---------------------------------------------------------

        /// <summary>
        /// The sketch's lines / arcs / ellipses as polylines in millimetres, coordinates in the sketch plane.
        /// Item2 is a short description (sketch name, curves, size) for the notes.
        /// </summary>
        public static (List<ShapeCurve>, string) Read(Sketch sketch)
        {
            if (sketch.Is3D())
                throw new InvalidOperationException(
                    "Pick a 2D sketch (a 3D sketch has no plane to lay the shape out in).");

            var curves = new List<ShapeCurve>();
            foreach (SketchSegment seg in sketch.GetSketchSegments() as object[] ?? Array.Empty<object>())
            {
                // Construction geometry is skipped: drawing the wrapped faces' outlines in a sketch and
                // turning on construction is an easy way to make the wrap shade exactly those faces.
                if (seg.ConstructionGeometry) continue;
                var pts = Points(seg, out bool closed);
                if (pts != null && pts.Count >= 2)
                    curves.Add(new ShapeCurve { Closed = closed, Points = pts.SelectMany(p => new[] { p.X, p.Y }).ToArray() });
            }
            // The sketch's text segments (Tools > Sketch Tools > Sketch Text), each flattened from
            // its outline edges: a logo is an ordinary drawn shape.
            curves.AddRange(TextCurves(sketch));
            if (curves.Count == 0)
                throw new InvalidOperationException(
                    "The sketch has only construction geometry (e.g. a drawn faces outline), which is not used: "
                    + "draw your curves in it as normal lines (offsets / converted entities of construction lines are construction too).");

            // Size, for the notes.
            var all = curves.SelectMany(c => Enumerable.Range(0, c.Points.Length / 2)
                .Select(i => new Vec2(c.Points[2 * i], c.Points[2 * i + 1]))).ToList();
            // The width and height are the bounding box of all flattened points, so they include
            // any text outlines.
            double w = all.Max(p => p.X) - all.Min(p => p.X), h = all.Max(p => p.Y) - all.Min(p => p.Y);
            string name = ((object)sketch as Feature)?.Name ?? "sketch";
            return (curves, $"{name} ({curves.Count} curve{(curves.Count == 1 ? "" : "s")}, {w:0.##} × {h:0.##} mm)");
        }
        /// <summary>
        /// Sketch-text segments (Tools > Sketch Tools > Sketch Text), as polylines in the sketch
        /// plane: each text's edges (the exact outlines of its letters, straight or arc, with holes)
        /// are flattened to the same 0.25 mm tolerance, and each edge becomes one curve (closed
        /// when it ends where it starts).
        /// </summary>
        static IEnumerable<ShapeCurve> TextCurves(Sketch sketch)
        {
            if (!(sketch.GetSketchTextSegments() is object[] texts) || texts.Length == 0) yield break;
            // The transform maps model metres into sketch metres; the matrix layout is rotation in
            // 0..8, translation in 9..11 and scale in 12, applied as sc * (p · R) + t.
            double[] m = (double[])sketch.ModelToSketchTransform.ArrayData; // rotation 0..8, translation 9..11, scale 12
            // A zero scale would collapse every text point onto the translation, so it is treated
            // as 1.
            double sc = m[12] == 0 ? 1 : m[12];                             // element 12: 1 or the sketch scale
            Vec2 Plane(Vec3 mm)
            {
                // EdgePoints returns millimetres, but the transform's translation is in metres, so
                // points are brought back to metres before it is applied and scaled up to
                // millimetres afterwards.
                double x = mm.X / 1000, y = mm.Y / 1000, z = mm.Z / 1000;   // model space is metres (Vec3 is mm)
                return new Vec2((sc * (x * m[0] + y * m[3] + z * m[6]) + m[9]) * 1000,
                                (sc * (x * m[1] + y * m[4] + z * m[7]) + m[10]) * 1000);
            }
            foreach (var t in texts.OfType<SketchText>())
            {
                if (!(t.GetEdges() is object[] edges)) continue;
                foreach (var e in edges.OfType<Edge>())
                {
                    List<Vec3>? tess;
                    // A text edge that cannot be tessellated is skipped instead of failing the
                    // whole sketch.
                    try { tess = WrapBuilder.EdgePoints(e, SampleMm, 0.001); }
                    catch (Exception) { continue; }
                    if (tess == null || tess.Count < 2) continue;
                    var pts = tess.Select(Plane).ToList();                       // mm, sketch plane
                    // An edge counts as closed only when its ends meet and it has more than three
                    // points; with three or fewer, dropping the repeated end would leave too
                    // little to outline an area.
                    bool closed = (pts[0] - pts[pts.Count - 1]).Length < 1e-6 && pts.Count > 3;
                    if (closed) pts.RemoveAt(pts.Count - 1);                     // 'closed' carries it
                    yield return new ShapeCurve { Closed = closed, Points = pts.SelectMany(p => new[] { p.X, p.Y }).ToArray() };
                }
            }
        }


        /// <summary>
        /// A sketch curve flattened to a polyline in the sketch plane, millimetres (null for a curve
        /// with no usable geometry).
        /// </summary>
        public static List<Vec2>? Points(SketchSegment seg, out bool closed)
        {
            closed = false;
            switch (seg.GetType())
            {
                case (int)swSketchSegments_e.swSketchLINE:
                {
                    var ln = (SketchLine)seg;
                    return new List<Vec2> { P(ln.GetStartPoint2()), P(ln.GetEndPoint2()) };
                }
                case (int)swSketchSegments_e.swSketchARC:
                {
                    var a = (SketchArc)seg;
                    Vec2 c = P(a.GetCenterPoint2());
                    return Ellipse(c, P(a.GetStartPoint2()), null,
                        P(a.GetStartPoint2()), P(a.GetEndPoint2()), a.GetRotationDir(), a.IsCircle() != 0, out closed);
                }
                case (int)swSketchSegments_e.swSketchELLIPSE:
                {
                    var e = (SketchEllipse)seg;
                    return Ellipse(P(e.GetCenterPoint2()), P(e.GetMajorPoint2()), P(e.GetMinorPoint2()),
                        P(e.GetStartPoint2()), P(e.GetEndPoint2()), e.GetRotationDir(), false, out closed);
                }
                default:
                    // Splines and anything else: follow the segment's curve.
                    return AlongCurve(seg, out closed);
            }
        }

        /// <summary>
        /// A missing point becomes NaN rather than throwing; Ellipse then treats a NaN centre or
        /// major point as unusable, and a NaN start as a full curve.
        /// </summary>
        static Vec2 P(object? o) => o is SketchPoint sp ? new Vec2(sp.X * 1000, sp.Y * 1000) : new Vec2(double.NaN, double.NaN);

        static List<Vec2>? Ellipse(Vec2 c, Vec2 major, Vec2? minor, Vec2 start, Vec2 end, int dir, bool full, out bool closed)
        {
            double ra = (major - c).Length;
            if (double.IsNaN(ra) || ra < 1e-9) { closed = false; return null; }
            Vec2 u = (major - c) * (1 / ra);
            Vec2 v = new Vec2(-u.Y, u.X);
            // The minor radius is the minor point's distance along v, the axis perpendicular to
            // the major axis, so a minor point slightly off that axis still gives the true
            // semi-axis. Arcs pass no minor point and use ra, giving a circle.
            double rb = minor.HasValue ? Math.Abs((minor.Value - c).X * v.X + (minor.Value - c).Y * v.Y) : ra;
            double Angle(Vec2 p)
            {
                Vec2 d = p - c;
                // Dividing by each radius maps the point onto the unit circle first, so the result
                // is the ellipse's parametric angle and not its polar angle; the two differ
                // whenever ra != rb.
                return Math.Atan2((d.X * v.X + d.Y * v.Y) / rb, (d.X * u.X + d.Y * u.Y) / ra);
            }
            // A missing start point (NaN from P) is taken as a full closed curve, the same as a
            // circle.
            closed = full || double.IsNaN(start.X) || (start - end).Length < 1e-6;
            double a0 = closed ? 0 : Angle(start);
            double sweep;
            if (closed) sweep = 2 * Math.PI;
            else
            {
                sweep = Angle(end) - a0;
                // The sweep is forced to the sign of the rotation direction. For example, a
                // counter-clockwise arc from 350° to 10° gives a raw sweep of -340°, which becomes
                // +20°.
                if (dir >= 0 && sweep <= 0) sweep += 2 * Math.PI;   // rotation dir: counter-clockwise positive
                if (dir < 0 && sweep >= 0) sweep -= 2 * Math.PI;
            }
            // The point count follows the arc length on the larger radius. A full circle of radius
            // 10 mm gives ceil(2π·10/0.25) = 252 points. The count is clamped to 8..400, so large
            // curves flatten more coarsely than SampleMm.
            int n = Math.Max(8, Math.Min(400, (int)Math.Ceiling(Math.Abs(sweep) * Math.Max(ra, rb) / SampleMm)));
            var pts = new List<Vec2>();
            for (int i = 0; i <= n; i++)
            {
                // A closed curve stops one point short, so n points cover 360° without repeating
                // the first point; the Closed flag joins the ends.
                if (closed && i == n) break;                         // last point repeats the first
                double a = a0 + sweep * i / n;
                pts.Add(c + u * (ra * Math.Cos(a)) + v * (rb * Math.Sin(a)));
            }
            return pts;
        }

        /// <summary>
        /// A general 2D curve (spline, or any other kind) as a polyline in the sketch plane, millimetres:
        /// its curve tessellated between its end points (in two halves when it is closed), with long
        /// chords subdivided; else sampled evenly over its parameter range. Null when the segment has
        /// no curve or the curve runs away.
        /// </summary>
        static List<Vec2>? AlongCurve(SketchSegment seg, out bool closed)
        {
            closed = false;
            var curve = seg.GetCurve() as Curve;
            // GetTessPts takes 3-component points, and Evaluate2 may return more components, so
            // only the first three are passed.
            double[]? Tess(double[] a, double[] v) =>
                curve!.GetTessPts(1e-6, 1e-3, a.Take(3).ToArray(), v.Take(3).ToArray()) as double[];
            if (curve == null) return null;
            curve.GetEndParams(out double t0, out double t1, out closed, out _);
            if (curve.Evaluate2(t0, 0) is double[] p0 && curve.Evaluate2(t1, 0) is double[] p1
                && curve.Evaluate2((t0 + t1) / 2, 0) is double[] pm)
            {
                // A closed curve's start and end coincide, so tessellating between them directly
                // could give nothing. It is split at the mid-parameter instead, and the second
                // half drops its first point, which repeats pm.
                var tess = closed
                    ? (Tess(p0, pm) ?? Array.Empty<double>()).Concat((Tess(pm, p1) ?? Array.Empty<double>()).Skip(3)).ToArray()
                    : Tess(p0, p1);
                if (tess != null && tess.Length >= 6)
                {
                    var pts = new List<Vec2>();
                    // Tessellation output is flat xyz triples in metres; z is dropped because the
                    // curve lies in the sketch plane.
                    for (int i = 0; i + 2 < tess.Length; i += 3)
                    {
                        Vec2 p = new Vec2(tess[i] * 1000, tess[i + 1] * 1000);
                        // Any coordinate beyond 1 km (1e6 mm) rejects the whole curve, not just
                        // that point.
                        if (Math.Abs(p.X) > 1e6 || Math.Abs(p.Y) > 1e6) return null;   // a runaway curve
                        if (pts.Count > 0)      // subdivide long chords
                        {
                            // Chords longer than about 2 mm are split evenly. For example, a 5 mm
                            // chord gives sub = 3 and adds two interpolated points.
                            Vec2 prev = pts[pts.Count - 1]; int sub = (int)Math.Ceiling((p - prev).Length / 2);   // <= ~2 mm per chord
                            for (int k = 1; k < sub; k++) pts.Add(Vec2.Lerp(prev, p, k / (double)sub));
                        }
                        pts.Add(p);
                    }
                    // The ends must match to 1e-6 mm before the duplicate end is dropped, so a
                    // tessellation that stops short keeps its last point.
                    if (closed && pts.Count > 2 && (pts[0] - pts[pts.Count - 1]).Length < 1e-6) pts.RemoveAt(pts.Count - 1);
                    if (pts.Count >= 2) return pts;
                }
            }
            // This fallback runs when evaluation or tessellation yields fewer than two points. It
            // samples evenly in parameter, not in arc length, with 16..400 samples from the length
            // at SampleMm spacing; a 10 mm curve gives 40.
            int n = Math.Max(16, Math.Min(400, (int)Math.Ceiling(seg.GetLength() * 1000 / SampleMm)));
            var fallback = new List<Vec2>();
            for (int i = 0; i <= n; i++)
            {
                if (closed && i == n) break;
                // A parameter that fails to evaluate is skipped, so the result can have fewer than
                // n points.
                if (!(curve.Evaluate2(t0 + (t1 - t0) * i / n, 0) is double[] q)) continue;
                Vec2 p = new Vec2(q[0] * 1000, q[1] * 1000);      // m -> mm
                if (Math.Abs(p.X) > 1e6 || Math.Abs(p.Y) > 1e6) return null;
                fallback.Add(p);
            }
            return fallback;
        }
    }
}
