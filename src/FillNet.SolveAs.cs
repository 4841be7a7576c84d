/*
 * Fills the boundary by growing a control net over several tries and keeping the best one. SolveAs
 * moves the boundary into a local frame centred on its bounding box and scaled by its diagonal. It
 * refuses the shapes it cannot fill, plans a layout, and gathers the boundary places where tangent
 * or curvature matching is relaxed. It then tries control-point counts in steps of four: Build
 * solves each count, the net goes back to world space, Measure checks it, and a set of stop tests
 * decides whether to go on. Build packs corner, edge and face control points into one list and
 * numbers the free ones as unknowns. It then runs repeated assemble-and-solve passes, reusing one
 * factorisation. Timings go into the shared Times table, and the round shape is cached in
 * _shapeFound for one span list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A fill that keeps its shape. As many more control points as its quality asks for, until
    /// what it is asked of is met, or until the surface stops gaining: each count is measured,
    /// and the one whose check is cleanest is kept.
    /// </summary>
    public static partial class FillNet
    {
        /// <summary>
        /// Returns either a result with only Refused set, or the chosen solved result carrying its
        /// notes, timing and shape flags; plain skips the round-shape search but still reports
        /// whether it would apply.
        /// </summary>
        private static FillNetResult SolveAs(
            IList<FillSpan> spans, FillOptions o,
            IList<FillConstraint> curves, bool plain = false)
        {
            // The centre, size and loop of t are filled in below before any of its conversions are
            // used.
            var t = new Frame();
            // When _onlyN is positive it is both the starting count and the cap, so with N = 8 the
            // loop solves 8 × 8 once and then stops, because 8 + 4 > 8.
            int nCap = (_onlyN > 0) ? _onlyN : MaxN;
            var all = Stopwatch.StartNew();

            var result = new FillNetResult();
            // The checks run before any geometry is touched, so a refused result carries no
            // layout, patches or notes.
            if (spans.Any(sp => sp.Loop != 0)) { result.Refused = "a ring (two loops)"; return result; }
            if (spans.Any(sp => sp.Applied == FillContinuity.Free || sp.Reference == FillReference.Mirror))
            {
                result.Refused = "a free side without a guide, or a symmetry plane";
                return result;
            }

            // Needs at least one sample overall: Enumerable.Min throws on an empty sequence.
            var pts = spans.SelectMany(sp => sp.Samples.Select(x => x.Point)).ToList();
            var lo = new Vec3(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
            var hi = new Vec3(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z));
            t.centre = (lo + hi) * 0.5;
            // The box diagonal is the unit of the local frame: a box from (0,0,0) to (3,4,0) gives
            // centre (1.5,2,0) and size 5. The 1e-09 floor keeps a box of coincident points from
            // dividing by zero.
            t.size = Math.Max((hi - lo).Length, 1e-09);

            var work = spans.Select(t.LocalSpan).ToList();
            // A null curve list stays null rather than becoming empty.
            var curveList = (curves != null) ? curves.Select(t.LocalCurve).ToList() : null;

            t.loop = Flatten(work);
            var look = FillLook.Look(spans, curves);

            var lay = new Layout();
            // The boost starts at 1 unless overridden; fold recovery below multiplies it between
            // tries.
            lay.SpeedBoost = (_boost > 0) ? _boost : 1.0;
            lay.Rough = look.Joins.Where(j => j.Kind != FillJoinKind.Smooth).Select(t.RoughS).ToList();
            lay.DipsAt = look.Joins.Where(j => j.Kind == FillJoinKind.Dip).Select(t.DipS).ToList();
            // Only sharp joins lying mostly within the surface count as in-plane: 10° in the
            // surface against 4° out of it qualifies, but 10° against 6° does not.
            lay.InPlane = look.Joins.Where(j => j.Kind != FillJoinKind.Smooth
                && j.Kind != FillJoinKind.Dip
                && j.InSurfaceDeg >= 2.0 * j.OutOfSurfaceDeg)
                .Select(t.InPlaneS).ToList();

            // Plan fills lay and returns a reason string when the boundary cannot be laid out;
            // null means go on.
            string refusal = Plan(work, t.loop, look, curveList, lay);
            if (refusal != null) { result.Refused = refusal; return result; }

            result.Layout = lay.Words;

            // Where the layout asks for it, the fill follows a round shape found for the boundary.
            (Vec3[] Points, Vec3[] Normals) shape = (null, null);
            // shaped is reported in the result even when plain suppresses the search, so callers
            // can tell that the shape was skipped rather than absent.
            var shaped = FollowShape && !lay.Arms && lay.Ev.Count > 0 && FillShape.Applies(spans);
            if (shaped && !plain)
            {
                double ts = Clock.Elapsed.TotalSeconds;
                // Once per run of fills: the shape is found for a face list and kept for it.
                if (!ReferenceEquals(_shapeFor, spans)) { _shapeFound = FillShape.Find(spans, AfsSolver.ShapeVertices); _shapeFor = spans; }
                // The cache is keyed by the identity of the span list, not its contents; a new
                // list holding the same spans searches again, and a failed search caches null.
                var found = _shapeFound;
                if (found != null) shape = ShapeOf(found.Mesh, t.ToLocal);
                // Times accumulates seconds per key across calls; a missing key starts from zero.
                Times["shape"] = (Times.TryGetValue("shape", out _) ? Times["shape"] : 0.0) + Clock.Elapsed.TotalSeconds - ts;
                if (shape.Points == null) result.Notes.Add("The round shape could not be found: the smoothest fill is used.");
            }

            // The joins whose faces stand apart, and the bends of the boundary.
            List<(double S, double Deg)> zones = look.Joins
                .Where(j => j.Kind != FillJoinKind.Dip && j.FacesApartDeg > 2.0)
                .Select(t.ZoneAt).ToList();
            // Sharp joins that turn by at least the smooth limit are bent places; fixed ends of
            // interior edges are added to them in the loop below.
            var bent = look.Joins
                .Where(j => j.Kind != FillJoinKind.Smooth && j.TurnDeg >= FillLook.SmoothDeg)
                .Select(t.BentS).ToList();

            // For each interior edge whose end sits on a fixed boundary vertex, this measures how
            // steeply the edge leaves the plane of the boundary tangent and inward direction
            // there. If that angle is over 2°, the place becomes a zone.
            for (int ix = 0; ix < lay.E.Count; ix++)
            {
                Edge e = lay.E[ix];
                if (e.OnLoop || e.Path == null || e.Path.Count < 2) continue;
                for (int end = 0; end < 2; end++)
                {
                    Vert v = lay.V[end == 0 ? e.A : e.B];
                    if (!v.Fixed || double.IsNaN(v.S)) continue;
                    bent.Add(v.S);
                    // Near returns the closest boundary sample and, through sp, the index of the
                    // span it lies on.
                    FillSample site = t.loop.Near(v.S, out int sp);
                    FillSpan spn = work[sp];
                    // Spans with no reference surface, or with contact or free continuity, have no
                    // direction to compare against.
                    if (!spn.HasReference || spn.Applied == FillContinuity.G0 || spn.Applied == FillContinuity.Free) continue;
                    var path = e.Path;
                    // The third path point, when present, is used instead of the second to read a
                    // steadier direction. A two-point path falls back to its other end.
                    var inSurface = (end == 0 ? path[Math.Min(2, path.Count - 1)] - path[0]
                                              : path[Math.Max(0, path.Count - 3)] - path[path.Count - 1]);
                    if (inSurface.Length < 1e-15) continue;
                    Vec3 expected = site.Tangent.Cross(site.Inward);
                    if (expected.Length < 1e-12) continue;
                    // Rounding can push the dot product of unit vectors just past 1, which would
                    // make Asin return NaN.
                    const double MaxSine = 1.0;
                    double deg = Math.Asin(Math.Min(MaxSine,
                        Math.Abs(inSurface.Normalized().Dot(expected.Normalized()))))
                        * 180.0 / Math.PI;
                    if (deg > 2.0) zones.Add((v.S, deg));
                }
            }
            var overCurvature = new List<(double S, double Pct)>();
            // A corner or tip between two G2 spans is flagged when the curvature forms of its two
            // sides disagree by more than the target percentage.
            foreach (FillJoin j in look.Joins.Where(j => j.Kind == FillJoinKind.Corner || j.Kind == FillJoinKind.Tip))
            {
                FillSpan left = work[j.After], right = work[(j.After + 1) % work.Count];
                if (left.Applied != FillContinuity.G2 || right.Applied != FillContinuity.G2)
                    continue;
                if (!left.HasReference || !right.HasReference) continue;
                FillSample gg = left.Samples[left.Samples.Count - 1], bb = right.Samples[0];
                if (!gg.HasCurvature || !bb.HasCurvature) continue;
                // Qof evaluates the sample's L, M, N form along a direction split into its Tangent
                // and Inward components.
                double Qof(FillSample x, Vec3 dirn)
                {
                    double dc = dirn.Dot(x.Tangent), dd = dirn.Dot(x.Inward);
                    return x.L * dc * dc + 2 * x.M * dc * dd + x.N * dd * dd;
                }
                // Each side's form is taken along the other side's tangent and compared with the
                // other side's L, in both directions.
                double gap = Math.Abs(Qof(gg, bb.Tangent) - bb.L);
                double gap2 = Math.Abs(Qof(bb, gg.Tangent) - gg.L);
                double scale = Math.Max(Math.Max(Math.Abs(bb.L), Math.Abs(gg.L)),
                    Math.Max(Math.Abs(Qof(gg, bb.Tangent)), Math.Abs(Qof(bb, gg.Tangent))));
                // The larger gap is taken relative to the largest magnitude, floored at 0.01.
                // Values 2.0 and 2.3 with a gap of 0.3 give 13%; with a target of 10 the join is
                // listed.
                scale = Math.Max(scale, 0.01);
                double pct = 100 * Math.Max(gap, gap2) / scale;
                if (pct > o.CurvatureTargetPct)
                    overCurvature.Add((t.loop.JoinAt[j.After], pct));
            }

            // A corner or a tip eases G2 around it: less where both sides are curvature-matched
            // sources without a guide.
            foreach (FillJoin j in look.Joins.Where(j => j.Kind == FillJoinKind.Corner || j.Kind == FillJoinKind.Tip))
            {
                FillSpan left = work[j.After], right = work[(j.After + 1) % work.Count];
                bool matched = left.Applied == FillContinuity.G2 && right.Applied == FillContinuity.G2
                    && left.Reference != FillReference.Guide && right.Reference != FillReference.Guide;
                // The eased width is a share of the loop length: with CornerZone 0.02 and loop
                // length 4 it is 0.02 for matched sides and 0.04 otherwise.
                lay.G2Ease.Add((t.loop.JoinAt[j.After], o.CornerZone * t.loop.Length * (matched ? 0.25 : 0.5)));
            }

            // Every zone is also a place where curvature is not asked to match.
            foreach (var z in zones)
            {
                // A zone already present within 1e-09 keeps its measured percentage; otherwise it
                // is entered at 100%.
                if (!overCurvature.Any(g => Math.Abs(g.S - z.S) < 1e-09)) overCurvature.Add((z.S, 100.0));
            }

            // width keeps the first cap. The cap rises to MaxNRow only for free-count runs with no
            // Ev and no heavy-curvature option, and the trading tests below act only past width.
            int width = nCap;
            if (_onlyN == 0 && lay.Ev.Count == 0 && !o.NetHeavyCurvature && MaxNRow > nCap)
                nCap = MaxNRow;

            FillNetResult best = null; double bestScore = double.MaxValue, bestFit = 0;
            bool bestFits = false;
            double lastScore = double.MaxValue, lastFit = double.MaxValue;
            int attempt = 0;
            // Layouts with Ev start at no fewer than 14 points a side.
            int count = (_onlyN > 0) ? _onlyN : (lay.Ev.Count > 0 ? Math.Max(StartN, 14) : StartN);
            // The loop exits only through the break below; fold recovery lowers count by four so
            // the same count is solved again.
            for (; ; count += 4)
            {
                // started times this count, so the budget test can project the next one.
                double started = (_budget != null) ? _budget.Elapsed.TotalSeconds : 0.0;
                FillSolver.Step((_budget != null ? "second try, as several faces: " : "")
                    + (lay.F.Count > 1 ? $"solving {lay.F.Count} pieces, {count} × {count} each" : $"solving {count} × {count}"));
                var model = Build(lay, t.loop, work, count, zones, overCurvature, null, shape, out double fit);
                // The gap target is in metres and fit is in frame units, so it is divided by size.
                // With a 1e-5 m target and a size of 0.2, tol is FitShare × 5e-5.
                double tol = FitShare * o.GapTargetM / t.size;

                // Notes are copied so the notes of one try do not leak into another; Layout is
                // shared.
                var res = new FillNetResult { Layout = result.Layout, Notes = result.Notes.ToList(), N = count, SpeedBoost = lay.SpeedBoost };
                for (int i = 0; i < lay.F.Count; i++)
                {
                    var grid = new double[count, count, 3];
                    for (int ia = 0; ia < count; ia++) for (int ja = 0; ja < count; ja++)
                    {
                        // Map gives each face cell its index in the shared Pos list, so faces that
                        // meet at an edge read the same points.
                        Vec3 p = t.ToWorld(model.Pos[model.Map[i][ia, ja]]);
                        grid[ia, ja, 0] = p.X; grid[ia, ja, 1] = p.Y; grid[ia, ja, 2] = p.Z;
                    }
                    res.Patches.Add(NurbsSurface.FromControlPoints(grid, P, model.Knots, model.Knots));
                    res.ControlPoints.Add(grid);
                    // Every face uses the same knots, so overwriting res.Knots per face leaves one
                    // value.
                    res.Knots = model.Knots;
                }
                double measureFrom = Clock.Elapsed.TotalSeconds;
                // The stop tests below read res.Quality and res.Passed after this call.
                Measure(res, spans, t.loop, t.ToLocal, lay, t.size, zones, overCurvature, bent, o);
                Times["measure"] = (Times.TryGetValue("measure", out _) ? Times["measure"] : 0.0) + Clock.Elapsed.TotalSeconds - measureFrom;

                // When a piece folds back on more than FoldShare of its points, the same count is
                // solved again with a larger boost. This repeats until FoldBoostMax is reached or
                // time runs out, and the note is added only once.
                if (FoldRecovery && res.Quality.Any(q => q.FoldedBack > FoldShare * q.Points) && lay.SpeedBoost < FoldBoostMax && !OverBudget)
                {
                    lay.SpeedBoost *= FoldBoost;
                    if (!result.Notes.Any(x => x.StartsWith("The surface left"))) result.Notes.Add("The surface left an edge backwards at first (folded over the face): solved again holding its direction across the edge.");
                    count -= 4; continue;
                }
                // result always holds the latest try; best holds the lowest score seen.
                result = res;

                bool fits = fit <= tol; double score = ScoreOf(res, o);
                if (CountTrace) Console.WriteLine($"    count {count}: score {score:0.###}, {(res.Passed ? "met" : "missed")}, fit {fit * t.size * 1000000:0.##} µm{(fits ? "" : " (not fitted)")}, folded pieces {res.FoldedPieces}, speed boost {lay.SpeedBoost:0.#}, {all.Elapsed.TotalSeconds:0.0} s");
                // Lower scores win, and on a tie the earlier, smaller count stays.
                if (best == null || score < bestScore) { best = res; bestScore = score; bestFits = fits; bestFit = fit; }

                // Projects the next count from this one: with 20 s used, 4 s for this count and
                // NextCountTakes of 2, the projection is 28 s against the budget.
                bool budgetOut = _budget != null && _budget.Elapsed.TotalSeconds + NextCountTakes * (_budget.Elapsed.TotalSeconds - started) > _budgetSeconds;
                // Running out of time counts only while the try has not both fitted and passed,
                // and a larger count is still allowed.
                bool settled = (OverBudget || budgetOut) && !(fits && result.Passed) && !(count + 4 > nCap);
                // Time runs out later for a promising try. Its score must be below PromisingScore,
                // it must have improved enough on the last one, and the projected finish must stay
                // within LimitStretch of the budget.
                if (settled && attempt >= 1 && score < PromisingScore
                    && score < ((lay.Ev.Count == 0) ? RowGain : PromisingGain) * lastScore
                    && _budget.Elapsed.TotalSeconds + NextCountTakes * (_budget.Elapsed.TotalSeconds - started) <= LimitStretch * _budgetSeconds)
                    settled = false;
                bool giveUp = GiveUpAt > 0 && _budget != null && !(fits && result.Passed) && count + 4 <= nCap && attempt >= 1 && score > GiveUpAt && score < WeightG2Format8 && score > GiveUpUnless * lastScore;
                // The stall test stops when the fit is no longer shrinking enough between counts,
                // and a passing best is already good enough.
                bool stalled = FitStall > 0 && !fits && attempt >= 1 && fit > FitStall * lastFit && best.Passed && bestScore <= StallScore && !(count + 4 > nCap);
                bool tradingPlace = count >= width && nCap > width && attempt >= 1 && !(score < RowGain * lastScore);
                bool tradingCount = count >= width && nCap > width && result.Passed && score <= StallScore;
                // These are updated only after all the tests, so each test compares against the
                // previous count.
                lastScore = score; lastFit = fit; attempt++;
                if ((fits && result.Passed || count + 4 > nCap) || settled || giveUp || stalled || tradingPlace || tradingCount)
                {
                    // With KeepBest, an unfinished run returns the lowest-scoring try with its own
                    // fit, not the last one.
                    if (!(fits && result.Passed) && KeepBest) { result = best; fits = bestFits; fit = bestFit; }
                    if (settled) result.Notes.Add(BudgetNote);
                    if (giveUp && !settled) result.Notes.Add(FarNote);
                    if (fits) break;
                    // fit × size gives metres and × 1e6 gives µm: fit 2e-5 in a frame of size 0.5
                    // reads as 10 µm.
                    result.Notes.Add(stalled ? $"The boundary is followed within {fit * t.size * 1000000:0.##} µm (more control points bring it no nearer)."
                        : $"The boundary is followed within {fit * t.size * 1000000:0.##} µm (its pieces would need more control points than {(tradingPlace ? count : nCap)}).");
                    break;
                }
            }

            result.ShapeApplies = shaped;
            result.FollowedShape = shape.Points != null;
            // Flow is reported only for layouts without Ev.
            result.Flowed = _flow && lay.Ev.Count == 0;
            result.Seconds = all.Elapsed.TotalSeconds;
            return result;
        }

        /// <summary>A fill's layout solved at n control points a side; fitWorst is the worst fit of a boundary edge.</summary>
        private static Model Build(
            Layout lay, LoopData loop, List<FillSpan> spans, int n,
            List<(double S, double Deg)> zones, List<(double S, double Pct)> g2zones,
            NurbsSurface[] carried, (Vec3[] p, Vec3[] n) shape, out double fitWorst)
        {
            var t = new BuildScope { lay = lay, loop = loop };
            // The knots are graded when the layout has Ev, is Graded, or has kinks with GradeKinks
            // set.
            var full = new Model
            {
                Lay = t.lay,
                N = n,
                Knots = Knots(n, t.lay.Ev.Count > 0 || t.lay.Graded || (GradeKinks && t.lay.Kinks.Count > 0) ? Grading : 0),
                ShapeP = shape.p,
                ShapeN = shape.n
            };
            fitWorst = 0;

            // The control points, packed: corner points first, then edge interiors, then the faces.
            var at = new int[t.lay.V.Count];
            // In Free, -1 marks a fixed point and 0 marks a free one that is numbered later.
            // Vertex points come first, so at[i] is simply the running count.
            for (int i = 0; i < t.lay.V.Count; i++)
            {
                at[i] = full.Pos.Count;
                full.Pos.Add(t.lay.V[i].P);
                full.Free.Add(t.lay.V[i].Fixed ? -1 : 0);
            }
            // Each edge adds n-2 interior points starting at first[k]. Its two ends are the vertex
            // points already added.
            var first = new int[t.lay.E.Count];
            for (int k = 0; k < t.lay.E.Count; k++)
            {
                Edge e = t.lay.E[k];
                first[k] = full.Pos.Count;
                if (e.Path != null)
                {
                    List<Vec3> q = e.Path.ToList();
                    // The path's ends are snapped to the vertex points so the fitted curve meets
                    // the corners exactly.
                    q[0] = t.lay.V[e.A].P;
                    q[q.Count - 1] = t.lay.V[e.B].P;
                    Vec3? d1 = null, d2 = null;
                    if (e.OnLoop && EndTangents)
                    {
                        // End tangents are imposed only away from corners, where the loop
                        // direction is defined.
                        if (!t.AtCorner(e.S0)) d1 = t.loop.TangentAt(e.S0, true);
                        if (!t.AtCorner(e.S1)) d2 = t.loop.TangentAt(e.S1, false);
                    }
                    Vec3[] f = FitCurve(q, n, full.Knots, out double fitW, d1, d2,
                        (!e.OnLoop || e.PathT == null || e.PathT.Count != e.Path.Count) ? null : e.PathT, null, -1);
                    fitWorst = Math.Max(fitWorst, fitW);
                    if (FitTrace && e.OnLoop) Console.WriteLine($"    fit n {n}: loop {e.S0 / t.loop.Length:0.####} … {e.S1 / t.loop.Length:0.####} ({q.Count} points): {fitW:0.###e0} (normalised)");
                    // Fitted edge interiors are fixed; they are not solved again.
                    for (int i = 1; i < n - 1; i++) { full.Pos.Add(f[i]); full.Free.Add(-1); }
                }
                else
                {
                    Vec3 a = t.lay.V[e.A].P, b = t.lay.V[e.B].P;
                    // A pathless edge starts as a straight line with free interior points: n = 5
                    // puts them at 1/4, 1/2 and 3/4 from A to B.
                    for (int i = 1; i < n - 1; i++) { full.Pos.Add(a + (b - a) * ((double)i / (n - 1))); full.Free.Add(0); }
                }
            }
            var inner = new int[t.lay.F.Count];
            for (int y = 0; y < t.lay.F.Count; y++)
            {
                inner[y] = full.Pos.Count;
                Vec3[] corners = t.lay.F[y].V.Select(t.PointOf).ToArray();
                for (int i = 1; i < n - 1; i++)
                    for (int j = 1; j < n - 1; j++)
                    {
                        double u = (double)i / (n - 1), v = (double)j / (n - 1);
                        // Face interiors start bilinear between corners 0 at (0,0), 1 at (1,0), 2
                        // at (1,1) and 3 at (0,1). With n = 5 and one face, 4 vertices, 4 edges ×
                        // 3 and 9 interior points make 25 = n².
                        full.Pos.Add(corners[0] * ((1 - u) * (1 - v)) + corners[1] * (u * (1 - v)) + corners[2] * (u * v) + corners[3] * ((1 - u) * v));
                        full.Free.Add(0);
                    }
            }
            full.VertexPoint = at;
            full.EdgeFirst = first;
            int unknown = 0;
            // Free markers are renumbered 0, 1, 2… in list order, so unknown k occupies x[3k] to
            // x[3k+2].
            for (int i = 0; i < full.Free.Count; i++) if (full.Free[i] >= 0) full.Free[i] = unknown++;
            full.Unknowns = unknown;

            // The control grid of each face.
            full.Map = new int[t.lay.F.Count][,];
            for (int i = 0; i < t.lay.F.Count; i++)
            {
                full.Map[i] = new int[n, n];
                for (int a1 = 0; a1 < n; a1++) for (int b1 = 0; b1 < n; b1++)
                    full.Map[i][a1, b1] = LocalToGlobal(full, at, first, inner[i], t.lay.F[i], a1, b1);
            }

            foreach (Quad q2 in t.lay.F)
            {
                // A and B average the opposite side lengths; the 1e-6 floor keeps them positive
                // for degenerate sides.
                q2.A = Math.Max(1e-6, (t.SideLength(q2, 0) + t.SideLength(q2, 2)) / 2);
                q2.B = Math.Max(1e-6, (t.SideLength(q2, 1) + t.SideLength(q2, 3)) / 2);
                for (int j = 0; j < 4; j++) q2.Len[j] = Math.Max(1e-6, t.SideLength(q2, j));
            }

            // inW is the first knot span and outT the last; they scale the distance from a corner
            // point to its neighbour into a speed.
            double inW = full.Knots[P + 1], outT = 1 - full.Knots[n - 1];
            {
                for (int i = 0; i < t.lay.F.Count; i++)
                {
                    Quad q2 = t.lay.F[i];
                    int[,] control = full.Map[i];
                    for (int ei = 0; ei < 4; ei++)
                    {
                        // Corner ei sits at row and col of the face grid: 0 at (0,0), 1 at
                        // (n-1,0), 2 at (n-1,n-1), 3 at (0,n-1). The neighbours one step inward
                        // give the two directions.
                        int row = (ei == 1 || ei == 2) ? n - 1 : 0;
                        int col = (ei >= 2) ? n - 1 : 0;
                        int along = (ei < 2) ? 0 : 2;
                        int themBits = ei == 0 || ei == 3 ? 3 : 1;
                        int u = (row == 0) ? 1 : n - 2, v = (col == 0) ? 1 : n - 2;
                        // A speed is recorded only along a side whose edge lies on the boundary
                        // loop.
                        if (t.lay.E[q2.E[along]].OnLoop) q2.CornerSpeed[ei, 0] = P / ((row == 0) ? inW : outT) * (full.Pos[control[u, col]] - full.Pos[control[row, col]]).Length;
                        if (t.lay.E[q2.E[themBits]].OnLoop) q2.CornerSpeed[ei, 1] = P / ((col == 0) ? inW : outT) * (full.Pos[control[row, v]] - full.Pos[control[row, col]]).Length;
                    }
                }

                // With every point fixed there is nothing to solve.
                if (unknown == 0) return full;

                double[][,] w = Gram(full.Knots, n);
                // More passes are run for Ev or kinks, for the round shape, for flow, and for G2
                // spans carrying curvature. When surfaces are carried in, Ev needs one pass fewer.
                int pass = t.lay.Ev.Count > 0 || t.lay.Kinks.Count > 0 ? (carried != null ? Math.Max(1, EvPasses - 1) : EvPasses) : 1;
                if (full.ShapeP != null) pass = Math.Max(pass, 1 + ShapePasses);
                if (_flow && t.lay.Ev.Count == 0 && !FlowSidesGiven(full, t.lay)) pass = Math.Max(pass, 3);
                if (spans.Any(sp => sp.Applied == FillContinuity.G2 && sp.Samples.Any(x => x.HasCurvature))) pass = Math.Max(pass, 1 + G2Passes);

                // After each solve the pieces are rebuilt, so each later pass is assembled against
                // the previous pass's result.
                NurbsSurface[] live = carried;   // the surface whose curvature G2 is referenced to (the carried one)
                Factor saved = null;
                // With G2RowAcross, G2 runs may take extra passes up to 1 + G2MaxPasses, ending
                // early once the residual settles.
                int passPair = spans.Any(sp => sp.Applied == FillContinuity.G2 && sp.Samples.Any(x => x.HasCurvature)) && G2RowAcross ? Math.Max(pass, 1 + G2MaxPasses) : pass;
                double bestR = double.MaxValue; Vec3[] bestPos = null;
                for (int pp = 0; pp < passPair; pp++)
                {
                    // Reset before each Assemble, because the settle test reads what that call
                    // leaves in it.
                    full.G2Resid = 0;
                    var factor = Assemble(full, t.lay, t.loop, spans, zones, g2zones, w, live);
                    if (pp >= pass && full.G2Resid <= G2SettledPct) break;
                    // The positions stored are the ones that produced this residual, before this
                    // pass's solve changes them.
                    if (pp >= pass - 1 && passPair > pass && full.G2Resid < bestR) { bestR = full.G2Resid; bestPos = full.Pos.ToArray(); }
                    _mark = Clock.Elapsed.TotalSeconds;
                    double[] x = null;
                    // From the third pass the saved factorisation and the current unknowns are
                    // handed to Pcg. If it returns null, a fresh factorisation is made.
                    if (saved != null && pp >= 2)
                    {
                        double p8 = Clock.Elapsed.TotalSeconds;
                        x = Pcg(factor, saved, Current(full), out int fsteps);
                        Times["pcg"] = (Times.TryGetValue("pcg", out _) ? Times["pcg"] : 0) + Clock.Elapsed.TotalSeconds - p8;
                        Times["pcg steps"] = (Times.TryGetValue("pcg steps", out _) ? Times["pcg steps"] : 0) + fsteps;
                    }
                    if (x == null) { saved = new Factor(factor, full.Unknowns); x = saved.Solve(factor.B); Times["factored"] = (Times.TryGetValue("factored", out _) ? Times["factored"] : 0) + 1; }
                    Times["solve"] = (Times.TryGetValue("solve", out _) ? Times["solve"] : 0) + Clock.Elapsed.TotalSeconds - _mark;
                    // Only free points are written back; fixed points keep their packed positions.
                    for (int i = 0; i < full.Pos.Count; i++)
                        if (full.Free[i] >= 0) full.Pos[i] = new Vec3(x[3 * full.Free[i]], x[3 * full.Free[i] + 1], x[3 * full.Free[i] + 2]);
                    live = Pieces(full);
                    // After the last extra pass the residual is measured once more. If it ended
                    // worse than the best seen, the best positions are restored.
                    if (pp == passPair - 1 && passPair > pass && bestPos != null)
                    { full.G2Resid = 0; Assemble(full, t.lay, t.loop, spans, zones, g2zones, w, live); if (full.G2Resid > bestR) for (int i = 0; i < full.Pos.Count; i++) full.Pos[i] = bestPos[i]; }
                }
                    return full;
            }
        }

        /// <summary>
        /// Gathers the free positions into the same three-per-unknown order the solve writes back,
        /// for use as Pcg's starting point.
        /// </summary>
        private static double[] Current(Model m)
        {
            var x = new double[3 * m.Unknowns];
            for (int i = 0; i < m.Pos.Count; i++)
            {
                int k = m.Free[i];
                if (k >= 0) { x[3 * k] = m.Pos[i].X; x[3 * k + 1] = m.Pos[i].Y; x[3 * k + 2] = m.Pos[i].Z; }
            }
            return x;
        }
    }
}
