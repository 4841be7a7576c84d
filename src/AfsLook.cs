/*
 * Finds each joint where one outer-loop boundary span meets the next, measures how far the
 * tangents turn there and splits that turn into parts along and across the surface. Each joint is
 * then sorted as straight, tip, corner, dip or fold, and Look matches pasted curve ends to nearby
 * joints. AutoCreases builds on Look: at each dip it turns a plain curve that ends there and
 * reaches the boundary at both ends into a crease in a copied list, and gathers one note for each
 * other case. DistanceToLoop, Face and Newell give the distances and face directions this needs.
 */
namespace AdvancedSurfaceTools
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>A sharp joint of the gap: <i>After</i> the span after which it happens,
    /// <i>Point</i> where, and its turns in degrees — the whole turn, the part along the
    /// surface and the part across it.</summary>
    public sealed class AfsJoin
    {
        /// <summary>
        /// Index into the whole span list, not the outer-loop subset, of the span ending at the
        /// joint.
        /// </summary>
        public int After;
        public Vec3 Point;
        public double TurnDeg;
        public double InSurfaceDeg;
        public double OutOfSurfaceDeg;
        public AfsJoinKind Kind;
        /// <summary>
        /// Stays NaN unless both sides have a face; otherwise 0 to 90, as one face is flipped to
        /// agree.
        /// </summary>
        public double FacesApartDeg = double.NaN;
    }

    /// <summary>A curve's end lying at one of the gap's joints.</summary>
    public sealed class AfsCurveEnd
    {
        public int Constraint;
        /// <summary>
        /// 0 for the curve's first point, 1 for its last.
        /// </summary>
        public int End;
        public AfsJoin At;
        /// <summary>
        /// At most EndTolM.
        /// </summary>
        public double DistanceM;
    }

    /// <summary>
    /// LOOKING at an entry before making it.
    /// Nothing here decides whether the skin is made — it says why not.
    /// </summary>
    public sealed class AfsLookResult
    {
        /// <summary>Every joint of the gap, angles in degrees: the whole turn between
        /// the two neighbours, and how much of it happens ALONG the surface and how much
        /// ACROSS it.</summary>
        public List<AfsJoin> Joins = new List<AfsJoin>();
        /// <summary>Where a curve's end COINCIDES with one of the gap's joints.</summary>
        public List<AfsCurveEnd> CurveEnds = new List<AfsCurveEnd>();

        /// <summary>The joints where the tangents turn across the surface
        /// by <see cref="AfsLook.DipDeg"/> or more.</summary>
        public IEnumerable<AfsJoin> Dips => Joins.Where(j => j.Kind == AfsJoinKind.Dip);
    }

    /// <summary>
    /// The thresholds are shared statics read by Look on every call.
    /// </summary>
    public static class AfsLook
    {
        /// <summary>Turns whose in-surface component is below this count as smooth.</summary>
        public static double SmoothDeg = 5.0;
        /// <summary>The turn along the surface from which a joint is a corner.</summary>
        public static double CornerDeg = 30.0;
        /// <summary>
        /// The turn across the surface from which a joint is a dip, tested only after tip and
        /// corner.
        /// </summary>
        public static double DipDeg = 10.0;
        /// <summary>What a joint's whole turn must amount to before it counts at all.</summary>
        public static double KinkDeg = 0.1;
        /// <summary>
        /// The in-surface turn from which a joint is a tip, tested before corner.
        /// </summary>
        public static double TipDeg = 150.0;
        /// <summary>What counts as "at a joint", in metres.</summary>
        public static double EndTolM = 1e-4;

        /// <summary>The joints among the gap's spans, and where a pasted curve's ends
        /// meet them.</summary>
        public static AfsLookResult Look(IList<AfsSpan> spans, IList<AfsConstraint> constraints = null)
        {
            var r = new AfsLookResult();
            // Only loop-0 spans with two or more samples take part; with fewer than two such spans
            // there are no joints and no curve ends.
            var gap = Enumerable.Range(0, spans.Count)
                .Where(i => spans[i].Loop == 0 && spans[i].Samples.Count >= 2).ToList();
            if (gap.Count < 2) return r;
            // The fallback face is taken over all those points in span order.
            Vec3 loopFace = Newell(gap.SelectMany(i => spans[i].Samples.Select(s => s.Point)).ToList());
            for (int k = 0; k < gap.Count; k++) {
                var sa = spans[gap[k]]; var sb = spans[gap[(k + 1) % gap.Count]];
                var a = sa.Samples[sa.Samples.Count - 1]; var b = sb.Samples[0];
                Vec3 ta = a.Tangent.Normalized(), tb = b.Tangent.Normalized();
                // Clamped so rounding just past ±1 cannot give Acos a NaN.
                double c = Math.Max(-1, Math.Min(1, ta.Dot(tb)));
                var j = new AfsJoin { After = gap[k], Point = (a.Point + b.Point) * 0.5,
                    TurnDeg = Math.Acos(c) * 180 / Math.PI };
                // How much of the turn is ALONG the surface: the surface's face is the two
                // sides' faces set together evenly, one side's where only it has one, and
                // the whole loop's face where neither has.
                var fa = Face(a); var fb = Face(b); var n = loopFace;
                if (fa != null && fb != null) {
                    // The second face is flipped to the first's side, so opposite orientations
                    // still average together.
                    var s = fa.Value; var t = fb.Value; if (s.Dot(t) < 0) t = -t;
                    j.FacesApartDeg = Math.Acos(Math.Max(-1, Math.Min(1, s.Dot(t)))) * 180 / Math.PI;
                    var u = s + t; n = u.Length > 1e-9 ? u.Normalized() : s;
                } else if (fa != null) n = fa.Value;
                else if (fb != null) n = fb.Value;
                var t2 = ta.Cross(tb);
                double len = t2.Length;
                if (len > 1e-12) {
                    Vec3 plane = t2 * (1 / len);
                    // along is the cosine between the face and the normal of the tangents' plane:
                    // 1 when the turn lies in the surface. A 20° turn with along = 0.5 splits into
                    // 10° along and about 17.3° across, a dip.
                    double along = Math.Abs(plane.Dot(n));
                    j.InSurfaceDeg = j.TurnDeg * along;
                    j.OutOfSurfaceDeg = j.TurnDeg * Math.Sqrt(Math.Max(0, 1 - along * along));
                } else j.InSurfaceDeg = j.TurnDeg;          // parallel tangents: all in it
                // Order matters: below KinkDeg is smooth, then tip, corner and dip; anything
                // else that turned at least KinkDeg is a kink.
                j.Kind = j.TurnDeg < KinkDeg ? AfsJoinKind.Smooth
                    : j.InSurfaceDeg >= TipDeg ? AfsJoinKind.Tip
                    : j.InSurfaceDeg >= CornerDeg ? AfsJoinKind.Corner
                    : j.OutOfSurfaceDeg >= DipDeg ? AfsJoinKind.Dip
                    : j.TurnDeg >= KinkDeg ? AfsJoinKind.Kink
                    : AfsJoinKind.Smooth;
                r.Joins.Add(j);
            }
            if (constraints != null) {
            for (int c = 0; c < constraints.Count; c++) {
                var pts = constraints[c].Points;
                if (pts == null || pts.Count < 2) continue;
                // Each end goes to its nearest joint, the first on a tie, and counts only within
                // EndTolM; a curve with both ends at joints gives two entries.
                for (int e = 0; e < 2; e++) {
                    var p = e == 0 ? pts[0] : pts[pts.Count - 1]; AfsJoin best = null; double bd = double.MaxValue;
                    foreach (var j in r.Joins) { double d = (j.Point - p).Length; if (d < bd) { bd = d; best = j; } }
                    if (best != null && bd <= EndTolM)
                        r.CurveEnds.Add(new AfsCurveEnd { Constraint = c, End = e, At = best, DistanceM = bd });
                }
            }
            }
            return r;
        }

        /// <summary>How near the boundary a crease's ends must lie, in metres.</summary>
        public const double CreaseEndTolM = 1e-4;

        /// <summary>The pre-run look's own offer: every <see cref="AfsJoinKind.Dip"/> joint whose
        /// curve ENDS at it is converted to <see cref="AfsProfile.Crease"/>. Only a plain
        /// <see cref="AfsProfile.Curve"/> is upgraded — any other entry is the user's and is
        /// left exactly as given — and only when both its ends reach the boundary.
        /// Everything else is only NOTED, once.</summary>
        public static IList<AfsConstraint> AutoCreases(IList<AfsSpan> spans, IList<AfsConstraint> constraints,
            Func<int, string> label, out List<string> notes)
        {
            notes = new List<string>();
            // Any span outside loop 0 leaves the constraints as given and the notes empty.
            if (spans.Any(sp => sp.Loop != 0)) return constraints;
            var r = Look(spans, constraints);
            var dips = r.Dips.ToList();
            if (dips.Count == 0) return constraints;
            // The caller's own list comes back when there are no dips; once a dip is found, a copy
            // is returned even if nothing in it changes.
            var made = constraints != null ? constraints.ToList() : null;
            var said = notes;
            // Each note is added once, however many dips or curves give rise to it.
            void Say(string note) { if (!said.Contains(note)) said.Add(note); }
            foreach (var dip in dips) {
                string at = Said(dip, label, spans.Count);
                // Distinct, so a curve with both ends at the same dip is handled once.
                var ends = r.CurveEnds.Where(e => e.At == dip).Select(e => e.Constraint).Distinct().ToList();
                if (ends.Count == 0) {
                    Say(at + ". A curve from there across the hole, as a crease, lets the surface follow it.");
                    continue;
                }
                foreach (int ci in ends) {
                    var c = made[ci];
                    if (AfsProfiles.Splits(c.Profile)) continue;            // the profile is the user's
                    if (c.Profile != AfsProfile.Smooth) {                    // Rail / Tangent: named, not touched
                        Say(at + ". '" + c.Name + "' starts there: with Profile = Crease the surface could follow it.");
                        continue;
                    }
                    var pts = c.Points;
                    // Both ends must lie within CreaseEndTolM of some span's polyline.
                    if (DistanceToLoop(spans, pts[0]) > CreaseEndTolM ||
                        DistanceToLoop(spans, pts[pts.Count - 1]) > CreaseEndTolM) {
                        Say(at + ". '" + c.Name + "' starts there but does not reach the boundary again: a curve " +
                            "across to the other side can be a crease.");
                        continue;
                    }
                    // The constraint is replaced, not edited: the list is the caller's, and a
                    // caller that looked at the dips before handing the list over keeps its own.
                    made[ci] = new AfsConstraint { Name = c.Name, Points = c.Points, Profile = AfsProfile.Crease };
                    Say(at + ". '" + c.Name + "' starts there: it is made a crease, so the surface can follow it.");
                }
            }
            return made;
        }

        /// <summary>Distance to the closest point of any of the span polylines' segments.</summary>
        public static double DistanceToLoop(IList<AfsSpan> spans, Vec3 p)
        {
            // With no segment at all this stays double.MaxValue.
            double best = double.MaxValue;
            foreach (var s in spans)
                for (int k = 0; k + 1 < s.Samples.Count; k++) {
                    var a = s.Samples[k].Point; var d = s.Samples[k + 1].Point - a;
                    // t is p's projection on the segment clamped to [0,1], a zero-length segment
                    // using its start: from (0,0,0) to (2,0,0) with p = (3,1,0), t = 1.5 clamps to
                    // 1, giving √2.
                    double l2 = d.Dot(d), t = l2 > 0 ? Math.Max(0, Math.Min(1, (p - a).Dot(d) / l2)) : 0;
                    best = Math.Min(best, (a + d * t - p).Length);
                }
            return best;
        }

        /// <summary>The skin's face at a sample, or none where the sample has no inward
        /// direction.</summary>
        private static Vec3? Face(AfsSample s)
        {
            // An inward direction shorter than 0.5 counts as none.
            if (s.Inward.Length < 0.5) return null;
            Vec3 f = s.Tangent.Cross(s.Inward);
            return f.Length > 1e-9 ? (Vec3?)f.Normalized() : null;
        }

        /// <summary>The loop's face by <b>Newell's sum</b>.</summary>
        private static Vec3 Newell(IList<Vec3> pts)
        {
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < pts.Count; i++) {
                var p = pts[i]; var q = pts[(i + 1) % pts.Count];
                // Sums every edge, closing from the last point to the first; the result follows
                // the right-hand rule of the points' order.
                nx += (p.Y - q.Y) * (p.Z + q.Z);
                ny += (p.Z - q.Z) * (p.X + q.X);
                nz += (p.X - q.X) * (p.Y + q.Y);
            }
            var n = new Vec3(nx, ny, nz);
            // A degenerate loop falls back to +Z.
            return n.Length > 1e-15 ? n.Normalized() : new Vec3(0, 0, 1);
        }

        /// <summary>Says one dip joint, by the names of the spans that meet there.</summary>
        public static string Said(AfsJoin j, Func<int, string> label, int count)
            => string.Format("{0} and {1} meet in a sharp dip ({2:0}°): one smooth surface cannot follow it",
                label(j.After), label((j.After + 1) % count), j.OutOfSurfaceDeg);
    }
}
