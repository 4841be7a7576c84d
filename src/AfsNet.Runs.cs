/*
 * The pieces filler's run over control-point counts, the Afs twin of FillNet.SolveAs: the
 * boundary is moved into a frame centred on its box and scaled by its diagonal, refused where the
 * net cannot fill it, laid out, and solved at counts rising by four until it fits and passes or
 * the stop tests end it; the best try is kept. Frame holds the frame and the join stations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public static partial class AfsNet
    {
        /// <summary>
        /// Returns either a result with only Refused set, or the chosen solved result carrying its
        /// notes, timing and shape flags; plain skips the round-shape search but still reports
        /// whether it would apply.
        /// </summary>
        private static AfsNetResult SolveAs(
            IList<AfsSpan> spans, AfsOptions o,
            IList<AfsConstraint> curves, bool plain = false)
        {
            // The centre, size and loop of t are filled in below before any of its conversions are
            // used.
            var t = new Frame();
            // When _onlyN is positive it is both the starting count and the cap, so with N = 8 the
            // loop solves 8 × 8 once and then stops, because 8 + 4 > 8.
            int nCap = (_onlyN > 0) ? _onlyN : MaxN;
            var all = Stopwatch.StartNew();

            var result = new AfsNetResult();
            // The checks run before any geometry is touched, so a refused result carries no
            // layout, patches or notes.
            if (spans.Any(sp => sp.Loop != 0)) { result.Refused = "a ring (two loops)"; return result; }
            if (spans.Any(sp => sp.Applied == AfsContinuity.Free || sp.Reference == AfsReference.Mirror))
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
            var look = AfsLook.Look(spans, curves);

            var lay = new Layout();
            // The boost starts at 1 unless overridden; fold recovery below multiplies it between
            // tries.
            lay.SpeedBoost = (_boost > 0) ? _boost : 1.0;
            lay.Rough = look.Joins.Where(j => j.Kind != AfsJoinKind.Smooth).Select(t.RoughS).ToList();
            lay.DipsAt = look.Joins.Where(j => j.Kind == AfsJoinKind.Dip).Select(t.DipS).ToList();
            // Only sharp joins lying mostly within the surface count as in-plane: 10° in the
            // surface against 4° out of it qualifies, but 10° against 6° does not.
            lay.InPlane = look.Joins.Where(j => j.Kind != AfsJoinKind.Smooth
                && j.Kind != AfsJoinKind.Dip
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
            var shaped = FollowShape && !lay.Arms && lay.Ev.Count > 0 && AfsShape.Applies(spans);
            if (shaped && !plain)
            {
                double ts = Clock.Elapsed.TotalSeconds;
                // Once per run of fills: the shape is found for a face list and kept for it.
                if (!ReferenceEquals(_shapeFor, spans)) { _shapeFound = AfsShape.Find(spans, AfsSolver.ShapeVertices); _shapeFor = spans; }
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
                .Where(j => j.Kind != AfsJoinKind.Dip && j.FacesApartDeg > 2.0)
                .Select(t.ZoneAt).ToList();
            // Sharp joins that turn by at least the smooth limit are bent places; fixed ends of
            // interior edges are added to them in the loop below.
            var bent = look.Joins
                .Where(j => j.Kind != AfsJoinKind.Smooth && j.TurnDeg >= AfsLook.SmoothDeg)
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
                    AfsSample site = t.loop.Near(v.S, out int sp);
                    AfsSpan spn = work[sp];
                    // Spans with no reference surface, or with contact or free continuity, have no
                    // direction to compare against.
                    if (!spn.HasReference || spn.Applied == AfsContinuity.G0 || spn.Applied == AfsContinuity.Free) continue;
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
            foreach (AfsJoin j in look.Joins.Where(j => j.Kind == AfsJoinKind.Corner || j.Kind == AfsJoinKind.Tip))
            {
                AfsSpan left = work[j.After], right = work[(j.After + 1) % work.Count];
                if (left.Applied != AfsContinuity.G2 || right.Applied != AfsContinuity.G2)
                    continue;
                if (!left.HasReference || !right.HasReference) continue;
                AfsSample gg = left.Samples[left.Samples.Count - 1], bb = right.Samples[0];
                if (!gg.HasCurvature || !bb.HasCurvature) continue;
                // Qof evaluates the sample's L, M, N form along a direction split into its Tangent
                // and Inward components.
                double Qof(AfsSample x, Vec3 dirn)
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
            foreach (AfsJoin j in look.Joins.Where(j => j.Kind == AfsJoinKind.Corner || j.Kind == AfsJoinKind.Tip))
            {
                AfsSpan left = work[j.After], right = work[(j.After + 1) % work.Count];
                bool matched = left.Applied == AfsContinuity.G2 && right.Applied == AfsContinuity.G2
                    && left.Reference != AfsReference.Guide && right.Reference != AfsReference.Guide;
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
            if (_onlyN == 0 && lay.Ev.Count == 0 && _g2w == 0 && MaxNRow > nCap)
                nCap = MaxNRow;

            AfsNetResult best = null; double bestScore = double.MaxValue, bestFit = 0;
            bool bestFits = false;
            double lastScore = double.MaxValue, lastFit = double.MaxValue;
            int attempt = 0;
            // Layouts with Ev start at no fewer than 14 points a side.
            int count = (_onlyN > 0) ? _onlyN : (lay.Ev.Count > 0 ? Math.Max(StartN, 14) : StartN);
            // The loop exits only through the break below; fold recovery lowers count by four so
            // the same count is solved again.
            for (; ; count += 4)
            {
                AfsSolver.Step((lay.F.Count > 1 ? $"solving {lay.F.Count} pieces, {count} × {count} each" : $"solving {count} × {count}"));
                var model = Build(lay, t.loop, work, count, zones, overCurvature, null, shape, out double fit);
                // The gap target is in metres and fit is in frame units, so it is divided by size.
                // With a 1e-5 m target and a size of 0.2, tol is FitShare × 5e-5.
                double tol = FitShare * o.GapTargetM / t.size;

                // Notes are copied so the notes of one try do not leak into another; Layout is
                // shared.
                var res = new AfsNetResult { Layout = result.Layout, Notes = result.Notes.ToList(), N = count, SpeedBoost = lay.SpeedBoost };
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
                if (FoldRecovery && res.Quality.Any(q => q.FoldedBack > FoldShare * q.Points) && lay.SpeedBoost < FoldBoostMax)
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

                bool giveUp = GiveUpAt > 0 && GiveUpAlways && !(fits && result.Passed) && count + 4 <= nCap && attempt >= 1 && score > GiveUpAt && score < WeightG2Format8 && score > GiveUpUnless * lastScore;
                // The stall test stops when the fit is no longer shrinking enough between counts,
                // and a passing best is already good enough.
                bool stalled = FitStall > 0 && !fits && attempt >= 1 && fit > FitStall * lastFit && best.Passed && bestScore <= StallScore && !(count + 4 > nCap);
                bool tradingPlace = count >= width && nCap > width && attempt >= 1 && !(score < RowGain * lastScore);
                bool tradingCount = count >= width && nCap > width && result.Passed && score <= StallScore;
                // These are updated only after all the tests, so each test compares against the
                // previous count.
                lastScore = score; lastFit = fit; attempt++;
                if ((fits && result.Passed || count + 4 > nCap) || giveUp || stalled || tradingPlace || tradingCount)
                {
                    // With KeepBest, an unfinished run returns the lowest-scoring try with its own
                    // fit, not the last one.
                    if (!(fits && result.Passed) && KeepBest) { result = best; fits = bestFits; fit = bestFit; }
                    if (giveUp) result.Notes.Add(FarNote);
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

        /// <summary>SolveAs's frame: points are solved about centre, in units of size.</summary>
        sealed class Frame
        {
            public Vec3 centre;
            public double size;
            public LoopData loop;

            public Vec3 ToLocal(Vec3 p) => (p - centre) / size;
            public Vec3 ToWorld(Vec3 p) => centre + p * size;

            /// <summary>The span in the frame: points moved and scaled, curvatures scaled the other way.</summary>
            public AfsSpan LocalSpan(AfsSpan sp)
            {
                var c = sp.With(sp.Continuity);
                c.Samples = sp.Samples.Select(x => { var y = x; y.Point = ToLocal(x.Point); y.L *= size; y.M *= size; y.N *= size; return y; }).ToList();
                return c;
            }

            public AfsConstraint LocalCurve(AfsConstraint k) =>
                new AfsConstraint { Name = k.Name, Points = k.Points.Select(ToLocal).ToList(), Profile = k.Profile };

            /// <summary>The arc station of a join: where span After ends.</summary>
            private double S(AfsJoin j) => loop.JoinAt[j.After];
            public double RoughS(AfsJoin j) => S(j);
            public double DipS(AfsJoin j) => S(j);
            public double InPlaneS(AfsJoin j) => S(j);
            public double BentS(AfsJoin j) => S(j);
            public (double S, double Deg) ZoneAt(AfsJoin j) => (S(j), j.FacesApartDeg);
        }

        /// <summary>The parameters a side's curvature is read at: on the side, kept 1e-3 inside the patch.</summary>
        private static (double, double) CurvatureUv(int side, double t)
        {
            var (u, v) = UvOf(side, t);
            return (Math.Max(1e-3, Math.Min(1 - 1e-3, u)), Math.Max(1e-3, Math.Min(1 - 1e-3, v)));
        }

        /// <summary>
        /// EnergyTruePiece's state: the reference surface whose metric measures the bending, the
        /// knots and count a side, the Gauss rule, the knot cells and a block per cell.
        /// </summary>
        private sealed class BendingCells
        {
            public NurbsSurface reference;
            public int n;
            public double[] kn;
            public int K, mm;
            public double[] gx, gw;
            public List<(int, int)> cells;
            public double[][] blocks;

            /// <summary>
            /// Cell ci's block: the bending energy ∫ g^ik g^jl S_ij·S_kl dA between its K×K
            /// controls, by the Gauss rule, with the metric g and area of the reference surface.
            /// </summary>
            internal void CellBending(int ci)
            {
                var (c, d) = cells[ci];
                var blk = new double[mm * mm];
                double hu = (kn[c + 1] - kn[c]) / 2, hv = (kn[d + 1] - kn[d]) / 2;
                double mu = (kn[c + 1] + kn[c]) / 2, mv = (kn[d + 1] + kn[d]) / 2;
                var h = new double[mm, 3];
                for (int gi = 0; gi < gx.Length; gi++)
                    for (int gj = 0; gj < gx.Length; gj++)
                    {
                        double u = mu + hu * gx[gi], v = mv + hv * gx[gj];
                        var bu = BsplineLsq.BasisDerivs(kn, c, P, u, 2);
                        var bv = BsplineLsq.BasisDerivs(kn, d, P, v, 2);
                        reference.Derivatives(u, v, out Vec3 su, out Vec3 sv);
                        double E = su.Dot(su), F = su.Dot(sv), G = sv.Dot(sv), det = E * G - F * F;
                        if (!(det > 1e-24)) continue;
                        // The inverse metric, and the area element times the Gauss weight.
                        double g11 = G / det, g12 = -F / det, g22 = E / det;
                        double w = gw[gi] * gw[gj] * hu * hv * Math.Sqrt(det);
                        for (int a = 0; a < mm; a++)
                        {
                            int i = a % K, j = a / K;
                            h[a, 0] = bu[2, i] * bv[0, j];
                            h[a, 1] = bu[1, i] * bv[1, j];
                            h[a, 2] = bu[0, i] * bv[2, j];
                        }
                        for (int a = 0; a < mm; a++)
                        {
                            // g^ik g^jl H_ij, the second derivatives raised by the metric.
                            double r11 = g11 * g11 * h[a, 0] + 2 * g11 * g12 * h[a, 1] + g12 * g12 * h[a, 2];
                            double r12 = g11 * g12 * h[a, 0] + (g11 * g22 + g12 * g12) * h[a, 1] + g12 * g22 * h[a, 2];
                            double r22 = g12 * g12 * h[a, 0] + 2 * g12 * g22 * h[a, 1] + g22 * g22 * h[a, 2];
                            for (int b = 0; b < mm; b++)
                                blk[a * mm + b] += w * (r11 * h[b, 0] + 2 * r12 * h[b, 1] + r22 * h[b, 2]);
                        }
                    }
                blocks[ci] = blk;
            }
        }
    }
}
