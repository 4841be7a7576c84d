/*
 * Builds and solves a banded least-squares system for the control points of a degree-5 B-spline
 * fill surface, then measures the result. SolveAt works in coordinates shifted by dom.Centre and
 * divided by dom.Scale, with three unknowns per control point. It assembles the fairing energy, an
 * optional fullness load, boundary point and derivative rows, constraint, flow-field and seed
 * rows, and, for a given shape, a pull toward a reference solve. When any span is G2 it reruns the
 * solve a fixed number of times to refresh the curvature rows, and reverts to the first solution
 * if the controls run away. RefineWorst turns failing parameters into midpoint knot insertions on
 * the worst-scoring knot spans.
 */
namespace AdvancedSurfaceTools;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using static AdvancedSurfaceTools.AfsSolver;

public static partial class FillSolver
{
    /// <summary>Solve the fill.</summary>
    static FillResult SolveAt(System.Collections.Generic.IList<FillSpan> spans,
        FillOptions o, Dom dom, double[] ku, double[] kv, System.Collections.Generic.IList<FillConstraint> cons = null,
        Vec2[][] cuv = null, List<(Vec2 Uv, Vec3 Target, double W)> seed = null,
        double outsideAtLeast = 0, List<(Vec2 Uv, Vec3 Point, double InwardBlend, double Tol)> field = null,
        double[] hold = null, double[] consHold = null)
    {
        // Control counts follow the B-spline relation knots minus degree minus one, with degree 5,
        // the value also passed to NurbsSurface.FromControlPoints below; for example, 16 knots
        // give 10 controls.
        Step($"solving {ku.Length - 5 - 1} × {kv.Length - 5 - 1}");
        // outsideAtLeast acts only as a floor: it can raise either outside-of-span weight but
        // never lowers it below its default.
        var freeOut = Math.Max(FreeOutsideWeight, outsideAtLeast);
        var plainOut = Math.Max(OutsideWeight, outsideAtLeast);
        int nuAll = ku.Length - 5 - 1, nvAll = kv.Length - 5 - 1;
        // N counts the unknown control points and each carries x, y and z, so the system has 3N
        // rows; nu stays 0 for open domains and is passed to every Eval, Energy and Cp call so
        // they all index the same unknowns.
        int nu = dom.Ring ? nuAll - 5 : 0,                        // circumferential periodicity removes five
            N = Unknowns(nuAll, nvAll, nu), n = 3 * N;
        // Width of the banded matrix: the ring case scales with nvAll, the open case with the
        // smaller grid side, each times three for the coordinates plus two.
        var band = new Band(n, nu > 0 ? 3 * (5 + 10 * nvAll) + 2 : 3 * (5 + Math.Min(nuAll, nvAll) * 5) + 2);
        var rhs = new double[n];

        List<FillCorner> corners;
        Vec3[][] cDirU; bool[][] cIn, cFree; double[][] cGap; (double A, double B, double C)[][] cZone;
        // Corners also yields per-sample tables used below: cDirU is the direction a kept
        // derivative is held to, cIn picks the influence direction, cGap weights and gates the G2
        // rows, cZone holds the curvature quadratic form, and cIn and cFree are returned as the G1
        // and G2 zones.
        using (Time("corners"))
            corners = Corners(spans, dom, o, out cDirU, out cIn, out cGap, out cFree, out cZone);
        // lambda = 10^LambdaExp multiplies both the fullness load and the influence weight seedW.
        var lambda = Math.Pow(10, LambdaExp);
        var sc = new SolveWeights { freeOut = freeOut, plainOut = plainOut, lambda = lambda, hold = hold };
        // A ring maps onto the full unit square, so its loop is the square's outline; other
        // domains use the outline traced from their boundary uv samples.
        sc.loopUv = dom.Ring ? new() { new(0, 0), new(1, 0), new(1, 1), new(0, 1) } : Loop(dom.Uv);
        // A square domain counts every uv as inside, so no constraint point is skipped or reported
        // as outside.
        Func<double, double, bool> inside = sc.inside = dom.Square ? (u, v) => true : sc.InLoop;
        var sw = Stopwatch.StartNew();
        // for the outside-of-span penalty: whether the nearest point on the outline is free or a guide
        sc.nearFree = null;
        // The grid is cached on dom, so later solves on the same domain reuse it; it is built only
        // for trimmed domains with at least one free or guide span, and otherwise stays null.
        if (dom.NearFree != null) sc.nearFree = dom.NearFree;
        else if (!dom.Square && spans.Any(sp => sp.Applied == FillContinuity.Free || sp.Reference == FillReference.Guide))
        {
            // 64 × 64 cells over the unit uv square, each recording whether its centre lies
            // nearest to a free-or-guide boundary sample.
            sc.nearFree = new bool[64, 64];
            var bnd = new List<(Vec2 Uv, bool Free)>();
            // Only every second boundary sample is used, which halves a brute-force search costing
            // 4096 cells times the sample count.
            for (int k = 0; k < spans.Count; k++)
                for (int j = 0; j < dom.Uv[k].Length; j += 2)
                    bnd.Add((dom.Uv[k][j], spans[k].Applied == FillContinuity.Free || spans[k].Reference == FillReference.Guide));
            for (int gu = 0; gu < 64; gu++) for (int gv = 0; gv < 64; gv++)
                {
                    // Cell (0, 0) samples its centre, uv (0.5/64, 0.5/64), about (0.0078, 0.0078).
                    var p = new Vec2((gu + 0.5) / 64, (gv + 0.5) / 64);
                    var best = double.MaxValue; var free = false;
                    foreach (var (uv, f) in bnd)
                    {
                        var d = (uv - p).Length;
                        // Strict less-than keeps the first sample found, so on equal distances the
                        // span order decides.
                        if (d < best) { best = d; free = f; }
                    }
                    sc.nearFree[gu, gv] = free;
                }
            dom.NearFree = sc.nearFree;
        }
        AddProfile("near-free grid", sw);

        // mvc is clamped to [0, 1], or forced to 1 for even curvature; at 0 the bending term is
        // left out of the energy entirely.
        double mvc = sc.mvc = o.EvenCurvature ? 1.0 : Math.Max(0, Math.Min(1, CurvatureVariation));
        double k3 = sc.k3 = o.EvenCurvature ? o.EvenWeight : VariationScale;
        // The reference-shape pull runs only for a given shape that has seed points, on a non-ring
        // domain.
        bool live = ShapeReference && dom.ShapeGiven && seed != null && seed.Count > 0 && !dom.Ring;
        // When live, the energy goes into its own matrix sband and is then added to band, so sband
        // keeps the pure energy needed later to turn the reference solution into a right-hand
        // side.
        Band sband = live ? new Band(band.N, band.B) : null;
        using (Time("energy"))
            Energy(sband ?? band, ku, nuAll, kv, nvAll, sc.Membrane, dom.Alpha, dom.Beta, nu,
                mvc > 0 ? sc.Bending : null);
        if (live) for (long i = 0; i < band.A.Length; i++) band.A[i] += sband.A[i];
        var normal = MeanNormal(spans, dom);
        // Fullness pushes the unknowns along one mean normal, each by its load W[q]; the value is
        // clamped to [-1, 1], so 0.5 gives half the push of 1 and a negative value pushes the
        // other way.
        if (o.Fullness != 0)
        {
            var W = Load(ku, nuAll, kv, nvAll, inside, nu);
            double f = Math.Max(-1, Math.Min(1, o.Fullness)) * FullnessScale * lambda
                       * (o.EvenCurvature ? EvenFullnessScale : 1.0);
            for (int q = 0; q < N; q++)
            { rhs[3 * q] += f * W[q] * normal.X; rhs[3 * q + 1] += f * W[q] * normal.Y; rhs[3 * q + 2] += f * W[q] * normal.Z; }
        }

        sw = Stopwatch.StartNew();
        double scale = dom.Scale;
        int starts = spans.Sum(x => x.Samples.Count);
        double fairness = Math.Max(0, Math.Min(1, o.Fairness));
        // weight each start by the arc length of the domain it stands for, when sample arcs arrive and length
        // weighting is on
        var len = new double[spans.Count][];
        double aw = 0; var arc = new List<double>();
        for (int k = 0; k < spans.Count; k++)
        {
            int n2 = spans[k].Samples.Count;
            len[k] = new double[n2];
            var A = dom.Arc == null || k >= dom.Arc.Length ? null : dom.Arc[k];
            bool weighted = LengthWeights && A != null && A.Length == n2 && n2 > 1;
            // Each start's length is half the arc between its neighbours; arcs A = [0, 2, 5, 9]
            // give 1, 2.5, 3.5 and 2. Unweighted spans get NaN here and are filled in below.
            for (int i = 0; i < n2; i++)
            {
                // the segment this start stands for, from the sample's neighbours: halves at the two ends
                double L = weighted
                    ? (i == 0 ? (A[1] - A[0]) / 2 : i == n2 - 1 ? (A[n2 - 1] - A[n2 - 2]) / 2 : (A[i + 1] - A[i - 1]) / 2)
                    : double.NaN;
                // Negative lengths from a decreasing arc are clipped to 0, so they cannot subtract
                // from the total aw.
                if (L < 0) L = 0;
                len[k][i] = L;
            }
            if (weighted)
            {
                // Median of the positive spacings: for A = [0, 2, 5, 9], the spacings 2, 3, 4 give
                // 3.
                var d = Enumerable.Range(1, n2 - 1).Select(i => A[i] - A[i - 1]).Where(x => x > 0).OrderBy(x => x).ToList();
                if (d.Count > 0) arc.Add(d[d.Count / 2]);
            }
        }
        // what a start "stands for" is the chosen sample step, or else the largest median arc spacing
        double step = o.SampleStepM > 0 ? o.SampleStepM : arc.Count > 0 ? arc.Max() : 0;
        bool byLength = LengthWeights && step > 0;
        for (int k = 0; k < spans.Count; k++)
            for (int i = 0; i < len[k].Length; i++)
            {
                // Without length weighting, every start weighs 1; with it, starts of unweighted
                // spans take the common step, so both kinds are in the same unit.
                if (!byLength || double.IsNaN(len[k][i])) len[k][i] = byLength ? step : 1.0;
                aw += len[k][i];
            }
        // !(aw > 0) also catches NaN; all lengths then reset to 1 and aw to the start count,
        // matching the unweighted case.
        if (!(aw > 0)) { byLength = false; aw = starts; foreach (var lens in len) for (int i = 0; i < lens.Length; i++) lens[i] = 1.0; }
        sc.byLength = byLength; sc.len = len; sc.step = step;

        // a normalises the boundary weights: step / aw when weighting by length, else 1 / starts.
        // seedW falls four decades as fairness goes from 0 to 1: 10^2 at 0, 10^0 at 0.5, 10^-2 at
        // 1.
        double a = byLength ? step / aw : 1.0 / starts, seedW = InfluenceWeight * Math.Pow(10, 2 - 4 * fairness) * lambda;
        // 36 = 6 × 6, the controls one degree-5 evaluation touches; every Eval call reuses these
        // buffers, so anything kept must be copied, as the G2 terms do with idx.
        const int K = 36; var idx = new int[K]; var b = new double[K]; var bu = new double[K]; var bv = new double[K];
        var buu = new double[K]; var buv = new double[K]; var bvv = new double[K];

        for (int k = 0; k < spans.Count; k++)
        {
            var sp = spans[k]; var uv = dom.Uv[k];
            var app = sp.Applied;
            if (app == FillContinuity.Free)
            {
                // mirror the free end TANGENCY: the curvature vanishes across the whole approach band instead
                // of crowning one curve back
                if (FreeEndTangency)
                {
                    // band0 is the corner zone as a length along the loop, floored at 1e-9 so d /
                    // band0 stays finite.
                    double band0 = Math.Max(o.CornerZone * dom.LoopLength, 1e-9);
                    var pp = spans[Prev(spans, k)]; var nn = spans[Next(spans, k)];
                    bool kept = pp.Applied == FillContinuity.G1 || pp.Applied == FillContinuity.G2;
                    bool keptN = nn.Applied == FillContinuity.G1 || nn.Applied == FillContinuity.G2;
                    // Rows are added only when a neighbouring span keeps G1 or G2; the free span's
                    // samples near that neighbour continue its end.
                    if (kept || keptN)
                    {
                        var endP = kept ? pp.Samples[pp.Samples.Count - 1] : default(FillSample);
                        var endN = keptN ? nn.Samples[0] : default(FillSample);
                        for (int i = 0; i < sp.Samples.Count; i++)
                        {
                            // dk is the arc distance from this span's start and dn from its end; a
                            // side whose neighbour is not kept gets MaxValue, so it never wins.
                            double dk = kept ? dom.Arc[k][i] : double.MaxValue;
                            double dn = keptN ? dom.Length[k] - dom.Arc[k][i] : double.MaxValue;
                            double d = Math.Min(dk, dn);
                            // Beyond the band no row is added; inside it, the weight is scaled by
                            // 1 - Smooth(d / band0).
                            if (d >= band0) continue;
                            Eval(ku, nuAll, kv, nvAll, uv[i].X, uv[i].Y, idx, b, bu, bv, buu, buv, bvv, nu);
                            var du = DirUv(spans, dom, k, i);
                            var bux = new double[K];
                            // bux combines the u and v basis derivatives along the uv direction
                            // du, so one row acts on the surface slope in that direction.
                            for (int j = 0; j < K; j++) bux[j] = du.X * bu[j] + du.Y * bv[j];
                            // Ties go to the previous span's last sample, since dk <= dn picks
                            // endP.
                            var continued = dk <= dn ? endP : endN;
                            var endRadial = sp.Samples[i].Point - continued.Point;
                            AddCoupledRow(band, rhs, idx, bux, Continued(continued, endRadial), 0, a * sc.Sample(k, i) * (1 - Smooth(d / band0)));
                        }
                    }
                }
                continue;   // unguided start: zero behaviour
            }

            for (int i = 0; i < sp.Samples.Count; i++)
            {
                var s = sp.Samples[i];
                Eval(ku, nuAll, kv, nvAll, uv[i].X, uv[i].Y, idx, b, bu, bv, buu, buv, bvv, nu);
                var radial = (s.Point - dom.Centre) * (1 / scale);
                // w combines the normaliser a with the per-sample weight; inflW also divides by
                // hold[k], so a larger hold weakens that span's influence.
                double w = a * sc.Sample(k, i);
                double inflW = seedW * w / (hold != null ? hold[k] : 1);
                // Every non-free sample pins its position; G1 and G2 spans also get the derivative
                // rows below.
                AddPointRows(band, rhs, idx, b, radial, w);

                if (app != FillContinuity.G0)
                {
                    var du = DirUv(spans, dom, k, i);
                    var bux = new double[K];
                    for (int j = 0; j < K; j++) bux[j] = du.X * bu[j] + du.Y * bv[j];
                    // kept continuity holds the derivative across the start to the corner direction; the influence
                    // pulls it along the inward direction
                    var a1 = cDirU[k][i];
                    // Inside the zone marked by cIn, the influence direction is a1 crossed with
                    // the tangent; elsewhere it is the sample's own inward direction.
                    var a2 = cIn[k][i] ? a1.Cross(s.Tangent).Normalized() : s.Inward;
                    // Outer gives nine entries from a direction and weight; adding the influence
                    // entries lets one AddTerm carry both the held direction and the influence
                    // pull.
                    var row = Outer(a1, w);
                    if (inflW > 0)
                    {
                        var rowI = Outer(a2, inflW);
                        for (int q = 0; q < 9; q++) row[q] += rowI[q];
                    }
                    AddTerm(band, idx, bux, row);
                    // The influence target length is sp.Influence scaled by the length of the uv
                    // step du under the domain's Alpha and Beta stretch.
                    AddCoupledRhs(rhs, idx, bux, a2, sp.Influence * Math.Sqrt(dom.Alpha * dom.Alpha * du.X * du.X + dom.Beta * dom.Beta * du.Y * du.Y), inflW);
                }
            }
        }

        for (int c = 0; cons != null && c < cons.Count; c++)
            for (int p = 0; p < cons[c].Points.Count; p++)
            {
                var wuv = cuv[c][p];
                // Constraint points whose uv falls outside the loop add no row; the quality check
                // below counts them as outside.
                if (!inside(wuv.X, wuv.Y)) continue;
                Eval(ku, nuAll, kv, nvAll, wuv.X, wuv.Y, idx, b, bu, bv, buu, buv, bvv, nu);
                var radial = (cons[c].Points[p] - dom.Centre) * (1 / scale);
                // each constraint point carries the weight of the length it stands for when weighting by length
                double lw = 1.0;
                var pts = cons[c].Points;
                if (byLength && pts.Count > 1)
                {
                    // End points take the full length to their one neighbour and interior points
                    // the mean of both; with points spaced 2 and 4 and step 3, the interior point
                    // gets lw = 1.
                    double L = p == 0 ? (pts[1] - pts[0]).Length
                             : p == pts.Count - 1 ? (pts[p] - pts[p - 1]).Length
                             : ((pts[p + 1] - pts[p]).Length + (pts[p] - pts[p - 1]).Length) / 2;
                    lw = L / step;
                }
                // Weights multiply: a, the length factor, ConstraintWeight, FieldConstraintBoost
                // when a field is present, and consHold[c] when given.
                AddPointRows(band, rhs, idx, b, radial, a * lw * ConstraintWeight * (field != null ? FieldConstraintBoost : 1)
                    * (consHold != null ? consHold[c] : 1));
            }

        // the flow field is a reach pull, scaled by its inward blend
        if (field != null) foreach (var f in field)
                {
                    Eval(ku, nuAll, kv, nvAll, f.Uv.X, f.Uv.Y, idx, b, bu, bv, buu, buv, bvv, nu);
                    // InwardBlend scales each pull, so a blend of 0 adds a zero-weight row.
                    AddPointRows(band, rhs, idx, b, (f.Point - dom.Centre) * (1 / scale), a * ReachWeight * f.InwardBlend);
                }

        if (live)
        {
            using (Time("reference"))
            {
                // The reference fit is a separate system: the Reference energy plus the seed
                // targets and every boundary sample, all at weight a.
                var rf = new Band(band.N, band.B); var rr = new double[n];
                Energy(rf, ku, nuAll, kv, nvAll, sc.Reference, dom.Alpha, dom.Beta, nu, null);
                foreach (var (uv, target, _) in seed)
                {
                    Eval(ku, nuAll, kv, nvAll, uv.X, uv.Y, idx, b, bu, bv, buu, buv, bvv, nu);
                    AddPointRows(rf, rr, idx, b, (target - dom.Centre) * (1 / scale), a);
                }
                for (int k = 0; k < spans.Count; k++) for (int j = 0; j < dom.Uv[k].Length; j++)
                        {
                            var uv = dom.Uv[k][j];
                            Eval(ku, nuAll, kv, nvAll, uv.X, uv.Y, idx, b, bu, bv, buu, buv, bvv, nu);
                            AddPointRows(rf, rr, idx, b, (spans[k].Samples[j].Point - dom.Centre) * (1 / scale), a);
                        }
                var cyl = SolveBand(rf, rr);
                // Adding sband·cyl to the right-hand side turns the energy term into one measured
                // on the difference from cyl, up to a constant, so fairing is judged relative to
                // the reference shape.
                var pull = sband.Mul(cyl);
                for (int i = 0; i < n; i++) rhs[i] += pull[i];
            }
        }

        // Seeds are added as plain point rows when no reference pull runs; with it, they are added
        // only if ShapeReferencePull is positive, and they are scaled by it.
        if (seed != null && (!live || ShapeReferencePull > 0)) foreach (var (uv, target, wSeed) in seed)
            { Eval(ku, nuAll, kv, nvAll, uv.X, uv.Y, idx, b, bu, bv, buu, buv, bvv, nu);
                AddPointRows(band, rhs, idx, b, (target - dom.Centre) * (1 / scale), a * (o.SeedWeightOverride ?? SeedWeight)
                    * wSeed * (live ? ShapeReferencePull : 1)); }
        AddProfile("rows", sw);

        var hungByDrift = spans.Any(sp => sp.Applied == FillContinuity.G2);
        // The first solve uses only linear rows; for G2 spans, it is the starting point of the
        // curvature iterations.
        var cpR = SolveBand(band, rhs);
        var solved = 0;
        // prior keeps that first solve for the runaway check, which applies only to trimmed or
        // ring domains.
        var prior = hungByDrift && !dom.Square ? (double[])cpR.Clone() : null;
        var blewUp = false;
        if (hungByDrift)
        {
            // each term's normal and curvature at its CURRENT control points
            var g2 = new List<(int[] Idx, double[] Lam, double[] Lap, Vec3 K1, FillSample Sample, (double A, double B, double C) Co, double W)>();
            for (int k = 0; k < spans.Count; k++)
            {
                var sp = spans[k];
                if (sp.Applied != FillContinuity.G2) continue;
                var uv = dom.Uv[k];
                for (int i = 0; i < sp.Samples.Count; i++)
                {
                    if (cGap[k][i] <= 0) continue;  // never declared along its owner: nothing to continue
                    var s = sp.Samples[i];
                    Eval(ku, nuAll, kv, nvAll, uv[i].X, uv[i].Y, idx, b, bu, bv, buu, buv, bvv, nu);
                    var du = DirUv(spans, dom, k, i);
                    var bux = new double[K]; var buux = new double[K];
                    for (int j = 0; j < K; j++)
                    { bux[j] = du.X * bu[j] + du.Y * bv[j]; buux[j] = du.X * du.X * buu[j] + 2 * du.X * du.Y * buv[j] + du.Y * du.Y * bvv[j]; }
                    // idx is cloned because Eval overwrites the shared buffer. K1 is the unit
                    // normal from tangent × inward, and the weight adds cGap plus a shape or
                    // developed multiplier.
                    g2.Add(((int[])idx.Clone(), bux, buux, (s.Tangent.Cross(s.Inward)).Normalized(), s, cZone[k][i],
                        a * sc.Sample(k, i) * cGap[k][i] * (dom.ShapeGiven ? ShapeG2Weight : dom.Developed ? DevelopedG2Weight : 1)));
                }
            }
            // Newton mode rebuilds the matrix every iteration; the other mode factors one fixed
            // matrix and only changes the right-hand side.
            bool newton = o.G2Newton || (NewtonOnDeveloped && dom.Developed) || (ShapeNewton && dom.ShapeGiven);
            if (newton)
            {
                var rowIdx = new int[3 * K]; var rowC = new double[3 * K];
                // Both modes run exactly G2Iterations solves with no convergence test; solved
                // counts them for the result.
                int iter = 0; while (iter < G2Iterations)
                {
                    // Each iteration starts from clones of the linear system, so curvature rows
                    // from earlier iterations don't pile up.
                    var wa = band.Clone(); var wr = (double[])rhs.Clone();
                    foreach (var (ix, lam, lap, k1, s, co, w) in g2)
                    {
                        var p = Apply(cpR, ix, lam);
                        var kt = p.Dot(s.Tangent); var kn = p.Dot(s.Inward);
                        // res is the quadratic form A kt² + 2B kt kn + C kn² of the first
                        // derivative's tangent and inward components, times scale.
                        var res = (co.A * kt * kt + 2 * co.B * kt * kn + co.C * kn * kn) * scale;
                        // dres is the negated gradient of res with respect to p; each row combines
                        // K1 on the second derivative with dres on the first.
                        var dres = (s.Tangent * (co.A * kt + co.B * kn)
                                + s.Inward * (co.B * kt + co.C * kn)) * (-2 * scale);
                        for (int q = 0; q < K; q++)
                        {
                            rowIdx[3 * q] = 3 * ix[q]; rowIdx[3 * q + 1] = 3 * ix[q] + 1; rowIdx[3 * q + 2] = 3 * ix[q] + 2;
                            rowC[3 * q] = k1.X * lap[q] + dres.X * lam[q];
                            rowC[3 * q + 1] = k1.Y * lap[q] + dres.Y * lam[q];
                            rowC[3 * q + 2] = k1.Z * lap[q] + dres.Z * lam[q];
                        }
                        // Zero coefficients are skipped, and the matrix receives only pairs with
                        // rowIdx[y] <= rowIdx[x], one triangle of the symmetric update.
                        for (int x = 0; x < rowIdx.Length; x++) if (rowC[x] != 0)
                            {
                                wr[rowIdx[x]] += w * rowC[x] * (-res);
                                for (int y = 0; y < rowIdx.Length; y++) if (rowIdx[y] <= rowIdx[x] && rowC[y] != 0) wa.Add(rowIdx[x], rowIdx[y], w * rowC[x] * rowC[y]);
                            }
                    }
                    cpR = SolveBand(wa, wr); iter++; solved++;
                }
            }
            else
            {
                // FROZEN coupled rows and Cholesky reuse
                var wa = band.Clone(); var wr = new double[rhs.Length];
                // The frozen rows hold K1 along the second derivative with a zero target; only
                // their right-hand side changes per iteration.
                foreach (var (ix, lam, lap, k1, s, _, w) in g2)
                    AddCoupledRow(wa, wr, ix, lap, k1, 0, w);
                // Factor runs once, and every SolveBand below reuses back.
                var back = Factor(wa);
                int iter = 0; while (iter < G2Iterations)
                {
                    // Each iteration restarts from the linear right-hand side and adds the
                    // curvature residual from the current controls.
                    var cur = (double[])rhs.Clone();
                    foreach (var (ix, lam, lap, k1, s, co, w) in g2)
                    {
                        var p = Apply(cpR, ix, lam);
                        var kt = p.Dot(s.Tangent); var kn = p.Dot(s.Inward);
                        var res = (co.A * kt * kt + 2 * co.B * kt * kn + co.C * kn * kn) * scale;
                        AddCoupledRhs(cur, ix, lap, k1, res, w);
                    }
                    cpR = SolveBand(wa, back, cur); iter++; solved++;
                }
            }
            if (prior != null)
            {
                // priorMag starts at 1, so a tiny first solution cannot make the threshold
                // vanishingly small.
                double priorMag = 1.0, cpMag = 0.0;
                foreach (var v in prior) priorMag = Math.Max(priorMag, Math.Abs(v));
                foreach (var v in cpR)
                {
                    // Any NaN or infinity counts as runaway outright.
                    if (double.IsNaN(v) || double.IsInfinity(v)) { cpMag = double.MaxValue; break; }
                    cpMag = Math.Max(cpMag, Math.Abs(v));
                }
                // On runaway the first linear solve is kept and G2RanAway reports it, while
                // G2Iterations still reports the solves that ran.
                if (cpMag > RunAwayFactor * priorMag) { cpR = prior; blewUp = true; }   // deterministic gates only
            }
        }

        // Controls are unscaled back to model space, multiplied by dom.Scale and shifted by
        // dom.Centre, with Cp mapping each grid index to its unknown.
        var cust = new double[nuAll, nvAll, 3];
        for (int i = 0; i < nuAll; i++) for (int j = 0; j < nvAll; j++)
            {
                int I = Cp(i, j, nuAll, nvAll, nu);
                var p = new Vec3(cpR[3 * I], cpR[3 * I + 1], cpR[3 * I + 2]) * scale + dom.Centre;
                cust[i, j, 0] = p.X; cust[i, j, 1] = p.Y; cust[i, j, 2] = p.Z;
            }
        var surf = NurbsSurface.FromControlPoints(cust, 5, ku, kv);
        var result = new FillResult
        {
            Surface = surf, ControlPoints = cust, KnotsU = ku, KnotsV = kv, NU = nuAll, NV = nvAll,
            Domain = dom.Kind, G2Iterations = solved, Corners = corners, LoopUv = sc.loopUv, G2RanAway = blewUp,
            Untrimmed = dom.Square, Periodic = dom.Ring, ZoneG1 = cIn, ZoneG2 = cFree,
        };
        using (Time("measure")) Measure(spans, dom, result, o, cIn, cFree);

        // the constraints measured and decided against the gap target
        for (int c = 0; cons != null && c < cons.Count; c++)
        {
            var cq = new FillConstraintQuality { Name = cons[c].Name, Points = cons[c].Points.Count, Inside = new bool[cons[c].Points.Count], Shaped = cons[c].WasShaped };
            for (int p = 0; p < cons[c].Points.Count; p++)
            {
                var wuv = cuv[c][p];
                if (!inside(wuv.X, wuv.Y)) { cq.Outside++; continue; }
                cq.Inside[p] = true;
                // Projection starts from the point's own solve uv, and u and v are updated in
                // place.
                double u = wuv.X, v = wuv.Y; surf.ProjectFrom(cons[c].Points[p], ref u, ref v);
                var gap = (surf.Point(u, v) - cons[c].Points[p]).Length;
                cq.GapMaxM = Math.Max(cq.GapMaxM, gap);
                // Shaped constraints use the looser of the two targets; each failing point records
                // its uv with a miss of 1.
                if (gap > (cq.Shaped ? Math.Max(o.GapTargetM, ShapedGapTargetM) : o.GapTargetM))
                { result.FailUv.Add(wuv); result.FailMiss.Add(1); }
            }
            result.ConstraintQuality.Add(cq);
            result.ConstraintTargets.Add(cons[c].Points.ToList());
        }
        // Passed needs every entry of result.Quality and every constraint quality to pass; an
        // empty list counts as passing.
        result.Passed = result.Quality.All(OK1p) && result.ConstraintQuality.All(OKc);
        bool OK1p(FillSpanQuality q) => q.Passes(o);
        // This is the same threshold as the per-point test, so a constraint passes exactly when
        // none of its inside points failed.
        bool OKc(FillConstraintQuality c) => c.GapMaxM <= (c.Shaped ? Math.Max(o.GapTargetM, ShapedGapTargetM) : o.GapTargetM);
        if (field != null)
        {
            // FieldFollowed starts true, and any counted miss over its tolerance clears it.
            result.FieldFollowed = true;
            foreach (var f in field)
            {
                if (f.InwardBlend < 0.5) continue;   // past native coverage: reach is aspiration there
                var got = surf.Point(f.Uv.X, f.Uv.Y);
                var miss = (got - f.Point).Length; result.FieldMissM = Math.Max(result.FieldMissM, miss);
                if (miss > f.Tol) { result.FailUv.Add(f.Uv); result.FailMiss.Add(1); result.FieldFollowed = false; }
            }
        }
        return result;
    }

    /// <summary>Add interior knots in the spans where the measurement read worst.</summary>
    static double[] RefineWorst(double[] knots, IList<double> failing, IList<double> miss, int maxControl)
    {
        // A non-positive budget falls back to MaxControl.
        if (maxControl <= 0) maxControl = MaxControl;
        int nu = knots.Length - 5 - 1;
        var cnt = new Dictionary<int, double>();     // control points (spans) to relieve, worst weighted first
        for (int k = 0; k < failing.Count; k++)
        {
            // Each failing parameter is clamped to [0, 1] and mapped to its knot span; each
            // failure adds its miss, but at least 1, to that span's score.
            int i = BsplineLsq.Span(knots, nu, 5, Math.Max(0, Math.Min(1, failing[k])));
            cnt[i] = (cnt.TryGetValue(i, out var v0) ? v0 : 0) + Math.Max(miss[k], 1);
        }
        if (cnt.Count == 0) return knots;
        var top = cnt.Values.Max();
        // Only spans scoring at least ShapeRefineShare of the best are kept, worst first, skipping
        // spans narrower than 1e-4 so knots stay distinct.
        var hung = cnt.Where(kv => kv.Value >= ShapeRefineShare * top).OrderByDescending(kv => kv.Value).Select(kv => kv.Key)
            .Where(sp => knots[sp + 1] - knots[sp] > 1e-4);
        // The budget is maxControl - nu new knots; when nu is already at the budget, nothing is
        // chosen and the knots return unchanged.
        var chosen = new HashSet<int>(hung.Take(Math.Max(0, maxControl - nu)));
        if (chosen.Count == 0) return knots;
        var nk = new List<double>();
        for (int i = 0; i < knots.Length; i++)
        {
            nk.Add(knots[i]);
            // Each chosen span gets its midpoint inserted after its left knot; a span [0.25, 0.5]
            // adds 0.375.
            if (chosen.Contains(i)) nk.Add((knots[i] + knots[i + 1]) / 2);
        }
        return nk.ToArray();
    }
}
