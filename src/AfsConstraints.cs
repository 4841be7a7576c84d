/*
 * Turns saved constraint references back into point lists that the wrap must pass through, with
 * all output coordinates in metres. RefOf records a selected object as a reference: sketch items
 * by sketch name and ID, and model edges or vertices by their geometry in millimetres. Read
 * resolves each reference, then samples what it finds. Curves and edges are resampled by Even at
 * about StepMm spacing, with cubic Hermite blending wherever the polyline has no sharp corner.
 * Read sets the thread-static exact flag for the length of one call, and CurvePoints reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Sw = SolidWorks.Interop.sldworks;
using swconst = SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// SketchPoints and sketch-line Edges the wrap should pass through.
    /// </summary>
    internal static class AfsConstraints
    {
        /// <summary>
        /// Target spacing in millimetres, used both for resampling and for sampling edges. For
        /// example, a 12.3 mm curve gets ceil(24.6) = 25 intervals, which is 26 points.
        /// </summary>
        public const double StepMm = 0.5;
        /// <summary>
        /// Even allows at most MaxPoints - 1 intervals. A 300 mm edge therefore gets 400 points
        /// about 0.75 mm apart instead of 601 points.
        /// </summary>
        public const int MaxPoints = 400;

        /// <summary>
        /// Analyse completed pieces with their own outlines: REx keeps every curve exact, rebuild
        /// points stay the validation path.
        /// </summary>
        [ThreadStatic]
        private static bool _exact;

        /// <summary>
        /// Returns null for construction segments, for short or unreadable edges, and for anything
        /// that is not a sketch item, a sketch feature, an edge or a vertex.
        /// </summary>
        public static AfsConstraintRef RefOf(object o)
        {
            switch (o)
            {
                // A construction segment fails this guard, matches no later case and ends at
                // default.
                case Sw.SketchSegment g when !g.ConstructionGeometry:
                    // The ID is expected as two ints, and any missing part is stored as 0. Resolve
                    // later needs both parts to match.
                    var gi = g.GetID() as int[];
                    return new AfsConstraintRef { Kind = AfsConstraintKind.Curve,
                        Sketch = (g.GetSketch() as Sw.Feature)?.Name ?? "", SegType = g.GetType(),
                        Id0 = gi != null ? gi[0] : 0, Id1 = gi != null && gi.Length > 1 ? gi[1] : 0 };
                case Sw.SketchPoint p:
                    var pi = p.GetID() as int[];
                    return new AfsConstraintRef { Kind = AfsConstraintKind.Point,
                        Sketch = (p.GetSketch() as Sw.Feature)?.Name ?? "",
                        Id0 = pi != null ? pi[0] : 0, Id1 = pi != null && pi.Length > 1 ? pi[1] : 0 };
                case Sw.Feature f when f.GetSpecificFeature2() is Sw.Sketch:
                    return new AfsConstraintRef { Kind = AfsConstraintKind.Sketch, Sketch = f.Name };
                case Sw.Edge e:
                    // Model edges have no stable ID here, so an edge is recorded by its length and
                    // by the point halfway along its arc length, both in millimetres. ResolveAll
                    // compares against these values.
                    var ed = EdgeMm(e);
                    if (ed == null) return null;
                    var ver = Arc(ed);
                    var mid = At(ed, ver, ver[ver.Length - 1] / 2);
                    return new AfsConstraintRef { Kind = AfsConstraintKind.Edge, Length = ver[ver.Length - 1],
                                                  MidX = mid.X, MidY = mid.Y, MidZ = mid.Z };
                // The API gives metres, so the value is scaled to millimetres to match edge
                // midpoints. Length stays 0, so for a vertex only the position gap counts.
                case Sw.Vertex v when v.GetPoint() is double[] vp && vp.Length >= 3:
                    return new AfsConstraintRef { Kind = AfsConstraintKind.Vertex,
                                                  MidX = vp[0] * 1000, MidY = vp[1] * 1000, MidZ = vp[2] * 1000 };
                default:
                    return null;
            }
        }

        public static bool IsEntity(object o) => o is Sw.Edge || o is Sw.Vertex;

        /// <summary>
        /// Finds a sketch, segment or point by the saved sketch name, using the lookup the caller
        /// supplies. Returns null when the sketch is gone or no item matches.
        /// </summary>
        public static object Resolve(AfsConstraintRef r, Func<string, Sw.Feature> feature)
        {
            // Edges and vertices cannot be found by name; ResolveAll matches them against the
            // supplied entities.
            if (r.IsEntity) return null;
            var f = feature(r.Sketch);
            if (!(f?.GetSpecificFeature2() is Sw.Sketch sketch)) return null;
            switch (r.Kind)
            {
                case AfsConstraintKind.Sketch:
                    return f;
                case AfsConstraintKind.Curve:
                    // A segment must match both the saved segment type and both ID parts. The
                    // first match wins.
                    return (sketch.GetSketchSegments() as object[] ?? new object[0]).OfType<Sw.SketchSegment>()
                        .FirstOrDefault(g => g.GetType() == r.SegType
                            && g.GetID() is int[] i && i.Length > 1 && i[0] == r.Id0 && i[1] == r.Id1);
                case AfsConstraintKind.Point:
                    return (sketch.GetSketchPoints2() as object[] ?? new object[0]).OfType<Sw.SketchPoint>()
                        .FirstOrDefault(p => p.GetID() is int[] i && i.Length > 1
                            && i[0] == r.Id0 && i[1] == r.Id1);
            }
            return null;
        }

        /// <summary>
        /// Saved entities come back by resolving ID and geometry. The SelectionMgr fallback is only
        /// trusted one reference at a time, and only when that reference cannot be matched at all.
        /// </summary>
        public static List<object> ResolveAll(IList<AfsConstraintRef> refs, Func<string, Sw.Feature> feature,
                                              IList<object> entities)
        {
            // Only edges and vertices from the supplied entities take part in matching.
            var es = (entities ?? new object[0]).Where(IsEntity).ToList();
            // When there are exactly as many supplied entities as entity references, they are
            // paired by position and their geometry is not checked.
            bool entitiesParallel = es.Count == refs.Count(r => r.IsEntity);
            int ei = 0;
            var taken = new HashSet<object>();
            var result = new List<object>();
            foreach (var r in refs)
            {
                if (!r.IsEntity) { result.Add(Resolve(r, feature)); continue; }

                object hit = null;
                if (entitiesParallel) hit = es[ei++];
                else
                {
                    double best = double.MaxValue;
                    foreach (var o in es)
                    {
                        // An entity already claimed by an earlier reference, or of the other kind
                        // (edge versus vertex), is skipped.
                        if (taken.Contains(o) || (o is Sw.Edge) != (r.Kind == AfsConstraintKind.Edge)) continue;
                        var cand = RefOf(o);
                        if (cand == null) continue;
                        double gap = Math.Sqrt(Sq(cand.MidX - r.MidX) + Sq(cand.MidY - r.MidY)
                                               + Sq(cand.MidZ - r.MidZ));
                        // The tolerance grows with edge length. A 50 mm edge allows 0.6 mm, and a
                        // vertex (length 0) allows 0.1 mm.
                        double tol = 0.01 * r.Length + 0.1;
                        // The length and the midpoint gap must both be within tolerance, and the
                        // candidate with the smallest gap wins.
                        if (Math.Abs(cand.Length - r.Length) <= tol && gap <= tol && gap < best)
                        { best = gap; hit = o; }
                    }
                    // Claiming the hit stops two references from resolving to the same entity. An
                    // unmatched reference stays null.
                    if (hit != null) taken.Add(hit);
                }
                result.Add(hit);
            }
            return result;
        }

        private static double Sq(double x) => x * x;

        public static List<AfsConstraint> Read(IList<AfsConstraintRef> refs, Func<string, Sw.Feature> feature,
                                               IList<object> entities, out string missing,
                                               bool exact = false)
        {
            // The previous flag value is restored in finally, so a throw or a nested call leaves
            // the flag as it was.
            bool prev = _exact;
            _exact = exact;
            try { return ReadCore(refs, feature, entities, out missing); }
            finally { _exact = prev; }
        }

        private static List<AfsConstraint> ReadCore(IList<AfsConstraintRef> refs, Func<string, Sw.Feature> feature,
                                                    IList<object> entities, out string missing)
        {
            missing = null;
            var result = new List<AfsConstraint>();
            // The resolved list has one entry per reference in the same order, so index i lines up
            // with refs[i].
            var resolved = ResolveAll(refs, feature, entities);
            for (int i = 0; i < refs.Count; i++)
            {
                var r = refs[i];
                var t = resolved[i];
                string kind = r.Kind.ToString().ToLowerInvariant();
                if (t == null)
                {
                    // Only the first missing reference is reported; later ones are still skipped
                    // silently while the rest are read.
                    missing = missing ?? (r.IsEntity
                        ? $"constraint {i + 1} (a model {kind}" +
                          (r.Kind == AfsConstraintKind.Edge ? $", {r.Length:0.##} mm long" : "") +
                          ") is missing — pick the constraints again."
                        : $"constraint {i + 1} (a {kind} of '{r.Sketch}') is missing — pick the constraints again.");
                    continue;
                }

                var c = new AfsConstraint
                {
                    Name = r.IsEntity ? $"{kind} {i + 1}"
                        : (r.Sketch + " " + kind + (r.Kind == AfsConstraintKind.Sketch ? "" : $" {i + 1}")),
                    Profile = r.Profile,
                };
                switch (t)
                {
                    case Sw.SketchSegment g:
                        c.Points.AddRange(CurvePoints(g));
                        break;
                    case Sw.SketchPoint p:
                        // A point whose sketch cannot be read adds nothing, but the constraint is
                        // still added with no points.
                        if (PointOf(p) is Vec3 pt) c.Points.Add(pt);
                        break;
                    case Sw.Edge e:
                        c.Points.AddRange(Even(EdgeMm(e)));
                        break;
                    case Sw.Vertex v when v.GetPoint() is double[] vp && vp.Length >= 3:
                        // Vertex coordinates come from the API in metres, which matches the metres
                        // that Even returns.
                        c.Points.Add(new Vec3(vp[0], vp[1], vp[2]));
                        break;
                    // All non-construction segments of the sketch are joined into one constraint.
                    // If there are none, the sketch's points become separate constraints and the
                    // combined one is dropped.
                    case Sw.Feature f when f.GetSpecificFeature2() is Sw.Sketch sketch:
                        var segs = (sketch.GetSketchSegments() as object[] ?? new object[0])
                            .OfType<Sw.SketchSegment>().Where(x => !x.ConstructionGeometry).ToList();
                        foreach (var g in segs) c.Points.AddRange(CurvePoints(g));
                        if (segs.Count == 0)
                        {
                            // A sketch can also be drawn as points (and a pattern copies points, not
                            // curves). Every one becomes its own constraint — each is a different
                            // place for the roll to keep the skeleton under.
                            var pts = (sketch.GetSketchPoints2() as object[] ?? new object[0])
                                .OfType<Sw.SketchPoint>().Select(PointOf).Where(x => x.HasValue).ToList();
                            for (int k = 0; k < pts.Count; k++)
                                result.Add(new AfsConstraint { Name = $"{r.Sketch} point {k + 1}",
                                                               Profile = r.Profile,
                                                               Points = { pts[k].Value } });
                            continue;
                        }
                        break;
                }
                result.Add(c);
            }
            return result;
        }

        /// <summary>
        /// The rebuild modelling tolerance is 1 mm, so this stays well inside it. A straight stretch
        /// still gets one interval per 0.5 mm, so the arc length survives intact whatever that stretch
        /// measures against — which is what pins the stitched patch to the cut rather than floating above it.
        /// A sketch must pass through its ends, so the first and last points are kept.
        /// </summary>
        private static IEnumerable<Vec3> CurvePoints(Sw.SketchSegment g)
        {
            // If the segment cannot be read, nothing is returned, because Even treats null as
            // empty.
            var item = PathBodies.ReadSegment(g, 0);
            // The exact curve pass runs only during an exact Read. It first sets the item's
            // segment if it has none.
            if (_exact && item != null) { item.Segment = item.Segment ?? g; AfsBoundary.ExactCurve(item); }
            return Even(item?.Piece.Points);
        }

        private static Vec3[] EdgeMm(Sw.Edge e)
        {
            var pts = WrapBuilder.EdgePointsCareful(e, StepMm, 0.001);
            // Fewer than two points yields null. RefOf then gives up on the edge, and Read adds no
            // points for it.
            return pts != null && pts.Count >= 2 ? pts.ToArray() : null;
        }

        /// <summary>
        /// Evenly spaced points ALONG the plan being kept — not across it.
        /// </summary>
        private static IEnumerable<Vec3> Even(Vec3[] mm)
        {
            if (mm == null || mm.Length == 0) return Enumerable.Empty<Vec3>();
            // A single point is only converted from millimetres to metres.
            if (mm.Length == 1) return new[] { mm[0] * 0.001 };

            var arc = Arc(mm);
            double total = arc[arc.Length - 1];
            // Example: a 10 mm total gives ceil(20) = 20 intervals. A zero total still gets one
            // interval, so two identical points come out.
            int n = Math.Max(1, Math.Min(MaxPoints - 1, (int)Math.Ceiling(total / StepMm)));

            // The tangent at each point has to be MEASURED on the polyline, not asked of it.
            // A redraw that returns n evenly spaced points has detected n-1 separate edges, each
            // clamped at its own ends: the tangent of every edge is recomputed at its joins and
            // differs on each side, which is what put the telltale crease at ~40 mm pitch along
            // the queried line. The polyline already holds a rounded fillet vertex by vertex
            // (0.2° turns at 0.5 mm spacing), so a tangent through its own chords follows it;
            // where detection really has dropped a connected stretch the tangents are unusable
            // and the straight polyline is saved as it is.
            var tangents = mm.Length >= 3 ? Tangents(mm, arc) : null;
            // Without usable tangents (a corner, a zero-length chord, or only two vertices),
            // points are placed linearly along the chords.
            if (tangents == null)
                return Enumerable.Range(0, n + 1).Select(i => At(mm, arc, total * i / n) * 0.001).ToList();

            // Hermite segments between the vertices, not one chord across them: the chord under-
            // encloses a fillet, and the straight wrap that results is exactly what leaves a
            // slab gap down its middle. Arc length is fine at vertex <10 mm (earlier), so a step
            // never crosses more than one vertex and never meets the 10 mm default.
            var result = new List<Vec3>();
            int seg = 0;
            for (int i = 0; i <= n; i++)
            {
                // The target arc length for sample i. The segment index only moves forward because
                // the targets increase.
                double s0 = total * i / n;
                while (seg < arc.Length - 2 && arc[seg + 1] < s0) seg++;
                double span = arc[seg + 1] - arc[seg];
                // u is the fraction of the way through the current chord. It is clamped to 0 to 1
                // and set to 0 on a zero-length chord.
                double u = span > 0 ? Math.Max(0, Math.Min(1, (s0 - arc[seg]) / span)) : 0;
                double u2 = u * u, u3 = u2 * u;
                // This is the cubic Hermite basis. Tangents are per millimetre of arc, so they are
                // multiplied by the chord span to suit u, which runs from 0 to 1. At u = 0 the
                // result is mm[seg], and at u = 1 it is mm[seg + 1].
                var pos = mm[seg] * (2 * u3 - 3 * u2 + 1) + tangents[seg] * ((u3 - 2 * u2 + u) * span) +
                          mm[seg + 1] * (-2 * u3 + 3 * u2) + tangents[seg + 1] * ((u3 - u2) * span);
                result.Add(pos * 0.001);
            }
            return result;
        }

        /// <summary>
        /// Tangents through the polyline's own vertices. A turn of more than 15° between the
        /// adjacent chords is a genuine sketch corner, so the tangents are unusable there.
        /// <c>null</c> when a corner or a zero-length chord is found.
        /// </summary>
        private static Vec3[] Tangents(Vec3[] p, double[] arc)
        {
            int n = p.Length;
            var t = new Vec3[n];
            for (int i = 1; i < n - 1; i++)
            {
                double d0 = arc[i] - arc[i - 1];
                double d1 = arc[i + 1] - arc[i];
                // A repeated vertex gives a zero-length chord with no direction, so the whole
                // polyline falls back to linear.
                if (d0 <= 1e-9 || d1 <= 1e-9) return null;
                var a = (p[i] - p[i - 1]) * (1 / d0);
                var b = (p[i + 1] - p[i]) * (1 / d1);
                // a and b are unit chord directions, and their dot product is the cosine of the
                // turn. Below cos 15° (about 0.966), the vertex is treated as a corner.
                if (a.Dot(b) < Math.Cos(15 * Math.PI / 180)) return null;
                // Each direction is weighted by the length of the opposite chord, so the shorter
                // neighbouring chord has more influence. With d0 = 1 and d1 = 3, the result is
                // 0.75a + 0.25b.
                t[i] = (a * d1 + b * d0) * (1 / (d0 + d1));
            }
            if (arc[1] - arc[0] <= 1e-9 || arc[n - 1] - arc[n - 2] <= 1e-9) return null;
            // End tangent is twice the end chord's unit direction minus the inner tangent, so the
            // end span is a parabola through both vertices.
            t[0] = (p[1] - p[0]) * (2 / (arc[1] - arc[0])) - t[1];
            t[n - 1] = (p[n - 1] - p[n - 2]) * (2 / (arc[n - 1] - arc[n - 2])) - t[n - 2];
            return t;
        }

        private static double[] Arc(Vec3[] mm)
        {
            var arc = new double[mm.Length];
            // Cumulative chord length, with arc[0] = 0 and the last entry equal to the total
            // length.
            for (int i = 1; i < mm.Length; i++) arc[i] = arc[i - 1] + (mm[i] - mm[i - 1]).Length;
            return arc;
        }

        private static Vec3 At(Vec3[] mm, double[] arc, double s)
        {
            if (mm.Length == 1) return mm[0];
            int i = 0;
            while (i < arc.Length - 2 && arc[i + 1] < s) i++;
            // A target beyond the total lands in the last chord and is clamped to its end. A
            // zero-length chord returns its start point.
            double span = arc[i + 1] - arc[i];
            double f = span > 0 ? (s - arc[i]) / span : 0;
            return mm[i] + (mm[i + 1] - mm[i]) * Math.Max(0, Math.Min(1, f));
        }

        /// <summary>
        /// The sketch's own directions, not the default ground planes: a roll centreline on a 60 deg
        /// plane appears to the stitching as a 60 deg line, which it can never lie in.
        /// </summary>
        private static Vec3? PointOf(Sw.SketchPoint p)
        {
            var sk = p.GetSketch() as Sw.Sketch;
            if (sk == null) return null;
            // A 3D sketch point is already in model coordinates.
            if (sk.Is3D()) return new Vec3(p.X, p.Y, p.Z);
            var xf = sk.ModelToSketchTransform.Inverse() as Sw.MathTransform;
            // The inverse maps sketch coordinates to model coordinates. The API array holds a 3×3
            // rotation, then the translation, then the scale.
            double[] a = (double[])xf.ArrayData;
            // A stored scale of 0 is treated as 1 so that the point is not collapsed onto the
            // translation.
            double sc = a[12] == 0 ? 1 : a[12];
            double x = p.X, y = p.Y, z = p.Z;
            return new Vec3(sc * (x * a[0] + y * a[3] + z * a[6]) + a[9],
                            sc * (x * a[1] + y * a[4] + z * a[7]) + a[10],
                            sc * (x * a[2] + y * a[5] + z * a[8]) + a[11]);
        }
    }
}
