/*
 * Fits clamped degree-5 B-spline curves to outline polylines and assembles the least-squares
 * normal equations that tie a net of patches together. FitCurve densifies the outline with
 * Refined, solves for the interior control points with Dense, and can hold end or per-point
 * tangents. It then re-runs itself with Newton-corrected parameters. Row and VectorRow fold
 * constraint rows, built from Across, Mixed and LocalToGlobal indices, into a Sys and move fixed
 * points to the right-hand side. Solve sets the static style fields that the solvers read, runs
 * one or both fillers, and resets those fields in its finally block even when a solver throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;

namespace AdvancedSurfaceTools
    {
    /// <summary>
    /// Fill multiple spans between sketched outlines with a net of degree-5 B-spline patches: fitting the outline
    /// curves, assembling the weighted continuity rows, and choosing between the shape-following and the plain filler.
    /// </summary>
    public static partial class AfsNet
        {
        // A length-based fit of a clamped B-spline to the outline, its parameters refined round by round.
        static Vec3[] FitCurve(List<Vec3> path, int n, double[] knots, out double worst, Vec3? t0 = null, Vec3? t1 = null, List<Vec3> tangents = null, double[] placed = null, int rounds = -1, List<(double t, double err)> residuals = null)
            {
            // A negative count means the FitRounds default. Each recursive call passes rounds − 1,
            // so the number of re-fits is bounded.
            if (rounds < 0) rounds = FitRounds;
            var pnt = new Vec3[n];
            // Both ends are pinned to the outline's ends, so only the n − 2 interior control
            // points are unknowns.
            pnt[0] = path[0]; pnt[n - 1] = path[path.Count - 1];
            var gut = new double[path.Count];
            for (int q = 1; q < path.Count; q++)
                gut[q] = gut[q - 1] + (path[q] - path[q - 1]).Length;
            double span = gut[gut.Length - 1];

            // refine the outline until it has at least three points per control point
            var xs = path;
            int step = 1;
            // Each Refined pass doubles the segment count, and step tracks where the original
            // points land: point k ends up at xs[k·step]. Example: 5 points (4 segments) with n =
            // 8 need 24 segments, so 4 → 8 → 16 → 32 gives step = 8.
            while (xs.Count - 1 < 3 * n) { xs = Refined(xs); step *= 2; }
            int m = xs.Count - 1;
            var t = new double[m + 1];
            var X = xs.ToArray();
            var cum = new double[xs.Count];
            for (int q = 1; q < xs.Count; q++) cum[q] = cum[q - 1] + (xs[q] - xs[q - 1]).Length;
            double total = cum[m];
            // These are chord-length parameters in [0, 1]. A zero-length outline falls back to
            // uniform spacing and avoids dividing by zero.
            for (int u = 0; u <= m; u++)
                t[u] = total > 0 ? cum[u] / total : (double)u / m;
            // parameters given by the caller replace the chord-length start
            if (placed != null && placed.Length == m + 1) t = placed;

            // These are the normal equations for the interior unknowns. The x, y and z right-hand
            // sides share the one matrix M.
            int nP = n - 2;
            var M = new double[nP, nP];
            var rx = new double[nP]; var ry = new double[nP]; var rz = new double[nP];
            for (int u = 0; u <= m; u++)
                {
                // Row 0 of N0 holds the values of the six basis functions i0 … i0+5 that can be
                // nonzero at t[u].
                var (i0, N0) = Basis(knots, n, t[u]);
                var r = X[u];
                // Subtracts the pinned endpoints' share of the curve, so r is what the interior
                // points must supply.
                for (int q = 0; q <= 5; q++)
                    {
                    int i = i0 + q;
                    if (i == 0) r = r - pnt[0] * N0[0, q];
                    else if (i == n - 1) r = r - pnt[n - 1] * N0[0, q];
                    }
                for (int q = 0; q <= 5; q++)
                    {
                    // Control point i is unknown i − 1. The endpoints map to −1 and nP and are
                    // skipped.
                    int iq = i0 + q - 1; if (iq < 0 || iq >= nP) continue;
                    rx[iq] += N0[0, q] * r.X; ry[iq] += N0[0, q] * r.Y; rz[iq] += N0[0, q] * r.Z;
                    for (int q2 = 0; q2 <= 5; q2++)
                        {
                        int i = i0 + q2 - 1; if (i < 0 || i >= nP) continue;
                        M[iq, i] += N0[0, q] * N0[0, q2];
                        }
                    }
                }
            // A tiny ridge keeps Cholesky from meeting a zero pivot when some interior control
            // point gets no support from any sample.
            for (int q = 0; q < nP; q++) M[q, q] += 1e-14;

            // Tangent holding needs one tangent per original outline point and a positive weight.
            bool hold = tangents != null && tangents.Count == path.Count && TangentWeight > 0;
            // Read this as (no end tangent and no hold) or nP < 2. With fewer than two interior
            // unknowns, every tangent is ignored and the plain solve is used.
            if (!t0.HasValue && !t1.HasValue && !hold || nP < 2)
                {
                var sx = Dense(M, rx); var sy = Dense(M, ry); var sz = Dense(M, rz);
                for (int i = 0; i < nP; i++) pnt[i + 1] = new Vec3(sx[i], sy[i], sz[i]);
                }
            else
                {
                // The unknowns are interleaved as 3·i + component, because the tangent rows couple
                // x, y and z, which the per-axis solve cannot express.
                int var = 3 * nP;
                var A3 = new double[var, var]; var b3 = new double[var];
                for (int i = 0; i < nP; i++)
                    {
                    b3[3 * i] = rx[i]; b3[3 * i + 1] = ry[i]; b3[3 * i + 2] = rz[i];
                    for (int j = 0; j < nP; j++)
                        if (M[i, j] != 0) for (int k = 0; k < 3; k++) A3[3 * i + k, 3 * j + k] = M[i, j];
                    }
                // Scaling W with the sample count keeps the end holds dominant over the m + 1
                // fitting terms.
                double W = 1e6 * (m + 1);
                // Adds the penalty W·|(I − d dᵀ)(p_en − anchor)|². Only the offset perpendicular
                // to dir is penalised, so the control point may slide along the line through the
                // anchor. For a clamped curve this makes the end derivative parallel to dir.
                void Hold(int en, Vec3 dir, Vec3 anchor)
                    {
                    var d = dir.Normalized();
                    var dd = new double[] { d.X, d.Y, d.Z, };
                    var aa = new double[] { anchor.X, anchor.Y, anchor.Z, };
                    for (int a = 0; a < 3; a++) for (int b = 0; b < 3; b++)
                            {
                            double cc = (a == b ? 1 : 0) - dd[a] * dd[b];
                            A3[3 * en + a, 3 * en + b] += W * cc;
                            b3[3 * en + a] += W * cc * aa[b];
                            }
                    }
                // the curve's derivative at each outline point is held along the given tangent
                if (hold)
                    {
                    // Only every step-th sample carries a tangent row, so the weight is multiplied
                    // by step.
                    double wt = TangentWeight * step;
                    for (int k = 0; k < path.Count; k++)
                        {
                        // Original point k sits at refined sample k·step.
                        int u = k * step; if (u > m) break;
                        var d = tangents[k];
                        if (d.Length < 1e-12) continue;
                        d = d.Normalized();
                        var dd = new double[] { d.X, d.Y, d.Z, };
                        // Passing a derivative count of 1 also fills row 1 of N0 with first
                        // derivatives in t.
                        var (i0, N0) = Basis(knots, n, t[u], 1);
                        double scale = 1.0 / System.Math.Max(1e-12, total);          // chord per unit of t
                        // Each pair of basis terms adds the penalty on the derivative's component
                        // perpendicular to the tangent. Rows of pinned endpoints are skipped. A
                        // term whose column is a pinned endpoint has a known position, so it moves
                        // to the right-hand side with its sign flipped.
                        for (int q = 0; q <= 5; q++)
                            {
                            int iq = i0 + q; double cq = N0[1, q] * scale;
                            if (cq == 0) continue;
                            for (int q2 = 0; q2 <= 5; q2++)
                                {
                                int i = i0 + q2; double c3 = N0[1, q2] * scale;
                                if (c3 == 0 || i == 0 || i == n - 1) continue;
                                for (int a = 0; a < 3; a++) for (int b = 0; b < 3; b++)
                                        {
                                        double v = ((a == b ? 1 : 0) - dd[a] * dd[b]) * wt * cq * c3;
                                        if (v == 0) continue;
                                        if (iq == 0 || iq == n - 1) { var pe = pnt[iq]; b3[3 * (i - 1) + a] -= v * (b == 0 ? pe.X : b == 1 ? pe.Y : pe.Z); }
                                        else A3[3 * (i - 1) + a, 3 * (iq - 1) + b] += v;
                                        }
                                }
                            }
                        }
                    }
                // Holds control point 1 on the line through the start along t0. A near-zero
                // tangent is ignored.
                if (t0 is { } tnn && tnn.Length > 1e-12) Hold(0, tnn, pnt[0]);
                // Unknown nP − 1 is control point n − 2, next to the end.
                if (t1 is { } tt && tt.Length > 1e-12) Hold(nP - 1, tt, pnt[n - 1]);
                var X3 = Dense(A3, b3);
                for (int i = 0; i < nP; i++) pnt[i + 1] = new Vec3(X3[3 * i], X3[3 * i + 1], X3[3 * i + 2]);
                }
            // one Newton step per point moves each parameter to the foot of its point on the curve
            if (rounds > 0 && m >= 2)
                {
                // The first and last parameters stay at their values. Only the inner samples move.
                var refined = (double[])t.Clone();
                for (int u = 1; u < m; u++)
                    {
                    var (i0, N0) = Basis(knots, n, t[u], 1);
                    var P = new Vec3(0, 0, 0); var D = new Vec3(0, 0, 0);
                    for (int q = 0; q <= 5; q++) { P = P + pnt[i0 + q] * N0[0, q]; D = D + pnt[i0 + q] * N0[1, q]; }
                    // The step t + (X − P)·D / D·D projects the sample onto the curve's tangent
                    // line. A vanishing derivative leaves that parameter unchanged.
                    double dd = D.Dot(D);
                    if (dd > 1e-30)
                        refined[u] = t[u] + (X[u] - P).Dot(D) / dd;
                    }
                for (int u = 1; u < m; u++)
                    refined[u] = System.Math.Max(refined[u - 1] + 1e-9, System.Math.Min(1.0 - 1e-9 * (m - u), refined[u]));
                // Re-fitting the same path gives the same m, so refined passes the placed length
                // check. worst comes from the final round.
                return FitCurve(path, n, knots, out worst, t0, t1, tangents, refined, rounds - 1, residuals);
                }
            worst = 0;
            // When tangents are held, only the original outline points are measured. Otherwise
            // every refined sample is, and worst is the largest distance.
            for (int u = 0; u <= m; u += hold ? step : 1)
                {
                var (i0, N0) = Basis(knots, n, t[u]);
                var P = new Vec3(0, 0, 0);
                for (int q = 0; q <= 5; q++) P = P + pnt[i0 + q] * N0[0, q];
                double d = (P - X[u]).Length;
                worst = System.Math.Max(worst, d);
                residuals?.Add((t[u], d));
                // Prints about 24 evenly spread samples when both trace flags are set.
                if (FitTrace && FitProfile && u % System.Math.Max(1, m / 24) == 0)
                    Console.WriteLine($"      fit profile t {t[u]:0.###}: {d:0.##e0}");
                }
            return pnt;
            }

        // One centripetal Catmull-Rom subdivision: a new point between every pair of neighbours
        static List<Vec3> Refined(List<Vec3> p)
            {
            // Knot spacing is the square root of the distance, which is the centripetal form. The
            // floor keeps coincident points from producing a zero interval and a division by zero.
            double Kt(Vec3 q, Vec3 r) => System.Math.Sqrt(System.Math.Max((r - q).Length, 1e-15));
            var o = new List<Vec3> { p[0] };
            for (int u = 0; u + 1 < p.Count; u++)
                {
                // Missing neighbours at the ends are mirrored, for example P0 = 2·p[0] − p[1].
                Vec3 P0 = u > 0 ? p[u - 1] : p[u] * 2 - p[u + 1], P1 = p[u], P2 = p[u + 1], P3 = u + 2 < p.Count ? p[u + 2] : p[u + 1] * 2 - p[u];
                // The curve is evaluated at m, the midpoint of the P1–P2 interval.
                double t0 = 0, t1 = t0 + Kt(P0, P1), t2 = t1 + Kt(P1, P2), t3 = t2 + Kt(P2, P3), m = (t1 + t2) / 2;
                // These are the Barry–Goldman pyramid levels: A, then B, then the point itself.
                Vec3 A1 = P0 * ((t1 - m) / (t1 - t0)) + P1 * ((m - t0) / (t1 - t0)), A2 = P1 * ((t2 - m) / (t2 - t1)) + P2 * ((m - t1) / (t2 - t1)), A3 = P2 * ((t3 - m) / (t3 - t2)) + P3 * ((m - t2) / (t3 - t2));
                Vec3 B1 = A1 * ((t2 - m) / (t2 - t0)) + A2 * ((m - t0) / (t2 - t0)), B2 = A2 * ((t3 - m) / (t3 - t1)) + A3 * ((m - t1) / (t3 - t1));
                o.Add(B1 * ((t2 - m) / (t2 - t1)) + B2 * ((m - t1) / (t2 - t1)));
                o.Add(P2);
                }
            // A list of c points becomes 2c − 1 points, with the originals kept at even positions.
            return o;
            }

        // Solve a small dense symmetric system by Cholesky
        static double[] Dense(double[,] A, double[] b)
            {
            // Factors A = L·Lᵀ reading only A's lower triangle, which matches the j ≤ i storage
            // used by Row. A non-positive pivot is floored rather than square-rooted.
            int n = b.Length; var L = new double[n, n];
            for (int i = 0; i < n; i++) for (int j = 0; j <= i; j++)
                    {
                    double s = A[i, j];
                    for (int k = 0; k < j; k++) s -= L[i, k] * L[j, k];
                    L[i, j] = i == j ? System.Math.Sqrt(System.Math.Max(s, 1e-300)) : s / L[j, j];
                    }
            var y = new double[n];
            // Forward substitution solves L·y = b.
            for (int i = 0; i < n; i++)
                {
                double s = b[i];
                for (int k = 0; k < i; k++) s -= L[i, k] * y[k];
                y[i] = s / L[i, i];
                }
            var x = new double[n];
            // Back substitution with Lᵀ gives x.
            for (int i = n - 1; i >= 0; i--)
                {
                double s = y[i];
                for (int k = i + 1; k < n; k++) s -= L[k, i] * x[k];
                x[i] = s / L[i, i];
                }
            return x;
            }

        // Gram matrices of the degree-5 basis and its first two derivatives, by six-point Gauss on each span
        static double[][,] Gram(double[] knots, int n)
            {
            // These are the six-point Gauss–Legendre nodes and weights on [−1, 1]. They integrate
            // the degree-10 products of degree-5 basis functions exactly.
            double[] X = new double[] { -0.9324695142, -0.6612093865, -0.2386191861, 0.2386191861, 0.6612093865, 0.9324695142 };
            double[] W = new double[] { 0.1713244924, 0.3607615730, 0.4679139346, 0.4679139346, 0.3607615730, 0.1713244924 };
            var G = new[] { new double[n, n], new double[n, n], new double[n, n] };
            // With a clamped degree-5 knot vector, spans 5 … n−1 are the ones with width.
            // Zero-width spans are skipped.
            for (int i = 5; i < n; i++)
                {
                double a = knots[i], b = knots[i + 1];
                if (b <= a) continue;
                for (int g = 0; g < 6; g++)
                    {
                    // Maps each node into [a, b] and scales its weight by half the span width.
                    double tt = (a + b) / 2 + (b - a) / 2 * X[g];
                    double wq = (b - a) / 2 * W[g];
                    var Nd = BsplineLsq.BasisDerivs(knots, i, 5, tt, 2);
                    // G[0] collects value products, G[1] first-derivative products and G[2]
                    // second-derivative products. On span i only basis functions i−5 … i are
                    // nonzero.
                    for (int d = 0; d < 3; d++)
                        for (int p = 0; p <= 5; p++)
                            for (int q = 0; q <= 5; q++)
                                G[d][i - 5 + p, i - 5 + q] += wq * Nd[d, p] * Nd[d, q];
                    }
                }
            return G;
            }

        // Map a patch's local control index (i, j) to its index in Model.Pos
        static int LocalToGlobal(Model m, int[] vertexPoint, int[] edgeFirst, int faceFirst, Quad f, int i, int j)
            {
            int n = m.N;
            // Corners come in face vertex order: V0 at (0,0), V1 at (n−1,0), V2 at (n−1,n−1) and
            // V3 at (0,n−1).
            if (i == 0 && j == 0) return vertexPoint[f.V[0]];
            if (i == n - 1 && j == 0) return vertexPoint[f.V[1]];
            if (i == n - 1 && j == n - 1) return vertexPoint[f.V[2]];
            if (i == 0 && j == n - 1) return vertexPoint[f.V[3]];
            int e = -1, k = 0;
            // Sides 0 and 1 run with rising i or j. Sides 2 and 3 run backwards, so k counts from
            // their starting vertex.
            if (j == 0) { e = 0; k = i - 1; }
            else if (i == n - 1) { e = 1; k = j - 1; }
            else if (j == n - 1) { e = 2; k = n - 2 - i; }
            else if (i == 0) { e = 3; k = n - 2 - j; }  // side 3 arrives starting at vertex 3, so centre i lies n−2−j along
            if (e >= 0)
                {
                int ei = f.E[e];
                // Each edge stores its n − 2 interior points from edgeFirst. A reversed edge is
                // read from the other end. Example: n = 6, side 2, i = 1 gives k = 3, and if
                // reversed, along = 0.
                int along = f.Rev[e] ? (n - 3 - k) : k;
                return edgeFirst[ei] + along;
                }
            // Interior points are stored row by row. Example: n = 6, i = 2, j = 3 gives faceFirst
            // + 4 + 2.
            return faceFirst + (i - 1) * (n - 2) + (j - 1);
            }

        // The rows of AcrossMade, cached on the model by side, t and derivative count
        static (int ci, int ei, double c)[] Across(Model m, int side, double t, int d)
            {
            // Rounding t to 1e-12 lets nearly equal parameters share an entry. A hit returns the
            // same array instance every time.
            var k = (side, (long)System.Math.Round(t * 1e12), d);
            if (m.AcrossCache.TryGetValue(k, out var hit)) return hit;
            var list = AcrossMade(m, side, t, d).ToArray();
            m.AcrossCache[k] = list;
            return list;
            }

        // The control terms of the mixed derivative at t along a side: da along the side, de across it.
        static List<(int ci, int ei, double c)> Mixed(Model m, int side, double t, int da, int de)
            {
            int n = m.N;
            var o = new List<(int ci, int ei, double c)>();
            // Sides 2 and 3 run with 1 − t, which flips odd derivatives along the side. Sides 1
            // and 2 lie at the parameter value 1, and odd derivatives across them are negated.
            // Example: on side 1 with de = 1, c0 = −1.
            double c0 = ((side == 1 || side == 2) && de % 2 == 1 ? -1 : 1) * ((side == 2 || side == 3) && da % 2 == 1 ? -1 : 1);
            // dc is the along-side parameter and dc0 the across-side edge value: 0 on sides 0 and
            // 3, 1 on sides 1 and 2.
            double dc = side == 0 || side == 1 ? t : 1 - t, dc0 = side == 0 || side == 3 ? 0 : 1;
            var (i0c, NC) = Basis(m.Knots, n, dc, da);
            var (i0l, NL) = Basis(m.Knots, n, dc0, de);
            for (int q = 0; q <= 5; q++)
                for (int r = 0; r <= 5; r++)
                    {
                    double c = c0 * NC[da, q] * NL[de, r];
                    if (c == 0) continue;
                    int ic = i0c + q, il = i0l + r;
                    // On sides 0 and 2 the along index is i. On sides 1 and 3 it is j, so the pair
                    // is swapped.
                    if (side == 0 || side == 2) o.Add((ic, il, c)); else o.Add((il, ic, c));
                    }
            return o;
            }

        // The control terms of the d-th derivative across a side, at t along it
        static List<(int ci, int ei, double c)> AcrossMade(Model m, int side, double t, int d)
            {
            int n = m.N;
            var o = new List<(int ci, int ei, double c)>();
            // The sign and parameter rules are those of Mixed, with no derivative taken along the
            // side.
            double c0 = (side == 1 || side == 2) && d % 2 == 1 ? -1 : 1;
            double dc = side == 0 || side == 1 ? t : 1 - t, dc0 = side == 0 || side == 3 ? 0 : 1;
            var (i0c, NC) = Basis(m.Knots, n, dc, 0);
            var (i0l, NL) = Basis(m.Knots, n, dc0, d);
            for (int q = 0; q <= 5; q++)
                for (int r = 0; r <= 5; r++)
                    {
                    double c = c0 * NC[0, q] * NL[d, r];
                    if (c == 0) continue;
                    int ic = i0c + q, il = i0l + r;
                    if (side == 0 || side == 2) o.Add((ic, il, c)); else o.Add((il, ic, c));
                    }
            return o;
            }

        // Accumulate w·(Σ c_j x_j  −  rhs) into the weighted sum of squares, recording the row when the system keeps rows
        static void Row(Model m, Sys s, List<Term> rowTerms, double rhs, double w)
            {
            var terms = new List<(int col, double c)>();
            foreach (var t in rowTerms)
                {
                var tm = t;
                // Each term carries a vector coefficient, so a point contributes C·P to one scalar
                // row.
                var P = m.Pos[tm.G]; int col = m.Free[tm.G];
                // A fixed point's known contribution moves to the right-hand side.
                if (col < 0) { rhs -= tm.C.X * P.X + tm.C.Y * P.Y + tm.C.Z * P.Z; continue; }
                if (tm.C.X != 0) terms.Add((3 * col, tm.C.X));
                if (tm.C.Y != 0) terms.Add((3 * col + 1, tm.C.Y));
                if (tm.C.Z != 0) terms.Add((3 * col + 2, tm.C.Z));
                }
            // Adds the normal equations of w·(a·x − rhs)² to the lower triangle. A point listed
            // twice still comes out right: both orders of the pair land on the diagonal, giving
            // (c1 + c2)².
            foreach (var (i, ci) in terms)
                {
                s.B[i] += w * ci * rhs;
                foreach (var (j, cj) in terms)
                    if (j <= i) s.Add(i, j, w * ci * cj);
                }
            // The recorded row keeps the right-hand side after the fixed points were removed.
            if (s.Rec != null && terms.Count > 0 && w != 0)
                s.Rec.Add(new NetRow { Cols = terms.Select(x => x.col).ToArray(), Vals = terms.Select(x => x.c).ToArray(), Rhs = rhs, W = w });
            }

        // Record a vector row as three component rows when the system keeps its rows
        static void Keep(Sys s, List<(int col, double c)> free, Vec3 rhs, double w)
            {
            if (s.Rec == null || free.Count == 0 || w == 0) return;
            var vals = free.Select(x => x.c).ToArray();
            for (int k = 0; k < 3; k++)
                {
                var cols = new int[free.Count];
                for (int i = 0; i < cols.Length; i++) cols[i] = 3 * free[i].col + k;
                // The three component rows share one coefficient array and differ only by column
                // offset and right-hand side.
                s.Rec.Add(new NetRow { Cols = cols, Vals = vals, Rhs = k == 0 ? rhs.X : k == 1 ? rhs.Y : rhs.Z, W = w });
                }
            }

        // Constraint rows over 3·npts unknowns: several between-point terms feeding one vector
        static void VectorRow(Model m, Sys s, List<(int G, double c)> terms, double w)
            {
            var free = new List<(int col, double c)>(terms.Count); var rhs = new Vec3(0, 0, 0);
            foreach (var (G, c) in terms)
                {
                int col = m.Free[G];
                // The row asks that Σ c·P be zero, so fixed points give a right-hand side of −Σ
                // c·P.
                if (col < 0) { rhs -= m.Pos[G] * c; continue; }
                free.Add((col, c));
                }
            foreach (var (i, ci) in free)
                {
                // One scalar coefficient per point leaves x, y and z uncoupled. The same value
                // goes into each of the three diagonal blocks.
                s.B[3 * i] += w * ci * rhs.X; s.B[3 * i + 1] += w * ci * rhs.Y; s.B[3 * i + 2] += w * ci * rhs.Z;
                foreach (var (j, cj) in free)
                    if (j <= i)
                        {
                        double v = w * ci * cj;
                        s.Add(3 * i, 3 * j, v); s.Add(3 * i + 1, 3 * j + 1, v); s.Add(3 * i + 2, 3 * j + 2, v);
                        }
                }
            Keep(s, free, rhs, w);
            }

        // Fill the spans, by the plain filler alone or by both fillers, and time the run
        public static AfsNetResult Solve(IList<AfsSpan> spans, AfsOptions o, IList<AfsConstraint> curves = null, bool plainOnly = false, int onlyN = 0, double boost = 1.0, AfsNetStyle style = null)
            {
            var clock = Stopwatch.StartNew();
            // A non-positive boost is replaced by 1.
            _onlyN = onlyN; _boost = boost > 0 ? boost : 1;
            _style = style;
            // The accurate net is used only when AccurateNet is on and the judge level is at least
            // 2.
            _exact = AccurateNet && o.Judge >= 2;
            _newFill = o.Judge >= 2;
            _g2w = 0;
            _flow = o.Flow;
            try
                {
                // An onlyN request, like plainOnly, runs the plain filler alone.
                var r = plainOnly || onlyN > 0 ? SolveAs(spans, o, curves, true) : SolveBoth(spans, o, curves);
                r.Seconds = clock.Elapsed.TotalSeconds; return r;
                }
            finally
                {
                // These statics stay set only for this call, so later calls never inherit a style
                // or boost.
                _onlyN = 0; _boost = 1; _g2w = 0; _flow = false; _style = null; _exact = false;
                }
            }
        /// <summary>
        /// Each of these reads the style's setting when one is given and the class default
        /// otherwise.
        /// </summary>
        static int TruePassesNow => _style == null ? TruePasses : _style.TruePasses;
        static bool EqualAcrossNow => _style == null ? EqualAcross : _style.EqualAcross;
        static double GlueZoneNow => _style == null ? GlueZone : _style.GlueZone;
        static double WeightC2Now => _style == null ? WeightC2 : _style.WeightC2;
        static bool StarGuideNow => _style == null ? StarGuide : _style.StarGuide;
        static double StarGuideReachNow => _style == null ? StarGuideReach : _style.StarGuideReach;
        static double StarGuideWeightNow => _style == null ? StarGuideWeight : _style.StarGuideWeight;
        // How far a result is from its targets: one or less meets them; a refused or undefined result scores worst.
        static double ScoreOf(AfsNetResult r, AfsOptions o)
            {
            if (r.Refused != null) return double.MaxValue;
            // Every measure is divided by its target, and the largest ratio is the score. Example:
            // a gap of 2e-5 against 1e-5 with an angle ratio of 0.5 scores 2.
            double worst = System.Math.Max(r.InnerAngleMaxDeg / InnerTarget(o), r.InnerGapMaxM / o.GapTargetM);
            // Each folded piece adds a penalty of WeightG2Format8.
            if (r.FoldedPieces > 0) worst = System.Math.Max(worst, WeightG2Format8 * r.FoldedPieces);
            foreach (var q in r.Quality)
                {
                // Any folded-back patch scores at least 1e6.
                if (q.FoldedBack > 0) worst = System.Math.Max(worst, 1e6);
                worst = System.Math.Max(worst, q.GapMaxM / (q.Guide ? o.GuideGapTargetM : o.GapTargetM));
                // Angle counts only for tied continuities, and curvature only for G2. Guide curves
                // use their own targets.
                if (q.Continuity != AfsContinuity.G0 && q.Continuity != AfsContinuity.Free) worst = System.Math.Max(worst, q.AngleMaxDeg / (q.Guide ? o.GuideTargetDeg : o.AngleTargetDeg));
                if (q.Continuity == AfsContinuity.G2) worst = System.Math.Max(worst, q.CurvatureMaxPct / o.CurvatureTargetPct);
                if (double.IsNaN(q.GapMaxM) || double.IsNaN(q.AngleMaxDeg) || double.IsNaN(q.CurvatureMaxPct)) return double.MaxValue;
                }
            if (double.IsNaN(worst) || double.IsNaN(r.InnerAngleMaxDeg) || double.IsNaN(r.InnerGapMaxM)) return double.MaxValue;
            return worst;
            }
        /// <summary>
        /// Tries the shape-following filler first. The plain filler is run only when that result is
        /// unrefused, missed its targets, and did follow the hole's shape.
        /// </summary>
        static AfsNetResult SolveBoth(IList<AfsSpan> spans, AfsOptions o, IList<AfsConstraint> curves)
            {
            var polished = SolveAs(spans, o, curves, false);
            if (polished.Refused != null) return polished;
            // a shape-following result that misses its targets is compared with the plain filler's
            if (!PlainFallback || polished.Passed || !polished.FollowedShape) return polished;
            var plain = SolveAs(spans, o, curves, true);
            // A refused plain result never replaces the polished one.
            if (plain.Refused != null) return polished;
            if (plain.Passed) { plain.Notes.Add("The hole's round shape was not followed: following it the targets were missed."); return plain; }
            // Only a strictly lower score switches to the plain result, so ties keep the
            // shape-following fill.
            if (ScoreOf(plain, o) < ScoreOf(polished, o)) { plain.Notes.Add("The hole's round shape was not followed: following it the result was further from its targets."); return plain; }
            return polished;
            }
        }
    }
