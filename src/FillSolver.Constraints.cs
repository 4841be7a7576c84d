using System;
using System.Collections.Generic;
using System.Linq;
using static AdvancedSurfaceTools.AfsSolver;

namespace AdvancedSurfaceTools
{
    public static partial class FillSolver
    {
        // Seam joins on opposite edges of the square are moved onto their mean positions, each
        // edge's parameters remapped monotonically so that the ends of the edge stay fixed.
        private static void AlignSeams(IList<FillSpan> spans, FillSolver.Dom d, FillOptions o)
        {
            double Map(double s, double from, double to)
            { // through (0,0),(from,to),(1,1), with the harmonic mean of the chords' slopes
              // at the knot: no overshoot, so the map stays one-to-one
                double Herm(double x0, double x1, double y0, double y1, double m0, double m1)
                {
                    double h = x1 - x0;
                    double t = (s - x0) / h, t2 = t * t, t3 = t2 * t;
                    return (2 * t3 - 3 * t2 + 1) * y0 + (t3 - 2 * t2 + t) * h * m0
                        + (-2 * t3 + 3 * t2) * y1 + (t3 - t2) * h * m1;
                }
                // The clamp keeps from off 0 and 1 so that neither su nor sv divides by zero.
                from = Math.Max(1e-9, Math.Min(1 - 1e-9, from));
                double su = to / from, sv = (1 - to) / (1 - from);
                double sm = 2 * su * sv / (su + sv);
                // The slopes are the two chords' slopes, su on the left and sv on the right, with
                // their harmonic mean at the knot. For from 0.25 and to 0.5: su = 2, sv = 0.5/0.75
                // ≈ 0.667, and sm = 2·2·0.667/2.667 = 1.0. Since sm never exceeds twice the
                // smaller slope, neither cubic overshoots.
                return s <= from ? Herm(0, from, 0, to, su, sm) : Herm(from, 1, to, 1, sm, sv);
            }
            double MapN(double s, List<double> from, List<double> to)
            {
                if (from.Count == 1) return Map(s, from[0], to[0]);
                // piecewise cubic Hermite over the whole join row at harmonic-mean knot slopes —
                // still monotone and fixing the ends
                double[] xs = new[] { 0d }.Concat(from).Concat(new[] { 1d }).ToArray();
                double[] ys = new[] { 0d }.Concat(to).Concat(new[] { 1d }).ToArray();
                int n = xs.Length;
                var h = new double[n - 1];
                // h[i] is the chord slope of segment i. The width is floored so that two
                // coincident joins do not divide by zero.
                for (int i = 0; i < n - 1; i++) h[i] = (ys[i + 1] - ys[i]) / Math.Max(1e-9, xs[i + 1] - xs[i]);
                var m = new double[n];
                // The end slopes copy the outer chords, so the map leaves 0 and 1 fixed.
                m[0] = h[0]; m[n - 1] = h[n - 2];
                for (int i = 1; i < n - 1; i++)
                    m[i] = h[i - 1] * h[i] <= 0 ? 0 : 2 * h[i - 1] * h[i] / (h[i - 1] + h[i]);
                int k = 0;
                while (k < n - 2 && s > xs[k + 1]) k++;
                double hx = xs[k + 1] - xs[k], t = hx > 0 ? (s - xs[k]) / hx : 0, t2 = t * t, t3 = t2 * t;
                return (2 * t3 - 3 * t2 + 1) * ys[k] + (t3 - 2 * t2 + t) * hx * m[k]
                    + (-2 * t3 + 3 * t2) * ys[k + 1] + (t3 - t2) * hx * m[k + 1];
            }
            List<double> Means(List<double> a, List<double> b)
            {
                // The lists are sorted in place, and the callers then pass these same sorted lists
                // as the from row of MapN. The i-th join on one side is paired with the i-th join
                // on the other.
                a.Sort(); b.Sort();
                return a.Select((x, i) => (x + b[i]) / 2).ToList();
            }
            if (SeamMultiplicity <= 0) return;
            var joins = SeamJoins(spans, o, d.Scale);
            var l0 = new List<double>(); var l1 = new List<double>(); var b0 = new List<double>(); var b1 = new List<double>();
            foreach (int j in joins)
            {
                Vec2 u = d.Uv[j][0];
                // The first test that matches wins, so a corner join such as (0,0) goes into l0
                // and never into b0.
                if (Math.Abs(u.X) < 1e-9) l0.Add(u.Y); else if (Math.Abs(u.X - 1) < 1e-9) l1.Add(u.Y);
                else if (Math.Abs(u.Y) < 1e-9) b0.Add(u.X); else if (Math.Abs(u.Y - 1) < 1e-9) b1.Add(u.X);
            }
            // the joins on both sides onto their mean at once, where both sides hold as many
            if (l0.Count >= 1 && l0.Count == l1.Count)
            {
                var mv = Means(l0, l1);
                // Every uv row is rewritten, not only the joins. A point at v = 0 or 1 maps to
                // itself, so the corners keep their place, and the bottom/top pass still finds
                // them on the edges.
                for (int q = 0; q < d.Uv.Length; q++)
                    for (int t = 0; t < d.Uv[q].Length; t++)
                    {
                        Vec2 w = d.Uv[q][t];
                        if (Math.Abs(w.X) < 1e-9) d.Uv[q][t] = new Vec2(w.X, MapN(w.Y, l0, mv));
                        else if (Math.Abs(w.X - 1) < 1e-9) d.Uv[q][t] = new Vec2(w.X, MapN(w.Y, l1, mv));
                    }
            }
            // This pass runs after the left/right pass. It moves only X on rows where Y is 0 or 1,
            // so it never undoes that pass.
            if (b0.Count >= 1 && b0.Count == b1.Count)
            {
                var mv = Means(b0, b1);
                for (int q = 0; q < d.Uv.Length; q++)
                    for (int t = 0; t < d.Uv[q].Length; t++)
                    {
                        Vec2 w = d.Uv[q][t];
                        if (Math.Abs(w.Y) < 1e-9) d.Uv[q][t] = new Vec2(MapN(w.X, b0, mv), w.Y);
                        else if (Math.Abs(w.Y - 1) < 1e-9) d.Uv[q][t] = new Vec2(MapN(w.X, b1, mv), w.Y);
                    }
            }
        }

        private static double DistanceToLoop(List<Vec2> loop, Vec2 p)
        {
            double best = double.MaxValue;
            for (int i = 0; i < loop.Count; i++)
            {
                // The modulo closes the loop from the last point back to the first.
                Vec2 a = loop[i], e = loop[(i + 1) % loop.Count] - a;
                double el = e.X * e.X + e.Y * e.Y;
                // A zero-length edge is measured from its start point.
                double t = el > 0 ? Math.Max(0, Math.Min(1, ((p.X - a.X) * e.X + (p.Y - a.Y) * e.Y) / el)) : 0;
                best = Math.Min(best, (a + e * t - p).Length);
            }
            return best;
        }

        private static Dom TimedFlattened(IList<FillSpan> spans, FillOptions o, Dom first, NurbsSurface s)
        {
            using (Time("flatten")) return Flattened(spans, o, first, s);
        }

        // the number of grid points in the loop's uv box, outside the loop itself, where the
        // result's normal turns away from the mean face normal along the referenced strands
        internal static int TurnedOutside(FillResult r, IList<FillSpan> spans) { using (Time("turned outside")) return TurnedOutsideCore(r, spans); }
        private static int TurnedOutsideCore(FillResult r, IList<FillSpan> spans)
        {
            var loop = r.LoopUv;
            // With fewer than 3 points there is no area, so nothing counts as outside.
            if (loop == null || loop.Count < 3) return 0;
            var nRef = new Vec3(0, 0, 0);
            foreach (var s in spans) if (s.HasReference)
                    foreach (var x in s.Samples) { FillSample bs = x; nRef += bs.Tangent.Cross(bs.Inward).Normalized(); }
            // With no referenced span, or with normals that cancel, there is no direction to test
            // against, so the result is 0.
            if (nRef.Length < 1e-9) return 0;
            nRef = nRef.Normalized();
            // The box is widened by 0.03 on each side but kept inside the unit square.
            double u0 = Math.Max(0, loop.Min(p => p.X) - 0.03), u1 = Math.Min(1, loop.Max(p => p.X) + 0.03);
            double v0 = Math.Max(0, loop.Min(p => p.Y) - 0.03), v1 = Math.Min(1, loop.Max(p => p.Y) + 0.03);
            // The loop runs 0..N inclusive, giving 49 × 49 = 2401 probes.
            const int N = 48; int turned = 0;
            for (int i = 0; i <= N; i++) for (int j = 0; j <= N; j++)
            {
                var p = new Vec2(u0 + (u1 - u0) * i / N, v0 + (v1 - v0) * j / N);
                if (Inside(loop, p)) continue;
                if (r.Surface.Normal(p.X, p.Y).Dot(nRef) < 0) turned++;
            }
            return turned;
        }

        /// <summary>The fit's worst span gap.</summary>
        private static double Worst(FillResult r)
        {
            return r.Quality.Count == 0 ? 0 : r.Quality.Max(q => q.GapMaxM);
        }

        /// <summary>Worst span's deviation, as a fraction of its own target: the gap, and for
        ///  rows matched beyond contact the angle too. A folded-back span counts as a miss
        ///  outright.</summary>
        private static double Miss(FillResult r, FillOptions o)
        {
            // A folded-back span adds 1e9, so it outranks any finite gap or angle ratio. Contact
            // and Free rows score on the gap alone.
            return r.Quality.Count == 0 ? 0 : r.Quality.Max(q => (q.FoldedBack > 0 ? 1e9 : 0) + Math.Max(q.GapMaxM / Math.Max(1e-12, q.Guide ? o.GuideGapTargetM : o.GapTargetM),
                        q.Continuity == FillContinuity.G0 || q.Continuity == FillContinuity.Free ? 0 : q.AngleMaxDeg / ((q.Mirror ? o.MirrorTargetDeg : q.Guide ? o.GuideTargetDeg : o.AngleTargetDeg))));
        }
        /// <summary>
        /// Free rows never count. Contact rows ignore the angle, and only G2 rows add the curvature
        /// ratio.
        /// </summary>
        private static double Miss(FillSpanQuality q, FillOptions o) => q.Continuity != FillContinuity.Free
            ? Math.Max(q.GapMaxM / Math.Max(1e-12, q.Guide ? o.GuideGapTargetM : o.GapTargetM),
                Math.Max(q.Continuity == FillContinuity.G0 ? 0 : q.AngleMaxDeg / (q.Mirror ? o.MirrorTargetDeg : q.Guide ? o.GuideTargetDeg : o.AngleTargetDeg),
                q.Continuity == FillContinuity.G2 ? q.CurvatureMaxPct / Math.Max(1e-12, o.CurvatureTargetPct) : 0))
            : 0;
        private static double MissAll(FillResult r, FillOptions o) => Math.Max(
            r.Quality.Count == 0 ? 0 : r.Quality.Max(q => Miss(q, o)),
            r.ConstraintQuality.Count == 0 ? 0 : r.ConstraintQuality.Max(q => q.GapMaxM / Math.Max(1e-12, FillConstraintQuality.Target(o, q.Shaped))));

        public static double Falloff(FillProfile p, double x)
        {
            x = Math.Max(0, Math.Min(1, x));
            switch (p)
            {
                case FillProfile.Linear: return 1 - x;
                case FillProfile.Sharp:
                {   // a quadratic cap joined C1 at the crest to a cubic tail that reaches 0 at 1,
                    // normalized to 1 at 0
                    double knot = SharpCrest;
                    // Drop is chosen so that both value and slope meet at the crest. The cap gives
                    // floor − drop·k² = (1−k)³, and its slope −2·drop·k equals the tail's
                    // −3(1−k)².
                    double drop = 3 * (1 - knot) * (1 - knot) / (2 * knot),
                        floor = (1 - knot) * (1 - knot) * (1 - knot) + drop * knot * knot;
                    return (x >= knot ? (1 - x) * (1 - x) * (1 - x) : floor - drop * x * x) / floor;
                }
                case FillProfile.Bell:
                    // a Gaussian shifted and scaled to run from 1 at 0 to 0 at 1
                    { double e = Math.Exp(-4.5); return (Math.Exp(-4.5 * x * x) - e) / (1 - e); }
                case FillProfile.Plateau:
                    // flat up to 0.4, then a smooth fall to 0 at 1
                    if (x <= 0.4) return 1;
                    return 1 - Smoother((x - 0.4) / 0.6);
                default:
                    // Any other profile uses a plain smootherstep fall.
                    return 1 - Smoother(x);
            }
        }

        // Constraint ends sitting on a tangent- or curvature-matched edge whose direction leaves
        // that face's tangent plane: the edge's continuity and the curve cannot both hold there.
        private static IEnumerable<string> ConstraintConflicts(IList<FillSpan> spans, IList<FillConstraint> cons)
        {
            foreach (var c in cons.Where(c => c.Points.Count >= 2))
            {
                // each end of the curve on its own
                foreach (var ends in new[] { new[] { 0, 1 }, new[] { c.Points.Count - 1, c.Points.Count - 2 } })
                {
                    int ti = ends[0], ni = ends[1];
                    var tip = c.Points[ti];
                    // Only ends within 1e-4 of a G1 or G2 edge are tested. The nearer of the two
                    // bracketing samples supplies the face frame.
                    FillSpan best = null; FillSample per = default(FillSample); double bd = 1e-4;
                    foreach (var sp in spans.Where(s => s.Applied == FillContinuity.G1 || s.Applied == FillContinuity.G2))
                        for (int i = 0; i < sp.Samples.Count; i++)
                        {
                            // The last sample pairs with itself, which gives en = 0, so t is 0.
                            var a = sp.Samples[i]; var b = sp.Samples[Math.Min(i + 1, sp.Samples.Count - 1)];
                            var e = b.Point - a.Point; double en = e.Dot(e);
                            double t = en > 0 ? Math.Max(0, Math.Min(1, (tip - a.Point).Dot(e) / en)) : 0;
                            double d = (a.Point + e * t - tip).Length;
                            if (d < bd) { bd = d; best = sp; per = t < 0.5 ? a : b; }
                        }
                    if (best == null) continue;
                    // nb is the point two steps in from the end, on either end: 2 at the start and
                    // Count−3 at the end.
                    var nb = ni + (ni - ti);
                    // the curve's direction at its end, against the face's normal there
                    var dir = c.Points.Count >= 3 ? (c.Points[ni] * 4 - tip * 3 - c.Points[nb]).Normalized() : (c.Points[ni] - tip).Normalized();
                    var tan = per.Tangent.Cross(per.Inward).Normalized();
                    // Tangent × Inward is the face normal. The asin of |dir·normal| is the angle
                    // out of the tangent plane, and anything over 1° is reported.
                    double ang = Math.Asin(Math.Min(1, Math.Abs(dir.Dot(tan)))) * 180 / Math.PI;
                    if (ang > 1) yield return string.Format("Constraint '{0}' leaves {1} at {2:0.#}° out of its face's tangent plane: {3} ", c.Name, best.Name, ang, best.Applied)
                            + "there and the curve cannot both hold (let the curve leave the edge along the face, or set that edge to Contact).";
                }
            }
        }

        /// <summary>Lifts each shaped constraint off the base fill by its height, faded by its
        ///  strength and taper, and, where a constraint has reach, builds the field over the
        ///  reach set in uv.</summary>
        private static void ShapeConstraints(IList<FillSpan> spans, Dom dom, NurbsSurface baseFill,
            ref List<FillConstraint> cons, ref Vec2[][] cuv, out List<(Vec2 Origin, Vec3 Dir, double Radius, double Weight)> field)
        {
            field = null;
            var constraints0 = cons;
            var refNormal = MeanNormal(spans, dom);
            var loopUv = Loop(dom.Uv);
            var applied2 = new List<FillConstraint>();
            var appliedUv = new Vec2[cons.Count][];
            var lifts = new List<(FillConstraint Origin, List<(Vec3 P, Vec3 R, int Q)> Samples)>();
            for (int k = 0; k < cons.Count; k++)
            {
                var c = cons[k];
                // The uv rows are cloned, so the caller's array is replaced, not written to.
                appliedUv[k] = (Vec2[])cuv[k].Clone();
                if (!c.Shaped) { applied2.Add(c); continue; }
                var d = new double[c.Points.Count];
                var seg = new int[c.Points.Count];
                for (int i = 1; i < c.Points.Count; i++)
                {
                    var gap = (c.Points[i] - c.Points[i - 1]).Length;
                    // A gap over 0.002 starts a new run, and d restarts at 0 there. So d is the
                    // walk from the start of the current run, and cap holds each run's length.
                    seg[i] = seg[i - 1] + (gap > 0.002 ? 1 : 0);
                    d[i] = gap > 0.002 ? 0 : d[i - 1] + gap;
                }
                var cap = new Dictionary<int, double>(); // total walk per run of closely spaced points
                for (int i = 0; i < d.Length; i++) { cap[seg[i]] = Math.Max(cap.TryGetValue(seg[i], out double v) ? v : 0, d[i]); }
                var wd = new FillConstraint { Name = c.Name, Strength = 1, WasShaped = true };
                var lift = new List<(Vec3 P, Vec3 R, int Q)>();
                for (int i = 0; i < c.Points.Count; i++)
                {
                    var f = c.Points[i];
                    // project onto the base fill
                    var st = cuv[k][i].X; var sv = cuv[k][i].Y;
                    baseFill.ProjectFrom(f, ref st, ref sv);
                    var q = baseFill.Point(st, sv);
                    var nn = baseFill.Normal(st, sv);
                    // The normal is flipped toward the mean face normal so that a positive height
                    // always lifts to the same side.
                    if (nn.Dot(refNormal) < 0) nn = -nn;
                    double fade = Math.Max(0, Math.Min(1, c.Strength));
                    double ccap = cap[seg[i]];
                    if (c.Taper > 0 && ccap > 0)
                    {
                        double t = Math.Min(0.5, c.Taper);
                        // cf is the distance to the nearer run end, in units of the taper length.
                        // For a 10 mm run with taper 0.2, the fade ramps in over 2 mm at each end.
                        // Taper is capped at 0.5 so that both ramps fit in the run.
                        double cf = Math.Min(d[i], ccap - d[i]) / (t * ccap);
                        fade *= cf >= 1 ? 1 : Smoother(cf);
                    }
                    // The fade scales the whole move from the base point, so fade 0 leaves the
                    // point on the base fill.
                    var fi = q + (f + nn * c.HeightM - q) * fade;
                    wd.Points.Add(fi);
                    appliedUv[k][i] = new Vec2(st, sv);
                    lift.Add((q, fi - q, seg[i]));
                }
                applied2.Add(wd);
                if (c.Reach > 0) lifts.Add((c, lift));
            }
            cons = applied2;
            cuv = appliedUv;
            if (lifts.Count == 0) return;
            // model size: the largest extent of the edges' samples
            var all = spans.SelectMany(sp => sp.Samples.Select(x => x.Point)).ToList();
            double size = Math.Max(all.Max(p => p.X) - all.Min(p => p.X), Math.Max(all.Max(p => p.Y) - all.Min(p => p.Y), all.Max(p => p.Z) - all.Min(p => p.Z)));
            field = new List<(Vec2, Vec3, double, double)>();
            // applied2 keeps the order of the original list, so index i still refers to the same
            // constraint in constraints0.
            var exact = cons.Where((c, i) => c.WasShaped && constraints0[i].Reach > 0).SelectMany(c => c.Points).ToList();
            double capC = lifts.Max(l => l.Origin.Reach) * size;
            double clear = ReachClear * capC;
            double fadeLen = Math.Max(SeedFade, 0.5 * capC / dom.Scale);
            double maxLift = lifts.SelectMany(l => l.Samples).Select(s => s.R.Length).DefaultIfEmpty(0d).Max();
            double tolIn = Math.Max(FieldTolMinM, FieldTolInside * maxLift);
            double tolOut = Math.Max(FieldTolMinM, FieldTolOutside * maxLift);
            var lifter = new ReachLifter { dom = dom, loopUv = loopUv, fade = fadeLen, baseFill = baseFill, lifts = lifts, size = size,
                exact = exact, clear = clear, fieldOut = field, tolIn = tolIn, tolOut = tolOut };

            // The reach set in uv: the whole patch on a fixed grid, then around every step of
            // each lifted constraint, in model length, a skirt of ReachSkirt reaches; the set is
            // deterministic, so every run derives one and the same set.
            void LiftTo(Vec2 at)
            {
                lifter.Lift(at);
            }
            int grid = ReachGrid;
            for (int i = 0; i < grid; i++)
                for (int j = 0; j < grid; j++)
                    LiftTo(new Vec2((i + 0.5) / grid, (j + 0.5) / grid));
            var covered = new HashSet<(long, long, long)>();
            foreach (var (c, lift) in lifts)
            {
                int k = constraints0.IndexOf(c);
                double step = c.Reach * size / ReachSteps;
                int skirt = (int)Math.Ceiling(ReachSkirt * ReachSteps);
                Vec3? last = null;
                for (int s = 0; s < lift.Count; s++)
                {
                    // Samples closer than one step to the last kept one are skipped, but the final
                    // sample is always kept.
                    if (last != null && (lift[s].P - last.Value).Length < step && s < lift.Count - 1) continue;
                    last = lift[s].P;
                    var st = cuv[k][s];
                    baseFill.Derivatives(st.X, st.Y, out var du, out var dv);
                    double du2 = Math.Max(du.Length, 1e-9), dv2 = Math.Max(dv.Length, 1e-9);
                    for (int i = -skirt; i <= skirt; i++)
                        for (int j = -skirt; j <= skirt; j++)
                        {
                            if (i * i + j * j > skirt * skirt) continue;
                            // The model-space step is divided by the surface derivative length to
                            // turn it into a uv offset. The i/j loop keeps the skirt to a disc.
                            var uv = new Vec2(st.X + i * step / du2, st.Y + j * step / dv2);
                            // the point's own position on the base: cells of half a step in model
                            // space, so each cell is lifted once even where strands converge
                            var f = baseFill.Point(Math.Max(0, Math.Min(1, uv.X)), Math.Max(0, Math.Min(1, uv.Y)));
                            // Cells of half a step in model space make each spot lift only once,
                            // even where strands converge.
                            if (!covered.Add(((long)Math.Round(f.X / step * 2), (long)Math.Round(f.Y / step * 2), (long)Math.Round(f.Z / step * 2)))) continue;
                            LiftTo(uv);
                        }
                }
            }
        }

        private static double Smoother(double t)
        {
            t = Math.Max(0, Math.Min(1, t));
            // This is the quintic smootherstep. It has zero first and second derivatives at 0 and
            // 1.
            return t * t * t * (t * (6 * t - 15) + 10);
        }
    }
}
