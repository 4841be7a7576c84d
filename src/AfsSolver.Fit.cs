/*
 * Fits a degree-5 B-spline surface to a loop of boundary spans by building one banded
 * least-squares system for its control points and solving it. The points are solved in a frame
 * centred on dom.Centre and divided by dom.Scale. The steps run in a fixed order: corner analysis,
 * inside test, nearest-boundary grid, fairing energy, an optional fullness load, boundary rows,
 * interior constraint and seed rows, one solve, optional curvature (G2) passes, then conversion
 * back to world control points and quality measurement. SolveScope carries the weights, the
 * right-hand side and the inside test that its helpers read. When accurate mode is on, every row
 * added to the band is mirrored into a Conditions object, so each new row needs its matching cond
 * call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace AdvancedSurfaceTools
{
    public static partial class AfsSolver
    {
        /// <summary>
        /// hold divides each span's inward pull and consHold scales each constraint's weight; null
        /// means a factor of 1. Each seed tuple is (uv, world point, strength). outsideAtLeast only
        /// ever raises the outside weights.
        /// </summary>
        private static AfsResult SolveAt(IList<AfsSpan> spans, AfsOptions o, Dom dom, double[] ku, double[] kv, IList<AfsConstraint> cons, Vec2[][] cuv, List<(Vec2, Vec3, double)> seed, double outsideAtLeast = 0d, double[] hold = null, double[] consHold = null)
        {
            var sc = new SolveScope();
            sc.hold = hold;
            sc.o = o;
            // The control count per direction is the knot count minus degree 5 minus 1; for
            // example, 14 knots give 8 control points.
            Step(string.Format("solving {0} × {1}", ku.Length - 5 - 1, kv.Length - 5 - 1));
            sc.freeOut = Math.Max(FreeOutsideWeight, outsideAtLeast);
            sc.plainOut = Math.Max(OutsideWeight, outsideAtLeast);

            int nu = ku.Length - 5 - 1;
            int nv = kv.Length - 5 - 1;
            // wrap is nonzero only for ring domains. It is passed to Unknowns, Energy, Load, Eval
            // and Cp, so all of them index the same set of unknowns.
            int wrap = dom.Ring ? nu - 5 : 0;
            int unknowns = Unknowns(nu, nv, wrap);
            // Each unknown control point has x, y and z interleaved at 3*i, 3*i+1 and 3*i+2, which
            // is how the rhs and solution are indexed throughout.
            int size = 3 * unknowns;
            // For a trimmed patch with nu=8 and nv=6 the bandwidth is 3*(5+6*5)+2 = 107. A ring
            // with nv=6 uses 3*(5+60)+2 = 197.
            var band = new Band(size, wrap > 0 ? 3 * (5 + 10 * nv) + 2 : 3 * (5 + Math.Min(nu, nv) * 5) + 2);
            sc.rhs = new double[size];
            // These static flags are reset on every call from the Judge level, and they also
            // govern the later SolveBand calls.
            _lanes = FourLanes && sc.o.Judge >= 2;
            _exact = AccurateSolve && sc.o.Judge >= AccurateFrom;
            Conditions cond = null;

            List<AfsCorner> corners;
            Vec3[][] cornerNormals;
            bool[][] zoneG1, zoneG2;
            double[][] g2Weight;
            (double, double, double)[][] g2Form;
            using (Time("corners"))
            {
                // Every array returned here is indexed [span][sample]. The G1/G2 zone flags,
                // corner normals, G2 weights and quadratic forms are used by the boundary rows,
                // the G2 rows and Measure.
                corners = Corners(spans, dom, sc.o, out cornerNormals, out zoneG1, out g2Weight, out zoneG2, out g2Form);
            }

            // If EnergyExp is -3, lambda is 0.001. Lambda scales the energy-relative terms below:
            // influence and the fullness push.
            sc.lambda = Math.Pow(10d, sc.o.EnergyExp ?? LambdaExp);
            if (dom.Ring)
            {
                // A ring domain uses the unit square as its loop rather than the spans' uv
                // samples.
                sc.loopUv = new List<Vec2> { new Vec2(0d, 0d), new Vec2(1d, 0d), new Vec2(1d, 1d), new Vec2(0d, 1d) };
            }
            else
            {
                sc.loopUv = Loop(dom.Uv);
            }
            if (dom.Square)
            {
                // An untrimmed square domain treats every uv as inside, so no constraint point is
                // ever skipped or counted as outside.
                sc.inside = (u, v) => true;
            }
            else
            {
                sc.inside = sc.InsideLoop;
            }

            // Grid of which boundary kind (free/guide or held) lies nearest to each uv cell.
            var gridWatch = Stopwatch.StartNew();
            sc.nearFree = null;
            // A grid already stored on dom is reused. A new one is built only for a trimmed domain
            // that has at least one free or guide span; otherwise sc.nearFree stays null.
            if (dom.NearFree != null)
            {
                sc.nearFree = dom.NearFree;
            }
            else if (!dom.Square && spans.Any(sp => sp.Applied == AfsContinuity.Free || sp.Reference == AfsReference.Guide))
            {
                sc.nearFree = new bool[64, 64];
                var marks = new List<(Vec2 Uv, bool Free)>();
                for (int i = 0; i < spans.Count; i++)
                {
                    bool free = spans[i].Applied == AfsContinuity.Free || spans[i].Reference == AfsReference.Guide;
                    // Only every other uv sample becomes a mark, which halves the brute-force
                    // search over 64×64 cells.
                    for (int k = 0; k < dom.Uv[i].Length; k += 2)
                    {
                        marks.Add((dom.Uv[i][k], free));
                    }
                }
                for (int cu = 0; cu < 64; cu++)
                {
                    for (int cv = 0; cv < 64; cv++)
                    {
                        // Cell centres sit at half steps; for example, cell 0 is at 0.0078125 and
                        // cell 63 at 0.9921875.
                        var cell = new Vec2((cu + 0.5) / 64d, (cv + 0.5) / 64d);
                        double best = double.MaxValue;
                        bool free = false;
                        foreach (var mark in marks)
                        {
                            double dist = (mark.Uv - cell).Length;
                            // The comparison is strict, so when two marks are equally near, the
                            // earlier span's mark decides the cell.
                            if (dist < best)
                            {
                                best = dist;
                                free = mark.Free;
                            }
                        }
                        sc.nearFree[cu, cv] = free;
                    }
                }
                // Storing the grid on dom lets later solves on the same domain skip this quadratic
                // search.
                dom.NearFree = sc.nearFree;
            }
            AddProfile("near-free grid", gridWatch);

            sc.evenCurv = sc.o.EvenCurvature ? 1 : 0;
            sc.evenWeight = sc.o.EvenWeight;
            // The true-surface energy runs only with a reference surface, even curvature off and
            // no wrap. Otherwise a single energy is added, weighted by curvature when even
            // curvature is on.
            if (sc.o.TrueFrom?.Surface != null && sc.evenCurv == 0d && wrap == 0)
            {
                using (Time("energy"))
                {
                    Energy(band, ku, nu, kv, nv, sc.OutsideAt, dom.Alpha, dom.Beta, wrap, null);
                }
                using (Time("energy true"))
                {
                    EnergyTrue(band, ku, nu, kv, nv, sc.TrueOutsideAt, sc.o.TrueFrom.Surface, dom.Scale);
                }
            }
            else
            {
                using (Time("energy"))
                {
                    Energy(band, ku, nu, kv, nv, sc.EnergyWeightAt, dom.Alpha, dom.Beta, wrap, sc.evenCurv > 0d ? new Func<double, double, double>(sc.CurvatureWeightAt) : null);
                }
            }

            Vec3 normal = MeanNormal(spans, dom);
            // Fullness is clamped to [-1,1], so 2 acts as 1. The load vector times the mean
            // boundary normal pushes the whole patch along that normal, and a negative value
            // pushes it the other way.
            if (sc.o.Fullness != 0d)
            {
                double[] load = Load(ku, nu, kv, nv, sc.inside, wrap);
                double push = Math.Max(-1d, Math.Min(1d, sc.o.Fullness)) * FullnessScale * sc.lambda * (sc.o.EvenCurvature ? EvenFullnessScale : 1d);
                for (int i = 0; i < unknowns; i++)
                {
                    sc.rhs[3 * i] += push * load[i] * normal.X;
                    sc.rhs[3 * i + 1] += push * load[i] * normal.Y;
                    sc.rhs[3 * i + 2] += push * load[i] * normal.Z;
                }
            }

            // Conditions is started from the band and rhs after the energy and fullness terms but
            // before any rows. Every row added below is therefore also fed to cond so both
            // describe one system.
            if (_exact)
            {
                long started = AccurateLog != null ? Stopwatch.GetTimestamp() : 0L;
                cond = Conditions.Start(band, sc.rhs);
                if (AccurateLog != null)
                {
                    // The counter is static and can be updated from several solves at once, so it
                    // is added atomically.
                    Interlocked.Add(ref AccurateTicksStart, Stopwatch.GetTimestamp() - started);
                }
            }

            // Per-sample length weights, so dense and sparse edges pull alike.
            var rowsWatch = Stopwatch.StartNew();
            sc.s = dom.Scale;
            int sampleCount = spans.Sum(sp => sp.Samples.Count);
            double fairness = Math.Max(0d, Math.Min(1d, sc.o.Fairness));
            sc.len = new double[spans.Count][];
            double total = 0d;
            var medians = new List<double>();
            for (int i = 0; i < spans.Count; i++)
            {
                int count = spans[i].Samples.Count;
                sc.len[i] = new double[count];
                double[] arc = dom.Arc != null && i < dom.Arc.Length ? dom.Arc[i] : null;
                bool useArc = LengthWeights && arc != null && arc.Length == count && count > 1;
                for (int k = 0; k < count; k++)
                {
                    // This is a centred half-difference of arc length, with one-sided steps at the
                    // ends. For arc [0,1,3,4] the pieces are 1, 1.5, 1.5 and 1. Without usable arc
                    // data the entry is NaN and is filled in below.
                    double piece = useArc
                        ? k == 0 ? arc[1] - arc[0] : k == count - 1 ? arc[count - 1] - arc[count - 2] : (arc[k + 1] - arc[k - 1]) / 2d
                        : double.NaN;
                    if (piece < 0d)
                    {
                        piece = 0d;
                    }
                    sc.len[i][k] = piece;
                }
                if (useArc)
                {
                    // Each span's median positive step is collected, and the largest median
                    // becomes the common step unless SampleStepM is given.
                    var steps = Enumerable.Range(1, count - 1).Select(k => arc[k] - arc[k - 1]).Where(d => d > 0d).OrderBy(d => d).ToList();
                    if (steps.Count > 0)
                    {
                        medians.Add(steps[steps.Count / 2]);
                    }
                }
            }
            sc.step = sc.o.SampleStepM > 0d ? sc.o.SampleStepM : medians.Count > 0 ? medians.Max() : 0d;
            sc.byLength = LengthWeights && sc.step > 0d;
            for (int i = 0; i < spans.Count; i++)
            {
                for (int k = 0; k < sc.len[i].Length; k++)
                {
                    // NaN entries get the common step when weighting by length. Without length
                    // weighting, every entry becomes 1.
                    if (!sc.byLength || double.IsNaN(sc.len[i][k]))
                    {
                        sc.len[i][k] = sc.byLength ? sc.step : 1d;
                    }
                    total += sc.len[i][k];
                }
            }
            // The negated test also catches a NaN total and falls back to one unit per sample.
            if (!(total > 0d))
            {
                sc.byLength = false;
                total = sampleCount;
                foreach (double[] lengths in sc.len)
                {
                    for (int k = 0; k < lengths.Length; k++)
                    {
                        lengths[k] = 1d;
                    }
                }
            }
            // With length weights, unit times the summed lengths equals step. Without them, 100
            // samples give unit 0.01, so the sample weights sum to 1.
            double unit = sc.byLength ? sc.step / total : 1d / sampleCount;
            // Fairness 0 multiplies by 100, 0.5 by 1 and 1 by 0.01, so a fairer setting weakens
            // the edge pull against the energy.
            double influence = InfluenceWeight * Math.Pow(10d, 2d - 4d * fairness) * sc.lambda;

            // A degree-5 patch has 6×6 = 36 nonzero basis functions at any uv. Eval overwrites
            // these shared buffers on every call, so each must be read before the next Eval.
            const int basis = 36;
            var idx = new int[basis];
            var val = new double[basis];
            var du = new double[basis];
            var dv = new double[basis];
            var duu = new double[basis];
            var duv = new double[basis];
            var dvv = new double[basis];

            // Boundary rows.
            for (int i = 0; i < spans.Count; i++)
            {
                AfsSpan span = spans[i];
                Vec2[] uv = dom.Uv[i];
                AfsContinuity applied = span.Applied;
                if (applied == AfsContinuity.Free)
                {
                    if (FreeEndTangency)
                    {
                        // A free edge next to a tangent edge keeps that tangency near the shared corner.
                        double zone = Math.Max(sc.o.CornerZone * dom.LoopLength, 1e-09);
                        AfsSpan before = spans[Prev(spans, i)];
                        AfsSpan after = spans[Next(spans, i)];
                        bool fromBefore = before.Applied == AfsContinuity.G1 || before.Applied == AfsContinuity.G2;
                        bool fromAfter = after.Applied == AfsContinuity.G1 || after.Applied == AfsContinuity.G2;
                        if (fromBefore || fromAfter)
                        {
                            AfsSample endBefore = fromBefore ? before.Samples[before.Samples.Count - 1] : default(AfsSample);
                            AfsSample endAfter = fromAfter ? after.Samples[0] : default(AfsSample);
                            for (int k = 0; k < span.Samples.Count; k++)
                            {
                                // Distance to the previous span is arc length from this span's
                                // start, and distance to the next is the length remaining. A side
                                // that is not tangent counts as infinitely far. This requires
                                // dom.Arc[i] to hold one entry per sample.
                                double toBefore = fromBefore ? dom.Arc[i][k] : double.MaxValue;
                                double toAfter = fromAfter ? dom.Length[i] - dom.Arc[i][k] : double.MaxValue;
                                double dist = Math.Min(toBefore, toAfter);
                                if (dist >= zone)
                                {
                                    continue;
                                }
                                Eval(ku, nu, kv, nv, uv[k].X, uv[k].Y, idx, val, du, dv, duu, duv, dvv, wrap);
                                Vec2 dir = DirUv(spans, dom, i, k);
                                var across = new double[basis];
                                for (int m = 0; m < basis; m++)
                                {
                                    // across is the derivative of each basis function along the uv
                                    // direction DirUv gives for this sample, combining du and dv
                                    // by the chain rule.
                                    across[m] = dir.X * du[m] + dir.Y * dv[m];
                                }
                                // The sample takes its target from the nearer tangent neighbour's
                                // end sample, and a tie goes to the previous span.
                                AfsSample end = toBefore <= toAfter ? endBefore : endAfter;
                                Vec3 offset = span.Samples[k].Point - end.Point;
                                // The weight fades with 1 - Smooth(dist/zone), reaching its full
                                // value at the corner and tapering towards the zone edge.
                                double weight = unit * sc.SampleWeight(i, k) * (1d - Smooth(dist / zone));
                                AddCoupledRow(band, sc.rhs, idx, across, Continued(end, offset), 0d, weight);
                                cond?.Coupled(idx, across, Continued(end, offset), 0d, weight);
                            }
                        }
                    }
                }
                else
                {
                    for (int k = 0; k < span.Samples.Count; k++)
                    {
                        AfsSample sample = span.Samples[k];
                        Eval(ku, nu, kv, nv, uv[k].X, uv[k].Y, idx, val, du, dv, duu, duv, dvv, wrap);
                        // The target is moved into the solve frame; the inverse is applied when
                        // the control points are built.
                        Vec3 target = (sample.Point - dom.Centre) * (1d / sc.s);
                        double weight = unit * sc.SampleWeight(i, k);
                        // A per-span hold value greater than 1 weakens this span's inward pull.
                        double pull = influence * weight / (sc.hold != null ? sc.hold[i] : 1d);
                        // Samples in either corner zone get the extra CornerGapBoost on their
                        // position rows.
                        double gapWeight = weight * sc.o.GapWeight * GapBoost * (zoneG1[i][k] || zoneG2[i][k] ? CornerGapBoost : 1d);
                        AddPointRows(band, sc.rhs, idx, val, target, gapWeight);
                        cond?.Point(idx, val, target, gapWeight);
                        if (applied != AfsContinuity.G0)
                        {
                            Vec2 dir = DirUv(spans, dom, i, k);
                            var across = new double[basis];
                            for (int m = 0; m < basis; m++)
                            {
                                across[m] = dir.X * du[m] + dir.Y * dv[m];
                            }
                            Vec3 n = cornerNormals[i][k];
                            // Inside a G1 corner zone the inward direction is rebuilt from the
                            // blended corner normal, so it stays perpendicular to that normal.
                            Vec3 inward = zoneG1[i][k] ? n.Cross(sample.Tangent).Normalized() : sample.Inward;
                            // The term n⊗n penalises the cross-boundary derivative's component
                            // along the normal, which pulls it into the tangent plane. The term
                            // inward⊗inward, scaled by pull, draws its inward component towards
                            // lean.
                            double[] term = Outer(n, weight);
                            if (pull > 0d)
                            {
                                double[] extra = Outer(inward, pull);
                                for (int m = 0; m < 9; m++)
                                {
                                    term[m] += extra[m];
                                }
                            }
                            AddTerm(band, idx, across, term);
                            // lean scales the span's Influence by the uv direction measured with
                            // the domain's alpha and beta stretch.
                            double lean = span.Influence * Math.Sqrt(dom.Alpha * dom.Alpha * dir.X * dir.X + dom.Beta * dom.Beta * dir.Y * dir.Y);
                            AddCoupledRhs(sc.rhs, idx, across, inward, lean, pull);
                            if (cond != null)
                            {
                                // These two coupled rows mirror the matrix term and rhs just
                                // added: the normal component with target 0, and the inward
                                // component with target lean.
                                cond.Coupled(idx, across, n, 0d, weight);
                                cond.Coupled(idx, across, inward, lean, pull);
                            }
                        }
                    }
                }
            }

            // Interior constraint points.
            for (int i = 0; cons != null && i < cons.Count; i++)
            {
                for (int k = 0; k < cons[i].Points.Count; k++)
                {
                    Vec2 at = cuv[i][k];
                    // Constraint points outside the trimmed loop add no rows; they are counted as
                    // outside later.
                    if (!sc.inside(at.X, at.Y))
                    {
                        continue;
                    }
                    Eval(ku, nu, kv, nv, at.X, at.Y, idx, val, du, dv, duu, duv, dvv, wrap);
                    Vec3 target = (cons[i].Points[k] - dom.Centre) * (1d / sc.s);
                    double share = 1d;
                    List<Vec3> pts = cons[i].Points;
                    // Under length weighting each point gets its mean neighbour spacing over step.
                    // A middle point with gaps of 2 and 4 and a step of 3 gets share 1.
                    if (sc.byLength && pts.Count > 1)
                    {
                        share = (k == 0 ? (pts[1] - pts[0]).Length
                                : k == pts.Count - 1 ? (pts[k] - pts[k - 1]).Length
                                : ((pts[k + 1] - pts[k]).Length + (pts[k] - pts[k - 1]).Length) / 2d) / sc.step;
                    }
                    double weight = unit * share * ConstraintWeight * (consHold != null ? consHold[i] : 1d);
                    AddPointRows(band, sc.rhs, idx, val, target, weight);
                    cond?.Point(idx, val, target, weight);
                }
            }

            if (seed != null)
            {
                foreach (var (seedUv, seedPoint, strength) in seed)
                {
                    Eval(ku, nu, kv, nv, seedUv.X, seedUv.Y, idx, val, du, dv, duu, duv, dvv, wrap);
                    Vec3 target = (seedPoint - dom.Centre) * (1d / sc.s);
                    // SeedWeightOverride replaces SeedWeight when set, and each seed's own
                    // strength then scales the result.
                    double weight = unit * (sc.o.SeedWeightOverride ?? SeedWeight) * strength;
                    AddPointRows(band, sc.rhs, idx, val, target, weight);
                    cond?.Point(idx, val, target, weight);
                }
            }
            AddProfile("rows", rowsWatch);

            bool anyG2 = spans.Any(sp => sp.Applied == AfsContinuity.G2);

            // Moved records the largest change relative to the largest value of the new solution,
            // only when PassLog is set. The lock guards the shared log.
            void Moved(double[] was, double[] now, int pass)
            {
                if (PassLog == null)
                {
                    return;
                }
                double largest = 0d;
                double change = 0d;
                for (int m = 0; m < now.Length; m++)
                {
                    largest = Math.Max(largest, Math.Abs(now[m]));
                    change = Math.Max(change, Math.Abs(now[m] - was[m]));
                }
                lock (PassLog)
                {
                    PassLog.Add((now.Length, pass + 1, largest > 0d ? change / largest : 0d));
                }
            }

            Structure(band, nu, nv);
            double[] sol = SolveBand(band, sc.rhs, cond);
            int passes = 0;
            // The first solution is kept only for trimmed domains with G2 spans, so only they can
            // fall back after a runaway.
            double[] beforeG2 = anyG2 && !dom.Square ? (double[])sol.Clone() : null;
            bool ranAway = false;

            if (anyG2)
            {
                int newtonPasses = G2Iterations;
                // At accurate Judge levels with few enough control points, the fixed-factor path
                // may run more passes.
                int fixedPasses = sc.o.Judge >= AccurateFrom && nu * nv <= G2NewMaxControl ? Math.Max(G2Iterations, G2IterationsNew) : G2Iterations;
                G2Rows g2 = default(G2Rows);
                var rows = new List<(int[] Cols, double[] D1, double[] D2, Vec3 Normal, AfsSample Sample, (double, double, double) Form, double W)>();
                g2.rows = rows;
                for (int i = 0; i < spans.Count; i++)
                {
                    AfsSpan span = spans[i];
                    if (span.Applied != AfsContinuity.G2)
                    {
                        continue;
                    }
                    Vec2[] uv = dom.Uv[i];
                    for (int k = 0; k < span.Samples.Count; k++)
                    {
                        // Samples whose G2 weight is zero or less, as Corners sets them, add no
                        // curvature row.
                        if (g2Weight[i][k] <= 0d)
                        {
                            continue;
                        }
                        AfsSample sample = span.Samples[k];
                        Eval(ku, nu, kv, nv, uv[k].X, uv[k].Y, idx, val, du, dv, duu, duv, dvv, wrap);
                        Vec2 dir = DirUv(spans, dom, i, k);
                        var first = new double[basis];
                        var second = new double[basis];
                        for (int m = 0; m < basis; m++)
                        {
                            first[m] = dir.X * du[m] + dir.Y * dv[m];
                            // This is the second directional derivative: dx²·duu + 2·dx·dy·duv +
                            // dy²·dvv.
                            second[m] = dir.X * dir.X * duu[m] + 2d * dir.X * dir.Y * duv[m] + dir.Y * dir.Y * dvv[m];
                        }
                        double weight = unit * sc.SampleWeight(i, k) * g2Weight[i][k] * (dom.ShapeGiven ? ShapeG2Weight : dom.Developed ? DevelopedG2Weight : 1d);
                        // idx is cloned because Eval reuses it for the next sample. The row normal
                        // is the tangent crossed with inward.
                        rows.Add(((int[])idx.Clone(), first, second, sample.Tangent.Cross(sample.Inward).Normalized(), sample, g2Form[i][k], weight));
                    }
                }

                // The Newton path rebuilds and solves a fresh system on each pass. The other path
                // factors once and reuses the factor.
                if (sc.o.G2Newton || (NewtonOnDeveloped && dom.Developed || ShapeNewton && dom.ShapeGiven))
                {
                    var cols = new int[3 * basis];
                    var vals = new double[3 * basis];
                    for (int pass = 0; pass < newtonPasses; pass++)
                    {
                        double[] was = sol;
                        Band h2 = band.Clone();
                        double[] rhs2 = (double[])sc.rhs.Clone();
                        var passRows = cond != null ? new List<Conditions.Row>(rows.Count) : null;
                        foreach (var row in rows)
                        {
                            Vec3 d1 = Apply(sol, row.Cols, row.D1);
                            Vec3 tangent = row.Sample.Tangent;
                            Vec3 inward = row.Sample.Inward;
                            double along = d1.Dot(tangent);
                            double into = d1.Dot(inward);
                            // goal is the target normal curvature term: a quadratic form in the
                            // first derivative's tangent and inward components, from Corners,
                            // scaled back by s.
                            double goal = (row.Form.Item1 * along * along + 2d * row.Form.Item2 * along * into + row.Form.Item3 * into * into) * sc.s;
                            // grad is minus the gradient of goal with respect to the first
                            // derivative. Because goal is a homogeneous quadratic, its
                            // linearisation at the current d1 is ∇goal·d1 − goal, which gives the
                            // row n·S'' + grad·S' = −goal.
                            Vec3 grad = (tangent * (row.Form.Item1 * along + row.Form.Item2 * into) + inward * (row.Form.Item2 * along + row.Form.Item3 * into)) * (-2d * sc.s);
                            for (int m = 0; m < basis; m++)
                            {
                                cols[3 * m] = 3 * row.Cols[m];
                                cols[3 * m + 1] = 3 * row.Cols[m] + 1;
                                cols[3 * m + 2] = 3 * row.Cols[m] + 2;
                                vals[3 * m] = row.Normal.X * row.D2[m] + grad.X * row.D1[m];
                                vals[3 * m + 1] = row.Normal.Y * row.D2[m] + grad.Y * row.D1[m];
                                vals[3 * m + 2] = row.Normal.Z * row.D2[m] + grad.Z * row.D1[m];
                            }
                            for (int r = 0; r < cols.Length; r++)
                            {
                                // Zero coefficients are skipped to save work. Only entries whose
                                // column does not exceed the row are added, so each symmetric pair
                                // enters the band once.
                                if (vals[r] == 0d)
                                {
                                    continue;
                                }
                                rhs2[cols[r]] += row.W * vals[r] * -goal;
                                for (int q = 0; q < cols.Length; q++)
                                {
                                    if (cols[q] <= cols[r] && vals[q] != 0d)
                                    {
                                        h2.Add(cols[r], cols[q], row.W * vals[r] * vals[q]);
                                    }
                                }
                            }
                            // The coefficient arrays are cloned because they are overwritten by
                            // the next row.
                            passRows?.Add(new Conditions.Row { Cols = (int[])cols.Clone(), Vals = (double[])vals.Clone(), Rhs = -goal, W = row.W });
                        }
                        sol = SolveBand(h2, rhs2, cond?.With(passRows));
                        Moved(was, sol, pass);
                        passes++;
                    }
                }
                else
                {
                    G2Factor fac = default(G2Factor);
                    // Curvature rows with target zero are added once to a copy of the band and
                    // factored. The scratch rhs absorbs their zero right-hand side and leaves
                    // sc.rhs untouched for G2Step.
                    fac.H2 = band.Clone();
                    var scratch = new double[sc.rhs.Length];
                    foreach (var row in rows)
                    {
                        AddCoupledRow(fac.H2, scratch, row.Cols, row.D2, row.Normal, 0d, row.W);
                    }
                    fac.passRows = cond != null ? rows.Select(row => Conditions.CoupledRow(row.Cols, row.D2, row.Normal, 0d, row.W)).ToList() : null;
                    fac.cond2 = cond?.With(fac.passRows);
                    fac.L2 = Factor(fac.H2);
                    for (int pass = 0; pass < fixedPasses; pass++)
                    {
                        double[] was = sol;
                        sol = sc.G2Step(sol, ref g2, ref fac);
                        Moved(was, sol, pass);
                        passes++;
                    }
                }

                // Fall back to the first solve if the curvature passes blew up.
                if (beforeG2 != null)
                {
                    // The reference is at least 1, so a near-zero first solution does not make any
                    // later solution look like a runaway.
                    double reference = 1d;
                    double peak = 0d;
                    foreach (double value in beforeG2)
                    {
                        reference = Math.Max(reference, Math.Abs(value));
                    }
                    foreach (double value in sol)
                    {
                        // Any NaN or infinity counts as a runaway straight away.
                        if (double.IsNaN(value) || double.IsInfinity(value))
                        {
                            peak = double.MaxValue;
                            break;
                        }
                        peak = Math.Max(peak, Math.Abs(value));
                    }
                    // The fallback replaces the G2 result entirely, and the caller sees this
                    // through G2RanAway.
                    if (peak > RunAwayFactor * reference)
                    {
                        sol = beforeG2;
                        ranAway = true;
                    }
                }
            }

            var control = new double[nu, nv, 3];
            for (int i = 0; i < nu; i++)
            {
                for (int k = 0; k < nv; k++)
                {
                    int at = Cp(i, k, nu, nv, wrap);
                    // Cp maps the grid position to its unknown, so wrapped columns read shared
                    // unknowns. Scaling by s and adding Centre returns the point to world units.
                    Vec3 point = new Vec3(sol[3 * at], sol[3 * at + 1], sol[3 * at + 2]) * sc.s + dom.Centre;
                    control[i, k, 0] = point.X;
                    control[i, k, 1] = point.Y;
                    control[i, k, 2] = point.Z;
                }
            }

            // The degree here must match the 5 used in the counts above and the 36-entry basis.
            NurbsSurface surface = NurbsSurface.FromControlPoints(control, 5, ku, kv);
            var result = new AfsResult
            {
                Surface = surface,
                ControlPoints = control,
                KnotsU = ku,
                KnotsV = kv,
                NU = nu,
                NV = nv,
                Domain = dom.Kind,
                G2Iterations = passes,
                Corners = corners
            };
            result.LoopUv = sc.loopUv;
            result.G2RanAway = ranAway;
            result.Untrimmed = dom.Square;
            result.Periodic = dom.Ring;
            result.ZoneG1 = zoneG1;
            result.ZoneG2 = zoneG2;
            using (Time("measure"))
            {
                Measure(spans, dom, result, sc.o, zoneG1, zoneG2);
            }

            for (int i = 0; cons != null && i < cons.Count; i++)
            {
                var quality = new AfsConstraintQuality
                {
                    Name = cons[i].Name,
                    Points = cons[i].Points.Count,
                    Inside = new bool[cons[i].Points.Count]
                };
                for (int k = 0; k < cons[i].Points.Count; k++)
                {
                    Vec2 at = cuv[i][k];
                    if (!sc.inside(at.X, at.Y))
                    {
                        quality.Outside++;
                        continue;
                    }
                    quality.Inside[k] = true;
                    double u = at.X;
                    double v = at.Y;
                    // The projection starts from the constraint's own uv and measures the world
                    // distance to the nearest surface point found.
                    surface.ProjectFrom(cons[i].Points[k], ref u, ref v);
                    double gap = (surface.Point(u, v) - cons[i].Points[k]).Length;
                    quality.GapMaxM = Math.Max(quality.GapMaxM, gap);
                    // Each point missing GapTargetM adds its uv to FailUv with a miss value of 1.
                    if (gap > sc.o.GapTargetM)
                    {
                        result.FailUv.Add(at);
                        result.FailMiss.Add(1d);
                    }
                }
                result.ConstraintQuality.Add(quality);
                result.ConstraintTargets.Add(cons[i].Points.ToList());
            }

            // A result passes only if every span quality and every constraint quality passes;
            // empty lists pass trivially.
            result.Passed = result.Quality.All(sc.SpanPassed) && result.ConstraintQuality.All(sc.ConstraintPassed);
            return result;
        }
    }
}
