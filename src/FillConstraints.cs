using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    // "Constraints" on a Fill pin the filled surface to picked geometry: sketch segments and points,
    // whole sketches, and edges and vertices of the model. Each pick is stored as a FillConstraintRef
    // and read back as sampled points for the fill.
    //   * SKETCHSEGMENT, SKETCHPOINT — re-resolved inside their sketch by kind and id.
    //   * SKETCH — a whole sketch: its non-construction segments, or its points where it has none.
    //   * EDGE, VERTEX — model geometry has no id of its own here; it is matched to the entities the
    //     caller collected, by order or by where it lies.
    static internal class FillConstraints
    {
        // Spacing the curves are sampled at, mm.
        public const double StepMm = 0.5;
        // Cap on the sample points per curve.
        public const int MaxPoints = 400;

        // The recipe of the picked entity. Null for construction geometry and anything not handled.
        public static FillConstraintRef RefOf(object o)
        {
            SketchSegment seg = o as SketchSegment;
            if (seg != null)
            {
                if (seg.ConstructionGeometry) { return null; }
                // Id0 and Id1 fall back to 0 when no id comes back. Resolve never matches such a
                // ref, since it requires an id of at least two entries.
                int[] id = seg.GetID() as int[];
                return new FillConstraintRef
                {
                    Kind = FillConstraintKind.Curve,
                    Sketch = (seg.GetSketch() as Feature)?.Name ?? "",
                    SegType = ((ISketchSegment)seg).GetType(),
                    Id0 = id != null ? id[0] : 0,
                    Id1 = id != null && id.Length > 1 ? id[1] : 0,
                };
            }
            SketchPoint pt = o as SketchPoint;
            if (pt != null)
            {
                int[] id = pt.GetID() as int[];
                return new FillConstraintRef
                {
                    Kind = FillConstraintKind.Point,
                    Sketch = (pt.GetSketch() as Feature)?.Name ?? "",
                    Id0 = id != null ? id[0] : 0,
                    Id1 = id != null && id.Length > 1 ? id[1] : 0,
                };
            }
            Feature ft = o as Feature;
            if (ft != null && ft.GetSpecificFeature2() is Sketch)
            {
                return new FillConstraintRef { Kind = FillConstraintKind.Sketch, Sketch = ft.Name };
            }
            // Model geometry: an edge is remembered by its length and its middle, a vertex by where it
            // is, both in mm.
            Edge edge = o as Edge;
            if (edge != null)
            {
                Vec3[] mm = EdgeMm(edge);
                if (mm == null) { return null; }
                double[] arc = Arc(mm);
                // The middle is the point halfway along the sampled arc length, not the chord
                // midpoint, so a curved edge gets a point that lies on it.
                Vec3 mid = At(mm, arc, arc[arc.Length - 1] / 2);
                return new FillConstraintRef
                {
                    Kind = FillConstraintKind.Edge,
                    Length = arc[arc.Length - 1],
                    MidX = mid.X,
                    MidY = mid.Y,
                    MidZ = mid.Z,
                };
            }
            Vertex v = o as Vertex;
            if (v != null)
            {
                double[] q = v.GetPoint() as double[];
                if (q != null && q.Length >= 3)
                {
                    // Vertex coordinates come in metres and are stored in mm, the unit used for
                    // the edge middles they are compared against.
                    return new FillConstraintRef { Kind = FillConstraintKind.Vertex, MidX = q[0] * 1000, MidY = q[1] * 1000, MidZ = q[2] * 1000 };
                }
            }
            return null;
        }

        // Geometry of the model itself (an edge or a vertex) rather than of a sketch.
        public static bool IsEntity(object o)
        {
            return o is Edge || o is Vertex;
        }

        // Finds a sketch constraint again in its sketch. Model entities are not resolved here.
        public static object Resolve(FillConstraintRef r, Func<string, Feature> feature)
        {
            if (r.IsEntity) { return null; }
            Feature src = feature(r.Sketch);
            Sketch sk = src?.GetSpecificFeature2() as Sketch;
            if (sk == null) { return null; }
            switch (r.Kind)
            {
                case FillConstraintKind.Sketch: return src;
                case FillConstraintKind.Curve:
                    return (sk.GetSketchSegments() as object[] ?? new object[0]).OfType<SketchSegment>()
                        .FirstOrDefault(g =>
                        {
                            // A segment is found again only when its type and both ids all match.
                            // The first such segment is taken.
                            if (((ISketchSegment)g).GetType() != r.SegType) { return false; }
                            int[] id = g.GetID() as int[];
                            return id != null && id.Length > 1 && id[0] == r.Id0 && id[1] == r.Id1;
                        });
                // Point refs end up here. Sketch and Curve are handled above, and entity refs have
                // already returned.
                default:
                    return (sk.GetSketchPoints2() as object[] ?? new object[0]).OfType<SketchPoint>()
                        .FirstOrDefault(p =>
                        {
                            int[] id = p.GetID() as int[];
                            return id != null && id.Length > 1 && id[0] == r.Id0 && id[1] == r.Id1;
                        });
            }
        }

        // Matches each constraint to its entity. When the collected entities count the same as the
        // entity constraints they are taken in order; otherwise each is matched by position.
        public static List<object> ResolveAll(IList<FillConstraintRef> refs, Func<string, Feature> feature, IList<object> entities)
        {
            List<object> faces = (entities ?? new object[0]).Where(IsEntity).ToList();
            // Order is trusted only when the counts agree. Different counts make every entity
            // constraint fall back to matching by position.
            bool matched = faces.Count == refs.Count(r => r.IsEntity);
            int next = 0;
            HashSet<object> used = new HashSet<object>();
            List<object> outList = new List<object>();
            foreach (FillConstraintRef r in refs)
            {
                if (!r.IsEntity)
                {
                    outList.Add(Resolve(r, feature));
                    continue;
                }
                object hit = null;
                if (matched)
                {
                    // In order mode no kind or position check is made. The nth entity goes to the
                    // nth entity constraint.
                    hit = faces[next++];
                }
                else
                {
                    // No order to trust: take the unused entity of the same kind closest to where it
                    // was, within a tolerance on both its length and its middle.
                    double best = double.MaxValue;
                    foreach (object e in faces)
                    {
                        // An Edge only matches an Edge constraint and a Vertex only a Vertex one.
                        // Entities already taken are skipped, so two constraints never get the
                        // same entity.
                        if (used.Contains(e) || (e is Edge) != (r.Kind == FillConstraintKind.Edge)) { continue; }
                        // The candidate is measured the same way the constraint was recorded, so
                        // like is compared with like. For a vertex both lengths are 0, and the
                        // tolerance is a flat 0.1 mm.
                        FillConstraintRef er = RefOf(e);
                        if (er == null) { continue; }
                        double d = Math.Sqrt(Sq(er.MidX - r.MidX) + Sq(er.MidY - r.MidY) + Sq(er.MidZ - r.MidZ));
                        // The tolerance is 1% of the stored length plus 0.1 mm, used for both the
                        // length difference and the distance between middles. A 50 mm edge allows
                        // 0.6 mm.
                        double tol = 0.01 * r.Length + 0.1;
                        // Rejects candidates outside the tolerance. Of those left, the nearest
                        // middle wins; on a tie the earlier entity is kept.
                        if (Math.Abs(er.Length - r.Length) > tol || d > tol || d >= best) { continue; }
                        best = d;
                        hit = e;
                    }
                    if (hit != null) { used.Add(hit); }
                }
                outList.Add(hit);
            }
            return outList;
        }

        private static double Sq(double x)
        {
            return x * x;
        }

        // The constraints with their sampled points. missing names the first one whose geometry could
        // not be found; that one is left out.
        public static List<FillConstraint> Read(IList<FillConstraintRef> refs, Func<string, Feature> feature, IList<object> entities, out string missing)
        {
            missing = null;
            List<FillConstraint> outList = new List<FillConstraint>();
            List<object> found = ResolveAll(refs, feature, entities);
            for (int k = 0; k < refs.Count; k++)
            {
                FillConstraintRef r = refs[k];
                object hit = found[k];
                string noun = r.Kind.ToString().ToLowerInvariant();
                if (hit == null)
                {
                    // Only the first missing constraint is reported. Later ones are still skipped,
                    // just without a message. The count in the text is 1-based.
                    if (missing == null) { missing = r.IsEntity
                        ? "constraint " + (k + 1) + " (a model " + noun + (r.Kind == FillConstraintKind.Edge ? string.Format(", {0:0.##} mm long", r.Length) : "") + ") is missing — pick the constraints again."
                        : "constraint " + (k + 1) + " (a " + noun + " of '" + r.Sketch + "') is missing — pick the constraints again."; }
                    continue;
                }
                FillConstraint fc = new FillConstraint
                {
                    Name = r.IsEntity
                        ? noun + " " + (k + 1)
                        : r.Sketch + " " + noun + (r.Kind == FillConstraintKind.Sketch ? "" : " " + (k + 1)),
                    Strength = r.Strength,
                    HeightM = r.HeightMm / 1000.0,
                    Taper = r.Taper,
                    Reach = r.Reach,
                    Profile = r.Profile,
                };
                SketchSegment g = hit as SketchSegment;
                if (g != null) { fc.Points.AddRange(CurvePoints(g)); }
                else
                {
                    SketchPoint p = hit as SketchPoint;
                    Vec3? mm;
                    if (p != null) { mm = PointOf(p); if (mm.HasValue) { fc.Points.Add(mm.Value); } }
                    else
                    {
                        Edge e = hit as Edge;
                        if (e != null) { fc.Points.AddRange(Even(EdgeMm(e))); }
                        else
                        {
                            Vertex u = hit as Vertex;
                            if (u != null)
                            {
                                double[] q = u.GetPoint() as double[];
                                // GetPoint is taken as metres here, the unit the fill points are
                                // in, so there is no scaling as on the edge path.
                                if (q != null && q.Length >= 3) { fc.Points.Add(new Vec3(q[0], q[1], q[2])); }
                            }
                            else
                            {
                                // A whole sketch — read through its Sketch interface.
                                Sketch sk = ((Feature)hit).GetSpecificFeature2() as Sketch;
                                if (sk != null)
                                {
                                    // Segments alone where there are any, points alone where the sketch
                                    // has nothing else. Construction geometry is skipped.
                                    List<SketchSegment> segs = (sk.GetSketchSegments() as object[] ?? new object[0]).OfType<SketchSegment>()
                                        .Where(x => !((ISketchSegment)x).ConstructionGeometry).ToList();
                                    if (segs.Count > 0)
                                    {
                                        foreach (SketchSegment x in segs) { fc.Points.AddRange(CurvePoints(x)); }
                                    }
                                    else
                                    {
                                        foreach (SketchPoint x in (sk.GetSketchPoints2() as object[] ?? new object[0]).OfType<SketchPoint>())
                                        {
                                            mm = PointOf(x);
                                            if (mm.HasValue) { fc.Points.Add(mm.Value); }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                outList.Add(fc);
            }
            return outList;
        }

        private static IEnumerable<Vec3> CurvePoints(SketchSegment g)
        {
            return Even(PathBodies.ReadSegment(g, 0)?.Piece.Points);
        }

        // An edge's course in mm, sampled StepMm along it. Null when fewer than two points come back.
        private static Vec3[] EdgeMm(Edge e)
        {
            List<Vec3> p = WrapBuilder.EdgePointsCareful(e, StepMm, 0.001);
            return p != null && p.Count >= 2 ? p.ToArray() : null;
        }

        // Points in mm resampled evenly along their arc, returned in metres. With usable tangents the
        // resample follows a cubic Hermite through the points; otherwise it runs along the chords.
        private static IEnumerable<Vec3> Even(Vec3[] mm)
        {
            if (mm == null || mm.Length == 0) { return Enumerable.Empty<Vec3>(); }
            if (mm.Length == 1) { return new[] { mm[0] * 0.001 }; }

            double[] arc = Arc(mm);
            double total = arc[arc.Length - 1];
            // The step count is total/StepMm rounded up, held between 1 and MaxPoints - 1 so at
            // most MaxPoints points come back. A 12.2 mm curve gives ceil(24.4) = 25 steps and 26
            // points; a 0.1 mm curve still gives one step, its two ends.
            int count = Math.Max(1, Math.Min(MaxPoints - 1, (int)Math.Ceiling(total / StepMm)));
            Vec3[] tq = mm.Length >= 3 ? Tangents(mm, arc) : null;
            if (tq == null)
            {
                return Enumerable.Range(0, count + 1).Select(i => At(mm, arc, total * i / count) * 0.001).ToList();
            }
            List<Vec3> q = new List<Vec3>();
            int k0 = 0;
            for (int i = 0; i <= count; i++)
            {
                double target = total * i / count;
                // k0 only ever moves forward, because targets rise with i. It stops at the last
                // span, so a target at the very end still falls in a span with both ends.
                while (k0 < arc.Length - 2 && arc[k0 + 1] < target) { k0++; }
                double ts = arc[k0 + 1] - arc[k0];
                // f is clamped to [0, 1] so rounding at the last target cannot push past the end
                // point. A zero-length span gives its start point.
                double f = ts > 0 ? Math.Max(0.0, Math.Min(1.0, (target - arc[k0]) / ts)) : 0;
                double f2 = f * f, f3 = f2 * f;
                // Cubic Hermite basis on the span [k0, k0+1]. The tangents are per unit of arc
                // length, so they are scaled by the span length ts. At f = 0 this gives mm[k0]; at
                // f = 1 it gives mm[k0+1].
                q.Add((mm[k0] * (2 * f3 - 3 * f2 + 1)
                    + tq[k0] * ((f3 - 2 * f2 + f) * ts)
                    + mm[k0 + 1] * (-2 * f3 + 3 * f2)
                    + tq[k0 + 1] * ((f3 - f2) * ts)) * 0.001);
            }
            return q;
        }

        private static Vec3[] Tangents(Vec3[] p, double[] arc)
        {
            int N = p.Length;
            Vec3[] q = new Vec3[N];
            for (int k = 1; k < N - 1; k++)
            {
                double a = arc[k] - arc[k - 1], b = arc[k + 1] - arc[k];
                // A zero-length chord gives no direction, so tangents are dropped and Even falls
                // back to chords.
                if (a <= 1e-9 || b <= 1e-9) { return null; }
                Vec3 u = (p[k] - p[k - 1]) * (1 / a), v = (p[k + 1] - p[k]) * (1 / b);
                // Neighbouring chord directions must lie within 15 degrees of each other, or the
                // whole curve falls back to straight chords.
                if (u.Dot(v) < Math.Cos(15 * Math.PI / 180)) { return null; } // a sharp bend would overshoot
                // Each chord direction is weighted by the length of the other chord, so the
                // shorter side counts more. With a = 1 and b = 3 the tangent is (3u + v) / 4.
                q[k] = (u * b + v * a) * (1 / (a + b));
            }
            if (arc[1] - arc[0] <= 1e-9 || arc[N - 1] - arc[N - 2] <= 1e-9) { return null; }
            // The end tangents are set so the average of the end and its neighbour equals the end
            // chord's direction, letting the end span curve no more than the chord beside it
            // allows.
            q[0] = (p[1] - p[0]) * (2.0 / (arc[1] - arc[0])) - q[1];
            q[N - 1] = (p[N - 1] - p[N - 2]) * (2.0 / (arc[N - 1] - arc[N - 2])) - q[N - 2];
            return q;
        }

        private static double[] Arc(Vec3[] mm)
        {
            double[] c = new double[mm.Length];
            // Cumulative chord length, with c[0] = 0. For points 0, 3, 7 mm apart along a line the
            // array is 0, 3, 7.
            for (int k = 1; k < mm.Length; k++) { c[k] = c[k - 1] + (mm[k] - mm[k - 1]).Length; }
            return c;
        }

        private static Vec3 At(Vec3[] mm, double[] arc, double s)
        {
            if (mm.Length == 1) { return mm[0]; }
            int k = 0;
            while (k < arc.Length - 2 && arc[k + 1] < s) { k++; }
            double f = arc[k + 1] > arc[k] ? (s - arc[k]) / (arc[k + 1] - arc[k]) : 0;
            return mm[k] + (mm[k + 1] - mm[k]) * Math.Max(0, Math.Min(1, f));
        }

        // A sketch point in model coordinates, metres. A 2D sketch's point is carried out of the
        // sketch by the inverse of its model-to-sketch transform.
        private static Vec3? PointOf(SketchPoint p)
        {
            Sketch sk = p.GetSketch();
            if (sk == null) { return null; }
            // A 3D sketch point is already in model coordinates, so it is returned as it stands.
            if (sk.Is3D()) { return new Vec3(p.X, p.Y, p.Z); }
            // Inverting the model-to-sketch transform gives sketch-to-model. The array holds a 3x3
            // rotation in 0–8, a translation in 9–11 and a scale in 12. A scale of 0 is read as 1.
            double[] m = (double[])(sk.ModelToSketchTransform.Inverse() as MathTransform).ArrayData;
            double scale = m[12] == 0 ? 1 : m[12];
            double x = p.X, y = p.Y, z = p.Z;
            return new Vec3(
                scale * (x * m[0] + y * m[3] + z * m[6]) + m[9],
                scale * (x * m[1] + y * m[4] + z * m[7]) + m[10],
                scale * (x * m[2] + y * m[5] + z * m[8]) + m[11]);
        }
    }
}
