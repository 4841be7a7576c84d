/*
 * Part of FillNet that holds the public Solve entry point together with the numeric helpers its
 * solver uses. Solve stores its per-call settings (time budget, onlyN, boost, curvature weight,
 * flow) in static fields, which the rest of the class reads during the call; a finally block
 * always resets them. SolveBoth runs a shape-following solve first and may replace it with a plain
 * solve, judging the two with ScoreOf. The helpers map quad-local nodes to global point indices,
 * build side-derivative weights, and add weighted rows to a normal-equation system, with fixed
 * points moved to the right-hand side. The remaining helpers are test printouts, Catmull-Rom
 * refinement, polyline distance, a dense Cholesky solve and B-spline Gram matrices.
 */
using System;
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    public static partial class FillNet
    {
        /// <summary>
        /// Only true during a Solve call that was given a positive budget, because _budget is null
        /// otherwise and is cleared again in Solve's finally block.
        /// </summary>
        static bool OverBudget => _budget != null && _budget.Elapsed.TotalSeconds > _budgetSeconds;

        /// <summary>The planned layout of the net, written out.</summary>
        internal static string LayoutForTest(IList<FillSpan> spans, IList<FillConstraint> curves = null)
        {
            var L = Flatten(spans);
            var look = FillLook.Look(spans, curves);
            var lay = new Layout();
            // Plan fills lay in place and returns null on success, or the reason for refusing.
            string now = Plan(spans, L, look, curves, lay);
            if (now != null) return "refused: " + now;
            // Lengths are multiplied by 1000 for printing in mm, and fit errors by 1e6 for
            // printing in um.
            var sb = new System.Text.StringBuilder($"loop {L.Length * 1000:0.###} mm, {L.S.Count} samples; {lay.Words}"
                + System.Environment.NewLine);
            for (int i = 0; i < lay.V.Count; i++)
                sb.AppendLine($"  v{i} {(lay.V[i].Fixed ? "fixed" : "free")} s {lay.V[i].S * 1000:0.###} at ({lay.V[i].P.X * 1000:0.###}, {lay.V[i].P.Y * 1000:0.###}, {lay.V[i].P.Z * 1000:0.###})");
            for (int i = 0; i < lay.E.Count; i++)
            {
                var e = lay.E[i];
                double fit = double.NaN;
                // Each edge path is fitted with 10 control points on uniform knots; an edge
                // without a path prints "-" and leaves fit as NaN.
                if (e.Path != null) FitCurve(e.Path, 10, BsplineLsq.UniformKnots(10, P), out fit, null, null, null, null, -1);
                sb.AppendLine($"  e{i} v{e.A} → v{e.B} {(e.OnLoop ? $"loop {e.S0 * 1000:0.###} … {e.S1 * 1000:0.###}" : "inner")} path {(e.Path == null ? "-" : $"{e.Path.Count} pts, {PathLength(e.Path) * 1000:0.###} mm, fit@10 {fit * 1e6:0.###} um")} faces {e.Faces.Count}");
            }
            return sb.ToString();
        }

        /// <summary>A path's fit error with n control points.</summary>
        internal static double FitErrorForTest(List<Vec3> path, int n)
        {
            FitCurve(path, n, BsplineLsq.UniformKnots(n, P), out double err, null, null, null, null, -1);
            return err;
        }

        /// <summary>
        /// Inserts a point between each pair of neighbours, at the parameter midpoint of the
        /// centripetal Catmull-Rom segment through them; the original points stay.
        /// </summary>
        static List<Vec3> Refined(List<Vec3> p)
        {
            // Centripetal step: the square root of the chord length. The 1e-15 floor keeps
            // coincident points from giving a zero step, which would make the divisions below
            // divide by zero.
            double Kt(Vec3 a, Vec3 b) => Math.Sqrt(Math.Max((b - a).Length, 1e-15));
            // The output holds 2n-1 points for n inputs. A single point comes back alone, and an
            // empty list throws at p[0].
            var q = new List<Vec3>{p[0]};
            for (int k = 0; k + 1 < p.Count; k++)
            {
                // At either end the missing neighbour is reflected through the end point, for
                // example p[0]*2 - p[1].
                Vec3 da = k > 0 ? p[k - 1] : p[k] * 2 - p[k + 1], p0 = p[k], p1 = p[k + 1];
                Vec3 dd = k + 2 < p.Count ? p[k + 2] : p[k + 1] * 2 - p[k];
                double ta = 0, t0 = ta + Kt(da, p0), t1 = t0 + Kt(p0, p1), td = t1 + Kt(p1, dd);
                // The segment from p0 to p1 spans t0..t1, so m is its parameter midpoint and not
                // its chord midpoint.
                double m = (t0 + t1) / 2;
                // Barry-Goldman pyramid. For the evenly spaced points x = 0, 1, 2 the reflected
                // neighbour is -1 and every step is 1, so a1 = a2 = a3 = 0.5 and the inserted
                // point is 0.5.
                Vec3 a1 = da * ((t0 - m) / (t0 - ta)) + p0 * ((m - ta) / (t0 - ta));
                Vec3 a2 = p0 * ((t1 - m) / (t1 - t0)) + p1 * ((m - t0) / (t1 - t0));
                Vec3 a3 = p1 * ((td - m) / (td - t1)) + dd * ((m - t1) / (td - t1));
                Vec3 b1 = a1 * ((t1 - m) / (t1 - ta)) + a2 * ((m - ta) / (t1 - ta));
                Vec3 b2 = a2 * ((td - m) / (td - t0)) + a3 * ((m - t0) / (td - t0));
                q.Add(b1 * ((t1 - m) / (t1 - t0)) + b2 * ((m - t0) / (t1 - t0)));
                q.Add(p1);
            }
            return q;
        }

        /// <summary>Smallest distance from a point to a polyline, segment by segment.</summary>
        static double DistanceToPolyline(List<Vec3> pts, Vec3 p)
        {
            // With fewer than two points there is no segment, and MaxValue is returned.
            double best = double.MaxValue;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var a = pts[i];
                var d = pts[i + 1] - a;
                double len2 = d.Dot(d);
                // Projection onto the segment, clamped to its ends. A zero-length segment falls
                // back to its start point.
                double t = len2 > 0 ? Math.Max(0, Math.Min(1, (p - a).Dot(d) / len2)) : 0;
                best = Math.Min(best, (a + d * t - p).Length);
            }
            return best;
        }

        /// <summary>
        /// Dense Cholesky solve of a small symmetric positive-definite system.  A floor on the
        /// pivots guards the degenerate case.
        /// </summary>
        static double[] Dense(double[,] A, double[] b)
        {
            int n = b.Length;
            var L = new double[n, n];
            // Reads only the lower triangle of A (j <= i), so A's upper triangle is never used.
            // Factors A into L Lᵀ.
            for (int i = 0; i < n; i++)
                for (int j = 0; j <= i; j++)
                {
                    double s = A[i, j];
                    for (int m = 0; m < j; m++) s -= L[i, m] * L[j, m];
                    // The 1e-300 floor keeps Math.Sqrt from giving NaN on a zero or negative
                    // pivot. Such a pivot instead yields very large values in the result.
                    L[i, j] = i == j ? Math.Sqrt(Math.Max(s, 1e-300)) : s / L[j, j];
                }
            var y = new double[n];
            // Forward substitution for L y = b.
            for (int i = 0; i < n; i++)
            {
                double s = b[i];
                for (int m = 0; m < i; m++) s -= L[i, m] * y[m];
                y[i] = s / L[i, i];
            }
            var x = new double[n];
            // Back substitution for Lᵀ x = y; Lᵀ's entries are read from L as L[m, i].
            for (int i = n - 1; i >= 0; i--)
            {
                double s = y[i];
                for (int m = i + 1; m < n; m++) s -= L[m, i] * x[m];
                x[i] = s / L[i, i];
            }
            return x;
        }

        /// <summary>
        /// The Gram matrices of the basis functions and of their first and second derivatives,
        /// integrated span by span with 6-point Gauss; empty spans are skipped.
        /// </summary>
        static double[][,] Gram(double[] knots, int n)
        {
            var gg = new[] { -0.9324695142, -0.6612093865, -0.2386191861, 0.2386191861, 0.6612093865, 0.9324695142 };
            var gw = new[] { 0.1713244924, 0.360761573, 0.4679139346, 0.4679139346, 0.360761573, 0.1713244924 };
            var r = new[] { new double[n, n], new double[n, n], new double[n, n] };
            // Span j covers knots[j]..knots[j+1], and its nonzero basis functions are indices j-P
            // through j.
            for (int j = P; j < n; j++)
            {
                double a = knots[j], b = knots[j + 1];
                if (b <= a) continue;
                for (int q = 0; q < 6; q++)
                {
                    // Maps a Gauss node from [-1, 1] onto [a, b]; the half-width (b-a)/2 scales
                    // the weight.
                    double t = (a + b) / 2 + (b - a) / 2 * gg[q], w = (b - a) / 2 * gw[q];
                    var B = BsplineLsq.BasisDerivs(knots, j, P, t, 2);
                    // Row k of B holds derivative k, so r[0] collects value products, r[1]
                    // first-derivative products and r[2] second-derivative products.
                    for (int k = 0; k < 3; k++)
                        for (int l = 0; l <= P; l++)
                            for (int m = 0; m <= P; m++)
                                r[k][j - P + l, j - P + m] += w * B[k, l] * B[k, m];
                }
            }
            return r;
        }

        /// <summary>
        /// Global point index for local node (i, j) of a quad.  Corners take the shared
        /// vertex's index, the four edges take the edge's block (reversed where the quad runs
        /// the edge backwards), and the (N-2)^2 interior nodes take the quad's own block.
        /// </summary>
        static int LocalToGlobal(FillNet.Model m, int[] vertexPoint, int[] edgeFirst, int faceFirst, FillNet.Quad f, int i, int j)
        {
            int n = m.N;
            // Corners run V[0] (0,0), V[1] (n-1,0), V[2] (n-1,n-1), V[3] (0,n-1). The edges
            // between them run along increasing i, increasing j, decreasing i and decreasing j.
            if (i == 0 && j == 0) return vertexPoint[f.V[0]];
            if (i == n - 1 && j == 0) return vertexPoint[f.V[1]];
            if (i == n - 1 && j == n - 1) return vertexPoint[f.V[2]];
            if (i == 0 && j == n - 1) return vertexPoint[f.V[3]];
            int e = -1, k2 = 0;
            // Each edge has n-2 inner nodes, so k2 runs from 0 to n-3. For n = 5 the node (4,1)
            // lies on edge 1 with k2 = 0, and becomes offset 2 when that edge is reversed.
            if (j == 0) { e = 0; k2 = i - 1; } else if (i == n - 1) { e = 1; k2 = j - 1; }
            else if (j == n - 1) { e = 2; k2 = n - 2 - i; } else if (i == 0) { e = 3; k2 = n - 2 - j; }
            if (e >= 0)
            {
                int s = f.E[e];
                int off = f.Rev[e] ? (n - 3) - k2 : k2;
                return edgeFirst[s] + off;
            }
            // Interior nodes are row-major in i. For n = 5 the node (2,3) maps to faceFirst + 1*3
            // + 2 = faceFirst + 5.
            return faceFirst + (i - 1) * (n - 2) + (j - 1);
        }

        /// <summary>
        /// AcrossMade's weights, cached per side, parameter (rounded to 1e-12) and derivative order.
        /// </summary>
        static (int, int, double)[] Across(FillNet.Model m, int side, double t, int d)
        {
            // Rounding t to 1e-12 lets parameters that differ only by round-off share one cache
            // entry on the model.
            var key = (side, (long)Math.Round(t * 1e12), d);
            // A hit returns the stored array itself, so any change a caller makes to it would show
            // up on later hits.
            if (m.AcrossCache.TryGetValue(key, out var hit)) return hit;
            var val = AcrossMade(m, side, t, d).ToArray();
            m.AcrossCache[key] = val;
            return val;
        }

        /// <summary>
        /// Control-point weights of the mixed derivative (order da along a side, de across it)
        /// at parameter t on that side.
        /// </summary>
        static List<(int, int, double)> Mixed(FillNet.Model m, int side, double t, int da, int de)
        {
            int n = m.N;
            var list = new List<(int, int, double)>();
            // Sides 2 and 3 run their parameter backwards (along = 1 - t), so odd
            // along-derivatives flip sign there. Sides 1 and 2 sit at parameter 1, so odd
            // across-derivatives flip sign there and point into the patch.
            double sa = ((side == 1 || side == 2) && de % 2 == 1 ? -1 : 1) * ((side == 2 || side == 3) && da % 2 == 1 ? -1 : 1);
            double along = side == 0 || side == 1 ? t : 1 - t;
            double pos = side == 0 || side == 3 ? 0 : 1;
            var (a0, A) = Basis(m.Knots, n, along, da);
            var (p0, Pm) = Basis(m.Knots, n, pos, de);
            for (int p = 0; p <= P; p++)
                for (int q = 0; q <= P; q++)
                {
                    double w = sa * A[da, p] * Pm[de, q];
                    if (w != 0)
                    {
                        int ia = a0 + p, ip = p0 + q;
                        // On sides 0 and 2 the along index comes first in the pair, and on sides 1
                        // and 3 it comes second. The pair is therefore always in the same index
                        // order whatever the side.
                        if (side == 0 || side == 2) list.Add((ia, ip, w)); else list.Add((ip, ia, w));
                    }
                }
            return list;
        }

        /// <summary>
        /// Mixed with no along-derivative: only the value basis is used along the side, so only the
        /// across sign can flip. Its result is what Across caches.
        /// </summary>
        static List<(int, int, double)> AcrossMade(FillNet.Model m, int side, double t, int d)
        {
            int n = m.N;
            var list = new List<(int, int, double)>();
            double sa = (side == 1 || side == 2) && d % 2 == 1 ? -1 : 1;
            double along = side == 0 || side == 1 ? t : 1 - t;
            double pos = side == 0 || side == 3 ? 0 : 1;
            var (c0, C) = Basis(m.Knots, n, along, 0);
            var (q0, Qm) = Basis(m.Knots, n, pos, d);
            for (int p = 0; p <= P; p++)
                for (int q = 0; q <= P; q++)
                {
                    double w = sa * C[0, p] * Qm[d, q];
                    if (w != 0)
                    {
                        int ic = c0 + p, iq = q0 + q;
                        if (side == 0 || side == 2) list.Add((ic, iq, w));
                        else list.Add((iq, ic, w));
                    }
                }
            return list;
        }

        /// <summary>
        /// Adds one weighted scalar row to the normal equations: terms on fixed points move to
        /// the right-hand side, terms on free coordinates add lower-triangle entries.
        /// </summary>
        static void Row(FillNet.Model m, FillNet.Sys sys, List<FillNet.Term> terms, double rhs, double w)
        {
            var nz = new List<(int, double)>();
            // Terms on fixed points (Free < 0) are folded into rhs first. The accumulation loop
            // below needs the final rhs, which is why the two loops are separate.
            foreach (var t in terms)
            {
                var g = t.G; var v = m.Pos[g]; int f = m.Free[g];
                if (f < 0) rhs -= t.C.X * v.X + t.C.Y * v.Y + t.C.Z * v.Z;
                else
                {
                    // Free point f owns unknowns 3f, 3f+1 and 3f+2, one for each coordinate; zero
                    // coefficients are left out of the row.
                    if (t.C.X != 0) nz.Add((3 * f, t.C.X));
                    if (t.C.Y != 0) nz.Add((3 * f + 1, t.C.Y));
                    if (t.C.Z != 0) nz.Add((3 * f + 2, t.C.Z));
                }
            }
            foreach (var a in nz)
            {
                // Adds w·aᵢ·rhs to B and w·aᵢ·aⱼ to the lower triangle, i.e. the row's share of
                // AᵀWA and AᵀWb.
                sys.B[a.Item1] += w * a.Item2 * rhs;
                foreach (var b in nz) if (b.Item1 <= a.Item1) sys.Add(a.Item1, b.Item1, w * a.Item2 * b.Item2);
            }
        }

        /// <summary>
        /// One weighted vector row with a zero target: the three coordinates share the free
        /// index set and the term weights, so each free pair adds the same entry to all three
        /// coordinate blocks; fixed points move to the right-hand side.
        /// </summary>
        static void VectorRow(FillNet.Model m, FillNet.Sys sys, List<(int, double)> terms, double w)
        {
            var nz = new List<(int, double)>(terms.Count);
            var r = new Vec3(0, 0, 0);
            foreach (var tm in terms)
            {
                var g = tm.Item1; var v = m.Pos[g]; int f = m.Free[g];
                // The target is zero, so the residual vector is minus the sum of the fixed points'
                // positions, each multiplied by its weight.
                if (f < 0) r -= v * tm.Item2; else nz.Add((f, tm.Item2));
            }
            foreach (var a in nz)
            {
                sys.B[3 * a.Item1] += w * a.Item2 * r.X;
                sys.B[3 * a.Item1 + 1] += w * a.Item2 * r.Y;
                sys.B[3 * a.Item1 + 2] += w * a.Item2 * r.Z;
                foreach (var b in nz) if (b.Item1 <= a.Item1)
                {
                    double v = w * a.Item2 * b.Item2;
                    sys.Add(3 * a.Item1, 3 * b.Item1, v);
                    sys.Add(3 * a.Item1 + 1, 3 * b.Item1 + 1, v);
                    sys.Add(3 * a.Item1 + 2, 3 * b.Item1 + 2, v);
                }
            }
        }

        public static FillNetResult Solve(IList<FillSpan> spans, FillOptions o, IList<FillConstraint> curves = null, double budgetSeconds = 0, bool plainOnly = false,
            int onlyN = 0, double boost = 1)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // A budget of zero or less turns the time check off, and a boost of zero or less
            // becomes 1. The heavy-curvature weight applies only when NetHeavyCurvature is set.
            _budget = budgetSeconds > 0 ? sw : null; _budgetSeconds = budgetSeconds;
            _onlyN = onlyN; _boost = boost > 0 ? boost : 1;
            _g2w = o.NetHeavyCurvature ? WeightG2Format8 : 0;
            _flow = Flow || o.Flow;
            try
            {
                // plainOnly and onlyN > 0 both go straight to a single plain solve and skip the
                // comparison in SolveBoth.
                var r = plainOnly || onlyN > 0 ? SolveAs(spans, o, curves, true) : SolveBoth(spans, o, curves);
                // Seconds covers the whole call, including both solves when SolveBoth runs twice.
                r.Seconds = sw.Elapsed.TotalSeconds;
                return r;
            }
            finally { _budget = null; _onlyN = 0; _boost = 1; _g2w = 0; _flow = false; }
        }

        /// <summary>
        /// Worst ratio of a result's measures to their targets; MaxValue when refused or when a
        /// measure is not a number.
        /// </summary>
        static double ScoreOf(FillNetResult r, FillOptions o)
        {
            if (r.Refused != null) return double.MaxValue;
            // Lower is better. For example, an inner angle of 3° against a 2° target gives 1.5 and
            // outweighs a gap ratio of 0.4.
            double s = Math.Max(r.InnerAngleMaxDeg / InnerTarget(o), r.InnerGapMaxM / o.GapTargetM);
            if (r.FoldedPieces > 0) s = Math.Max(s, WeightG2Format8 * r.FoldedPieces);
            foreach (var q in r.Quality)
            {
                if (q.FoldedBack > 0) s = Math.Max(s, 1e6);
                // Guide spans are judged against the guide targets. Plane and Free spans skip the
                // angle term, and only G2 spans add curvature.
                s = Math.Max(s, q.GapMaxM / (q.Guide ? o.GuideGapTargetM : o.GapTargetM));
                if (q.Continuity != FillContinuity.G0 && q.Continuity != FillContinuity.Free)
                    s = Math.Max(s, q.AngleMaxDeg / (q.Guide ? o.GuideTargetDeg : o.AngleTargetDeg));
                if (q.Continuity == FillContinuity.G2) s = Math.Max(s, q.CurvatureMaxPct / o.CurvatureTargetPct);
                if (double.IsNaN(q.GapMaxM) || double.IsNaN(q.AngleMaxDeg) || double.IsNaN(q.CurvatureMaxPct)) return double.MaxValue;
            }
            // Math.Max carries NaN forward, so a NaN measure that slipped into s is caught here.
            if (double.IsNaN(s) || double.IsNaN(r.InnerAngleMaxDeg) || double.IsNaN(r.InnerGapMaxM)) return double.MaxValue;
            return s;
        }

        static FillNetResult SolveBoth(IList<FillSpan> spans, FillOptions o, IList<FillConstraint> curves)
        {
            var surf = SolveAs(spans, o, curves, false);
            // The plain solve is tried only if the shape-following result is not refused, failed
            // its targets while following the shape, fallback is enabled and time remains.
            if (surf.Refused != null || !PlainFallback || surf.Passed || !surf.FollowedShape || OverBudget) return surf;
            var plain = SolveAs(spans, o, curves, true);
            if (plain.Refused != null) return surf;
            if (plain.Passed) { plain.Notes.Add("The hole's round shape was not followed: following it the targets were missed."); return plain; }
            // A tie keeps the shape-following result, since only a strictly lower plain score
            // wins.
            if (ScoreOf(plain, o) < ScoreOf(surf, o)) { plain.Notes.Add("The hole's round shape was not followed: following it the result was further from its targets."); return plain; }
            return surf;
        }
    }
}
