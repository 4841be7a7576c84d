/*
 * Classifies how consecutive sides of the outer boundary meet, and turns that into crease advice.
 * Look measures the turn from one side's end tangent to the next side's start tangent. It splits
 * that turn into a part around the surface normal and a part off it, labels each join, and ties
 * constraint-curve ends to nearby joins. AutoCreases reads the dips from Look and either rewrites
 * a suitable smooth curve as a crease or adds a note.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{

    public sealed class FillJoin
    {
        public int After;                    // span index; the join is after it, i.e. before the next one
        public int Next = -1;                // span index of the side actually joined after After; -1 if unset
        public Vec3 Point;
        /// <summary>
        /// All in degrees: the whole turn between tangents, then its parts around and off the
        /// surface normal.
        /// </summary>
        public double TurnDeg, InSurfaceDeg, OutOfSurfaceDeg;
        public double FacesApartDeg = double.NaN;
        public FillJoinKind Kind;
    }

    public sealed class FillCurveEnd
    {
        public int Constraint, End;          // End 0 = start, 1 = end
        public FillJoin At;
        public double DistanceM;
    }

    public sealed class FillLookResult
    {
        public List<FillJoin> Joins = new List<FillJoin>();
        public List<FillCurveEnd> CurveEnds = new List<FillCurveEnd>();
        public IEnumerable<FillJoin> Dips => Joins.Where(j => j.Kind == FillJoinKind.Dip);
    }

    public static class FillLook
    {
        /// <summary>
        /// Thresholds are in degrees and are tested in the order kink, tip, corner, dip. EndTolM is
        /// in metres (0.1 mm) and limits how far a curve end may sit from a join.
        /// </summary>
        public static double SmoothDeg = 5, CornerDeg = 30, DipDeg = 10, KinkDeg = 0.1, TipDeg = 150, EndTolM = 0.0001;

        public static FillLookResult Look(IList<FillSpan> spans, IList<FillConstraint> constraints = null)
        {
            var result = new FillLookResult();
            // Only outer-loop sides with at least two samples take part. They are paired in index
            // order with wrap-around, so a skipped side lets its neighbours meet directly.
            var loop = Enumerable.Range(0, spans.Count).Where(i => spans[i].Loop == 0 && spans[i].Samples.Count >= 2).ToList();
            if (loop.Count < 2) return result;
            // Normal of the whole loop, used when neither side at a join has a face normal.
            var plane = Newell(loop.SelectMany(i => spans[i].Samples.Select(s => s.Point)).ToList());
            for (int k = 0; k < loop.Count; k++)
            {
                var a = spans[loop[k]]; var b = spans[loop[(k + 1) % loop.Count]];
                var sa = a.Samples[a.Samples.Count - 1];
                var sb = b.Samples[0];
                var ta = sa.Tangent.Normalized(); var tb = sb.Tangent.Normalized();
                double cos = Math.Max(-1, Math.Min(1, ta.Dot(tb)));
                var join = new FillJoin { After = loop[k], Next = loop[(k + 1) % loop.Count], Point = (sa.Point + sb.Point) * 0.5, TurnDeg = Math.Acos(cos) * 180 / Math.PI };
                var fa = Face(sa); var fb = Face(sb);
                var normal = plane;
                if (fa.HasValue && fb.HasValue)
                {
                    var p = fa.Value; var q = fb.Value;
                    if (p.Dot(q) < 0) q = -q;   // a reversed side flips its normal but not the comparison
                    join.FacesApartDeg = Math.Acos(Math.Max(-1, Math.Min(1, p.Dot(q)))) * 180 / Math.PI;
                    var m = p + q; normal = m.Length > 1e-9 ? m.Normalized() : p;
                }
                else if (fa.HasValue) normal = fa.Value;
                else if (fb.HasValue) normal = fb.Value;
                // The turn axis is perpendicular to both tangents. Parallel or opposed tangents
                // give no axis, so a 180° reversal counts wholly as in-surface and becomes a Tip.
                var axis = ta.Cross(tb); double sin = axis.Length;
                if (sin > 1e-12)
                {
                    var axisN = axis * (1 / sin);
                    double along = Math.Abs(axisN.Dot(normal));       // 1 = around the surface, 0 = off it
                    // The split scales the turn by the axis alignment. A 40° turn whose axis is
                    // 60° off the normal gives along = 0.5, so 20° in the surface and about 34.6°
                    // off it.
                    join.InSurfaceDeg = join.TurnDeg * along;
                    join.OutOfSurfaceDeg = join.TurnDeg * Math.Sqrt(Math.Max(0, 1 - along * along));
                }
                else join.InSurfaceDeg = join.TurnDeg;                 // already along the surface: nothing to say
                // The first match wins. The 40° example is under the 30° corner test in the
                // surface but over the 10° dip test off it, so it is a Dip. Any turn under 0.1° is
                // Smooth.
                join.Kind = join.TurnDeg < KinkDeg ? FillJoinKind.Smooth : join.InSurfaceDeg >= TipDeg ? FillJoinKind.Tip : join.InSurfaceDeg >= CornerDeg ? FillJoinKind.Corner : join.OutOfSurfaceDeg >= DipDeg ? FillJoinKind.Dip : join.TurnDeg >= KinkDeg ? FillJoinKind.Kink : FillJoinKind.Smooth;
                result.Joins.Add(join);
            }
            if (constraints != null)
                for (int k = 0; k < constraints.Count; k++)
                {
                    var pts = constraints[k].Points;
                    if (pts == null || pts.Count < 2) continue;
                    // Each end is matched on its own, so one curve can record both ends, at one
                    // join or at two.
                    for (int end = 0; end < 2; end++)
                    {
                        var p = end == 0 ? pts[0] : pts[pts.Count - 1];
                        FillJoin best = null; double bestD = double.MaxValue;
                        foreach (var j in result.Joins) { double d = (j.Point - p).Length; if (d < bestD) { bestD = d; best = j; } }
                        // Only the nearest join is considered; an end farther than EndTolM from
                        // every join is not recorded.
                        if (best != null && bestD <= EndTolM) result.CurveEnds.Add(new FillCurveEnd { Constraint = k, End = end, At = best, DistanceM = bestD });
                    }
                }
            return result;
        }

        /// <summary>
        /// A dip the surface cannot follow says why there: a curve from there to the other side of the boundary,
        /// across the hole, as a crease is the answer, and one that reaches the boundary already there is what it is
        /// made if it is not.  Leaves the curves alone otherwise, as the preview does.
        /// </summary>
        public static IList<FillConstraint> AutoCreases(IList<FillSpan> spans, IList<FillConstraint> constraints, Func<int, string> label, out List<string> notes)
        {
            notes = new List<string>();
            if (spans.Any(sp => sp.Loop != 0)) return constraints;   // placed on the boundary alone for now
            var look = Look(spans, constraints);
            var dips = look.Dips.ToList();
            if (dips.Count == 0) return constraints;
            // When constraints is null, Look finds no curve ends, so every dip takes the note
            // branch and the null result is never indexed.
            var result = constraints != null ? constraints.ToList() : null;
            // An out parameter cannot be used inside a local function, so the notes list is
            // reached through this local reference.
            var said = notes;
            void Say(string note) { if (!said.Contains(note)) said.Add(note); }
            foreach (var dip in dips)
            {
                string what = Said(dip, label, spans.Count);
                // Joins are matched by reference. Distinct stops a curve with both ends at this
                // dip from being handled twice.
                var ends = look.CurveEnds.Where(e => e.At == dip).Select(e => e.Constraint).Distinct().ToList();
                if (ends.Count == 0) { Say(what + ". A curve from there across the hole, as a crease, lets the surface follow it."); continue; }
                foreach (int k in ends)
                {
                    var c = result[k];
                    // Curves whose profile already splits are left unchanged and get no note.
                    if (FillProfiles.Splits(c.Profile)) continue;
                    if (!c.Shaped && c.Profile == FillProfile.Smooth)
                    {
                        var pts = c.Points;
                        // Both ends must lie within FillCreases' tolerance of some boundary
                        // segment before the curve is turned into a crease.
                        if (DistanceToLoop(spans, pts[0]) <= FillCreases.EndTolM && DistanceToLoop(spans, pts[pts.Count - 1]) <= FillCreases.EndTolM)
                        {
                            // The new constraint carries only the name, the points and the crease
                            // profile; every other field takes its default.
                            result[k] = new FillConstraint { Name = c.Name, Points = c.Points, Profile = FillProfile.Crease };
                            Say(what + ". '" + c.Name + "' starts there: it is made a crease, so the surface can follow it.");
                        }
                        else Say(what + ". '" + c.Name + "' starts there but does not reach the boundary again: a curve across to the other side can be a crease.");
                    }
                    else Say(what + ". '" + c.Name + "' starts there: with Profile = Crease the surface could follow it.");
                }
            }
            return result;
        }

        /// <summary>
        /// Smallest distance from p to any segment between consecutive samples of any span, with
        /// each projection clamped to its segment. A zero-length segment uses its start, and with
        /// no segments at all the result is double.MaxValue.
        /// </summary>
        public static double DistanceToLoop(IList<FillSpan> spans, Vec3 p)
        {
            double best = double.MaxValue;
            foreach (var s in spans)
                for (int k = 0; k + 1 < s.Samples.Count; k++)
                {
                    var a = s.Samples[k].Point; var d = s.Samples[k + 1].Point - a;
                    double len2 = d.Dot(d); double t = len2 > 0 ? Math.Max(0, Math.Min(1, (p - a).Dot(d) / len2)) : 0;
                    best = Math.Min(best, ((a + d * t) - p).Length);
                }
            return best;
        }

        static Vec3? Face(FillSample s)
        {
            // An inward vector shorter than 0.5 counts as absent, as does one parallel to the
            // tangent.
            if (s.Inward.Length < 0.5) return null;
            var n = s.Tangent.Cross(s.Inward);
            return n.Length > 1e-9 ? n.Normalized() : (Vec3?)null;
        }

        // sum of cross products over consecutive vertices: the normal of the plane the loop lies in
        static Vec3 Newell(IList<Vec3> pts)
        {
            double x = 0, y = 0, z = 0;
            for (int k = 0; k < pts.Count; k++)
            {
                var a = pts[k]; var b = pts[(k + 1) % pts.Count];
                x += (a.Y - b.Y) * (a.Z + b.Z);
                y += (a.Z - b.Z) * (a.X + b.X);
                z += (a.X - b.X) * (a.Y + b.Y);
            }
            var n = new Vec3(x, y, z);
            // A loop that encloses no area, such as collinear points, yields +Z.
            return n.Length > 1e-15 ? n.Normalized() : new Vec3(0, 0, 1);
        }

        /// Said where the dip is: it is the part's, not of a span, that the surface cannot be pulled across -- and the
        /// span on the far side is the one the constraint would run between.
        public static string Said(FillJoin j, Func<int, string> label, int count) =>
            $"{label(j.After)} and {label(j.Next >= 0 ? j.Next : (j.After + 1) % count)} meet in a sharp dip ({j.OutOfSurfaceDeg:0}°): one smooth surface cannot follow it";
    }
}
